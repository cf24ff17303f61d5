/*
 * Reads the command line and starts the app in one of four modes. The video benchmark runs
 * headless and exits before any other argument is parsed and before error logging is registered.
 * Agent mode runs an AgentHost with no window. Machine-settings mode needs an elevated process.
 * Otherwise the app opens the main window using that profile's log and settings.
 */
using System.Windows;
using RemoteDesk.App.Agent;
using RemoteDesk.App.Features;
using Forms = System.Windows.Forms;

namespace RemoteDesk.App;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Video kalite testi — pencere açmaz, headless
        if (e.Args.Length >= 2 && e.Args[0] == "--video-benchmark")
        {
            // The `Length >= 2` check guarantees that `e.Args[1]` exists. Any other arguments are
            // ignored in this mode.
            AppLog.Init("benchmark");
            Video.VideoBenchmark.Run(e.Args[1]);
            Shutdown();
            return;
        }

        var profile = "default";
        string? dataDir = null;
        var agentMode = false;
        var machineSettings = false;
        // Flags match case-insensitively and unknown arguments are skipped. For example,
        // `--profile test --agent` moves `i` past "test" with `++i`, giving profile "test" and
        // agent mode. A trailing `--profile` with no value fails `hasValue`, so "default" is kept.
        for (var i = 0; i < e.Args.Length; i++)
        {
            var a = e.Args[i];
            var hasValue = i + 1 < e.Args.Length;
            if (string.Equals(a, "--profile", StringComparison.OrdinalIgnoreCase) && hasValue)
                profile = e.Args[++i];
            else if (string.Equals(a, "--data", StringComparison.OrdinalIgnoreCase) && hasValue)
                dataDir = e.Args[++i];
            else if (string.Equals(a, "--agent", StringComparison.OrdinalIgnoreCase))
                agentMode = true;
            else if (string.Equals(a, "--machine-settings", StringComparison.OrdinalIgnoreCase))
                machineSettings = true;
        }

        // Registered before the mode branches so that agent, settings and UI failures all reach
        // AppLog. Messages are only written once a log path has been set.
        RegisterErrorLogging();

        if (agentMode)
        {
            // With no window to close, the process keeps running until `Shutdown` is called
            // explicitly.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            try
            {
                ClipboardMonitor.Initialize();
                var host = new AgentHost(dataDir);
                // Exit also fires after the `Shutdown(1)` in the catch, so `Stop` runs then too.
                Exit += (_, _) => host.Stop();
                host.Start();
            }
            catch (Exception ex)
            {
                AppLog.Write("Ajan başlatılamadı: " + ex);
                Shutdown(1);
            }
            return;
        }

        if (machineSettings)
        {
            if (!MachineSettingsWindow.IsElevated)
            {
                UcDialog.Warning(null, "Yönetici yetkisi gerekiyor", "Hizmet ayarlarını değiştirmek için yönetici olarak açın.");
                Shutdown(1);
                return;
            }
            // Closing the settings window ends the process.
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            var settingsWindow = new MachineSettingsWindow();
            MainWindow = settingsWindow;
            settingsWindow.Show();
            return;
        }

        // Must precede `Write`, which silently drops messages while no path is set.
        AppLog.Init(profile);
        AppLog.Write("Uygulama başlatıldı.");
        ClipboardMonitor.Initialize();

        var window = new MainWindow(AppSettings.Load(profile));
        MainWindow = window;
        window.Show();
    }

    private void RegisterErrorLogging()
    {
        // Routes MachineSecurity's logging into the same log file.
        RemoteDesk.Shared.MachineSecurity.Log = AppLog.Write;
        DispatcherUnhandledException += (_, args) =>
            AppLog.Write("Beklenmeyen hata: " + args.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Write("Ölümcül hata: " + args.ExceptionObject);
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            AppLog.Write("Gözlenmeyen görev hatası: " + args.Exception.GetBaseException().Message);
            // Marks the task exception as observed after logging only its innermost message.
            args.SetObserved();
        };
    }
}
