// Stand-in for the rendezvous/relay and licence server. It binds TCP and UDP on 127.0.0.1 only.
// TCP: TLS with a self-signed certificate made on first start and kept in the data folder
// (server.pfx); every connection speaks PacketStream, and its first packet decides its kind:
// Register (control connection: key proof, stable 9-digit ID kept in ids.json, connect-by-ID
// routing, licence and admin requests) or Join (session connection: the host's and the viewer's
// joins of an accepted session are paired and their bytes relayed). UDP on the same port: every
// datagram (clients send ASCII "RDSTUN") is answered with the sender's endpoint as ASCII "ip|port".
// As a licence server it never grants anything: the free plan, unattended and licensed false,
// activation, trial, release and admin commands refused with a reason.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using RemoteDesk.Common.Licensing;
using RemoteDesk.Common.Protocol;
using RemoteDesk.Common.Security;

namespace RemoteDesk.Server;

public sealed class RelayServer : IDisposable, IAsyncDisposable
{
    private static readonly byte[] RegisterLabel = Encoding.ASCII.GetBytes("RemoteDesk.Register.v1");
    private static readonly TimeSpan StepTimeout = TimeSpan.FromSeconds(30);
    private const string NoLicenseServer = "Lisans sunucusu bu kurulumda yok; etkinleştirme yapılamadı.";

    private sealed class Client(PacketStream stream, string id, byte[] key)
    {
        public PacketStream Stream { get; } = stream;
        public string Id { get; } = id;
        public byte[] Key { get; } = key;
    }

    private sealed record Request(Client Viewer, Client Host);

    /// <summary>Kabul edilmiş oturum: iki Join bağlantısı (0 = host, 1 = izleyici) burada eşleşir.</summary>
    private sealed class Pair
    {
        public readonly PacketStream?[] Slots = new PacketStream?[2];
        public readonly TaskCompletionSource Paired = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Done = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    private readonly object _lock = new();
    private readonly Dictionary<string, Client> _online = [];
    private readonly Dictionary<Guid, Request> _requests = [];
    private readonly Dictionary<Guid, Pair> _sessions = [];
    private readonly Dictionary<string, string> _ids;
    private readonly string _idsPath;
    private readonly X509Certificate2 _certificate;
    private readonly TcpListener _listener;
    private readonly UdpClient _udp;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _connections = new();

    private RelayServer(string dataFolder, TcpListener listener, UdpClient udp)
    {
        Directory.CreateDirectory(dataFolder);
        _certificate = LoadOrCreateCertificate(Path.Combine(dataFolder, "server.pfx"));
        _idsPath = Path.Combine(dataFolder, "ids.json");
        _ids = File.Exists(_idsPath)
            ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_idsPath)) ?? []
            : [];
        _listener = listener;
        _udp = udp;
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>Port 0 boş bir port seçer (TCP ve UDP aynı port).</summary>
    public static Task<RelayServer> StartAsync(int port, string dataFolder)
    {
        for (var attempt = 0; ; attempt++)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            try
            {
                var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port));
                var server = new RelayServer(dataFolder, listener, udp);
                _ = server.AcceptLoopAsync();
                _ = server.UdpLoopAsync();
                return Task.FromResult(server);
            }
            catch (SocketException) when (port == 0 && attempt < 5)
            {
                listener.Stop(); // UDP tarafında port doluydu; başka bir port dene.
            }
            catch
            {
                listener.Stop();
                throw;
            }
        }
    }

    private static X509Certificate2 LoadOrCreateCertificate(string path)
    {
        if (!File.Exists(path))
        {
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=UcDesk Server", key, HashAlgorithmName.SHA256);
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            File.WriteAllBytes(path, created.Export(X509ContentType.Pfx));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(path, null);
    }

    private async Task UdpLoopAsync()
    {
        while (!_cts.IsCancellationRequested)
        {
            try
            {
                var datagram = await _udp.ReceiveAsync(_cts.Token);
                var ep = datagram.RemoteEndPoint;
                await _udp.SendAsync(Encoding.ASCII.GetBytes($"{ep.Address}|{ep.Port}"), ep, _cts.Token);
            }
            catch (SocketException) { } // Windows ICMP "ulaşılamaz" bildirimleri; dinlemeye devam.
            catch (Exception) { return; }
        }
    }

    private async Task AcceptLoopAsync()
    {
        try
        {
            while (true)
            {
                var tcp = await _listener.AcceptTcpClientAsync(_cts.Token);
                _ = HandleConnectionAsync(tcp);
            }
        }
        catch (Exception) { } // Dinleyici kapatıldı.
    }

    private async Task HandleConnectionAsync(TcpClient tcp)
    {
        _connections[tcp] = 0;
        try
        {
            await using var ssl = new SslStream(tcp.GetStream(), false);
            using (var handshake = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token))
            {
                handshake.CancelAfter(StepTimeout);
                await ssl.AuthenticateAsServerAsync(new SslServerAuthenticationOptions { ServerCertificate = _certificate }, handshake.Token);
            }
            var stream = new PacketStream(ssl);
            var first = await ReceiveAsync(stream, StepTimeout);
            if (first.Type == PacketType.Register)
                await ControlAsync(stream, first.Reader().ReadBytes());
            else if (first.Type == PacketType.Join)
                await JoinAsync(stream, first.Reader());
        }
        catch (Exception) { } // Bağlantı koptu ya da bozuk veri geldi.
        finally
        {
            _connections.TryRemove(tcp, out _);
            tcp.Dispose();
        }
    }

    private async Task<Packet> ReceiveAsync(PacketStream stream, TimeSpan timeout)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
        cts.CancelAfter(timeout);
        return await stream.ReceiveAsync(cts.Token);
    }

    private static async Task TrySendAsync(Client client, PacketType type, byte[] payload)
    {
        try { await client.Stream.SendAsync(type, payload); }
        catch (Exception) { } // Karşı taraf çoktan gitmiş.
    }

    private static Task SendErrorAsync(PacketStream stream, string message)
        => stream.SendAsync(PacketType.ServerError, PacketPayload.Build(w => w.Write(message)));

    // ---- Kontrol bağlantısı ----

    private async Task ControlAsync(PacketStream stream, byte[] key)
    {
        var challenge = RandomNumberGenerator.GetBytes(32);
        await stream.SendAsync(PacketType.RegisterChallenge, PacketPayload.Build(w => w.WriteBytes(challenge)));
        var proofPacket = await ReceiveAsync(stream, StepTimeout);
        if (proofPacket.Type != PacketType.RegisterProof || !ProofValid(key, challenge, proofPacket.Reader().ReadBytes()))
        {
            await SendErrorAsync(stream, "Kimlik doğrulanamadı.");
            return;
        }

        var client = new Client(stream, IdFor(key), key);
        Client? previous;
        lock (_lock)
        {
            _online.TryGetValue(client.Id, out previous);
            _online[client.Id] = client;
        }
        previous?.Stream.Dispose(); // Aynı kimlik yeniden bağlandı; eski bağlantı bırakılır.
        await stream.SendAsync(PacketType.Registered, PacketPayload.Build(w => w.Write(client.Id)));

        try
        {
            while (true)
                await HandleControlAsync(client, await stream.ReceiveAsync(_cts.Token));
        }
        finally
        {
            List<KeyValuePair<Guid, Request>> orphaned;
            lock (_lock)
            {
                if (_online.TryGetValue(client.Id, out var current) && current == client)
                    _online.Remove(client.Id);
                orphaned = _requests.Where(r => r.Value.Host == client || r.Value.Viewer == client).ToList();
                foreach (var request in orphaned)
                    _requests.Remove(request.Key);
            }
            // Cevap vermeden giden hostun bekleyen istekleri reddedilir.
            foreach (var (sessionId, request) in orphaned.Where(r => r.Value.Host == client))
                await TrySendAsync(request.Viewer, PacketType.ConnectResult, Refusal(sessionId, "Karşı taraf sunucudan ayrıldı."));
        }
    }

    private static byte[] Refusal(Guid sessionId, string reason) => PacketPayload.Build(w =>
    {
        w.Write(sessionId);
        w.Write(false);
        w.Write(reason);
        w.WriteBytes([]);
    });

    private async Task HandleControlAsync(Client client, Packet packet)
    {
        var r = packet.Reader();
        switch (packet.Type)
        {
            case PacketType.ConnectRequest:
            {
                var sessionId = r.ReadGuid();
                var targetId = r.ReadString().Replace(" ", "");
                Client? host;
                string? refusal = null;
                lock (_lock)
                {
                    if (!_online.TryGetValue(targetId, out host) || host == client)
                        refusal = targetId == client.Id ? "Kendi bilgisayarınıza bağlanamazsınız." : "Bu ID bulunamadı ya da şu anda çevrim dışı.";
                    else if (_requests.ContainsKey(sessionId) || _sessions.ContainsKey(sessionId))
                        refusal = "Geçersiz bağlantı isteği.";
                    else
                        _requests[sessionId] = new Request(client, host);
                }
                if (refusal is not null)
                {
                    await client.Stream.SendAsync(PacketType.ConnectResult, Refusal(sessionId, refusal));
                    break;
                }
                await TrySendAsync(host!, PacketType.IncomingRequest, PacketPayload.Build(w =>
                {
                    w.Write(sessionId);
                    w.Write(client.Id);
                    w.WriteBytes(client.Key);
                    w.Write(false); // Gözetimsiz erişim lisans ister; bu sunucu lisans vermez.
                    w.Write(false); // İzleyici lisanslı değil.
                }));
                break;
            }
            case PacketType.ConnectResponse:
            {
                var sessionId = r.ReadGuid();
                var accept = r.ReadBoolean();
                var reason = r.ReadString();
                Request? request;
                lock (_lock)
                {
                    if (!_requests.TryGetValue(sessionId, out request) || request.Host != client) break;
                    _requests.Remove(sessionId);
                    if (accept) _sessions[sessionId] = new Pair();
                }
                if (accept)
                {
                    _ = ExpireAsync(sessionId);
                    await TrySendAsync(request.Viewer, PacketType.ConnectResult, PacketPayload.Build(w =>
                    {
                        w.Write(sessionId);
                        w.Write(true);
                        w.Write("");
                        w.WriteBytes(client.Key);
                    }));
                }
                else
                {
                    await TrySendAsync(request.Viewer, PacketType.ConnectResult,
                        Refusal(sessionId, reason.Length > 0 ? reason : "Karşı taraf bağlantıyı reddetti."));
                }
                break;
            }
            case PacketType.LicenseQuery:
                await client.Stream.SendAsync(PacketType.LicenseInfo, LicenseInfo(true, ""));
                break;
            case PacketType.LicenseActivate:
            case PacketType.LicenseTrial:
            case PacketType.LicenseRelease:
                await client.Stream.SendAsync(PacketType.LicenseInfo, LicenseInfo(false, NoLicenseServer));
                break;
            case PacketType.AdminCommand:
                var result = new AdminResult { Ok = false, Message = "Lisans sunucusu bu kurulumda yok; yönetici komutu işlenmedi." };
                await client.Stream.SendAsync(PacketType.AdminResult, PacketPayload.Build(w => w.Write(JsonSerializer.Serialize(result))));
                break;
        }
    }

    /// <summary>LicenseState alanlarıyla ücretsiz plan.</summary>
    private static byte[] LicenseInfo(bool ok, string message)
    {
        var free = Plans.Free;
        var json = JsonSerializer.Serialize(new
        {
            Plan = free.Code,
            PlanName = free.Name,
            Company = "",
            Key = "",
            Expires = (DateTime?)null,
            free.Sessions,
            free.AddressBook,
            free.HistoryDays,
            free.Users,
            UsersUsed = 0,
            free.UnattendedHosts,
            UnattendedHostsUsed = 0,
            TrialAvailable = true,
            Ok = ok,
            Message = message,
        });
        return PacketPayload.Build(w => w.Write(json));
    }

    // ---- Oturum bağlantısı ----

    private async Task JoinAsync(PacketStream stream, BinaryReader r)
    {
        var sessionId = r.ReadGuid();
        var role = r.ReadByte();
        Pair? pair;
        var second = false;
        lock (_lock)
        {
            if (role > 1 || !_sessions.TryGetValue(sessionId, out pair) || pair.Slots[role] is not null)
                pair = null;
            else
            {
                pair.Slots[role] = stream;
                second = pair.Slots[1 - role] is not null;
                if (second) _sessions.Remove(sessionId);
            }
        }
        if (pair is null)
        {
            await SendErrorAsync(stream, "Oturum bulunamadı.");
            return;
        }

        if (!second)
        {
            try { await pair.Paired.Task.WaitAsync(StepTimeout, _cts.Token); }
            catch (TimeoutException)
            {
                lock (_lock)
                {
                    if (!pair.Paired.Task.IsCompleted)
                    {
                        _sessions.Remove(sessionId); // Karşı taraf gelmedi; oturum düşer.
                        return;
                    }
                }
            }
            await pair.Done.Task; // Aktarımı ikinci gelen yürütür; bağlantı o bitene kadar açık kalır.
            return;
        }

        pair.Paired.TrySetResult();
        var host = pair.Slots[0]!.Stream;
        var viewer = pair.Slots[1]!.Stream;
        try
        {
            await PacketPayload.SendAsync(pair.Slots[0]!, PacketType.Joined);
            await PacketPayload.SendAsync(pair.Slots[1]!, PacketType.Joined);
            var up = viewer.CopyToAsync(host, _cts.Token);
            var down = host.CopyToAsync(viewer, _cts.Token);
            await Task.WhenAny(up, down);
            host.Dispose();
            viewer.Dispose();
            try { await Task.WhenAll(up, down); } catch (Exception) { }
        }
        finally
        {
            host.Dispose();
            viewer.Dispose();
            pair.Done.TrySetResult();
        }
    }

    /// <summary>Kabul edilip katılınmayan oturum bir süre sonra silinir.</summary>
    private async Task ExpireAsync(Guid sessionId)
    {
        try { await Task.Delay(TimeSpan.FromSeconds(60), _cts.Token); }
        catch (OperationCanceledException) { return; }
        lock (_lock)
        {
            if (_sessions.TryGetValue(sessionId, out var pair) && pair.Slots.All(s => s is null))
                _sessions.Remove(sessionId);
        }
    }

    private static bool ProofValid(byte[] key, byte[] challenge, byte[] proof)
    {
        try
        {
            using var dsa = ECDsa.Create();
            dsa.ImportSubjectPublicKeyInfo(key, out _);
            return dsa.VerifyData((byte[])[.. RegisterLabel, .. challenge], proof, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException) { return false; }
    }

    /// <summary>Anahtarın kalıcı ID'si; ilk kayıtta rastgele 9 hane verilir ve ids.json'a yazılır.</summary>
    private string IdFor(byte[] key)
    {
        var fingerprint = CryptoUtil.Fingerprint(key);
        lock (_ids)
        {
            if (_ids.TryGetValue(fingerprint, out var id)) return id;
            do id = RandomNumberGenerator.GetInt32(100_000_000, 1_000_000_000).ToString();
            while (_ids.ContainsValue(id));
            _ids[fingerprint] = id;
            File.WriteAllText(_idsPath, JsonSerializer.Serialize(_ids, new JsonSerializerOptions { WriteIndented = true }));
            return id;
        }
    }

    public void Dispose()
    {
        if (_cts.IsCancellationRequested) return;
        _cts.Cancel();
        _listener.Stop();
        _udp.Dispose();
        foreach (var tcp in _connections.Keys)
            tcp.Dispose();
        _certificate.Dispose();
    }

    public ValueTask DisposeAsync()
    {
        Dispose();
        return ValueTask.CompletedTask;
    }
}
