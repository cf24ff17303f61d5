using RemoteDesk.App.Features;

namespace RemoteDesk.App.Host;

/// <summary>
/// Misafir motorunun seçenekleri — bağımlılıklar dışarıdan verilir.
/// </summary>
public sealed class HostOptions
{
    /// <summary>
    /// Left null unless set. HostEngine hands these options to every HostSession.
    /// </summary>
    public Action<Action> AsUser { get; init; }

    /// <summary>Gelen dosyaların kaydedileceği klasör.</summary>
    public Func<string> DownloadFolder { get; init; }

    /// <summary>Dosya aktarımının kullanılabilir olup olmadığını söyler.</summary>
    public Func<bool> FilesAvailable { get; init; }
}
