namespace RemoteDesk.App.Features;

public sealed class HistoryEntry
{
    public DateTime Start { get; set; }
    public DateTime? End { get; set; }
    public bool Incoming { get; set; }
    public string PeerId { get; set; } = "";
    public string Method { get; set; } = "";
    public string Failure { get; set; } = "";
}

/// <summary>Bir profil klasörünün bağlantı geçmişi; klasörde bir dosya olarak tutulur.</summary>
public sealed class ConnectionHistory
{
    public static ConnectionHistory For(string folder) => throw new NotImplementedException();
    public IReadOnlyList<HistoryEntry> Entries => throw new NotImplementedException();
    public HistoryEntry Add(HistoryEntry entry) => throw new NotImplementedException();
    public void Finish(HistoryEntry entry) => throw new NotImplementedException();
}
