/*
 * Loads a CSV file through the Core loader into a WPF grid. The grid has a row-number column
 * followed by one template column per header, and filters and a sort from CsvViewEngine decide
 * which rows show and in what order. Every change to filters or sort goes through ShowRows, which
 * replaces the grid's items, restores the sort arrows and reruns find. Because ShowRows always
 * reruns find, match indices always point into the rows currently shown. The current match is
 * published through CurrentMatch, which each column's CellConverter turns into a highlight start
 * for the one matching cell. Grid column index is always data column index plus one, because the
 * row-number column stays first.
 */
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using Free2Csv.Core;

namespace Free2Csv.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Registered as a dependency property so that the multi-binding in every cell is notified when
    /// the current match changes and recomputes its highlight.
    /// </summary>
    public static readonly DependencyProperty CurrentMatchProperty =
        DependencyProperty.Register(nameof(CurrentMatch), typeof(CsvFindMatch), typeof(MainWindow));

    /// <summary>
    /// Cancelled when the window closes, and its token goes to the loader, so a load still running
    /// when the window shuts is stopped.
    /// </summary>
    private readonly CancellationTokenSource _closing = new();
    /// <summary>
    /// Keyed by data column index, not grid column index; a column with no entry is unfiltered.
    /// </summary>
    private readonly Dictionary<int, CsvFilter> _filters = [];
    /// <summary>
    /// OnGridSorting clears _rowNumberSortDirection whenever it sets this field, and clears this
    /// field whenever it sets that one, so at most one of the two is set.
    /// </summary>
    private CsvSort? _sort;
    private CsvSortDirection? _rowNumberSortDirection;
    private CsvDocument? _document;
    /// <summary>
    /// Filtered and sorted rows in display order; find matches hold indices into this list, so it
    /// must not change without rerunning find.
    /// </summary>
    private IReadOnlyList<CsvRow> _shownRows = [];
    /// <summary>
    /// The cell copied from most recently, remembered so that its text selection can be cleared
    /// when a different cell is copied.
    /// </summary>
    private LinkedTextBlock? _copiedCell;
    /// <summary>
    /// Data column whose filter popup was opened last; the Apply and Clear handlers act on this
    /// column.
    /// </summary>
    private int _filterColumnIndex;
    private IReadOnlyList<CsvFindMatch> _matches = [];
    /// <summary>
    /// Index into _matches, or -1 for no current match; starting from -1 lets a forward move land
    /// on the first match.
    /// </summary>
    private int _currentMatchIndex = -1;

    public MainWindow(string? filePath)
    {
        InitializeComponent();
        // Copy requests from cells are routed events, so this one handler on the grid serves every
        // cell in every column.
        RowsGrid.AddHandler(LinkedTextBlock.CopyRequestedEvent, new RoutedEventHandler(OnCellCopyRequested));
        Closed += (_, _) => _closing.Cancel();
        // The file opens only after Loaded, when RowsGrid.ActualWidth has a measured value for
        // fitting the column widths.
        Loaded += async (_, _) =>
        {
            if (filePath is not null)
            {
                await LoadFileAsync(filePath);
            }
        };
    }

    /// <summary>The find match that the grid shows in the stronger colour, or null.</summary>
    public CsvFindMatch? CurrentMatch
    {
        get => (CsvFindMatch?)GetValue(CurrentMatchProperty);
        set => SetValue(CurrentMatchProperty, value);
    }

    private async void OnOpenClick(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "CSV files (*.csv)|*.csv" };
        if (dialog.ShowDialog(this) == true)
        {
            await LoadFileAsync(dialog.FileName);
        }
    }

    private async Task LoadFileAsync(string filePath)
    {
        StatusText.Text = $"Loading {Path.GetFileName(filePath)}…";
        try
        {
            // If LoadAsync throws, ShowDocument never runs and the previously shown document and
            // its view state stay as they were.
            ShowDocument(await new CsvDocumentLoader().LoadAsync(filePath, _closing.Token));
        }
        catch (Exception exception) when (exception is CsvFormatException or FileNotFoundException)
        {
            StatusText.Text = exception.Message;
        }
        catch (OperationCanceledException)
        {
            // The window closed while the file was loading.
        }
    }

    private void ShowDocument(CsvDocument document)
    {
        // Every piece of view state is reset because filters, sort, copied cell and popup all
        // refer to the old document's columns and rows.
        _document = document;
        _filters.Clear();
        _sort = null;
        _rowNumberSortDirection = null;
        _copiedCell = null;
        FilterPopup.IsOpen = false;
        Title = $"{document.FileName} - Free2Csv";

        // Removes every column except the first, the row-number column, which is kept across
        // documents.
        while (RowsGrid.Columns.Count > 1)
        {
            RowsGrid.Columns.RemoveAt(RowsGrid.Columns.Count - 1);
        }

        // Blank headers are given a "Column N" display name, where N is the one-based column
        // number.
        var displayNames = document.Headers.Select(CsvHeaderFormatter.DisplayName).ToArray();
        // Each column's width is estimated from its display name and every cell in that column.
        var estimatedWidths = displayNames
            .Select((displayName, index) => ColumnWidthEstimator.Estimate(
                displayName,
                document.Rows.Select(row => row.CellAt(index))))
            .ToArray();
        // The estimates are then fitted into the grid's width, minus the row-number column and a
        // vertical scroll bar.
        var widths = ColumnWidthEstimator.FitToViewport(
            estimatedWidths,
            RowsGrid.ActualWidth,
            RowNumberColumn.Width.Value,
            SystemParameters.VerticalScrollBarWidth);
        for (var index = 0; index < displayNames.Length; index++)
        {
            RowsGrid.Columns.Add(CreateColumn(displayNames[index], index, widths[index]));
        }

        ShowRows();
    }

    /// <summary>
    /// Builds a LinkedTextBlock cell with three bindings: its text comes from the row through the
    /// converter, the search text comes from the find box, and the highlight start comes from the
    /// row and CurrentMatch together.
    /// </summary>
    private DataGridTemplateColumn CreateColumn(string displayName, int index, double width)
    {
        var cell = new FrameworkElementFactory(typeof(LinkedTextBlock));
        var cellConverter = new CellConverter(index);
        // A binding with no path binds to the cell's data context, the CsvRow itself, which the
        // converter reduces to one cell's text.
        cell.SetBinding(LinkedTextBlock.DisplayTextProperty, new Binding { Converter = cellConverter });
        cell.SetBinding(LinkedTextBlock.SearchTextProperty, new Binding(nameof(TextBox.Text)) { Source = FindBox });
        // The same converter instance also acts as the multi-value converter, so the highlight
        // check knows which column it belongs to.
        var currentMatchStart = new MultiBinding { Converter = cellConverter };
        currentMatchStart.Bindings.Add(new Binding());
        // Using the window as source means one CurrentMatch change reaches every cell in every
        // column.
        currentMatchStart.Bindings.Add(new Binding(nameof(CurrentMatch)) { Source = this });
        cell.SetBinding(LinkedTextBlock.CurrentMatchStartIndexProperty, currentMatchStart);
        // Tag carries the data column index, which OnFilterButtonClick reads to know which column
        // to filter.
        var filterButton = new Button { Content = "▾", Tag = index, Margin = new Thickness(6, 0, 0, 0), Padding = new Thickness(4, 0, 4, 0), ToolTip = "Filter" };
        filterButton.Click += OnFilterButtonClick;
        return new DataGridTemplateColumn
        {
            Header = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children = { new TextBlock { Text = displayName }, filterButton }
            },
            Width = new DataGridLength(width),
            // The grid allows a header click on a template column only with a sort path; the
            // Sorting handler sorts through the Core, so the path itself is never used.
            SortMemberPath = $"Cells[{index}]",
            CellTemplate = new DataTemplate { VisualTree = cell }
        };
    }

    /// <summary>Shows the loaded rows through the current filters and sort.</summary>
    private void ShowRows()
    {
        if (_document is null)
        {
            return;
        }

        _shownRows = CsvViewEngine.Apply(_document.Rows, _filters, _sort, _rowNumberSortDirection);
        RowsGrid.ItemsSource = _shownRows;
        // A new ItemsSource clears the grid's sort arrows, so they are set again afterwards.
        RowNumberColumn.SortDirection = ToListSortDirection(_rowNumberSortDirection);
        for (var index = 1; index < RowsGrid.Columns.Count; index++)
        {
            // Grid column index minus one gives the data column, so only the sorted column shows
            // an arrow.
            RowsGrid.Columns[index].SortDirection = _sort?.ColumnIndex == index - 1
                ? ToListSortDirection(_sort.Direction)
                : null;
        }

        // Find must rerun because the shown rows changed, and old matches would hold view indices
        // into the previous list.
        RunFind();
    }

    private void OnFindTextChanged(object sender, TextChangedEventArgs e)
    {
        RunFind();
    }

    private void OnFindKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            MoveToMatch(forward: true);
        }
    }

    private void OnPreviousClick(object sender, RoutedEventArgs e)
    {
        MoveToMatch(forward: false);
    }

    private void OnNextClick(object sender, RoutedEventArgs e)
    {
        MoveToMatch(forward: true);
    }

    /// <summary>Finds the box's text in the shown rows, since a match holds its view row index.</summary>
    private void RunFind()
    {
        _matches = CsvFindEngine.Find(_shownRows, FindBox.Text);
        // Resetting to -1 before a forward move makes the first match current, or leaves -1 when
        // there are none.
        _currentMatchIndex = -1;
        MoveToMatch(forward: true);
    }

    private void MoveToMatch(bool forward)
    {
        // Move wraps around the match list. With 3 matches, moving forward from 2 gives 0 and
        // moving back from 0 gives 2; with 0 matches it returns -1.
        _currentMatchIndex = CsvFindEngine.Move(_currentMatchIndex, _matches.Count, forward);
        CurrentMatch = _currentMatchIndex < 0 ? null : _matches[_currentMatchIndex];
        if (CurrentMatch is not null)
        {
            // The match's column index is shifted by one to skip the row-number column.
            RowsGrid.ScrollIntoView(_shownRows[CurrentMatch.ViewRowIndex], RowsGrid.Columns[CurrentMatch.ColumnIndex + 1]);
        }

        // Before any document has loaded there are no row counts to report, so the status line is
        // left untouched.
        if (_document is null)
        {
            return;
        }

        // For example, 1234 rows shown of 5000 reads "Showing 1,234 of 5,000 rows" in a culture
        // that groups digits with commas.
        var status = $"Showing {_shownRows.Count:N0} of {_document.Rows.Count:N0} rows";
        if (FindBox.Text.Length > 0)
        {
            status += _currentMatchIndex < 0
                ? $"; no match for \"{FindBox.Text}\""
                : $"; match {_currentMatchIndex + 1:N0} of {_matches.Count:N0}";
        }

        StatusText.Text = status;
    }

    private void OnGridSorting(object sender, DataGridSortingEventArgs e)
    {
        // Marking the event handled stops the grid's own sorting; the order comes only from
        // CsvViewEngine in ShowRows.
        e.Handled = true;
        if (e.Column == RowNumberColumn)
        {
            _rowNumberSortDirection = NextDirection(_rowNumberSortDirection);
            _sort = null;
        }
        else
        {
            var columnIndex = RowsGrid.Columns.IndexOf(e.Column) - 1;
            // Clicking the sorted column again flips its direction, while clicking any other
            // column starts that column at Ascending.
            _sort = new CsvSort(columnIndex, NextDirection(_sort?.ColumnIndex == columnIndex ? _sort.Direction : null));
            _rowNumberSortDirection = null;
        }

        ShowRows();
    }

    /// <summary>
    /// Both null and Descending give Ascending, so each header alternates Ascending, Descending,
    /// Ascending.
    /// </summary>
    private static CsvSortDirection NextDirection(CsvSortDirection? current)
    {
        return current == CsvSortDirection.Ascending ? CsvSortDirection.Descending : CsvSortDirection.Ascending;
    }

    private static ListSortDirection? ToListSortDirection(CsvSortDirection? direction)
    {
        return direction switch
        {
            CsvSortDirection.Ascending => ListSortDirection.Ascending,
            CsvSortDirection.Descending => ListSortDirection.Descending,
            _ => null
        };
    }

    private void OnFilterButtonClick(object sender, RoutedEventArgs e)
    {
        if (_document is null)
        {
            return;
        }

        var button = (Button)sender;
        _filterColumnIndex = (int)button.Tag;
        // When the column has no filter, filter stays null and every option starts checked.
        _filters.TryGetValue(_filterColumnIndex, out var filter);
        // There is one option per distinct raw value, matched case-sensitively, with its row
        // count. Options are listed in current-culture, case-insensitive order, so "b" and "B"
        // appear as two separate, adjacent options.
        FilterOptionList.ItemsSource = _document.Rows
            .GroupBy(row => row.CellAt(_filterColumnIndex))
            .OrderBy(group => group.Key, StringComparer.CurrentCultureIgnoreCase)
            .Select(group => new FilterValueOption(
                group.Key,
                group.Count(),
                filter is null || filter.SelectedValues.Contains(group.Key)))
            .ToList();
        FilterPopup.PlacementTarget = button;
        FilterPopup.IsOpen = true;
    }

    private void OnApplyFilterClick(object sender, RoutedEventArgs e)
    {
        // This cast relies on OnFilterButtonClick having set ItemsSource to a List.
        var options = (List<FilterValueOption>)FilterOptionList.ItemsSource;
        var selectedValues = options.Where(option => option.IsSelected).Select(option => option.RawValue).ToHashSet();
        // With every value checked, the filter is dropped so the column counts as unfiltered. An
        // empty selection is still stored, and it then hides every row.
        if (selectedValues.Count == options.Count)
        {
            _filters.Remove(_filterColumnIndex);
        }
        else
        {
            _filters[_filterColumnIndex] = new CsvFilter(_filterColumnIndex, selectedValues);
        }

        FilterPopup.IsOpen = false;
        ShowRows();
    }

    private void OnClearFilterClick(object sender, RoutedEventArgs e)
    {
        _filters.Remove(_filterColumnIndex);
        FilterPopup.IsOpen = false;
        ShowRows();
    }

    private void OnCellCopyRequested(object sender, RoutedEventArgs e)
    {
        var request = (CellCopyRequestedEventArgs)e;
        var cell = (LinkedTextBlock)request.OriginalSource;
        // Clearing the previous cell's selection means only one cell keeps a text selection at a
        // time.
        if (_copiedCell is not null && _copiedCell != cell)
        {
            _copiedCell.ClearTextSelection();
        }

        _copiedCell = cell;
        Clipboard.SetText(request.Text);
        StatusText.Text = request.IsSelection ? "Copied the selected text." : "Copied the cell.";
    }

    /// <summary>
    /// Reads one column's text from the CsvRow a grid row is bound to, and where the current find
    /// match starts in that cell (-1 when it is in another cell).
    /// </summary>
    private sealed class CellConverter(int columnIndex) : IValueConverter, IMultiValueConverter
    {
        /// <summary>
        /// Any data context that is not a CsvRow is shown as empty text.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is CsvRow row ? row.CellAt(columnIndex) : string.Empty;
        }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // The cell is matched by SourceRowNumber, which stays with a row through filtering and
            // sorting. For a match in column 1 of source row 7 starting at 1, only that cell
            // returns 1, and every other cell returns -1.
            return values[0] is CsvRow row && values[1] is CsvFindMatch match
                && match.ColumnIndex == columnIndex && match.SourceRowNumber == row.SourceRowNumber
                ? match.StartIndex
                : -1;
        }

        /// <summary>
        /// The bindings only flow from data to the cell, so converting back is never supported.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
