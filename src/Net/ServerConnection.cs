/*
 * Keeps one long-lived TLS connection to the server on a background loop that Start launches. Each
 * attempt opens a connection with a pinned certificate, proves ownership of the identity key to
 * register and receive the ID, and then reads packets until the connection fails; the loop retries
 * after a short delay. Incoming packets are dispatched on that background thread to the events, to
 * LicenseState and to the pending table. Outgoing calls share the registered stream through
 * SendAsync, which throws while offline. Connect requests are matched to their answers by a
 * session GUID, and every pending request fails when the connection drops.
 */
using System.Collections.Concurrent;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RemoteDesk.App.Features;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

namespace RemoteDesk.App.Net;

/// <summary>İzleyicinin bağlanma isteğinin sonucu.</summary>
public sealed record ConnectResult(bool Ok, string Reason, Guid SessionId, byte[] HostKey);

/// <summary>
/// Sunucuyla sürekli açık TLS bağlantısı: kayıt (kimlik kanıtı, kalıcı ID), gelen istekler,
/// bağlanma istekleri, lisans ve yönetici komutları. Koparsa yeniden bağlanır.
/// </summary>
public sealed class ServerConnection : IDisposable
{
    /// <summary>
    /// The bytes signed for registration are this label followed by the server's challenge.
    /// </summary>
    private static readonly byte[] RegisterLabel = Encoding.ASCII.GetBytes("RemoteDesk.Register.v1");
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan RetryDelay = TimeSpan.FromSeconds(3);

    private readonly AppSettings _settings;
    private readonly ECDsa _identity;
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Open connect requests keyed by session ID. Dispatch completes them when a ConnectResult
    /// arrives, and Offline completes them when the connection drops.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<ConnectResult>> _pending = new();
    /// <summary>Kayıt tamamlanınca atanır, bağlantı düşünce boşaltılır.</summary>
    private volatile PacketStream? _stream;
    private volatile string _id = "";
    private volatile string _status = "Sunucuya bağlanılıyor...";
    /// <summary>
    /// Stays 0 until Start runs; Interlocked.Exchange ensures that repeated or concurrent calls to
    /// Start launch only one loop.
    /// </summary>
    private int _started;

    public ServerConnection(AppSettings settings, ECDsa identity)
    {
        _settings = settings;
        _identity = identity;
    }

    /// <summary>Sunucunun verdiği ID; kayıt olana kadar boş.</summary>
    public string Id => _id;
    /// <summary>
    /// Becomes true only after registration, because _stream is assigned after the Registered
    /// packet; an open TLS connection on its own does not count.
    /// </summary>
    public bool IsOnline => _stream is not null;
    /// <summary>Pencerelerde gösterilecek son durum metni.</summary>
    public string StatusText => _status;
    public event Action? StatusChanged;
    public event Action<Guid, string, byte[], bool, bool>? IncomingRequest;
    public event Action<string>? AdminResult;

    public void Start()
    {
        if (Interlocked.Exchange(ref _started, 1) == 0)
            _ = Task.Run(RunAsync);
    }

    /// <summary>Bağlan, kaydol, oku; koparsa birkaç saniye sonra yeniden dene.</summary>
    private async Task RunAsync()
    {
        var ct = _cts.Token;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Each attempt opens a new stream, and the using declaration disposes it when the
                // attempt ends, whether through an error or through cancellation.
                using var stream = await OpenAsync(_settings, ct);
                // Registration runs in a fixed order: send the public key, read the challenge,
                // send the signature over label plus challenge, then read the assigned ID. Each
                // read is given the expected packet type and StepTimeout.
                await stream.SendAsync(PacketType.Register, PacketPayload.Build(w => w.WriteBytes(_identity.ExportSubjectPublicKeyInfo())), ct);
                var challenge = (await PacketPayload.ReadRequiredAsync(stream, PacketType.RegisterChallenge, StepTimeout, ct)).Reader().ReadBytes();
                var proof = _identity.SignData((byte[])[.. RegisterLabel, .. challenge], HashAlgorithmName.SHA256);
                await stream.SendAsync(PacketType.RegisterProof, PacketPayload.Build(w => w.WriteBytes(proof)), ct);
                _id = (await PacketPayload.ReadRequiredAsync(stream, PacketType.Registered, StepTimeout, ct)).Reader().ReadString();

                // The stream is published only after registration, so SendAsync never writes to a
                // stream that has not registered.
                _stream = stream;
                SetStatus("Bağlı");
                AppLog.Write("Sunucuya bağlanıldı, ID " + IdFormat.Pretty(_id));
                // The license is requested right after registering; the answer comes back through
                // Dispatch as a LicenseInfo packet.
                await PacketPayload.SendAsync(stream, PacketType.LicenseQuery, ct);
                // This loop only ends by an exception from ReceiveAsync or Dispatch; a ServerError
                // packet deliberately throws to end the attempt.
                while (true)
                    Dispatch(await stream.ReceiveAsync(ct));
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Cancellation from Dispose leaves the loop with no error status and no retry; the
                // final Offline call below still runs.
                break;
            }
            catch (Exception ex)
            {
                // The "connection dropped" text applies only when _stream is set, that is, after
                // registration; the same I/O errors during opening or registration fall through to
                // the generic "could not connect" text.
                var text = ex switch
                {
                    AuthenticationException => ex.Message,
                    EndOfStreamException or IOException when _stream is not null => "Sunucu bağlantısı koptu; yeniden bağlanılıyor...",
                    _ => "Sunucuya bağlanılamadı: " + ex.Message,
                };
                AppLog.Write(text);
                Offline(text);
            }

            // Attempts are 3 seconds apart, and a Dispose during the wait exits the loop.
            try { await Task.Delay(RetryDelay, ct); }
            catch (OperationCanceledException) { break; }
        }
        Offline("Sunucu bağlantısı kapatıldı.");
    }

    /// <summary>
    /// Clearing the stream makes IsOnline false and makes SendAsync refuse to send. Every pending
    /// connect request is then failed, so ConnectToAsync callers do not wait for their full
    /// timeout; TrySetResult skips requests that have already completed.
    /// </summary>
    private void Offline(string text)
    {
        _stream = null;
        foreach (var (id, pending) in _pending)
            pending.TrySetResult(new ConnectResult(false, "Sunucu bağlantısı koptu.", id, []));
        SetStatus(text);
    }

    private void SetStatus(string text)
    {
        _status = text;
        // StatusChanged is raised on whichever thread changed the status, usually the background
        // loop.
        StatusChanged?.Invoke();
    }

    private void Dispatch(Packet packet)
    {
        var r = packet.Reader();
        switch (packet.Type)
        {
            case PacketType.IncomingRequest:
                // Arguments are evaluated left to right, so the fields are read in wire order:
                // GUID, string, bytes, and two booleans.
                IncomingRequest?.Invoke(r.ReadGuid(), r.ReadString(), r.ReadBytes(), r.ReadBoolean(), r.ReadBoolean());
                break;
            case PacketType.ConnectResult:
                // On the wire the session ID comes first, but it is the third parameter of
                // ConnectResult, so it is read into a local before the other fields.
                var sessionId = r.ReadGuid();
                var result = new ConnectResult(r.ReadBoolean(), r.ReadString(), sessionId, r.ReadBytes());
                // A result for an unknown or already removed session ID is dropped.
                if (_pending.TryGetValue(sessionId, out var pending))
                    pending.TrySetResult(result);
                break;
            case PacketType.LicenseInfo:
                // The license arrives as JSON text, and a null deserialization result is ignored.
                var state = JsonSerializer.Deserialize<LicenseState>(r.ReadString());
                if (state is not null) LicenseState.Update(state);
                break;
            case PacketType.AdminResult:
                AdminResult?.Invoke(r.ReadString());
                break;
            case PacketType.ServerError:
                // Throwing here ends the read loop; RunAsync reports the message and reconnects
                // after the delay.
                throw new InvalidDataException(r.ReadString());
        }
    }

    /// <summary>Sunucuya TLS bağlantısı açar; sertifika parmak izi ilk kullanımda öğrenilir, sonra sabitlenir.</summary>
    public static async Task<PacketStream> OpenAsync(AppSettings settings, CancellationToken ct)
    {
        // Known fingerprints are keyed by "host:port", so each server endpoint keeps its own
        // entry.
        var hostKey = $"{settings.ServerHost}:{settings.ServerPort}";
        // ServerCertFingerprint takes priority over the KnownHosts entry. When both are missing,
        // the first certificate seen is accepted and stored, and later connections are pinned to
        // it.
        var expected = settings.ServerCertFingerprint ?? settings.KnownHosts.GetValueOrDefault(hostKey);
        string? seen = null;
        var tcp = new TcpClient();
        try
        {
            // One linked token limits the TCP connect and the TLS handshake together to
            // StepTimeout, and it also follows the caller's token.
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                timeout.CancelAfter(StepTimeout);
                await tcp.ConnectAsync(settings.ServerHost, settings.ServerPort, timeout.Token);
                var ssl = new SslStream(tcp.GetStream(), false);
                await ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                {
                    TargetHost = settings.ServerHost,
                    // Sertifika zinciri değil parmak izi sabitlenir (sunucu öz imzalı sertifika kullanır).
                    RemoteCertificateValidationCallback = (_, cert, _, _) =>
                    {
                        // The fingerprint is recorded even when the certificate is rejected, so
                        // the catch below can tell a changed certificate apart from other
                        // failures.
                        if (cert is null) return false;
                        seen = CryptoUtil.Fingerprint(cert.GetRawCertData());
                        return expected is null || string.Equals(seen, expected, StringComparison.OrdinalIgnoreCase);
                    },
                }, timeout.Token);
                // This is the first use of this server: the fingerprint is stored in both places
                // and saved, so later calls compare against it.
                if (expected is null)
                {
                    settings.ServerCertFingerprint = seen;
                    settings.KnownHosts[hostKey] = seen!;
                    settings.Save();
                }
                return new PacketStream(ssl);
            }
        }
        catch (AuthenticationException) when (expected is not null && seen is not null &&
                                               !string.Equals(seen, expected, StringComparison.OrdinalIgnoreCase))
        {
            // Only a mismatch against a stored fingerprint gets this explanatory message; every
            // other failure is rethrown unchanged by the catch below.
            tcp.Dispose();
            throw new AuthenticationException(
                $"Sunucunun güvenlik sertifikası değişmiş ({hostKey}); bağlantı güvenlik için reddedildi. " +
                "Sunucu gerçekten değiştiyse ayarlardaki kayıtlı parmak izini silin.");
        }
        catch
        {
            // The TcpClient is disposed on every failure path; on success it is not disposed here.
            tcp.Dispose();
            throw;
        }
    }

    private async Task SendAsync(PacketType type, byte[] payload, CancellationToken ct = default)
    {
        // The volatile field is read once, so a concurrent Offline cannot clear it between the
        // check and the send.
        var stream = _stream ?? throw new InvalidOperationException("Sunucuya bağlı değil.");
        await stream.SendAsync(type, payload, ct);
    }

    public Task RespondAsync(Guid sessionId, bool accept, string? reason = null)
        => SendAsync(PacketType.ConnectResponse, PacketPayload.Build(w =>
        {
            w.Write(sessionId);
            w.Write(accept);
            w.Write(reason ?? "");
        }));

    /// <summary>Hedef ID'ye bağlanma ister; host hemen cevap verir (onay sonra oturum içinde sorulur).</summary>
    public async Task<ConnectResult> ConnectToAsync(string targetId, CancellationToken ct = default)
    {
        // A new GUID pairs this request with the server's ConnectResult.
        var sessionId = Guid.NewGuid();
        // RunContinuationsAsynchronously keeps the caller's continuation from running inline
        // inside Dispatch on the read loop thread.
        var pending = new TaskCompletionSource<ConnectResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[sessionId] = pending;
        try
        {
            await SendAsync(PacketType.ConnectRequest, PacketPayload.Build(w =>
            {
                w.Write(sessionId);
                w.Write(targetId.Replace(" ", ""));
            }), ct);
            // After ConnectTimeout (30 s), WaitAsync throws TimeoutException, which is turned into
            // a failed result. Cancellation through ct and the offline InvalidOperationException
            // from SendAsync still propagate to the caller.
            return await pending.Task.WaitAsync(ConnectTimeout, ct);
        }
        catch (TimeoutException)
        {
            return new ConnectResult(false, "Sunucu zamanında cevap vermedi.", sessionId, []);
        }
        finally
        {
            // The entry is removed whatever the outcome, so a late answer finds nothing to
            // complete.
            _pending.TryRemove(sessionId, out _);
        }
    }

    public Task QueryLicenseAsync() => SendAsync(PacketType.LicenseQuery, PacketPayload.Empty);

    public Task ActivateLicenseAsync(string key) => SendAsync(PacketType.LicenseActivate, PacketPayload.Build(w => w.Write(key)));

    public Task StartTrialAsync() => SendAsync(PacketType.LicenseTrial, PacketPayload.Empty);

    public Task ReleaseLicenseAsync() => SendAsync(PacketType.LicenseRelease, PacketPayload.Empty);

    public Task SendAdminAsync(string json, byte[] signature)
        => SendAsync(PacketType.AdminCommand, PacketPayload.Build(w =>
        {
            w.Write(json);
            w.WriteBytes(signature);
        }));

    public void Dispose()
    {
        // The second and later calls return at once.
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _stream?.Dispose();
    }
}
