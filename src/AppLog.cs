/*
 * Appends timestamped lines to log.txt in a chosen folder. `Init` or `InitFolder` must run first,
 * and a lock serializes appends across threads.
 */
namespace RemoteDesk.App;

public static class AppLog
{
    /// <summary>
    /// 5 MiB (5,242,880 bytes). This is checked only in `InitFolder`, so a file can outgrow it
    /// during one run. A larger log becomes log.txt.old, replacing any earlier one.
    /// </summary>
    private const long MaxSize = 5 * 1024 * 1024;
    private static readonly object Lock = new();
    private static string? _path;

    public static void Init(string profile)
    {
        var dir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "UcDesk", profile);
        InitFolder(dir);
    }

    public static void InitFolder(string dir)
    {
        Directory.CreateDirectory(dir);
        _path = Path.Combine(dir, "log.txt");
        try
        {
            if (File.Exists(_path) && new FileInfo(_path).Length > MaxSize)
                File.Move(_path, _path + ".old", true);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// IO errors are swallowed so that logging never throws to callers.
    /// </summary>
    public static void Write(string message)
    {
        if (_path is null) return;
        try
        {
            lock (Lock)
                File.AppendAllText(_path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}{Environment.NewLine}");
        }
        catch (IOException) { }
    }
}
