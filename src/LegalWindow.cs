/*
 * Shows one of three legal texts read from embedded resources and formatted into a FlowDocument.
 * Static Show keeps at most one window in _open: a second call reloads the requested text into
 * that window and activates it, and closing clears the field. Load reads the text line by line.
 * The first non-blank line becomes the title, short numbered lines become section headings, lines
 * starting with "- " become list items grouped into lists, and the rest become paragraphs. A blank
 * line or any non-bullet line ends the current list.
 */
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace RemoteDesk.App;

/// <summary>
/// Kullanım Koşulları / KVKK / Gizlilik metinlerini gösterir. Metinler gömülü düz metin
/// kaynaklarında tutulur; başlıklar, maddeler ve paragraflar ayrı biçimlendirilir.
/// </summary>
public sealed class LegalWindow : Window
{
    /// <summary>
    /// The lowercased enum name selects the resource, e.g. Kvkk gives
    /// "RemoteDesk.App.Legal.kvkk.txt".
    /// </summary>
    public enum Doc { Kullanim, Kvkk, Gizlilik }

    /// <summary>
    /// Matches one or more digits, a dot and whitespace at the start of a line.
    /// </summary>
    private static readonly Regex Heading = new(@"^\d+\.\s", RegexOptions.Compiled);

    private static LegalWindow? _open;
    public static void Show(Doc doc, Window? owner)
    {
        if (_open is not null)
        {
            _open.Load(doc);
            _open.Activate();
            return;
        }

        _open = new LegalWindow();
        // Yalnızca görünür bir pencereye bağlanır.
        if (owner is { IsVisible: true }) _open.Owner = owner;
        // Clearing the field on close lets the next Show create a fresh window.
        _open.Closed += (_, _) => _open = null;
        _open.Load(doc);
        _open.Show();
    }

    public static string Read(Doc doc)
    {
        string name = $"RemoteDesk.App.Legal.{doc.ToString().ToLowerInvariant()}.txt";
        // A missing resource throws instead of showing an empty window.
        using var stream = typeof(LegalWindow).Assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException("Metin bulunamadı: " + name);
        using var reader = new StreamReader(stream, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    private readonly FlowDocumentScrollViewer _viewer = new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        IsToolBarVisible = false,
    };

    private LegalWindow()
    {
        Width = 760;
        Height = 720;
        MinWidth = 480;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = Brushes.White;
        // The main window's icon, if one exists, is reused.
        if (Application.Current?.MainWindow?.Icon is { } icon)
            Icon = icon;

        Content = _viewer;
    }

    private void Load(Doc doc)
    {
        // Removing CR lets CRLF and LF texts split the same way; each Load builds a new document
        // replacing the previous one.
        var lines = Read(doc).Replace("\r", "").Split('\n');
        var flow = new FlowDocument
        {
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13.5,
            PagePadding = new Thickness(36, 28, 36, 36),
            Foreground = new SolidColorBrush(Color.FromRgb(31, 41, 55)),
            TextAlignment = TextAlignment.Left,
        };
        // The list currently being filled; null means the next bullet starts a new list.
        List? bullets = null;
        bool firstLine = true;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            // Blank lines end the current list and are skipped, so they never count as the title
            // line.
            if (line.Length == 0) { bullets = null; continue; }

            if (firstLine)
            {
                // ilk satır hem pencere başlığı olur hem de büyük başlık olarak yazılır
                Title = line;
                flow.Blocks.Add(new Paragraph(new Run(line))
                {
                    FontSize = 21,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 0, 0, 4),
                    Foreground = new SolidColorBrush(Color.FromRgb(15, 23, 42)),
                });
                firstLine = false;
                continue;
            }

            // "5. Fikri Mulkiyet" gibi numaralı bağımsız satırlar bölüm başlığı
            bool isHeading = Heading.IsMatch(line) && line.Length < 60 && line[^1] is not ('.' or ',' or ';' or ':');
            if (isHeading)
            {
                bullets = null;
                flow.Blocks.Add(new Paragraph(new Run(line))
                {
                    FontSize = 15.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(0, 18, 0, 6),
                });
                continue;
            }

            if (line.StartsWith("- "))
            {
                // The list is created on the first bullet of a run and added to the document once,
                // while it has no parent; line[2..] strips the "- " marker.
                bullets ??= new List
                {
                    MarkerStyle = TextMarkerStyle.Disc,
                    Margin = new Thickness(0, 0, 0, 8),
                    Padding = new Thickness(22, 0, 0, 0),
                };
                if (bullets.Parent is null) flow.Blocks.Add(bullets);
                bullets.ListItems.Add(new ListItem(new Paragraph(new Run(line[2..]))
                {
                    Margin = new Thickness(0, 0, 0, 4),
                }));
                continue;
            }

            // Any plain paragraph ends the current list, so a later bullet starts a new one.
            bullets = null;
            var para = new Paragraph(new Run(line))
            {
                Margin = new Thickness(0, 0, 0, 8),
                LineHeight = 20,
            };
            // A line starting with the "Son güncelleme" prefix is styled smaller and gray, with
            // extra space below it.
            if (line.StartsWith("Son güncelleme"))
            {
                para.Foreground = Brushes.Gray;
                para.FontSize = 12;
                para.Margin = new Thickness(0, 0, 0, 16);
            }
            flow.Blocks.Add(para);
        }

        _viewer.Document = flow;
    }
}
