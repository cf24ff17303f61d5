using System.Collections.Concurrent;

namespace RemoteDesk.App.Host;

/// <summary>
/// İşleri sırayla kendi iş parçacığında çalıştıran kuyruk (giriş enjeksiyonu, STA pano erişimi).
/// Bir işin hatası günlüğe yazılır, kuyruk sürer.
/// </summary>
internal sealed class WorkerThread : IDisposable
{
    private readonly BlockingCollection<Action> _queue = new();
    private readonly string _name;

    public WorkerThread(string name, bool sta)
    {
        _name = name;
        var thread = new Thread(Run) { IsBackground = true, Name = name };
        if (sta) thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Dispose'dan sonra gelen işler sessizce bırakılır.</summary>
    public void Post(Action work)
    {
        try { _queue.Add(work); }
        catch (InvalidOperationException) { }
    }

    private void Run()
    {
        foreach (var work in _queue.GetConsumingEnumerable())
        {
            try { work(); }
            catch (Exception ex) { AppLog.Write($"{_name}: {ex.Message}"); }
        }
    }

    /// <summary>Kuyruktaki işler bittikten sonra iş parçacığı kapanır.</summary>
    public void Dispose() => _queue.CompleteAdding();
}
