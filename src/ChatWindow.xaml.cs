/*
 * Holds a chat and file-transfer panel in a window that switches between a narrow tab and a larger
 * card docked at the bottom-right of the work area. Expand and Collapse flip _expanded, swap Tab
 * and Card visibility and call Place to resize and move. A 900 ms timer runs CheckCollapse, and
 * the card stays open while the mouse is over it, the window is active or _keepOpenUntil is still
 * ahead. Messages, notices and transfer rows share one observable list bound to Items, and
 * transfer rows are found by id so later updates change the same row. The window sends nothing
 * itself: user input goes out through the three events. Closing is cancelled and turned into a
 * collapse unless a real close is under way or the session has ended.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using RemoteDesk.App.Features;
using Microsoft.Win32;

namespace RemoteDesk.App;

/// <summary>
/// Ekranın sağ alt köşesindeki yan sekme (Tidio/Jivo tarzı): üzeri gelinince açılır,
/// fareyi çekince tekrar sekme olur.
/// Hem sohbeti hem dosya transferini taşır.
/// </summary>
public partial class ChatWindow : Window
{
    private const double CardWidth = 372;
    private const double CardHeight = 500;
    private const double TabWidth = 46;
    private const double TabHeight = 54;

    /// <summary>
    /// Holds both ChatLine and TransferLine entries in arrival order, which is why the element type
    /// is object.
    /// </summary>
    private readonly ObservableCollection<object> _items = new();
    /// <summary>
    /// Maps a transfer id to the row already in _items so UpdateTransfer updates in place instead
    /// of appending duplicates.
    /// </summary>
    private readonly Dictionary<Guid, TransferLine> _transfers = new();
    /// <summary>
    /// The timer keeps ticking every 900 ms until CheckCollapse or Collapse stops it.
    /// </summary>
    private readonly DispatcherTimer _collapseTimer = new() { Interval = TimeSpan.FromMilliseconds(900) };

    private readonly string _peerLabel;
    private readonly Func<string> _downloadFolder;

    private bool _closing;
    private bool _expanded;
    /// <summary>
    /// Set when the user drags the header; Place then leaves the expanded card where it was
    /// dropped, and Expand clears it again.
    /// </summary>
    private bool _dragged;
    /// <summary>
    /// Deadline before which CheckCollapse won't collapse the card; MinValue means no hold.
    /// </summary>
    private DateTime _keepOpenUntil = DateTime.MinValue;
    private int _unread;
    private bool _sessionEnded;

    public event Action<string>? MessageSubmitted;
    public event Action<string[]>? FilesSubmitted;
    public event Action<Guid>? TransferCancelled;

    /// <summary>
    /// The download folder is passed as a delegate, so its value is read only when the open-folder
    /// button is clicked.
    /// </summary>
    public ChatWindow(string title, string peerLabel, Func<string> downloadFolder,
        bool localFileAccess = true)
    {
        InitializeComponent();
        Title = title;
        _peerLabel = peerLabel;
        _downloadFolder = downloadFolder;

        HeaderText.Text = peerLabel;
        // Without local file access, drop is refused and the send-file and open-folder buttons are
        // hidden.
        if (!localFileAccess)
        {
            AllowDrop = false;
            SendFileButton.Visibility = OpenFolderButton.Visibility = Visibility.Collapsed;
            SubHeaderText.Text = "Sohbet";
            HintText.Text = "Gelen dosyalar İndirilenler\\UcDesk klasörüne kaydedilir.";
        }
        Items.ItemsSource = _items;

        // A real close sets _closing so any later Closing event passes too; otherwise the close is
        // cancelled and the window only returns to the tab.
        Closing += (_, e) =>
        {
            if (_closing || _sessionEnded) { _closing = true; return; } // gerçekten kapanıyor
            e.Cancel = true;            // aksi halde sadece sekmeye döner
            Collapse();
        };

        _collapseTimer.Tick += (_, _) => CheckCollapse();
        // Leaving or deactivating only starts the timer; CheckCollapse makes the decision on the
        // next tick.
        MouseLeave += (_, _) => { if (_expanded) _collapseTimer.Start(); };
        Deactivated += (_, _) => { if (_expanded) _collapseTimer.Start(); };
        Closed += (_, _) => _collapseTimer.Stop();
        // Placement is done after loading because WorkArea needs a window handle to find the
        // monitor.
        Loaded += (_, _) => Place();
    }

    /// <summary>Pencereyi gösterir ve kartı açar.</summary>
    public void ShowAndActivate(bool activate = true)
    {
        if (!IsVisible)
        {
            // Görünür hale gelirken odağı çalmasın; odak gerekiyorsa Expand verir.
            ShowActivated = false;
            Show();
        }
        // The card is held 3 s when it takes focus and 8 s when it opens without focus.
        Expand(activate: activate, keepOpen: TimeSpan.FromSeconds(activate ? 3 : 8));
    }

    /// <summary>Oturum bittiğinde çağrılır; kart açıksa birkaç saniye sonra, değilse hemen kapanır.</summary>
    public void SessionEnded()
    {
        // Input is disabled first. A collapsed or hidden window closes at once. An open card gets
        // a 4 s hold instead, after which the timer's collapse closes the window because
        // _sessionEnded is set. This assignment can shorten a longer existing hold.
        _sessionEnded = true;
        InputBox.IsEnabled = false;
        SendFileButton.IsEnabled = false;

        if (!_expanded || !IsVisible) { CloseForGood(); return; }

        // Son iletiler okunabilsin diye kart kısa bir süre daha açık kalır
        _keepOpenUntil = DateTime.Now.AddSeconds(4);
    }

    /// <summary>Sekmeye dönmeden pencereyi gerçekten kapatır.</summary>
    public void CloseForGood()
    {
        // The guard stops repeated closes, and setting _closing before Close lets the Closing
        // handler allow it.
        if (_closing) return;
        _closing = true;
        _collapseTimer.Stop();
        Close();
    }

    public void AddMessage(string text, bool mine)
    {
        // Only peer messages that arrive while collapsed increase the unread badge; Expand resets
        // it to zero.
        _items.Add(new ChatLine(mine ? "Siz" : _peerLabel, text, mine));
        if (!mine && !_expanded) SetUnread(_unread + 1);
        ScrollToEnd();
    }

    public void AddSystem(string text)
    {
        _items.Add(ChatLine.Notice(text));
        ScrollToEnd();
    }

    public void UpdateTransfer(TransferInfo info)
    {
        // The first update for an id creates and appends the row; later updates only refresh it,
        // and rows stay in the dictionary.
        if (!_transfers.TryGetValue(info.Id, out var line))
        {
            line = new TransferLine(info.Id, info.Name, info.Outgoing);
            _transfers[info.Id] = line;
            _items.Add(line);
            ScrollToEnd();
        }
        line.Update(info);
    }

    // ---------------- Açma / kapama ----------------

    private void Expand(bool activate, TimeSpan keepOpen)
    {
        // The hold is only ever extended: with 8 s left, a hover asking for 1 s keeps the 8 s.
        var until = DateTime.Now + keepOpen;
        if (until > _keepOpenUntil) _keepOpenUntil = until;

        // The state switch runs only when collapsed; it clears _dragged so a reopened card returns
        // to the corner, and clears the unread count.
        if (!_expanded)
        {
            _expanded = true;
            _dragged = false;
            Tab.Visibility = Visibility.Collapsed;
            Card.Visibility = Visibility.Visible;
            SetUnread(0);
            Place();
            ScrollToEnd();
        }
        if (activate)
        {
            Activate();
            InputBox.Focus();    // istenirse yazmaya dönmek için
        }
        // The timer starts on every Expand, so the card collapses after the hold ends even if the
        // mouse never leaves, as long as it's not over the window and the window is inactive.
        _collapseTimer.Start();
    }

    private void Collapse()
    {
        // The timer is stopped before anything else; once the session has ended, this path closes
        // the window instead of showing the tab.
        _collapseTimer.Stop();
        // Oturum bittiyse sekmeye dönmek yerine kapat.
        if (_sessionEnded) { CloseForGood(); return; }
        if (!_expanded) return;

        _expanded = false;
        Card.Visibility = Visibility.Collapsed;
        Tab.Visibility = Visibility.Visible;
        Place();
    }

    private void CheckCollapse()
    {
        // Stopping here keeps a timer left running from going on ticking after the card has
        // already collapsed.
        if (!_expanded) { _collapseTimer.Stop(); return; }
        // İmleç penceredeyken, pencere etkinken veya açık kalma süresi dolmadıysa kapanma
        if (IsMouseOver || IsActive || DateTime.Now < _keepOpenUntil) return;
        Collapse();
    }

    private void SetUnread(int count)
    {
        _unread = count;
        // Counts above 9 show "9+", and zero hides the badge.
        UnreadText.Text = count > 9 ? "9+" : count.ToString();
        UnreadBadge.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Her zaman sağ altta; kullanıcı sürükleyip bırakmadıysa.</summary>
    private void Place()
    {
        // A card the user has dragged stays put; the tab is always moved back to the edge.
        if (_expanded && _dragged) return;
        var area = WorkArea();
        if (_expanded)
        {
            Width = CardWidth;  Height = CardHeight;
            // With a 1920×1040 work area, the card lands at Left 1544 and Top 536; the tab lands
            // at Left 1874 (flush right) and Top 876.
            Left = area.Right - CardWidth - 4;
            Top = area.Bottom - CardHeight - 4;
        }
        else
        {
            Width = TabWidth;  Height = TabHeight;
            Left = area.Right - TabWidth;                 // sekme kenara yapışık
            Top = area.Bottom - TabHeight - 110;          // karttan hizalı
        }
    }

    /// <summary>Sahip pencerenin (yoksa bu pencerenin) bulunduğu monitörün çalışma alanı.</summary>
    private Rect WorkArea()
    {
        try
        {
            // The owner's monitor is used only while the owner is visible; otherwise this window's
            // own monitor is used.
            var owner = Owner is { IsVisible: true } ? Owner : this;
            var handle = new WindowInteropHelper(owner).Handle;
            // The handle is zero before the window's source exists, and the code then falls back
            // to the primary work area.
            if (handle != IntPtr.Zero)
            {
                // WorkingArea is in pixels and is divided by the DPI scale to get WPF units, e.g.
                // 2560 pixels at 150% becomes about 1706.7.
                var r = System.Windows.Forms.Screen.FromHandle(handle).WorkingArea;
                var dpi = VisualTreeHelper.GetDpi(owner);
                return new Rect(r.Left / dpi.DpiScaleX, r.Top / dpi.DpiScaleY,
                                r.Width / dpi.DpiScaleX, r.Height / dpi.DpiScaleY);
            }
        }
        catch { /* olmazsa birincil ekranın çalışma alanına dön */ }
        return SystemParameters.WorkArea;
    }

    /// <summary>
    /// Hovering opens without focus and asks for a 1 s hold; clicking opens with focus and asks for
    /// 3 s.
    /// </summary>
    private void Tab_MouseEnter(object sender, MouseEventArgs e) => Expand(false, TimeSpan.FromSeconds(1));
    private void Tab_Click(object sender, MouseButtonEventArgs e) => Expand(true, TimeSpan.FromSeconds(3));
    /// <summary>
    /// Clearing the hold first makes the collapse immediate; after the session has ended this
    /// closes the window.
    /// </summary>
    private void Minimize_Click(object sender, RoutedEventArgs e) { _keepOpenUntil = DateTime.MinValue; Collapse(); }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button still pressed; _dragged is set first so Place won't
        // snap the card back.
        if (e.ButtonState != MouseButtonState.Pressed) return;
        _dragged = true;
        DragMove();
    }

    /// <summary>
    /// Background priority runs the scroll after the newly added item has been laid out, so it
    /// reaches the real end.
    /// </summary>
    private void ScrollToEnd() =>
        Dispatcher.InvokeAsync(Scroller.ScrollToEnd, DispatcherPriority.Background);

    private void InputBox_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter is marked handled before sending so the TextBox doesn't process the key as well.
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        SendCurrent();
    }

    private void InputBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Placeholder.Visibility = InputBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Send_Click(object sender, RoutedEventArgs e) => SendCurrent();

    private void SendCurrent()
    {
        // Whitespace-only input is ignored and left in the box; otherwise the line is shown
        // locally before MessageSubmitted is raised.
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;
        InputBox.Clear();
        AddMessage(text, mine: true);
        MessageSubmitted?.Invoke(text);
    }

    private void SendFile_Click(object sender, RoutedEventArgs e)
    {
        // Dosya seçici açıkken kart sekmeye dönmesin
        _keepOpenUntil = DateTime.Now.AddMinutes(10);
        var dialog = new OpenFileDialog { Title = "Gönderilecek dosyaları seçin", Multiselect = true };
        var ok = dialog.ShowDialog(this) == true;
        // After the modal picker returns, cancelled or not, the 10-minute hold drops to 3 s so the
        // card can collapse soon after.
        _keepOpenUntil = DateTime.Now.AddSeconds(3);
        if (ok) FilesSubmitted?.Invoke(dialog.FileNames);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created first so Explorer always opens an existing path, and it is quoted
        // to survive spaces.
        var folder = _downloadFolder();
        Directory.CreateDirectory(folder);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{folder}\"") { UseShellExecute = true });
    }

    private void CancelTransfer_Click(object sender, RoutedEventArgs e)
    {
        // The cancel button's DataContext is its TransferLine row; only the event is raised, and
        // the row changes when a later update arrives.
        if ((sender as FrameworkElement)?.DataContext is TransferLine line) TransferCancelled?.Invoke(line.Id);
    }

    /// <summary>Pencerenin üstüne dosya sürüklenince kartı açar.</summary>
    private void Window_DragEnter(object sender, DragEventArgs e)
    {
        // Only drags that carry files open the card, with a 3 s hold.
        if (e.Data.GetDataPresent(DataFormats.FileDrop)) Expand(false, TimeSpan.FromSeconds(3));
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        // Copy is offered for file drops and None for anything else, and marking the event handled
        // keeps this effect in place.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        // File.Exists drops directories and paths that no longer exist; a notice is added if any
        // were dropped, and the event fires only if files remain.
        var files = paths.Where(File.Exists).ToArray();
        if (files.Length < paths.Length)
            AddSystem("Klasörler gönderilemez; yalnızca dosyalar gönderildi.");
        if (files.Length > 0) FilesSubmitted?.Invoke(files);
    }
}
