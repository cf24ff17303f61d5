/*
 * Immutable record holding one transfer's direction, size, progress count, state and message.
 */
namespace RemoteDesk.App.Features
{
    public sealed record TransferInfo(
        Guid Id, string Name, bool Outgoing, long Size, long Done,
        TransferState State, string Message, bool Clipboard = false);
}
