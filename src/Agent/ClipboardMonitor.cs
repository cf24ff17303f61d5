namespace RemoteDesk.App.Agent;

/// <summary>Pano değişikliklerini dinler; oturumlar Changed ile haber alır.</summary>
public static class ClipboardMonitor
{
    /// <summary>Başlangıçta UI iş parçacığında bir kez çağrılır.</summary>
    public static void Initialize() => throw new NotImplementedException();
    public static event Action? Changed;
}
