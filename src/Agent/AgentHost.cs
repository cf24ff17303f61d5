using System.Security.Cryptography;
using System.Windows.Threading;
using RemoteDesk.App.Features;
using RemoteDesk.App.Host;
using RemoteDesk.App.Net;
using RemoteDesk.Shared;

namespace RemoteDesk.App.Agent;

/// <summary>--agent: penceresiz, makine ayarlarıyla gözetimsiz host.</summary>
public sealed class AgentHost
{
    private readonly AppSettings _settings;
    private readonly ECDsa _identity;
    private readonly ServerConnection _server;
    private readonly HostChats _chats;
    private readonly HostEngine _engine;
    /// <summary>--machine-settings ayarları kaydedince dosyanın yazılma zamanı değişir; bu zamanlayıcı onu yakalar.</summary>
    private readonly DispatcherTimer _reloadTimer = new() { Interval = TimeSpan.FromSeconds(3) };
    private DateTime _lastWrite;

    public AgentHost(string? dataDir)
    {
        _settings = dataDir is null ? AppSettings.LoadMachine() : AppSettings.LoadFromFolder(dataDir, "agent");
        // App.OnStartup bu yolda AppLog.Init çağırmaz; günlük ayar klasörüne yazılır.
        AppLog.InitFolder(_settings.Folder);
        var system = MachineSecurity.IsSystem;
        AppLog.Write($"Ajan başlatılıyor ({(system ? "SYSTEM" : Environment.UserName)}, {_settings.Folder}).");

        _identity = _settings.LoadOrCreateIdentity();
        _server = new ServerConnection(_settings, _identity);
        // SYSTEM olarak gelen dosyalar konsol kullanıcısının İndirilenler klasörüne gider.
        Func<string> downloadFolder = system
            ? () => ConsoleUser.DownloadFolder() ?? _settings.EffectiveDownloadFolder
            : () => _settings.EffectiveDownloadFolder;
        _chats = new HostChats(downloadFolder, localFileAccess: false);
        _engine = new HostEngine(_settings, _identity, _server, new AgentUi(_chats, system), new HostOptions
        {
            AsUser = system ? ConsoleUser.Run : null!,
            DownloadFolder = downloadFolder,
            // SYSTEM olarak çalışırken dosyalar yalnız konsolda oturum açmış bir kullanıcı varken alınır.
            FilesAvailable = () => _settings.AllowFileTransfer && (!system || ConsoleUser.LoggedOn),
        });
        _engine.Refuse = () => LicenseState.RefuseSession(_engine.Sessions.Count)!;

        _reloadTimer.Tick += (_, _) => ReloadIfChanged();
    }

    public void Start()
    {
        _lastWrite = _settings.LastWriteUtc;
        _server.Start();
        _reloadTimer.Start();
    }

    public void Stop()
    {
        _reloadTimer.Stop();
        _engine.StopAll();
        _chats.CloseAll();
        _server.Dispose();
        AppLog.Write("Ajan durduruldu.");
    }

    /// <summary>Başka bir süreç (makine ayarları penceresi) dosyayı yazdıysa ayarları yeniden okur.</summary>
    private void ReloadIfChanged()
    {
        var write = _settings.LastWriteUtc;
        if (write == _lastWrite) return;
        _lastWrite = write;
        _settings.Reload();
        AppLog.Write("Ayarlar yeniden okundu.");
    }
}
