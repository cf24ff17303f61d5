/*
 * Builds the entries shown in the chat list. ChatLine is fixed once built: its header, bubble
 * colours, corner shape and alignment depend on whether the line is the local user's, and Notice
 * reuses the same constructor to make a centred system notice. TransferLine holds one file
 * transfer's progress, and each new TransferInfo snapshot rewrites it. It then raises change
 * notifications so bound views refresh. All lines share the static brushes, which are frozen when
 * the type is first used.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using RemoteDesk.App.Features;

namespace RemoteDesk.App;

/// <summary>Değişmeyen sohbet satırı; baloncuk renkleri ve hizası burada belirlenir.</summary>
public sealed class ChatLine
{
    // Fırçalar tüm satırlarda paylaşılır; uygulama kaynağı değişmesin diye önce kopyalanıp
    // sonra dondurulur.
    private static Brush Freeze(Brush b)
    {
        // A freezable brush that isn't frozen yet is cloned first, so a resource brush from the
        // application dictionary stays unfrozen itself; non-freezable brushes pass through
        // unchanged.
        if (b.CanFreeze && !b.IsFrozen) b = b.CloneCurrentValue();
        if (b.CanFreeze) b.Freeze();
        return b;
    }

    /// <summary>
    /// FindResource runs once, at type initialization, so the "BrandGradient" resource must be
    /// reachable from Application.Current before the first ChatLine is created.
    /// </summary>
    private static readonly Brush MineBrush =
        Freeze((Brush)System.Windows.Application.Current.FindResource("BrandGradient"));
    private static readonly Brush TheirsBrush =
        Freeze(new SolidColorBrush(Color.FromRgb(238, 242, 247)));
    private static readonly Brush NoticeBrush =
        Freeze(new SolidColorBrush(Color.FromRgb(255, 247, 230)));
    private static readonly Brush DarkText =
        Freeze(new SolidColorBrush(Color.FromRgb(31, 41, 55)));

    public ChatLine(string who, string text, bool mine)
    {
        // The timestamp is taken when the line is built; own lines show only the time, e.g.
        // "14:05", and others show "who · 14:05".
        Header = mine ? DateTime.Now.ToString("HH:mm") : $"{who} · {DateTime.Now:HH:mm}";
        Text = text;
        Background = mine ? MineBrush : TheirsBrush;
        Foreground = mine ? Brushes.White : DarkText;
        // CornerRadius runs top-left, top-right, bottom-right, bottom-left, so own bubbles get the
        // small corner at bottom-right and others at bottom-left.
        Corner = mine ? new CornerRadius(14, 14, 4, 14) : new CornerRadius(14, 14, 14, 4);
        Alignment = mine ? HorizontalAlignment.Right : HorizontalAlignment.Left;
    }

    /// <summary>
    /// Passing mine=false keeps DarkText as the foreground; the object initializer then overrides
    /// header, background, corner and alignment, which the private init setters allow from inside
    /// the class.
    /// </summary>
    public static ChatLine Notice(string text) => new("", text, false)
    {
        Header = DateTime.Now.ToString("HH:mm"),
        Background = NoticeBrush,
        Corner = new CornerRadius(10),
        Alignment = HorizontalAlignment.Center
    };

    /// <summary>
    /// Private init setters let Notice override values during construction while leaving instances
    /// unchangeable afterwards; Text has no setter and is set only by the constructor.
    /// </summary>
    public string Header { get; private init; }
    public string Text { get; }
    public Brush Background { get; private init; } = null!;
    public Brush Foreground { get; private init; } = null!;
    public CornerRadius Corner { get; private init; }
    public HorizontalAlignment Alignment { get; private init; }
}

/// <summary>Sohbet akışına gömülü tek dosya satırı; ilerleme yüzdesi burada hesaplanır.</summary>
public sealed class TransferLine : INotifyPropertyChanged
{
    public TransferLine(Guid id, string name, bool outgoing)
    {
        Id = id;
        Name = name;
        // This is the running label; Update replaces it with a final label once the transfer
        // completes or fails.
        Direction = outgoing ? "Gönderiliyor" : "Alınıyor";
    }

    public Guid Id { get; }
    public string Name { get; }
    public string Direction { get; private set; }
    public double Percent { get; private set; }
    public string Status { get; private set; } = "";
    public Visibility CancelVisibility { get; private set; } = Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(TransferInfo info)
    {
        // Percent is Done*100.0/Size, e.g. 512 of 2048 gives 25; the 100.0 forces floating-point
        // division of the longs, and a Size of zero or less shows 100 only when Completed,
        // otherwise 0, avoiding division by zero.
        Percent = info.Size > 0 ? info.Done * 100.0 / info.Size
                : info.State == TransferState.Completed ? 100 : 0;
        var size = FormatSize(info.Size);
        // Any state other than Waiting, Running or Completed, including Failed, falls to the
        // failure text; a completed outgoing transfer shows its size, an incoming one shows
        // info.Message.
        Status = info.State switch
        {
            TransferState.Waiting => info.Message,
            TransferState.Running => $"{FormatSize(info.Done)} / {size}",
            TransferState.Completed => info.Outgoing ? $"Tamamlandı ({size})" : $"Kaydedildi: {info.Message}",
            _ => "Başarısız: " + info.Message
        };
        // Only the two final states hide the cancel button and change Direction; earlier states
        // leave both as they were.
        if (info.State is TransferState.Completed or TransferState.Failed)
        {
            CancelVisibility = Visibility.Collapsed;
            Direction = info.State == TransferState.Completed
                ? info.Outgoing ? "Gönderildi" : "Alındı"
                : "Aktarılamadı";
        }
        // All four properties are announced on every update, even when unchanged, so bound views
        // re-read each one.
        foreach (var prop in new[] { nameof(Percent), nameof(Status), nameof(CancelVisibility), nameof(Direction) })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
    }

    /// <summary>
    /// Thresholds are powers of 1024: 1536 gives "1.5 KB", 3145728 gives "3 MB" because "0.#" drops
    /// a zero decimal; anything below 1024, including negatives, is printed as bytes.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        < 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024:0.#} MB",
        _ => $"{bytes / 1024.0 / 1024 / 1024:0.##} GB"
    };
}
