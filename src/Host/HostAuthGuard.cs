/*
 * Counts failed password attempts per viewer and across all viewers within a sliding ten-minute
 * window, and reports when either limit is reached. Callers check IsBlocked before verifying a
 * password, then call RecordFailure or RecordSuccess. Every member takes the same lock.
 */
namespace RemoteDesk.App.Host;

/// <summary>
/// Karşı tarafın şifre denemelerini sınırlar: 10 dakika içinde bağlanan başına 5,
/// toplamda 20 hatalı denemeden sonra şifreyle giriş geçici olarak kapatılır.
/// </summary>
public sealed class HostAuthGuard
{
    private const int MaxFailuresPerViewer = 5;
    private const int MaxFailuresGlobal = 20;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);
    private readonly Dictionary<string, List<DateTime>> _failuresByViewer = new();
    private readonly List<DateTime> _globalFailures = new();
    private readonly object _lock = new();

    /// <summary>
    /// Expired entries are pruned only here, so the lists grow between checks. The global limit is
    /// checked first: 20 recent failures from any mix of viewers block everyone. The reason is
    /// empty when nothing is blocked.
    /// </summary>
    public bool IsBlocked(string viewerId, out string reason)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            Prune(now);

            if (_globalFailures.Count >= MaxFailuresGlobal)
            {
                reason = "Çok fazla hatalı şifre denemesi. Şifreyle giriş geçici olarak kapatıldı.";
                return true;
            }

            if (_failuresByViewer.TryGetValue(viewerId, out var list) && list.Count >= MaxFailuresPerViewer)
            {
                reason = "Çok fazla hatalı şifre denemesi. Lütfen daha sonra tekrar deneyin.";
                return true;
            }

            reason = "";
            return false;
        }
    }

    public void RecordFailure(string viewerId)
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            if (!_failuresByViewer.TryGetValue(viewerId, out var list))
                _failuresByViewer[viewerId] = list = new List<DateTime>();
            list.Add(now);
            _globalFailures.Add(now);
        }
    }

    /// <summary>
    /// Clears only this viewer's history. Its failures still count toward the global limit until
    /// they age out.
    /// </summary>
    public void RecordSuccess(string viewerId)
    {
        lock (_lock)
        {
            _failuresByViewer.Remove(viewerId);
        }
    }

    /// <summary>
    /// A failure is dropped once it is strictly older than Window, and a viewer with none left is
    /// removed. The keys are copied to a list because entries are removed during the loop.
    /// </summary>
    private void Prune(DateTime now)
    {
        _globalFailures.RemoveAll(t => now - t > Window);
        foreach (var key in _failuresByViewer.Keys.ToList())
        {
            var list = _failuresByViewer[key];
            list.RemoveAll(t => now - t > Window);
            if (list.Count == 0) _failuresByViewer.Remove(key);
        }
    }
}
