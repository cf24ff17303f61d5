/*
 * Sets up a direct peer-to-peer QUIC link alongside an existing session, then hands it to the
 * session through SwitchToDirectAsync. The host gathers its own addresses plus a STUN-mapped
 * public address, sends them with its certificate fingerprint in an offer, and waits for the
 * viewer's answer. Each side then sends short UDP bursts at the other's candidates from one bound
 * port, closes that socket, and reuses the same port for QUIC. The host listens while the viewer
 * dials every host candidate in parallel. The first connection that completes the session
 * handshake and a mutual ready exchange wins, and the others are closed.
 */
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Quic;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

namespace RemoteDesk.App.Net;

/// <summary>
/// Kontrol oturumu aktifken eş-eş doğrudan bağlantı: aday toplama + aralıklı UDP delme + QUIC (msquic).
/// Delik delme UDP soketi kapatılıp aynı port üzerinde QUIC dinleyicisi kurulur; karşı taraf
/// genel aday için kendi delinen portundan bağlanır. TCP fallback'i yok — QUIC
/// kurulamazsa sunucu üzerinden relay sessizce devam eder.
/// </summary>
public sealed class P2PConnector
{
    /// <summary>
    /// Wire form of one address a peer may be reachable at; IsPublic marks the STUN-mapped address,
    /// and the rest are interface addresses.
    /// </summary>
    private sealed record Candidate(IPEndPoint EndPoint, bool IsPublic)
    {
        public static Candidate Local(IPEndPoint ep) => new(ep, false);
        public static Candidate Public(IPEndPoint ep) => new(ep, true);

        public override string ToString() => $"{(IsPublic ? "P" : "L")}|{EndPoint.Address}|{EndPoint.Port}";

        /// <summary>
        /// Accepts exactly three fields and a port in 1..65535; any first field other than "P"
        /// parses as a local candidate.
        /// </summary>
        public static bool TryParse(string s, out Candidate? candidate)
        {
            candidate = null;
            var parts = s.Split('|');
            if (parts.Length != 3 || !IPAddress.TryParse(parts[1], out var ip) ||
                !int.TryParse(parts[2], out var port) || port is < 1 or > ushort.MaxValue)
            {
                return false;
            }

            candidate = new Candidate(new IPEndPoint(ip, port), parts[0] == "P");
            return true;
        }
    }

    private const string Alpn = "remotedesk-p2p";

    private static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    private readonly SessionChannel _session;
    /// <summary>
    /// Filled once by OnAnswer and awaited by RunHostAsync. Continuations run asynchronously so the
    /// caller of OnAnswer does not run the host's remaining setup inline.
    /// </summary>
    private readonly TaskCompletionSource<Packet> _answer =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public P2PConnector(SessionChannel session) => _session = session;

    public static bool IsSupported => QuicListener.IsSupported && QuicConnection.IsSupported;

    /// <summary>
    /// Only the first answer is kept, because TrySetResult ignores later calls, so an instance
    /// serves a single negotiation.
    /// </summary>
    public void OnAnswer(Packet packet) => _answer.TrySetResult(packet);

    /// <summary>Host tarafı: offer gönderir, answer beklenir, salt-zaman delmesi, sonra bağlanmayı dinler.</summary>
    public async Task RunHostAsync(CancellationToken ct)
    {
        try
        {
            if (!IsSupported)
            {
                AppLog.Write("P2P: QUIC bu sistemde desteklenmiyor (Windows 11 / Server 2022 gerekir); sunucu üzerinden devam.");
                return;
            }

            // Karşı tarafın hazır olması için kısa bekleme.
            await Task.Delay(500, ct);

            using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Any, 0));
            // The port chosen by the OS is reused for candidates, STUN, punching and the QUIC
            // listener, so the NAT mapping opened here stays valid for QUIC.
            var port = ((IPEndPoint)udp.LocalEndPoint!).Port;
            var candidates = GatherLocalCandidates(port);
            // Asks the session's server what public address and port this socket appears from; if
            // nothing comes back, only local candidates are offered.
            var mapped = await StunClient.QueryAsync(udp, _session.Settings.ServerHost, _session.Settings.ServerPort, ct);
            if (mapped is not null)
            {
                candidates.Add(Candidate.Public(mapped));
            }

            var certificate = QuicCertificate.Instance;
            await _session.Packets.SendAsync(PacketType.P2POffer, PacketPayload.Build(w =>
            {
                // The viewer pins the QUIC server certificate by this fingerprint instead of
                // validating a chain.
                w.Write(CryptoUtil.Fingerprint(certificate.RawData));
                WriteCandidates(w, candidates);
            }), ct);

            // Fails with a timeout after 15 seconds without an answer, which lands in the outer
            // catch and leaves the session on the relay.
            var answer = (await _answer.Task.WaitAsync(AnswerTimeout, ct)).Reader();
            var peerReady = answer.ReadBoolean();
            if (!peerReady)
            {
                AppLog.Write("P2P: karşı taraf doğrudan bağlantıyı desteklemiyor.");
                return;
            }

            var peerCandidates = ReadCandidates(answer);
            await PunchAsync(udp, peerCandidates, ct);
            // Closing frees the port number so the listener below can bind it; keeping the same
            // number keeps the NAT mapping the punch just created.
            udp.Close(); // Port aynı süreçten QUIC dinleyicisine devredilecek.

            await using var listener = await QuicListener.ListenAsync(new QuicListenerOptions
            {
                ListenEndPoint = new IPEndPoint(IPAddress.IPv6Any, port), // dual-stack: v4/v6 adayları tek dinleyicide
                ApplicationProtocols = [new SslApplicationProtocol(Alpn)],
                ConnectionOptionsCallback = (_, _, _) => ValueTask.FromResult(new QuicServerConnectionOptions
                {
                    DefaultStreamErrorCode = 1,
                    DefaultCloseErrorCode = 0,
                    IdleTimeout = TimeSpan.FromSeconds(30),
                    ServerAuthenticationOptions = new SslServerAuthenticationOptions
                    {
                        ApplicationProtocols = [new SslApplicationProtocol(Alpn)],
                        ServerCertificate = certificate,
                    },
                }),
            }, ct);

            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The host waits 5 seconds longer than the viewer's 10-second dial window so late
            // viewer attempts can still be accepted.
            timeout.CancelAfter(ConnectTimeout + TimeSpan.FromSeconds(5));
            var winner = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            var handlers = new List<Task>();
            // 0 means free and 1 means one connection is handshaking; CompareExchange lets only
            // one inbound connection run the handshake at a time.
            var claimed = 0;

            async Task HandleInboundAsync(QuicConnection connection)
            {
                QuicStream? stream = null;
                var yielded = false;
                try
                {
                    // The viewer opens the stream, so a connection that never opens one waits here
                    // until the timeout token fires.
                    stream = await connection.AcceptInboundStreamAsync(timeout.Token);
                    // A connection arriving while another holds the claim is rejected and closed
                    // below rather than queued.
                    if (Interlocked.CompareExchange(ref claimed, 1, 0) != 0)
                    {
                        throw new InvalidOperationException("başka bir bağlantı seçildi");
                    }

                    try
                    {
                        var secure = await EstablishAsync(stream, timeout.Token);
                        AppLog.Write($"P2P: doğrudan bağlantı kuruldu ({connection.RemoteEndPoint}).");
                        await _session.SwitchToDirectAsync(secure, new QuicResources(connection, stream));
                        yielded = true;
                        winner.TrySetResult(true);
                    }
                    catch
                    {
                        // Releasing the claim on failure lets a later or parallel connection try
                        // the handshake, e.g. after a stale LAN path fails while the public path
                        // is still live.
                        Interlocked.Exchange(ref claimed, 0);
                        throw;
                    }
                }
                catch (Exception ex) when (!yielded && !timeout.IsCancellationRequested)
                {
                    AppLog.Write($"P2P: {connection.RemoteEndPoint} adayı kullanılmadı: {ex.Message}");
                }
                catch
                {
                    // Kazanılmadıysa bu aday atılıyor.
                }

                // Only losing or failed connections are closed here; the winner's connection and
                // stream now belong to the session through QuicResources.
                if (!yielded)
                {
                    stream?.Dispose();
                    await CloseQuietlyAsync(connection);
                }
            }

            // Accepts until the timeout token cancels, whether from the 15-second limit, ct, or
            // the cancel after a winner. It then reports false, which has no effect if a handler
            // already set true.
            var acceptLoop = Task.Run(async () =>
            {
                try
                {
                    while (true)
                    {
                        var connection = await listener.AcceptConnectionAsync(timeout.Token);
                        // The lock guards the list against the snapshot taken after the winner is
                        // known.
                        lock (handlers)
                        {
                            handlers.Add(HandleInboundAsync(connection));
                        }
                    }
                }
                catch
                {
                    // Zaman aşımı/iptal halkayı bitirir.
                }
                winner.TrySetResult(false);
            });

            var ok = await winner.Task;
            // Stops the accept loop and unblocks any handlers still waiting on a stream so that
            // WhenAll below can finish.
            timeout.Cancel(); // Kazanan zaten boşaltıldı; diğerleri de iş bitsin diye zaman aşımı.
            await acceptLoop;
            Task[] all;
            lock (handlers) all = handlers.ToArray();
            await Task.WhenAll(all);

            if (!ok)
            {
                AppLog.Write("P2P: doğrudan bağlantı kurulamadı, sunucu üzerinden devam.");
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLog.Write("P2P kurulamadı, sunucu üzerinden devam: " + ex.Message);
        }
        catch
        {
            // Sessizce önemsiz; relay hâlâ akıyor.
        }
    }

    /// <summary>Viewer tarafı: host adaylarını deldikten sonra tüm adaylara eş zamanlı QUIC bağlantısı dener.</summary>
    public async Task RunViewerAsync(Packet offer, CancellationToken ct)
    {
        // Every failure except cancellation of ct is logged, and the session continues over the
        // relay.
        try
        {
            var reader = offer.Reader();
            var certFingerprint = reader.ReadString();
            var hostCandidates = ReadCandidates(reader);

            if (!IsSupported)
            {
                // Declines with false and an empty candidate count, matching the layout
                // ReadCandidates expects.
                await _session.Packets.SendAsync(PacketType.P2PAnswer, PacketPayload.Build(w =>
                {
                    w.Write(false);
                    w.Write(0);
                }), ct);
                return;
            }

            using var udp = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            udp.Bind(new IPEndPoint(IPAddress.Any, 0));
            var port = ((IPEndPoint)udp.LocalEndPoint!).Port;
            var candidates = GatherLocalCandidates(port);
            var mapped = await StunClient.QueryAsync(udp, _session.Settings.ServerHost, _session.Settings.ServerPort, ct);
            if (mapped is not null)
            {
                candidates.Add(Candidate.Public(mapped));
            }

            await _session.Packets.SendAsync(PacketType.P2PAnswer, PacketPayload.Build(w =>
            {
                w.Write(true);
                WriteCandidates(w, candidates);
            }), ct);

            // Punches toward the host's candidates so the viewer's NAT lets the host's replies in
            // on this port.
            await PunchAsync(udp, hostCandidates, ct);
            udp.Close();

            using var attemptsCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The whole dial phase is capped at 10 seconds; each candidate keeps retrying inside
            // that window.
            attemptsCts.CancelAfter(ConnectTimeout);

            // Genel aday için delinen yerel port kullanılmalı (NAT eşlemesi o portla açıldığı için).
            var publicCandidate = hostCandidates.FirstOrDefault(c => c.IsPublic);
            var errors = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
            // Local candidates go first, then IPv4 before IPv6 within each group, each starting
            // 300 ms after the previous one. For example, local v4, local v6 and public v4 start
            // at 0, 300 and 600 ms. The final ToList starts every attempt immediately.
            var attempts = hostCandidates
                .OrderBy(c => c.IsPublic ? 1 : 0)
                .ThenBy(c => c.EndPoint.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)
                .ToList()
                .Select((c, i) => ConnectWithRetryAsync(c.EndPoint, ReferenceEquals(c, publicCandidate) ? port : 0, certFingerprint,
                    TimeSpan.FromMilliseconds(300 * i), errors, attemptsCts.Token))
                .ToList();

            // İlk başarılı bağlantıyı al; geri kalanları (fazla olanı) ve o zamana
            // kadar tamamlanmış başka bağlantıları kapat.
            QuicConnection? connection = null;
            // A faulted or cancelled attempt is removed and the wait continues, so the winner is
            // the first attempt to succeed, not the first to finish.
            var remaining = attempts.ToList();
            while (remaining.Count > 0 && connection is null)
            {
                var completed = await Task.WhenAny(remaining);
                remaining.Remove(completed);
                if (completed.IsCompletedSuccessfully)
                {
                    connection = completed.Result;
                }
            }

            // Cancelling makes the still-pending attempts fail quickly. Awaiting each one then
            // either closes a connection that also succeeded or throws, and the throw is ignored.
            attemptsCts.Cancel();
            foreach (var leftover in remaining)
            {
                try
                {
                    await CloseQuietlyAsync(await leftover);
                }
                catch
                {
                    // Bu aday başarısız oldu; önemli değil.
                }
            }

            if (connection is null)
            {
                AppLog.Write("P2P: doğrudan bağlantı kurulamadı, sunucu üzerinden devam. " +
                             string.Join("; ", errors.Select(e => e.Key + ": " + e.Value)));
                return;
            }

            QuicStream? stream = null;
            try
            {
                // The viewer opens the single bidirectional stream; the host's handler is waiting
                // to accept it.
                stream = await connection.OpenOutboundStreamAsync(QuicStreamType.Bidirectional, ct);
                using var setupCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // El sıkışma + ready; kaybolan bir ready kurulumu süresiz bekletmesin.
                setupCts.CancelAfter(TimeSpan.FromSeconds(15));
                var secure = await EstablishAsync(stream, setupCts.Token);

                AppLog.Write($"P2P: doğrudan bağlantı kuruldu ({connection.RemoteEndPoint}).");
                await _session.SwitchToDirectAsync(secure, new QuicResources(connection, stream));
            }
            catch
            {
                stream?.Dispose();
                // The failure is rethrown so the outer catch decides whether to log it.
                await connection.DisposeAsync();
                throw;
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            AppLog.Write("P2P kurulamadı, sunucu üzerinden devam: " + ex.Message);
        }
        catch
        {
            // Sessizce önemsiz; relay hâlâ akıyor.
        }
    }

    private static async Task<QuicConnection> ConnectWithRetryAsync(IPEndPoint remote, int localPort, string certFingerprint,
        TimeSpan startDelay, System.Collections.Concurrent.ConcurrentDictionary<string, string> errors, CancellationToken ct)
    {
        // Host tarafının QUIC dinleyicisi açılması için kısa bekleme.
        if (startDelay > TimeSpan.Zero)
        {
            await Task.Delay(startDelay, ct);
        }

        // Host henüz dinlemiyorsa bile süre dolana kadar yeniden bağlanmayı dener;
        // kazananı "ilk başarılı olan" seçer.
        while (true)
        {
            // The loop ends only when a connection succeeds or ct is cancelled; ordinary failures
            // are retried.
            ct.ThrowIfCancellationRequested();
            using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Each attempt gets at most 3 seconds, so a single stalled handshake cannot use up the
            // whole 10-second window.
            attempt.CancelAfter(TimeSpan.FromSeconds(3));
            try
            {
                return await ConnectAsync(remote, localPort, certFingerprint, attempt.Token);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                // Keyed by endpoint, so each candidate shows only its most recent error in the
                // final log line.
                errors[remote.ToString()] = ex.Message;
            }

            await Task.Delay(250, ct);
        }
    }

    private static async Task<QuicConnection> ConnectAsync(IPEndPoint remote, int localPort, string certFingerprint, CancellationToken ct)
    {
        var options = new QuicClientConnectionOptions
        {
            RemoteEndPoint = remote,
            DefaultStreamErrorCode = 1,
            DefaultCloseErrorCode = 0,
            IdleTimeout = TimeSpan.FromSeconds(30),
            ClientAuthenticationOptions = new SslClientAuthenticationOptions
            {
                ApplicationProtocols = [new SslApplicationProtocol(Alpn)],
                TargetHost = "remotedesk-peer",
                RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    cert is not null &&
                    string.Equals(CryptoUtil.Fingerprint(cert.GetRawCertData()), certFingerprint, StringComparison.OrdinalIgnoreCase),
            },
        };

        if (localPort != 0)
        {
            options.LocalEndPoint = new IPEndPoint(
                remote.AddressFamily == AddressFamily.InterNetwork ? IPAddress.Any : IPAddress.IPv6Any, localPort);
        }

        return await QuicConnection.ConnectAsync(options, ct);
    }

    private async Task<SecureChannel> EstablishAsync(QuicStream stream, CancellationToken ct)
    {
        var channel = new PacketStream(stream);
        // Authenticates both ends with the session's id, role, identity and peer key over the QUIC
        // stream, producing the channel that will replace the relay.
        var secure = await SessionHandshake.RunAsync(channel, _session.SessionId, _session.Role, _session.Identity, _session.PeerKey, ct);
        try
        {
            // El sıkışma bitti; iki taraf da ready gönderir ve karşı tarafın ready'sini bekler.
            await PacketPayload.SendAsync(secure, PacketType.P2PReady, ct);
            await PacketPayload.ReadRequiredAsync(secure, PacketType.P2PReady, TimeSpan.FromSeconds(10), ct);
            return secure;
        }
        catch
        {
            // The secure channel owns the stream wrapper, so it is disposed here on failure; the
            // caller still closes the QUIC stream and connection.
            secure.Dispose();
            throw;
        }
    }

    /// <summary>Adaylara zaman-kümeli UDP patlamaları (NAT eşlemesi açar; cevabı umursamak gerekmez).</summary>
    private static async Task PunchAsync(Socket udp, List<Candidate> targets, CancellationToken ct)
    {
        var payload = Encoding.ASCII.GetBytes("RDPUNCH");
        // Only IPv4 targets are sent to, because the socket is an IPv4 socket; IPv6 candidates are
        // still dialed later over QUIC.
        var v4 = targets.Where(t => t.EndPoint.AddressFamily == AddressFamily.InterNetwork).ToList();
        // Five rounds spaced 100 ms apart, so about half a second of repeated packets to cover the
        // moment the peer starts punching.
        for (var round = 0; round < 5; round++)
        {
            foreach (var target in v4)
            {
                try
                {
                    // Cancellation of ct is not caught here and ends the punch early.
                    await udp.SendToAsync(payload, SocketFlags.None, target.EndPoint, ct);
                }
                catch (SocketException)
                {
                    // Bazı hedefler ulaşılamaz; önemsiz.
                }
            }

            await Task.Delay(100, ct);
        }
    }

    private static List<Candidate> GatherLocalCandidates(int port)
    {
        var list = new List<Candidate>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Interfaces that are down, loopback or tunnel adapters contribute nothing.
            if (nic.OperationalStatus != OperationalStatus.Up ||
                nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel)
            {
                continue;
            }

            foreach (var unicast in nic.GetIPProperties().UnicastAddresses)
            {
                var address = unicast.Address;
                // IPv4 link-local (169.254.x.x) and IPv6 link-local, site-local and Teredo
                // addresses are left out.
                if (address.AddressFamily == AddressFamily.InterNetwork
                    && !address.ToString().StartsWith("169.254."))
                {
                    list.Add(Candidate.Local(new IPEndPoint(address, port)));
                }
                else if (address.AddressFamily == AddressFamily.InterNetworkV6
                         && !address.IsIPv6LinkLocal && !address.IsIPv6SiteLocal && !address.IsIPv6Teredo)
                {
                    list.Add(Candidate.Local(new IPEndPoint(address, port)));
                }
            }
        }

        // At most 12 local candidates, which keeps room for the public one under the 16 that
        // ReadCandidates accepts.
        return list.Take(12).ToList();
    }

    private static void WriteCandidates(BinaryWriter w, List<Candidate> candidates)
    {
        // A count followed by one string per candidate; ReadCandidates relies on this exact
        // layout.
        w.Write(candidates.Count);
        foreach (var candidate in candidates)
        {
            w.Write(candidate.ToString());
        }
    }

    private static List<Candidate> ReadCandidates(BinaryReader r)
    {
        // At most 16 entries are read; a zero or negative count yields an empty list. Entries that
        // fail to parse are skipped.
        var count = Math.Min(r.ReadInt32(), 16);
        var list = new List<Candidate>();
        for (var i = 0; i < count; i++)
        {
            if (Candidate.TryParse(r.ReadString(), out var candidate) && candidate is not null)
            {
                list.Add(candidate);
            }
        }

        // Duplicate endpoints collapse to one, keeping the public flag if any copy had it. This
        // matters because a STUN result equal to a local address would otherwise be dialed twice.
        return list
            .GroupBy(c => c.EndPoint.ToString())
            .Select(g => g.OrderByDescending(c => c.IsPublic).First())
            .ToList();
    }

    private static async Task CloseQuietlyAsync(QuicConnection connection)
    {
        // Each step swallows its own exception, so a failed close still leads to dispose.
        try { await connection.CloseAsync(0); } catch { }
        try { await connection.DisposeAsync(); } catch { }
    }

    /// <summary>
    /// Doğrudan oturumun QUIC bağlantısını ve akışını birlikte kapatır.
    /// </summary>
    private sealed class QuicResources : IDisposable
    {
        private readonly QuicConnection _connection;
        private readonly QuicStream _stream;

        public QuicResources(QuicConnection connection, QuicStream stream)
        {
            _connection = connection;
            _stream = stream;
        }

        /// <summary>
        /// The stream is disposed synchronously, but the connection close is started without being
        /// awaited because Dispose cannot wait.
        /// </summary>
        public void Dispose()
        {
            _stream.Dispose();
            _ = CloseQuietlyAsync(_connection);
        }
    }
}
