/*
 * Provides an administrator window for listing and changing licenses on the server, where every
 * request is an AdminCommand serialized to JSON and signed locally with an ECDSA private key
 * loaded from a PEM file. Open loads the key and keeps at most one window open at a time. The
 * button handlers build commands and pass them through Send. Replies arrive through the
 * connection's AdminResult event and are handled in OnResult, which reloads the grid. Selecting a
 * grid row switches the lower form from creating a new license to editing the selected one.
 */
namespace RemoteDesk.App;

using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

using RemoteDesk.Common.Licensing;
using RemoteDesk.Common.Protocol;
using RemoteDesk.App.Net;

/// <summary>
/// Yönetici lisans kontrol ekranı. Yerel bilgisayarda yalnız özel anahtar ile imzalanmış komutlar üretir.
/// </summary>
public partial class AdminWindow : Window
{
    /// <summary>
    /// Read-only grid row that formats a LicenseRecord for display and keeps the record itself in
    /// L, so the handlers can reach the full data of the selected row.
    /// </summary>
    public sealed record Row(LicenseRecord L)
    {
        public string Key => L.Key;
        public string Company => L.Company;
        public string PlanName => Plans.Get(L.Plan).Name + (L.ExtraUsers > 0 ? $" +{L.ExtraUsers}" : "");
        public string Users => $"{L.Devices.Count}/{Fmt(L.Limits.Users)}";
        /// <summary>
        /// Counts only unattended hosts whose stored time is less than 90 days before now. For
        /// example, hosts last seen 10 and 120 days ago against a limit of 5 show as "1/5".
        /// </summary>
        public string Hosts => $"{L.UnattendedHosts.Count(h => DateTime.UtcNow - h.Value < TimeSpan.FromDays(90))}/{Fmt(L.Limits.UnattendedHosts)}";
        public string Expires => L.Expires.ToLocalTime().ToString("dd.MM.yyyy");
        /// <summary>
        /// Revocation is checked first, so a license that is both revoked and expired shows as
        /// revoked.
        /// </summary>
        public string State => L.Revoked ? "İptal" : L.Expires <= DateTime.UtcNow ? "Süresi doldu" : "Etkin";
        public string Note => L.Note;

        /// <summary>
        /// int.MaxValue is treated as an unlimited limit and is shown as the infinity sign.
        /// </summary>
        private static string Fmt(int n) => n == int.MaxValue ? "∞" : n.ToString();
    }

    /// <summary>
    /// Holds the only open instance. The Closed handler set in Open clears it, so a second call to
    /// Open only brings the existing window to the front.
    /// </summary>
    private static AdminWindow? _open;
    private readonly ServerConnection _server;
    private readonly ECDsa _key;
    private List<LicenseRecord> _licenses = [];

    public static void Open(Window owner, ServerConnection server)
    {
        if (_open != null)
        {
            _open.Activate();
            return;
        }
        // Looks in the fixed key locations first and asks the user for a file only when none of
        // them exists. Cancelling the file dialog aborts opening the window.
        string? path = FindKey() ?? PickKey(owner);
        if (path is null) return;
        ECDsa key;
        try
        {
            key = ECDsa.Create();
            // An unreadable or malformed PEM file ends up in the catch below, which shows the
            // exception message and opens no window.
            key.ImportFromPem(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            UcDialog.Error(owner, "Anahtar okunamadı", ex.Message);
            return;
        }
        // The window takes over the key and disposes it when it closes, so the key is not used
        // after that point.
        _open = new AdminWindow(server, key) { Owner = owner };
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    /// <summary>
    /// Returns the first candidate path that exists, checking the per-user application data folder
    /// before the fixed drive path.
    /// </summary>
    private static string? FindKey() => new[]
    {
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MisaFen", "admin-private.pem"),
        @"C:\MisaFen\keys\admin-private.pem",
    }.FirstOrDefault(File.Exists);

    private static string? PickKey(Window owner)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Yönetici anahtarını seçin (admin-private.pem)",
            Filter = "Yönetici anahtarı (admin-private.pem)|admin-private.pem|PEM dosyası (*.pem)|*.pem"
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    private AdminWindow(ServerConnection server, ECDsa key)
    {
        InitializeComponent();
        _server = server;
        _key = key;
        Icon = Application.Current?.MainWindow?.Icon;
        foreach (var p in Plans.Paid)
            PlanBox.Items.Add(new ComboBoxItem { Content = $"{p.Name} ({p.PriceTl:N0} ₺)", Tag = p.Code });
        // The default plan is the second paid plan, so Plans.Paid needs at least two entries.
        // New_Click resets the selection to the same index.
        PlanBox.SelectedIndex = 1;
        _server.AdminResult += OnResult;
        Closed += (_, _) =>
        {
            // Unsubscribing here stops a closed window from receiving server results. The key is
            // disposed after that, so no later Send can use it.
            _server.AdminResult -= OnResult;
            _key.Dispose();
        };
        // The license list is requested only once the window has loaded. The grid fills when the
        // reply arrives in OnResult.
        Loaded += (_, _) => Send(new AdminCommand { Op = "list" });
    }

    private void Send(AdminCommand cmd)
    {
        // When offline the command is dropped with a warning rather than queued, so the user has
        // to repeat the action.
        if (!_server.IsOnline)
        {
            UcDialog.Warning(this, "Sunucuya bağlı değil", "Sunucu bağlantısı gelince tekrar deneyin.");
            return;
        }
        // The timestamp and a fresh random nonce are set before serialization, so both are part of
        // the exact bytes that get signed.
        cmd.TimeUtc = DateTime.UtcNow;
        cmd.Nonce = Guid.NewGuid().ToString("N");
        string json = JsonSerializer.Serialize(cmd);
        // The signature covers the UTF-8 bytes of this same JSON string, so the JSON must be sent
        // without changes for it to match.
        var signature = _key.SignData(Encoding.UTF8.GetBytes(json), HashAlgorithmName.SHA256);
        StatusText.Text = "Gönderiliyor...";
        // The send is not awaited. The only completion signal is the later AdminResult event, and
        // StatusText stays at "sending" until then.
        _ = _server.SendAdminAsync(json, signature);
    }

    private void OnResult(string json)
    {
        // All handling is posted to the window's dispatcher, so the grid, the clipboard and the
        // dialogs are used only on the UI thread.
        Dispatcher.InvokeAsync(() =>
        {
            AdminResult? r;
            try { r = JsonSerializer.Deserialize<AdminResult>(json); }
            catch (JsonException) { r = null; }
            if (r == null)
            {
                StatusText.Text = "Cevap okunamadı.";
                return;
            }
            if (!r.Ok)
            {
                StatusText.Text = r.Message;
                UcDialog.Error(this, "İşlem yapılamadı", r.Message);
                return;
            }
            // The selected key is read before ItemsSource is replaced, because replacing it clears
            // the selection.
            string? selected = (Grid.SelectedItem as Row)?.Key;
            _licenses = r.Licenses;
            Grid.ItemsSource = _licenses.Select(l => new Row(l)).ToList();
            // A newly created key takes precedence over the previous selection. For example, after
            // a create that returns a new key, that key's row becomes selected. If neither key is
            // found, the selection becomes null.
            string? focus = r.CreatedKey.Length > 0 ? r.CreatedKey : selected;
            Grid.SelectedItem = (Grid.ItemsSource as List<Row>)?.FirstOrDefault(x => x.Key == focus);
            int active = _licenses.Count(l => l.Active(DateTime.UtcNow));
            StatusText.Text = $"{_licenses.Count} lisans ({active} etkin)  ·  {DateTime.Now:HH:mm:ss}"
                + (r.Message.Length > 0 ? "  ·  " + r.Message : "");
            if (r.CreatedKey.Length > 0)
            {
                // The new key goes to the clipboard right away, so it can be pasted while the
                // dialog is still open.
                Clipboard.SetText(r.CreatedKey);
                UcDialog.Info(this, "Lisans oluşturuldu",
                    r.CreatedKey + "\n\nAnahtar panoya kopyalandı. Müşteriye göndermek için \"E-posta metni\" düğmesini kullanabilirsiniz.");
            }
        });
    }

    private Row? Selected => Grid.SelectedItem as Row;

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var row = Selected;
        DeviceBox.Items.Clear();
        if (row == null)
        {
            // Seçim yoksa alt formdaki değerlere dokunulmaz;
            // yalnız yeni lisans formu oluşturma için hazırlanır
            SelectedText.Text = "Bir lisans seçin.";
            FormTitle.Text = "YENİ LİSANS";
            SaveButton.Content = "Lisans oluştur";
            return;
        }
        // From this point the form is loaded from the selected license, which makes Save_Click
        // send an update instead of a create.
        var l = row.L;
        SelectedText.Text = $"{l.Key}  ·  {l.Company}  ·  oluşturma {l.Created.ToLocalTime():dd.MM.yyyy}  ·  {l.Email}";
        foreach (var d in l.Devices)
            DeviceBox.Items.Add(new ComboBoxItem
            {
                Content = $"{IdFormat.Pretty(d.Id)}  ·  {d.Activated.ToLocalTime():dd.MM.yyyy}  ·  son {d.LastSeen.ToLocalTime():dd.MM.yyyy}",
                Tag = d.Id
            });
        if (DeviceBox.Items.Count > 0) DeviceBox.SelectedIndex = 0;
        RevokeButton.Content = l.Revoked ? "İptali geri al" : "İptal et";

        // Seçili lisansın bilgileri forma geçer; değişiklik kaydedildiğinde yeniden oluşturulmaz
        FormTitle.Text = "SEÇİLİ LİSANSI DÜZENLE";
        SaveButton.Content = "Değişiklikleri kaydet";
        // The plan is matched by Tag. If the license's plan is not among the paid entries, PlanBox
        // is left with no selection.
        PlanBox.SelectedItem = PlanBox.Items.Cast<ComboBoxItem>()
            .FirstOrDefault(i => (string?)i.Tag == l.Plan);
        CompanyBox.Text = l.Company;
        EmailBox.Text = l.Email;
        NoteBox.Text = l.Note;
        ExtraBox.Text = l.ExtraUsers.ToString();
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection first raises Grid_SelectionChanged with no row, which sets the
        // labels for creating a new license before the fields are reset.
        Grid.SelectedItem = null;
        CompanyBox.Clear();
        EmailBox.Clear();
        NoteBox.Clear();
        YearsBox.Text = "1";
        ExtraBox.Text = "0";
        PlanBox.SelectedIndex = 1;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (CompanyBox.Text.Trim().Length == 0)
        {
            UcDialog.Warning(this, "Eksik bilgi", "Firma / müşteri adını yazın.");
            return;
        }
        // A parse failure leaves the value at 0. The Math.Max calls below then turn an empty or
        // invalid years field into 1 year, and a negative or invalid extra count into 0.
        int.TryParse(YearsBox.Text, out int years);
        int.TryParse(ExtraBox.Text, out int extra);
        // Düzenleme, seçili lisansa uygulanır
        var cmd = new AdminCommand
        {
            Plan = (string?)((ComboBoxItem)PlanBox.SelectedItem).Tag,
            Company = CompanyBox.Text,
            Email = EmailBox.Text,
            Note = NoteBox.Text,
            Years = Math.Max(1, years),
            ExtraUsers = Math.Max(0, extra),
        };
        // Whether a row is selected decides between update and create. Only a create asks for
        // confirmation.
        var selected = Selected;
        if (selected != null)
        {
            cmd.Op = "update";
            cmd.Key = selected.Key;
        }
        else
        {
            cmd.Op = "create";
            if (!UcDialog.Confirm(this, "Lisans oluştur",
                $"{CompanyBox.Text.Trim()} için {cmd.Years} yıllık {Plans.Get(cmd.Plan).Name} lisansı oluşturulsun mu?",
                "Oluştur", "Vazgeç", DialogKind.Question)) return;
        }
        Send(cmd);
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
        => Send(new AdminCommand { Op = "list" });

    private void CopyKey_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row == null) return;
        Clipboard.SetText(row.Key);
        StatusText.Text = "Anahtar kopyalandı.";
    }

    private void CopyMail_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row == null) return;
        var l = row.L;
        var lim = l.Limits;
        // Builds the customer email text from the selected license, taking the plan name, key,
        // expiry date and user limit from the record.
        string text =
            $"Merhaba,\r\n\r\nUçDesk {Plans.Get(l.Plan).Name} lisansınız hazır.\r\n\r\n" +
            $"Lisans anahtarı: {l.Key}\r\n" +
            $"Geçerlilik: {l.Expires.ToLocalTime():dd.MM.yyyy} tarihine kadar\r\n" +
            $"Kullanıcı sayısı: {lim.Users}\r\n\r\n" +
            "Etkinleştirmek için: UçDesk'i açın, sağ üstteki lisans düğmesine tıklayın, " +
            "anahtarı yazıp \"Etkinleştir\"e basın. Her kullanıcı kendi bilgisayarında " +
            "aynı anahtarı girer.\r\n\r\n" +
            "Sorularınız için bu adrese yazabilirsiniz.\r\n\r\nUçDesk\r\nsupport@helpdesk.example\r\n";
        Clipboard.SetText(text);
        StatusText.Text = "E-posta metni panoya kopyalandı.";
    }

    private void Extend_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row == null) return;
        // Always extends by exactly one year, whatever the form's years field contains.
        if (!UcDialog.Confirm(this, "Süre uzat", $"{row.Company} lisansı 1 yıl uzatılsın mı?", "Uzat", "Vazgeç", DialogKind.Question)) return;
        Send(new AdminCommand { Op = "extend", Key = row.Key, Years = 1 });
    }

    private void Revoke_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row == null) return;
        // Confirmation is asked only when revoking. Restoring a revoked license is sent
        // immediately.
        if (!row.L.Revoked && !UcDialog.Confirm(this, "Lisansı iptal et",
            $"{row.Company} lisansı iptal edilsin mi? Tüm cihazlarda ücretsiz sürüme dönülür (iade vb. durumlar için).",
            "İptal et", "Vazgeç", DialogKind.Warning, danger: true)) return;
        // The operation is chosen from the row's current state, so the same button switches
        // between revoke and restore.
        Send(new AdminCommand { Op = row.L.Revoked ? "restore" : "revoke", Key = row.Key });
    }

    private void RemoveDevice_Click(object sender, RoutedEventArgs e)
    {
        var row = Selected;
        if (row == null) return;
        if (DeviceBox.SelectedItem is not ComboBoxItem item) return;
        // The device id is read from the Tag that Grid_SelectionChanged stored on each device
        // entry.
        string id = (string)item.Tag;
        if (!UcDialog.Confirm(this, "Cihazı çıkar",
            $"{IdFormat.Pretty(id)} bu lisanstan çıkarılsın mı? Yerine başka bir bilgisayar etkinleştirilebilir.",
            "Çıkar", "Vazgeç", DialogKind.Question)) return;
        Send(new AdminCommand { Op = "removeDevice", Key = row.Key, DeviceId = id });
    }
}
