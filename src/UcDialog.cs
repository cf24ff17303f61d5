/*
 * Shows the app's own modal message, confirmation and text-entry dialogs. UcDialogWindow holds the
 * layout and records whether the primary button closed it. The UcDialog helpers build one window
 * per call: Setup first, optionally SetExtra, then ShowDialog, and Result is read after it
 * returns. ShowCore and AskConnection move the call onto the UI thread when invoked from another
 * thread. Prompt does not, so its caller must already be on the UI thread.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RemoteDesk.App;

/// <summary>Uygulamanın özel onay/uyarı/bilgi penceresi.</summary>
public partial class UcDialogWindow : Window
{
    /// <summary>
    /// Starts false, so any way of closing other than the primary button, including Alt+F4, reports
    /// false.
    /// </summary>
    private bool _primary;

    public UcDialogWindow()
    {
        InitializeComponent();
        PreviewKeyDown += (_, e) =>
        {
            // Escape counts as a refusal and is marked handled so no other control reacts to it.
            if (e.Key == Key.Escape) { _primary = false; Close(); e.Handled = true; }
        };
    }

    public bool Result => _primary;

    public void Setup(Window? owner, DialogKind kind, string title, string message,
        string primaryText, string? secondaryText, bool primaryIsDanger = false,
        bool defaultIsSecondary = false)
    {
        // With no owner given, the active application window is borrowed. If Application.Current
        // is null, the ?. leaves owner null and the dialog centres on the screen.
        if (owner == null)
        {
            owner = System.Windows.Application.Current?.Windows.OfType<Window>()
                .FirstOrDefault(w => w.IsActive && w != this);
        }
        // Only a visible window other than this dialog becomes the owner; otherwise the dialog is
        // centred on screen instead of over a parent.
        if (owner != null && owner.IsVisible && owner != this) Owner = owner;
        else WindowStartupLocation = WindowStartupLocation.CenterScreen;

        HeaderText.Text = "UçDesk";
        TitleText.Text = title;
        MessageText.Text = message;
        // An empty or null message collapses the text so no blank gap remains under the title.
        MessageText.Visibility = string.IsNullOrEmpty(message) ? Visibility.Collapsed : Visibility.Visible;
        PrimaryButton.Content = primaryText;
        // When secondaryText is null the button's visibility is not touched here, so a one-button
        // dialog relies on the window's own default for it.
        if (secondaryText != null)
        {
            SecondaryButton.Content = secondaryText;
            SecondaryButton.Visibility = Visibility.Visible;
        }
        if (primaryIsDanger)
            PrimaryButton.Background = new SolidColorBrush(Color.FromRgb(0xDC, 0x26, 0x26));

        // Türe göre glif, ön plan ve arka plan rengi.
        var (icon, fg, bg) = kind switch
        {
            DialogKind.Success    => ("\uE73E", "#15803D", "#DCFCE7"),
            DialogKind.Warning    => ("\uE7BA", "#B45309", "#FEF3C7"),
            DialogKind.Error      => ("\uEA39", "#DC2626", "#FEE2E2"),
            DialogKind.Question   => ("\uE9CE", "#0B5CAD", "#E3F1FD"),
            DialogKind.Connection => ("\uE7F4", "#0B5CAD", "#E3F1FD"),
            _                     => ("\uE946", "#0B5CAD", "#E3F1FD"),
        };
        // Unknown kinds, including Info, fall to the default arm's glyph and blue colours.
        IconGlyph.Text = icon;
        // The colour strings are fixed hex literals above, so the converter result is taken as
        // non-null.
        IconGlyph.Foreground = (Brush)new BrushConverter().ConvertFromString(fg)!;
        IconCircle.Background = (Brush)new BrushConverter().ConvertFromString(bg)!;

        // İstenirse ikinci buton varsayılan olur; Enter onaylamaz.
        var focus = (defaultIsSecondary && secondaryText != null) ? SecondaryButton : PrimaryButton;
        focus.IsDefault = true;
        // Focus is deferred to Loaded, when the window's controls exist on screen.
        Loaded += (_, _) => focus.Focus();
    }

    /// <summary>Mesajın altına ek içerik yerleştirir.</summary>
    public void SetExtra(UIElement content)
    {
        ExtraContent.Content = content;
        ExtraContent.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Primary_Click is the only handler that sets a true result.
    /// </summary>
    private void Primary_Click(object sender, RoutedEventArgs e) { _primary = true; Close(); }
    private void Secondary_Click(object sender, RoutedEventArgs e) { _primary = false; Close(); }
    private void Close_Click(object sender, RoutedEventArgs e) { _primary = false; Close(); }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Dragging the header moves the whole window; DragMove is only called while the left
        // button is still down.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
}

public static class UcDialog
{
    private static bool ShowCore(Window? owner, DialogKind kind, string title, string message,
        string primary, string? secondary, bool danger = false, bool defaultSecondary = false,
        UIElement? extra = null, bool topmost = false)
    {
        // Worker thread'lerden çağrılırsa UI thread'de aç.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // With no Application or dispatcher, the dialog opens on the calling thread.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            // Invoke blocks the worker until the dialog closes and returns its result; the
            // re-entered call passes CheckAccess and continues below.
            return dispatcher.Invoke(() => ShowCore(owner, kind, title, message,
                primary, secondary, danger, defaultSecondary, extra, topmost));
        }
        var w = new UcDialogWindow();
        w.Setup(owner, kind, title, message, primary, secondary, danger, defaultSecondary);
        if (extra != null) w.SetExtra(extra);
        if (topmost) w.Topmost = true;
        // Sahipsiz pencere Alt+Tab'da ve görev çubuğunda görünür olsun.
        if (w.Owner == null) w.ShowInTaskbar = true;
        // ShowDialog blocks until the window closes, so Result is final when read.
        w.ShowDialog();
        return w.Result;
    }

    /// <summary>
    /// Info, Warning and Error show a single "Tamam" button and ignore the result.
    /// </summary>
    public static void Info(Window? owner, string title, string message)
        => ShowCore(owner, DialogKind.Info, title, message, "Tamam", null);

    public static void Warning(Window? owner, string title, string message)
        => ShowCore(owner, DialogKind.Warning, title, message, "Tamam", null);

    public static void Error(Window? owner, string title, string message)
        => ShowCore(owner, DialogKind.Error, title, message, "Tamam", null);

    /// <param name="defaultNo">Varsayılan olarak "hayır" butonu odaklanır.</param>
    public static bool Confirm(Window? owner, string title, string message,
        string yes = "Evet", string no = "Hayır", DialogKind kind = DialogKind.Question,
        bool danger = false, bool defaultNo = true)
        => ShowCore(owner, kind, title, message, yes, no, danger, defaultSecondary: defaultNo);

    /// <summary>Gelen bağlantı isteği onayı; viewer ID'si ve doğrulama kodu aynı pencerede
    /// gösterilir.</summary>
    public static bool AskConnection(Window? owner, string viewerIdPretty, string verificationCode, bool topmost)
    {
        // Worker thread'den çağrılırsa önce UI thread'e geç.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // This check is repeated here so BuildViewerExtra creates its controls on the UI thread,
        // not only the window.
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            return dispatcher.Invoke(() => AskConnection(owner, viewerIdPretty, verificationCode, topmost));
        }
        // Reject is the default button, so a stray Enter refuses the connection; topmost keeps the
        // request above other windows.
        return ShowCore(owner, DialogKind.Connection,
            title: "Gelen bağlantı isteği",
            message: "Kabul ederseniz bu kişi ekranınızı görebilir, fare ve klavyenizi kullanabilir.",
            primary: "Kabul et", secondary: "Reddet",
            defaultSecondary: true,
            extra: BuildViewerExtra(viewerIdPretty, verificationCode),
            topmost: topmost);
    }

    /// <summary>Bağlanmak isteyenin ID'si ve doğrulama kodu kartı.</summary>
    private static UIElement BuildViewerExtra(string viewerIdPretty, string verificationCode)
    {
        var panel = new StackPanel();
        var card = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(0xF2, 0xF7, 0xFD)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD6, 0xE6, 0xF7)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 10, 14, 10),
        };
        // The first column takes the remaining width for the viewer ID, and the Auto column fits
        // the code, which is right-aligned.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var idStack = new StackPanel();
        idStack.Children.Add(new TextBlock
        {
            Text = "BAĞLANMAK İSTEYEN", FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.Gray,
        });
        idStack.Children.Add(new TextBlock
        {
            Text = viewerIdPretty, FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Color.FromRgb(0x0B, 0x5C, 0xAD)),
        });
        var codeStack = new StackPanel { HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        codeStack.Children.Add(new TextBlock
        {
            Text = "DOĞRULAMA KODU", FontSize = 10, FontWeight = FontWeights.SemiBold,
            Foreground = System.Windows.Media.Brushes.Gray, HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        });
        codeStack.Children.Add(new TextBlock
        {
            Text = verificationCode, FontSize = 22, FontWeight = FontWeights.Bold,
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
        });
        Grid.SetColumn(codeStack, 1);
        // idStack has no column set and so sits in column 0.
        grid.Children.Add(idStack);
        grid.Children.Add(codeStack);
        card.Child = grid;
        panel.Children.Add(card);
        // The note below the card asks the user to compare this code with the one on the other
        // side's screen.
        panel.Children.Add(new TextBlock
        {
            Text = "Kod, karşı tarafın ekranındaki kodla aynı olmalı. Emin değilseniz telefonla teyit edin.",
            TextWrapping = TextWrapping.Wrap, FontSize = 11.5, Foreground = System.Windows.Media.Brushes.Gray,
            Margin = new Thickness(0, 8, 0, 0),
        });
        return panel;
    }

    /// <summary>Tek satırlık metin ister; iptal edilirse null döner.</summary>
    public static string? Prompt(Window? owner, string title, string label, string initial)
    {
        // MaxLength caps typed input at 80 characters.
        var box = new TextBox { Text = initial, MaxLength = 80 };
        var w = new UcDialogWindow();
        // Info is used only for its colours; the glyph is replaced on the next line with an edit
        // icon.
        w.Setup(owner, DialogKind.Info, title, label, "Kaydet", "İptal", false);
        w.IconGlyph.Text = "\uE70F";
        w.SetExtra(box);
        // Selecting the initial text lets the user overwrite it by typing straight away.
        w.Loaded += (_, _) => { box.Focus(); box.SelectAll(); };
        box.KeyDown += (_, e) =>
        {
            // Enter in the box raises Click on the primary button, so the result becomes true
            // through Primary_Click.
            if (e.Key == Key.Enter) w.PrimaryButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        };
        w.ShowDialog();
        // Cancel, Escape or closing the window returns null. Saving returns the trimmed text,
        // which can be an empty string.
        return w.Result ? box.Text.Trim() : null;
    }
}
