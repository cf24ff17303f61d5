using System.Net;
using System.Net.Sockets;
using System.Text;

namespace RemoteDesk.App.Net;

/// <summary>
/// Sunucunun UDP portuna sorarak bu soketin dışarıdan görünen adresini öğrenir.
/// İstek ASCII "RDSTUN"; sunucu gönderenin gördüğü adresle ASCII "ip|port" cevabı verir.
/// </summary>
public static class StunClient
{
    private static readonly byte[] Request = Encoding.ASCII.GetBytes("RDSTUN");
    private static readonly TimeSpan ReplyTimeout = TimeSpan.FromSeconds(1.5);

    /// <summary>Cevap gelmezse (iki deneme) ya da okunamazsa null.</summary>
    public static async Task<IPEndPoint?> QueryAsync(Socket udp, string host, int port, CancellationToken ct)
    {
        try
        {
            if (!IPAddress.TryParse(host, out var address))
                address = (await Dns.GetHostAddressesAsync(host, AddressFamily.InterNetwork, ct)).FirstOrDefault();
            if (address is null) return null;
            var server = new IPEndPoint(address, port);
            var buffer = new byte[128];
            for (var attempt = 0; attempt < 2; attempt++)
            {
                await udp.SendToAsync(Request, SocketFlags.None, server, ct);
                using var wait = CancellationTokenSource.CreateLinkedTokenSource(ct);
                wait.CancelAfter(ReplyTimeout);
                try
                {
                    while (true)
                    {
                        var reply = await udp.ReceiveFromAsync(buffer, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), wait.Token);
                        // Başka yerden gelen (ör. delme) paketleri atlanır.
                        if (!server.Equals(reply.RemoteEndPoint)) continue;
                        var parts = Encoding.ASCII.GetString(buffer, 0, reply.ReceivedBytes).Split('|');
                        if (parts.Length == 2 && IPAddress.TryParse(parts[0], out var ip) &&
                            int.TryParse(parts[1], out var mappedPort) && mappedPort is > 0 and <= ushort.MaxValue)
                            return new IPEndPoint(ip, mappedPort);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { } // Zaman aşımı: bir kez daha sor.
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException) { }
        return null;
    }
}
