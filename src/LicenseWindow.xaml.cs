/*
 * Shows one license window with the current plan, its usage limits and any server message, and
 * lists the plans as cards. From this window the user can activate a key, start a trial or release
 * the license. Each action goes through Run, which refuses to start while the connection is
 * offline, marks the window busy and awaits the server call. The result is not read there; it
 * arrives through LicenseState.Changed, whose handler clears the busy flag and redraws with the
 * message. The static _open field keeps a single live window and is reset when that window closes.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using RemoteDesk.App.Features;
using RemoteDesk.App.Net;
using RemoteDesk.Common.Licensing;

namespace RemoteDesk.App;

/// <summary>Bir lisans penceresi varken ikincisini açmaz, açanı öne alır.</summary>
public partial class LicenseWindow : Window
{
    /// <summary>
    /// The window opened by Show, or null when none is open.
    /// </summary>
    static LicenseWindow? _open;

    public static void Show(Window? owner, ServerConnection server)
    {
        // A repeated call only brings the existing window forward, and its server argument is
        // ignored.
        if (_open is not null) { _open.Activate(); return; }
        _open = new LicenseWindow(server) { Owner = owner };
        // Resetting on Closed lets the next Show build a fresh window.
        _open.Closed += (_, _) => _open = null;
        _open.Show();
    }

    readonly ServerConnection _server;
    /// <summary>
    /// True while a license request is pending; Refresh uses it to disable the three action
    /// buttons.
    /// </summary>
    bool _busy;

    LicenseWindow(ServerConnection server)
    {
        InitializeComponent();
        _server = server;
        Icon = Application.Current?.MainWindow?.Icon;
        BuildPlans();
        // The handler is removed on Closed so the static event stops redrawing a closed window.
        LicenseState.Changed += OnChanged;
        Closed += (_, _) => LicenseState.Changed -= OnChanged;
        Refresh();
        // Fire-and-forget: the returned task is discarded, and the answer comes back through
        // LicenseState.Changed.
        if (_server.IsOnline) _ = _server.QueryLicenseAsync();
    }

    /// <summary>
    /// Marshals to the dispatcher before touching controls. This is the only place that clears
    /// _busy after a request succeeds, and the only Refresh call that shows the message.
    /// </summary>
    void OnChanged() => Dispatcher.InvokeAsync(() => { _busy = false; Refresh(showMessage: true); });

    /// <summary>
    /// int.MaxValue means unlimited; other values use Turkish grouping, so 1500 becomes "1.500".
    /// </summary>
    static string Count(int n) => n is int.MaxValue ? "sınırsız" : n.ToString("N0", Tr);
    static System.Globalization.CultureInfo Tr => System.Globalization.CultureInfo.GetCultureInfo("tr-TR");

    void Refresh(bool showMessage = false)
    {
        var l = LicenseState.Current;
        // Any plan other than free or trial counts as paid, and only paid plans show the release
        // button.
        var paid = l.Plan is not ("free" or "trial");

        PlanNameText.Text = l.PlanName;
        PlanBadge.Background = l.Plan == "free"
            ? new SolidColorBrush(Color.FromRgb(0xEE, 0xF3, 0xF9))
            : (Brush)FindResource("BrandGradient");
        PlanNameText.Foreground = l.Plan == "free" ? (Brush)FindResource("TextBrush") : Brushes.White;

        PlanDetailText.Text = l.Plan switch
        {
            "free" when LicenseState.Known => "Onayla bağlantı ücretsiz. Gözetimsiz erişim ve birden fazla oturum için Kurumsal paket gerekir.",
            "free" => "Lisans durumu sunucudan alınıyor...",
            "trial" => $"Deneme süresi {l.Expires?.ToLocalTime():dd.MM.yyyy} tarihinde biter ({DaysLeft(l.Expires)}).",
            _ => $"{l.Company}  ·  {l.Expires?.ToLocalTime():dd.MM.yyyy} tarihine kadar geçerli ({DaysLeft(l.Expires)})  ·  {l.Key}",
        };
        // A free plan that still carries a key replaces the switch text with company, key and
        // expiry.
        if (l.Plan == "free" && l.Key.Length > 0)
            PlanDetailText.Text = $"{l.Company}  ·  {l.Key}  ·  bitiş {l.Expires?.ToLocalTime():dd.MM.yyyy}";

        UsageText.Text = l.Plan == "free"
            ? $"Aynı anda {l.Sessions} oturum  ·  Gözetimsiz erişim yok  ·  Adres defteri {Count(l.AddressBook)} kayıt  ·  Geçmiş {l.HistoryDays} gün"
            : $"Kullanıcı {l.UsersUsed}/{Count(l.Users)}  ·  Aynı anda {Count(l.Sessions)} oturum  ·  " +
              $"Gözetimsiz bilgisayar {l.UnattendedHostsUsed}/{Count(l.UnattendedHosts)}";

        // Ordinary refreshes hide the message; only OnChanged passes showMessage.
        MessageText.Visibility = showMessage && l.Message.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        MessageText.Text = l.Message;
        MessageText.Foreground = l.Ok ? new SolidColorBrush(Color.FromRgb(0x15, 0x80, 0x3D))
                                      : System.Windows.Media.Brushes.IndianRed;

        TrialButton.Visibility = l.TrialAvailable && l.Plan == "free" ? Visibility.Visible : Visibility.Collapsed;
        ReleaseButton.Visibility = paid ? Visibility.Visible : Visibility.Collapsed;

        ActivateButton.IsEnabled = TrialButton.IsEnabled = ReleaseButton.IsEnabled = !_busy;
    }

    static string DaysLeft(DateTime? expires)
    {
        if (expires is not { } e) return "";
        // Ceiling rounds partial days up, so 1.2 days left gives 2. Zero or negative results,
        // including past dates, give "bugün".
        var d = (int)Math.Ceiling((e - DateTime.UtcNow).TotalDays);
        return d > 0 ? $"{d} gün kaldı" : "bugün";
    }

    void BuildPlans()
    {
        // The free card's features are fixed text and are not read from Plans.Free.
        PlansGrid.Children.Add(PlanCard(Plans.Free, "0 ₺", new[]
        {
            "Onayla bağlantı", "Aynı anda 1 oturum", "Adres defteri 10 kayıt",
            "Geçmiş 30 gün", "Kişisel kullanım için",
        }));
        foreach (var p in Plans.Paid)
        {
            PlansGrid.Children.Add(PlanCard(p, p.PriceTl.ToString("N0", Tr) + " ₺", new[]
            {
                $"{p.Users} kullanıcı",
                $"Aynı anda {p.Sessions} oturum",
                "Gözetimsiz erişim: " + (p.UnattendedHosts == int.MaxValue ? "sınırsız" : p.UnattendedHosts + " bilgisayar"),
                "Sınırsız adres defteri ve geçmiş",
            }));
        }
    }

    Border PlanCard(PlanLimits plan, string price, string[] features)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = plan.Name, FontWeight = FontWeights.SemiBold, FontSize = 13.5, TextWrapping = TextWrapping.Wrap });
        panel.Children.Add(new TextBlock { Text = price, FontSize = 18, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 6), Foreground = (Brush)FindResource("AccentBrush") });
        foreach (var f in features)
            panel.Children.Add(new TextBlock { Text = "✓ " + f, Style = (Style)FindResource("Feature") });

        var card = new Border { Style = (Style)FindResource("PlanCard"), Child = panel };
        // Only the plan with code "pro" gets the thicker accent border.
        if (plan.Code == "pro")
        {
            card.BorderBrush = (Brush)FindResource("AccentBrush");
            card.BorderThickness = new Thickness(2);
        }
        return card;
    }

    /// <summary>
    /// async void, so every exception is caught inside; the offline check runs before the busy flag
    /// is set.
    /// </summary>
    async void Run(Func<Task> action)
    {
        if (!_server.IsOnline)
        {
            UcDialog.Warning(this, "Sunucuya bağlı değilsiniz", "Lisans işlemleri için internet bağlantısı gerekir. Biraz sonra tekrar deneyin.");
            return;
        }
        _busy = true;
        Refresh();
        // On success, _busy stays true until LicenseState.Changed fires; only the failure path
        // resets it here.
        try { await action(); }
        catch (Exception ex) { _busy = false; Refresh(); UcDialog.Error(this, "İşlem yapılamadı", ex.Message); }
    }

    void Activate_Click(object s, RoutedEventArgs e)
    {
        var key = LicenseKey.Normalize(KeyBox.Text);
        // An empty normalized key is treated as a malformed key.
        if (key.Length == 0)
        {
            UcDialog.Warning(this, "Anahtar hatalı", "Lisans anahtarı UCD-XXXX-XXXX-XXXX-XXXX biçiminde olmalı.");
            return;
        }
        Run(() => _server.ActivateLicenseAsync(key));
        // The box is cleared whether or not a request was sent, because Run returns at its offline
        // check or its first await.
        KeyBox.Clear();
    }

    /// <summary>
    /// Enter reuses the click handler and passes the key event args as the routed args.
    /// </summary>
    void KeyBox_KeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Enter) Activate_Click(s, e); }

    void Trial_Click(object s, RoutedEventArgs e)
    {
        // Cancelling the confirmation returns without contacting the server.
        if (!UcDialog.Confirm(this, "Denemeyi başlat",
                "14 gün boyunca Kurumsal Pro özelliklerini (gözetimsiz erişim, aynı anda " +
                "3 oturum) ücretsiz kullanabilirsiniz. Deneme her bilgisayarda bir kez kullanılabilir.",
                "Başlat", "Vazgeç", kind: DialogKind.Question))
            return;
        Run(() => _server.StartTrialAsync());
    }

    void Release_Click(object s, RoutedEventArgs e)
    {
        if (!UcDialog.Confirm(this, "Lisansı kaldır",
                "Lisans bu bilgisayardan kaldırılacak ve program ücretsiz sürüme dönecek. "
                + "Anahtarı başka bir bilgisayarda kullanabilirsiniz.",
                "Kaldır", "Vazgeç", kind: DialogKind.Warning, danger: true))
            return;
        Run(() => _server.ReleaseLicenseAsync());
    }

    void Buy_Click(object s, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute hands the mail link to the default handler. If that fails for any
            // reason, the address is copied to the clipboard instead.
            Process.Start(new ProcessStartInfo("mailto:destek@lisans.example?subject=" + Uri.EscapeDataString("RenriFen lisans talebi"))
                { UseShellExecute = true });
        }
        catch { Clipboard.SetText("destek@lisans.example"); UcDialog.Info(this, "E-posta adresi kopyalandı", "destek@lisans.example adresi panoya kopyalandı."); }
    }
}
