using System.Net;
using System.Net.Sockets;

namespace RemoteDesk.App.Net;

/// <summary>Sunucunun UDP portuna sorarak bu soketin dışarıdan görünen adresini öğrenir.</summary>
public static class StunClient
{
    public static Task<IPEndPoint?> QueryAsync(Socket udp, string host, int port, CancellationToken ct) => throw new NotImplementedException();
}
