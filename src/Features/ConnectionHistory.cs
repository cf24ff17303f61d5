using System.Text.Json;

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
    /// <summary>Klasör başına tek nesne; aynı dosyayı iki nesne yazmasın.</summary>
    private static readonly Dictionary<string, ConnectionHistory> Open =
        new(OperatingSystem.IsWindows() ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);

    private readonly string _path;
    /// <summary>En yeni başta.</summary>
    private readonly List<HistoryEntry> _entries;

    private ConnectionHistory(string folder)
    {
        _path = Path.Combine(folder, "history.json");
        try
        {
            _entries = File.Exists(_path) ? JsonSerializer.Deserialize<List<HistoryEntry>>(File.ReadAllText(_path)) ?? [] : [];
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            AppLog.Write("Bağlantı geçmişi okunamadı: " + ex.Message);
            _entries = [];
        }
    }

    public static ConnectionHistory For(string folder)
    {
        var full = Path.GetFullPath(folder);
        lock (Open)
        {
            if (!Open.TryGetValue(full, out var history))
                Open[full] = history = new ConnectionHistory(full);
            return history;
        }
    }

    /// <summary>Anlık kopya, en yeni başta.</summary>
    public IReadOnlyList<HistoryEntry> Entries
    {
        get { lock (_entries) return _entries.ToList(); }
    }

    public HistoryEntry Add(HistoryEntry entry)
    {
        lock (_entries)
        {
            _entries.Insert(0, entry);
            Save();
        }
        return entry;
    }

    /// <summary>Bitiş zamanı yoksa şimdiyi yazar.</summary>
    public void Finish(HistoryEntry entry)
    {
        lock (_entries)
        {
            entry.End ??= DateTime.Now;
            Save();
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_entries, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Write("Bağlantı geçmişi yazılamadı: " + ex.Message);
        }
    }
}
