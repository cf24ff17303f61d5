/*
 * Edits the machine-wide settings loaded through AppSettings.LoadMachine: the unattended-access
 * password and the clipboard and file transfer permissions. The constructor fills the check boxes
 * from the loaded values. Each button handler reloads the machine settings from disk before
 * changing them, so values the running service wrote in the meantime are kept. ShowPasswordState
 * runs after every password change so that the status text and the remove button match the
 * reloaded settings.
 */
using System.Security.Principal;
using System.Windows;

namespace RemoteDesk.App;

/// <summary>--machine-settings: makine ayarlarını (gözetimsiz şifre, pano/dosya) düzenler.</summary>
public sealed partial class MachineSettingsWindow : Window
{
    /// <summary>
    /// True when the current Windows identity is in the built-in Administrators role; the identity
    /// object is disposed after the check.
    /// </summary>
    public static bool IsElevated
    {
        get
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }

    private AppSettings _settings;

    public MachineSettingsWindow()
    {
        InitializeComponent();
        _settings = AppSettings.LoadMachine();
        AllowClipboardBox.IsChecked = _settings.AllowClipboard;
        AllowFileTransferBox.IsChecked = _settings.AllowFileTransfer;
        ShowPasswordState();
        Loaded += (_, _) => PasswordBox.Focus();
    }

    private void ShowPasswordState()
    {
        PasswordStateText.Text = _settings.HasPassword
            ? "Şifre ayarlı: şifreyi bilen, bu bilgisayara onay beklemeden bağlanabilir."
            : "Şifre ayarlı değil: hizmet, şifreyle gelen bağlantıları kabul etmez.";
        ClearPasswordButton.IsEnabled = _settings.HasPassword;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Kaydetmeden önce diskteki son hâl yeniden yüklenir; çalışan hizmetin yazdıkları (kimlik
        // anahtarı, sunucu parmak izi) ezilmesin. Reload kimlik anahtarını almadığı için yetmez.
        _settings = AppSettings.LoadMachine();
        // An empty password box leaves the stored password as it is; removing the password goes
        // through the separate remove button.
        if (PasswordBox.Password.Length > 0)
            _settings.SetPassword(PasswordBox.Password);
        _settings.AllowClipboard = AllowClipboardBox.IsChecked == true;
        _settings.AllowFileTransfer = AllowFileTransferBox.IsChecked == true;
        _settings.Save();
        PasswordBox.Clear();
        ShowPasswordState();
        UcDialog.Info(this, "Kaydedildi", "Çalışan UçDesk hizmeti yeni ayarları birkaç saniye içinde kullanmaya başlar.");
    }

    private void ClearPassword_Click(object sender, RoutedEventArgs e)
    {
        if (!UcDialog.Confirm(this, "Şifre kaldırılsın mı?",
                "Hizmet artık şifreyle gelen bağlantıları kabul etmez.", "Kaldır", "Vazgeç", danger: true))
            return;
        _settings = AppSettings.LoadMachine();
        _settings.SetPassword("");
        ShowPasswordState();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
