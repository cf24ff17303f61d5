/*
 * End-to-end tests of FileTransfers, with two instances joined over the loopback pair from
 * CommonTests. Each side gets callbacks for its download folder, whether transfers are allowed and
 * whether clipboard sharing is on. It records every Changed notification in a list, and a
 * background loop feeds each received packet to HandleAsync. Tests start a transfer and then poll
 * that list with FinalAsync until a Completed or Failed state appears.
 */
using RemoteDesk.App.Features;
using RemoteDesk.Common.Protocol;
using Xunit;

namespace RemoteDesk.Tests;

public class FileTransferTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, since xUnit builds a new instance per test. Dispose
    /// deletes the folder recursively, including any received files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("ucdesk-ft").FullName;
    private string Inbox => Path.Combine(_dir, "gelen");

    public void Dispose() => Directory.Delete(_dir, true);

    private sealed record Side(FileTransfers Files, List<TransferInfo> Events)
    {
        /// <summary>Son bildirim (skip dışındaki bir aktarımın) bitiş durumu olana kadar bekler.</summary>
        public async Task<TransferInfo> FinalAsync(Guid skip = default)
        {
            // Polls up to 200 times at 25 ms, about five seconds. The lock is needed because
            // Changed fires on the transfer threads. The skip argument lets a second transfer
            // ignore the final event left by the first.
            for (var i = 0; i < 200; i++)
            {
                lock (Events)
                    if (Events.LastOrDefault() is { State: TransferState.Completed or TransferState.Failed } last && last.Id != skip)
                        return last;
                await Task.Delay(25);
            }
            throw new TimeoutException();
        }
    }

    /// <summary>İki FileTransfers, her biri kendi okuma döngüsüyle.</summary>
    private async Task<(Side Sender, Side Receiver)> ConnectAsync(bool receiverAvailable = true, bool receiverClipboard = true)
    {
        var (a, b) = await CommonTests.PairAsync();
        Side Make(PacketStream s, string folder, bool available, bool clipboard = true)
        {
            // The lambdas capture folder, available and clipboard, so FileTransfers reads the
            // values the test chose each time it asks.
            var side = new Side(new FileTransfers(s, () => folder, () => available, () => clipboard), []);
            side.Files.Changed += info => { lock (side.Events) side.Events.Add(info); };
            _ = Task.Run(async () =>
            {
                // The loop only ends when ReceiveAsync or HandleAsync throws, for example when the
                // connection closes. The catch swallows that so the abandoned task raises nothing.
                try { while (true) await side.Files.HandleAsync(await s.ReceiveAsync()); }
                catch { }
            });
            return side;
        }
        return (Make(a, Path.Combine(_dir, "gonderen"), true), Make(b, Inbox, receiverAvailable, receiverClipboard));
    }

    private string MakeFile(string name, int size)
    {
        var path = Path.Combine(_dir, name);
        // Each byte is i*7 truncated to a byte, so content is not all one value. For example, i=40
        // gives 280, stored as 24.
        File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7)).ToArray());
        return path;
    }

    [Fact]
    public async Task FileCrosses_IntoDownloadFolder_WithoutOverwritingSameName()
    {
        var (sender, receiver) = await ConnectAsync();
        var path = MakeFile("rapor.pdf", 150_000);

        await sender.Files.SendFileAsync(path);
        var first = await receiver.FinalAsync();
        Assert.Equal(TransferState.Completed, (await sender.FinalAsync()).State);
        Assert.Equal(TransferState.Completed, first.State);
        Assert.Equal(Path.Combine(Inbox, "rapor.pdf"), first.Message);
        Assert.Equal(File.ReadAllBytes(path), File.ReadAllBytes(first.Message));
        Assert.Contains(sender.Events, e => e.State == TransferState.Waiting);

        // Sending the same name again must not overwrite the first file. The receiver stores it as
        // "rapor (1).pdf", leaving two files in the folder.
        await sender.Files.SendFileAsync(path);
        var second = await receiver.FinalAsync(skip: first.Id);
        Assert.Equal(Path.Combine(Inbox, "rapor (1).pdf"), second.Message);
        Assert.Equal(2, Directory.GetFiles(Inbox).Length);
    }

    [Fact]
    public async Task CancelledTransfer_FailsOnBothSides_AndLeavesNoPartialFile()
    {
        var (sender, receiver) = await ConnectAsync();
        // This handler is added after the one from ConnectAsync. It cancels as soon as the sender
        // reports Running, so the cancel lands mid-transfer.
        sender.Files.Changed += info =>
        {
            if (info.State == TransferState.Running) sender.Files.Cancel(info.Id);
        };

        await sender.Files.SendFileAsync(MakeFile("buyuk.bin", 300_000));
        var mine = await sender.FinalAsync();
        var theirs = await receiver.FinalAsync();

        Assert.Equal((TransferState.Failed, "İptal edildi."), (mine.State, mine.Message));
        Assert.Equal(TransferState.Failed, theirs.State);
        Assert.Contains(receiver.Events, e => e.State == TransferState.Running);
        Assert.Empty(Directory.GetFiles(Inbox));
    }

    [Fact]
    public async Task UnavailableReceiver_RefusesWithReason()
    {
        var (sender, receiver) = await ConnectAsync(receiverAvailable: false);

        await sender.Files.SendFileAsync(MakeFile("not.txt", 10));
        var mine = await sender.FinalAsync();

        Assert.Equal((TransferState.Failed, "Karşı tarafta dosya aktarımı kapalı."), (mine.State, mine.Message));
        Assert.Equal(TransferState.Failed, (await receiver.FinalAsync()).State);
        // A refused transfer never creates the receiver's folder.
        Assert.False(Directory.Exists(Inbox));
    }

    [Fact]
    public async Task ClipboardOffer_RefusedUnsavedWhenReceiverClipboardIsOff_PlainFileStillCrosses()
    {
        var (sender, receiver) = await ConnectAsync(receiverClipboard: false);
        var path = MakeFile("kopya.txt", 10);

        await sender.Files.SendFileAsync(path, clipboard: true);
        var mine = await sender.FinalAsync();
        Assert.Equal((TransferState.Failed, "Karşı tarafta pano paylaşımı kapalı."), (mine.State, mine.Message));
        // A clipboard offer is refused before anything is saved. The plain send of the same file
        // afterwards shows that only clipboard offers are blocked.
        Assert.False(Directory.Exists(Inbox));

        await sender.Files.SendFileAsync(path);
        Assert.Equal(TransferState.Completed, (await receiver.FinalAsync()).State);
    }
}
