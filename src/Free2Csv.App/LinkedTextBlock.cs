using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;
using Free2Csv.Core;

namespace Free2Csv.App;

public sealed class CellCopyRequestedEventArgs : RoutedEventArgs
{
    public CellCopyRequestedEventArgs(RoutedEvent routedEvent, object source, string text, bool isSelection)
        : base(routedEvent, source)
    {
        Text = text;
        IsSelection = isSelection;
    }

    public string Text { get; }

    public bool IsSelection { get; }
}

public sealed class LinkedTextBlock : RichTextBox
{
    public static readonly DependencyProperty DisplayTextProperty =
        DependencyProperty.Register(
            nameof(DisplayText),
            typeof(string),
            typeof(LinkedTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, OnContentChanged));

    public static readonly DependencyProperty SearchTextProperty =
        DependencyProperty.Register(
            nameof(SearchText),
            typeof(string),
            typeof(LinkedTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsRender, OnContentChanged));

    public static readonly DependencyProperty CurrentMatchStartIndexProperty =
        DependencyProperty.Register(
            nameof(CurrentMatchStartIndex),
            typeof(int),
            typeof(LinkedTextBlock),
            new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.AffectsRender, OnContentChanged));

    public static readonly RoutedEvent CopyRequestedEvent = EventManager.RegisterRoutedEvent(
        nameof(CopyRequested),
        RoutingStrategy.Bubble,
        typeof(RoutedEventHandler),
        typeof(LinkedTextBlock));

    private readonly Paragraph _paragraph;
    private bool _isRebuilding;

    public LinkedTextBlock()
    {
        _paragraph = new Paragraph
        {
            Margin = new Thickness(0),
            Padding = new Thickness(0),
            LineHeight = 21,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight
        };
        Document = new FlowDocument(_paragraph)
        {
            PagePadding = new Thickness(0),
            ColumnGap = 0
        };
        IsReadOnly = true;
        IsDocumentEnabled = true;
        IsReadOnlyCaretVisible = false;
        IsInactiveSelectionHighlightEnabled = true;
        IsUndoEnabled = false;
        IsTabStop = false;
        BorderThickness = new Thickness(0);
        Background = Brushes.Transparent;
        Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1F, 0x26));
        SelectionBrush = new SolidColorBrush(Color.FromRgb(0x9D, 0xD3, 0xF1));
        SelectionTextBrush = new SolidColorBrush(Color.FromRgb(0x1A, 0x1F, 0x26));
        SelectionOpacity = 0.72;
        Padding = new Thickness(12, 9, 12, 9);
        VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        Cursor = Cursors.IBeam;
    }

    public event RoutedEventHandler CopyRequested
    {
        add => AddHandler(CopyRequestedEvent, value);
        remove => RemoveHandler(CopyRequestedEvent, value);
    }

    public InlineCollection Inlines => _paragraph.Inlines;

    public string DisplayText
    {
        get => (string)GetValue(DisplayTextProperty);
        set => SetValue(DisplayTextProperty, value);
    }

    public string SearchText
    {
        get => (string)GetValue(SearchTextProperty);
        set => SetValue(SearchTextProperty, value);
    }

    public int CurrentMatchStartIndex
    {
        get => (int)GetValue(CurrentMatchStartIndexProperty);
        set => SetValue(CurrentMatchStartIndexProperty, value);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        base.OnPreviewMouseLeftButtonUp(e);
        // Deferred to input priority so the RichTextBox has finished updating its selection before
        // it is read.
        Dispatcher.BeginInvoke(() =>
        {
            var selectedText = Selection.Text;
            var isSelection = !string.IsNullOrEmpty(selectedText);
            // With nothing selected, a click copies the whole cell text.
            RaiseCopyRequested(isSelection ? selectedText : DisplayText ?? string.Empty, isSelection);
        }, DispatcherPriority.Input);
    }

    public void ClearTextSelection()
    {
        var end = Selection.End;
        Selection.Select(end, end);
    }

    private static void OnContentChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
    {
        ((LinkedTextBlock)dependencyObject).RebuildInlines();
    }

    private void RaiseCopyRequested(string text, bool isSelection)
    {
        RaiseEvent(new CellCopyRequestedEventArgs(CopyRequestedEvent, this, text, isSelection));
    }

    private void RebuildInlines()
    {
        // Guards against re-entry if clearing or adding inlines raises content callbacks again.
        if (_isRebuilding)
        {
            return;
        }

        _isRebuilding = true;
        try
        {
            Inlines.Clear();
            var text = DisplayText ?? string.Empty;
            if (text.Length == 0)
            {
                // An empty Run keeps the paragraph at its line height for blank cells.
                Inlines.Add(new Run(string.Empty));
                return;
            }

            var spans = UrlDetector.Detect(text);
            var searchRanges = FindSearchRanges(text, SearchText);
            var boundaries = new SortedSet<int> { 0, text.Length };
            foreach (var span in spans)
            {
                boundaries.Add(span.StartIndex);
                boundaries.Add(span.StartIndex + span.Length);
            }

            foreach (var range in searchRanges)
            {
                boundaries.Add(range.Start);
                boundaries.Add(range.End);
            }

            var positions = boundaries.ToArray();
            for (var index = 0; index < positions.Length - 1; index++)
            {
                var start = positions[index];
                var end = positions[index + 1];
                // SortedSet drops duplicates, so this only skips pieces that would be empty.
                if (end <= start)
                {
                    continue;
                }

                var run = new Run(text[start..end]);
                if (searchRanges.Any(range => range.Start <= start && end <= range.End))
                {
                    // Only the piece that begins exactly at CurrentMatchStartIndex gets the
                    // stronger colour; when a match is split by a link edge, its later pieces keep
                    // the normal highlight.
                    run.Background = new SolidColorBrush(start == CurrentMatchStartIndex
                        ? Color.FromRgb(0xFF, 0xD7, 0x5E)
                        : Color.FromRgb(0xFF, 0xF2, 0xA8));
                }

                // The boundaries guarantee a piece is never split across a link edge, so a
                // containing span is enough to find its link.
                var span = spans.FirstOrDefault(candidate =>
                    candidate.StartIndex <= start && end <= candidate.StartIndex + candidate.Length);
                if (span is null)
                {
                    Inlines.Add(run);
                    continue;
                }

                var hyperlink = new Hyperlink(run) { NavigateUri = span.Uri };
                hyperlink.Foreground = new SolidColorBrush(Color.FromRgb(0x05, 0x63, 0xC1));
                hyperlink.TextDecorations = TextDecorations.Underline;
                hyperlink.ToolTip = $"Open {span.Uri.AbsoluteUri}";
                hyperlink.RequestNavigate += OpenLink;
                Inlines.Add(hyperlink);
            }
        }
        finally
        {
            _isRebuilding = false;
        }
    }

    private static IReadOnlyList<SearchRange> FindSearchRanges(string text, string searchText)
    {
        if (string.IsNullOrEmpty(searchText))
        {
            return Array.Empty<SearchRange>();
        }

        var ranges = new List<SearchRange>();
        var offset = 0;
        // Matches are case-insensitive and do not overlap: the search resumes after the end of
        // each match. In "aaaa", searching "aa" finds 0 and 2.
        while (offset <= text.Length - searchText.Length)
        {
            var match = text.IndexOf(searchText, offset, StringComparison.OrdinalIgnoreCase);
            if (match < 0)
            {
                break;
            }

            ranges.Add(new SearchRange(match, match + searchText.Length));
            offset = match + Math.Max(1, searchText.Length);
        }

        return ranges;
    }

    private static void OpenLink(object sender, RequestNavigateEventArgs e)
    {
        // Only http and https links are opened; any other scheme is ignored without being handled.
        if (e.Uri.Scheme is not ("http" or "https"))
        {
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri)
            {
                UseShellExecute = true
            });
            e.Handled = true;
        }
        catch
        {
        }
    }

    private sealed record SearchRange(int Start, int End);
}
