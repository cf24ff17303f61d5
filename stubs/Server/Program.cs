// Stand-in for the rendezvous/relay and licence server: a console program on 127.0.0.1.
// Usage: dotnet run --project stubs/Server -- <port> <dataFolder>   (Ctrl+C ends it)
using RemoteDesk.Server;

if (args.Length != 2 || !int.TryParse(args[0], out var port) || port is < 0 or > 65535)
{
    Console.Error.WriteLine("Kullanım: RemoteDesk.Server <port> <veri klasörü>");
    return 1;
}

await using var server = await RelayServer.StartAsync(port, args[1]);
Console.WriteLine($"Sunucu 127.0.0.1:{server.Port} üzerinde dinliyor (TCP+TLS, UDP); veri: {Path.GetFullPath(args[1])}");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await stop.Task;
return 0;
