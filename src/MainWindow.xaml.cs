/*
 * The main window creates the server connection, the host engine and the host-side chat windows in
 * its constructor, all sharing one identity key, and acts as the engine's IHostUi so that sessions
 * starting and ending refresh its lists. It also drives the viewer side: the ID box, the recent
 * list and the address book all lead to Connect, which hands the work to RemoteWindow. Settings
 * edits go straight to the shared AppSettings instance. Server status and license events can
 * arrive off the UI thread, so they go through the Dispatcher before any control is touched.
 * Closing stops the engine and the chats, then disposes the server connection.
 */
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using RemoteDesk.App.Features;
using RemoteDesk.App.Host;
using RemoteDesk.App.Net;
using RemoteDesk.Common.Protocol;

namespace RemoteDesk.App;

/// <summary>
/// Ana pencere: bu bilgisayarın ID'si ve gelen bağlantılar (host), başka bir ID'ye bağlanma,
/// son bağlantılar, adres defteri ve bağlantı geçmişi (izleyici). Host motorunun yüzü de budur.
/// </summary>
public sealed partial class MainWindow : Window, IHostUi
{
    /// <summary>
    /// OnlineBrush and OfflineBrush colour the server status dot; ErrorBrush and MutedBrush colour
    /// the status line, and MutedBrush also colours list detail text.
    /// </summary>
    private static readonly Brush OnlineBrush = new SolidColorBrush(Color.FromRgb(0x16, 0xA3, 0x4A));
    private static readonly Brush OfflineBrush = new SolidColorBrush(Color.FromRgb(0x94, 0xA3, 0xB8));
    private static readonly Brush ErrorBrush = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));
    private static readonly Brush MutedBrush = new SolidColorBrush(Color.FromRgb(0x64, 0x74, 0x8B));

    private readonly AppSettings _settings;
    private readonly ECDsa _identity;
    private readonly ServerConnection _server;
    private readonly HostChats _chats;
    private readonly HostEngine _engine;

    public MainWindow(AppSettings settings)
    {
        InitializeComponent();
        _settings = settings;
        // Only profiles other than "default" are named in the title bar.
        if (settings.Profile != "default") Title = "UçDesk – " + settings.Profile;

        // The same identity key is used for server registration, for the host engine and later for
        // outgoing viewer connections.
        _identity = settings.LoadOrCreateIdentity();
        _server = new ServerConnection(settings, _identity);
        _chats = new HostChats(() => settings.EffectiveDownloadFolder, localFileAccess: true);
        // Seçeneksiz HostSession indirme klasörünü ve dosya izniyle bu ayarları kullanır.
        _engine = new HostEngine(settings, _identity, _server, this);
        // The lambda reads _engine.Sessions.Count each time it is invoked, so the license check
        // always sees the number of sessions open at that moment.
        _engine.Refuse = () => LicenseState.RefuseSession(_engine.Sessions.Count)!;

        AllowClipboardBox.IsChecked = settings.AllowClipboard;
        AllowFileTransferBox.IsChecked = settings.AllowFileTransfer;
        ShowPasswordState();
        ShowLicense();
        RefreshSessions();
        RefreshRecent();
        RefreshAddressBook();
        RefreshHistory();

        // Sunucu olayları arka plan iş parçacığından gelebilir.
        _server.StatusChanged += () => Dispatcher.InvokeAsync(ShowServerStatus);
        LicenseState.Changed += OnLicenseChanged;
        // Status is shown once before Start, so the ID, the dot and the text have values before
        // the first StatusChanged event arrives.
        ShowServerStatus();
        _server.Start();

        // İzleyici son bağlantılara ve geçmişe yazar; pencereye dönüldüğünde listeler tazelenir.
        Activated += (_, _) => { RefreshRecent(); RefreshHistory(); };
        PreviewKeyDown += (_, e) =>
        {
            // Ctrl+Shift+Y opens the admin window over the same server connection; marking the key
            // handled keeps the focused control from receiving it.
            if (e.Key == Key.Y && Keyboard.Modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            {
                e.Handled = true;
                AdminWindow.Open(this, _server);
            }
        };
        Closing += (_, _) =>
        {
            // LicenseState.Changed is static, so without this unsubscription it would keep
            // calling, and keeping alive, a closed window.
            LicenseState.Changed -= OnLicenseChanged;
            _engine.StopAll();
            _chats.CloseAll();
            _server.Dispose();
        };
    }

    // ---- IHostUi ----

    void IHostUi.SessionStarted(HostSession session)
    {
        _chats.Attach(session);
        RefreshSessions();
    }

    void IHostUi.SessionEnded(HostSession session)
    {
        _chats.Ended(session);
        RefreshSessions();
        // History is reloaded together with the session rows, so the list reflects the end of the
        // session.
        RefreshHistory();
    }

    void IHostUi.Status(string message, bool error)
    {
        // Logging happens on the calling thread; the status line is updated through InvokeAsync,
        // so this may be called from any thread.
        AppLog.Write(message);
        Dispatcher.InvokeAsync(() => SetStatus(message, error));
    }

    Task<bool?> IHostUi.AskApprovalAsync(string viewerId, string verificationCode)
    {
        // Simge durumundaki pencereye bağlı iletişim kutusu görünmez; o zaman sahipsiz açılır.
        var owner = WindowState == WindowState.Minimized ? null : this;
        // The approval dialog runs synchronously, and the returned task is already completed with
        // its result, which may be null.
        return Task.FromResult<bool?>(UcDialog.AskConnection(owner, IdFormat.Pretty(viewerId), verificationCode, topmost: true));
    }

    // ---- Bu bilgisayar ----

    private void ShowServerStatus()
    {
        // Before registration the server ID is empty and a dash is shown in its place.
        OwnIdText.Text = string.IsNullOrEmpty(_server.Id) ? "—" : IdFormat.Pretty(_server.Id);
        OnlineDot.Fill = _server.IsOnline ? OnlineBrush : OfflineBrush;
        ServerStatusText.Text = _server.StatusText;
    }

    private void SetStatus(string message, bool error)
    {
        StatusLine.Text = message;
        StatusLine.Foreground = error ? ErrorBrush : MutedBrush;
    }

    private void ShowPasswordState() => PasswordStateText.Text = _settings.HasPassword
        ? "Şifre ayarlı: şifreyi bilen, onayınızı beklemeden bağlanabilir (Kurumsal lisans gerekir). Boş kaydederseniz şifre kaldırılır."
        : "Şifre ayarlı değil: her bağlantı için onayınız istenir.";

    private void SavePassword_Click(object sender, RoutedEventArgs e) => SavePassword();

    private void HostPasswordBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; SavePassword(); }
    }

    private void SavePassword()
    {
        var password = HostPasswordBox.Password;
        // An empty box with no stored password does nothing. An empty box with a stored password
        // asks for confirmation and then stores the empty password. Any other text replaces the
        // stored password. The box is cleared in both saving cases.
        if (password.Length == 0)
        {
            if (!_settings.HasPassword) return;
            if (!UcDialog.Confirm(this, "Şifre kaldırılsın mı?",
                    "Gözetimsiz erişim kapanır; her bağlantı için onayınız istenir.", "Kaldır", "Vazgeç"))
                return;
        }
        _settings.SetPassword(password);
        HostPasswordBox.Clear();
        ShowPasswordState();
        SetStatus(password.Length == 0 ? "Gözetimsiz erişim şifresi kaldırıldı." : "Gözetimsiz erişim şifresi kaydedildi.", false);
    }

    /// <summary>
    /// Both check boxes are read on every click, so a click on either one saves the full pair of
    /// permissions.
    /// </summary>
    private void Permission_Click(object sender, RoutedEventArgs e)
    {
        _settings.AllowClipboard = AllowClipboardBox.IsChecked == true;
        _settings.AllowFileTransfer = AllowFileTransferBox.IsChecked == true;
        _settings.Save();
    }

    /// <summary>
    /// The rows are rebuilt from scratch out of _engine.Sessions, and each button's handler
    /// captures its own session. The buttons are docked right and added before the ID text, so the
    /// text, as the last child of the DockPanel, fills the remaining width.
    /// </summary>
    private void RefreshSessions()
    {
        SessionsPanel.Children.Clear();
        foreach (var session in _engine.Sessions)
        {
            var row = new DockPanel { Margin = new Thickness(0, 3, 0, 3) };
            var end = new Button { Content = "Bitir", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            end.Click += (_, _) => session.Stop();
            var chat = new Button { Content = "Sohbet", Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
            chat.Click += (_, _) => _chats.For(session).ShowAndActivate();
            DockPanel.SetDock(end, Dock.Right);
            DockPanel.SetDock(chat, Dock.Right);
            row.Children.Add(end);
            row.Children.Add(chat);
            row.Children.Add(new TextBlock { Text = session.ViewerIdPretty, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
            SessionsPanel.Children.Add(row);
        }
        NoSessionsText.Visibility = _engine.Sessions.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Lisans, yasal metinler ----

    private void OnLicenseChanged() => Dispatcher.InvokeAsync(() =>
    {
        // The address book count and the history range both depend on license limits, so they are
        // refreshed along with the plan name. The whole refresh is queued because
        // LicenseState.Update is called from the server read loop.
        ShowLicense();
        RefreshAddressBook();
        RefreshHistory();
    });

    private void ShowLicense()
        => PlanText.Text = string.IsNullOrEmpty(LicenseState.Current.PlanName) ? "—" : LicenseState.Current.PlanName;

    private void License_Click(object sender, RoutedEventArgs e) => LicenseWindow.Show(this, _server);

    /// <summary>
    /// Each hyperlink's Tag holds the name of a LegalWindow.Doc member; Enum.Parse throws when the
    /// name does not match one.
    /// </summary>
    private void Legal_Click(object sender, RoutedEventArgs e)
        => LegalWindow.Show(Enum.Parse<LegalWindow.Doc>((string)((Hyperlink)sender).Tag), this);

    // ---- Uzak bilgisayara bağlan ----

    private void Connect_Click(object sender, RoutedEventArgs e) => Connect(IdBox.Text);

    private void ConnectBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter) { e.Handled = true; Connect(IdBox.Text); }
    }

    /// <summary>ID kutusundaki ya da listeden seçilen ID'ye, şifre kutusundaki şifreyle bağlanır.</summary>
    private void Connect(string text)
    {
        // On an invalid ID, TryParseId has already warned the user, so this method only returns.
        if (!TryParseId(text, out var id)) return;
        // The server ID is empty until registration, and a parsed ID is never empty, so before
        // registration this check never matches.
        if (id == _server.Id)
        {
            UcDialog.Warning(this, "Kendi ID'niz", "Bu bilgisayarın kendi ID'sine bağlanılamaz.");
            return;
        }
        IdBox.Text = IdFormat.Pretty(id);
        var password = ConnectPasswordBox.Password;
        ConnectPasswordBox.Clear();
        try
        {
            // RemoteWindow.Connect opens the window and runs the session in the background, which
            // reports its own connection failures; this catch only covers errors thrown while
            // starting. The password box was cleared just above, so the password does not stay in
            // the control.
            RemoteWindow.Connect(this, _server, _settings, _identity, id, password);
        }
        catch (Exception ex)
        {
            AppLog.Write("Bağlantı başlatılamadı: " + ex);
            UcDialog.Error(this, "Bağlanılamadı", ex.Message);
        }
        // RemoteWindow.Connect adds the ID to the recent connections before opening the window, so
        // the list is reloaded here.
        RefreshRecent();
    }

    /// <summary>Boşlukları atar; geriye yalnız rakam kalmalıdır.</summary>
    private bool TryParseId(string text, out string id)
    {
        // Only spaces are removed. For example, "123 456 789" becomes "123456789" and passes,
        // while "12-34" or an empty box fails with a warning and puts focus back on the ID box.
        id = text.Replace(" ", "");
        if (id.Length > 0 && id.All(char.IsAsciiDigit)) return true;
        UcDialog.Warning(this, "Geçersiz ID", "Bağlanmak istediğiniz bilgisayarın ID'sini yazın (yalnızca rakamlar).");
        IdBox.Focus();
        return false;
    }

    /// <summary>
    /// Builds a two-line list item, a bold title over a smaller muted detail, and stores the source
    /// object in Tag so that the double-click and button handlers can get it back.
    /// </summary>
    private static ListBoxItem Row(string title, string detail, object tag) => new()
    {
        Tag = tag,
        Padding = new Thickness(6, 4, 6, 4),
        Content = new StackPanel
        {
            Children =
            {
                new TextBlock { Text = title, FontWeight = FontWeights.SemiBold },
                new TextBlock { Text = detail, FontSize = 11.5, Foreground = MutedBrush, TextWrapping = TextWrapping.Wrap },
            },
        },
    };

    private void RefreshRecent()
    {
        RecentList.Items.Clear();
        foreach (var recent in _settings.RecentConnections)
        {
            // If the address book has an alias for the ID, the first matching entry's alias is
            // shown before the last-connected time.
            var alias = _settings.AddressBook.FirstOrDefault(a => a.Id == recent.Id)?.Alias;
            var detail = recent.LastConnected.ToString("dd.MM.yyyy HH:mm");
            RecentList.Items.Add(Row(IdFormat.Pretty(recent.Id),
                string.IsNullOrEmpty(alias) ? detail : alias + " · " + detail, recent));
        }
    }

    private void RecentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (RecentList.SelectedItem is ListBoxItem { Tag: RecentConnection recent })
            Connect(recent.Id);
    }

    private void RefreshAddressBook()
    {
        AddressList.Items.Clear();
        foreach (var entry in _settings.AddressBook)
        {
            var pretty = IdFormat.Pretty(entry.Id);
            AddressList.Items.Add(Row(string.IsNullOrEmpty(entry.Alias) ? pretty : entry.Alias, pretty, entry));
        }
        var max = LicenseState.Current.AddressBook;
        // int.MaxValue stands for an unlimited address book, which is shown as a plain count; any
        // other limit is shown as "count / max".
        AddressCountText.Text = max == int.MaxValue
            ? $"{_settings.AddressBook.Count} kayıt"
            : $"{_settings.AddressBook.Count} / {max} kayıt";
    }

    private void AddressList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (AddressList.SelectedItem is ListBoxItem { Tag: AddressEntry entry })
            Connect(entry.Id);
    }

    private void AddAddress_Click(object sender, RoutedEventArgs e)
    {
        if (!TryParseId(IdBox.Text, out var id)) return;
        // A duplicate ID is refused before the license limit is checked, so a full book still
        // reports the duplicate.
        if (_settings.AddressBook.Any(a => a.Id == id))
        {
            UcDialog.Info(this, "Zaten kayıtlı", IdFormat.Pretty(id) + " adres defterinizde var.");
            return;
        }
        var max = LicenseState.Current.AddressBook;
        // For example, with a limit of 10 and 10 entries already saved, an eleventh entry is
        // refused.
        if (_settings.AddressBook.Count >= max)
        {
            UcDialog.Warning(this, "Adres defteri dolu",
                $"Lisansınız adres defterinde en fazla {max} kayda izin veriyor. Daha fazlası için Lisans penceresinden paketinizi yükseltebilirsiniz.");
            return;
        }
        var alias = UcDialog.Prompt(this, "Adres defterine ekle", "Takma ad", "");
        // A null result means the prompt was cancelled. An empty alias is stored, and the pretty
        // ID is then shown as the title instead.
        if (alias is null) return;
        _settings.AddressBook.Add(new AddressEntry { Id = id, Alias = alias });
        _settings.Save();
        RefreshAddressBook();
        // The recent list is redrawn as well because its rows show address book aliases.
        RefreshRecent();
    }

    private void RenameAddress_Click(object sender, RoutedEventArgs e)
    {
        if (AddressList.SelectedItem is not ListBoxItem { Tag: AddressEntry entry }) return;
        var alias = UcDialog.Prompt(this, "Yeniden adlandır", "Takma ad", entry.Alias);
        if (alias is null) return;
        // Tag holds the same AddressEntry object that is in _settings.AddressBook, so assigning
        // Alias changes the stored list before Save.
        entry.Alias = alias;
        _settings.Save();
        RefreshAddressBook();
        RefreshRecent();
    }

    private void RemoveAddress_Click(object sender, RoutedEventArgs e)
    {
        if (AddressList.SelectedItem is not ListBoxItem { Tag: AddressEntry entry }) return;
        var name = string.IsNullOrEmpty(entry.Alias) ? IdFormat.Pretty(entry.Id) : entry.Alias;
        if (!UcDialog.Confirm(this, "Kayıt silinsin mi?", name + " adres defterinden silinecek.", "Sil", "Vazgeç", danger: true))
            return;
        _settings.AddressBook.Remove(entry);
        _settings.Save();
        RefreshAddressBook();
        RefreshRecent();
    }

    // ---- Bağlantı geçmişi ----

    private void RefreshHistory_Click(object sender, RoutedEventArgs e) => RefreshHistory();

    private void RefreshHistory()
    {
        // Sınırsız pakette gün sayısı int.MaxValue olabilir; AddDays taşmasın diye 100 yılla sınırlanır.
        var days = Math.Min(LicenseState.Current.HistoryDays, 36500);
        // For example, with HistoryDays set to 30, only entries that started in the last 30 days
        // are listed, newest first. Unlimited plans list the past 100 years and show no note.
        var since = DateTime.Now.AddDays(-days);
        HistoryList.Items.Clear();
        foreach (var entry in ConnectionHistory.For(_settings.Folder).Entries
                     .Where(h => h.Start > since).OrderByDescending(h => h.Start).ToList())
        {
            var title = (entry.Incoming ? "Gelen  " : "Giden  ") + IdFormat.Pretty(entry.PeerId);
            var detail = $"{entry.Start:dd.MM.yyyy HH:mm} · {entry.Method} · {Outcome(entry)}";
            HistoryList.Items.Add(Row(title, detail, entry));
        }
        HistoryNoteText.Text = days < 36500 ? $"Son {days} günün bağlantıları gösterilir (lisansınıza göre)." : "";
    }

    private static string Outcome(HistoryEntry entry)
    {
        // A recorded failure takes priority, and an entry with no end time is still running.
        // Otherwise the duration is shown as hours:minutes:seconds. For example, 1 h 5 min 9 s
        // gives "1:05:09", and 26 hours gives "26:00:00" because TotalHours does not wrap at a
        // day.
        if (!string.IsNullOrEmpty(entry.Failure)) return "Başarısız: " + entry.Failure;
        if (entry.End is not { } end) return "sürüyor";
        var d = end - entry.Start;
        return $"{(int)d.TotalHours}:{d:mm\\:ss}";
    }
}
