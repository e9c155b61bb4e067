using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Free2Csv.Core;

namespace Free2Csv.App;

public partial class MainWindow : Window
{
    private readonly CancellationTokenSource _closing = new();
    private readonly Dictionary<int, CsvFilter> _filters = [];
    private CsvSort? _sort;
    private CsvSortDirection? _rowNumberSortDirection;
    private CsvDocument? _document;
    private IReadOnlyList<CsvRow> _shownRows = [];
    private LinkedTextBlock? _copiedCell;

    public MainWindow(string? filePath)
    {
        InitializeComponent();
        RowsGrid.AddHandler(LinkedTextBlock.CopyRequestedEvent, new RoutedEventHandler(OnCellCopyRequested));
        Closed += (_, _) => _closing.Cancel();
        Loaded += async (_, _) =>
        {
            if (filePath is not null)
            {
                await LoadFileAsync(filePath);
            }
        };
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
        _document = document;
        _filters.Clear();
        _sort = null;
        _rowNumberSortDirection = null;
        _copiedCell = null;
        Title = $"{document.FileName} - Free2Csv";

        while (RowsGrid.Columns.Count > 1)
        {
            RowsGrid.Columns.RemoveAt(RowsGrid.Columns.Count - 1);
        }

        var estimatedWidths = document.Headers
            .Select((header, index) => ColumnWidthEstimator.Estimate(
                CsvHeaderFormatter.DisplayName(header, index),
                document.Rows.Select(row => row.CellAt(index))))
            .ToArray();
        var widths = ColumnWidthEstimator.FitToViewport(
            estimatedWidths,
            RowsGrid.ActualWidth,
            RowNumberColumn.Width.Value,
            SystemParameters.VerticalScrollBarWidth);
        for (var index = 0; index < document.Headers.Count; index++)
        {
            RowsGrid.Columns.Add(CreateColumn(document.Headers[index], index, widths[index]));
        }

        ShowRows();
    }

    private DataGridTemplateColumn CreateColumn(string header, int index, double width)
    {
        var cell = new FrameworkElementFactory(typeof(LinkedTextBlock));
        cell.SetBinding(LinkedTextBlock.DisplayTextProperty, new Binding { Converter = new CellConverter(index) });
        return new DataGridTemplateColumn
        {
            Header = new TextBlock { Text = CsvHeaderFormatter.DisplayName(header, index) },
            Width = new DataGridLength(width),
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
        StatusText.Text = $"Showing {_shownRows.Count:N0} of {_document.Rows.Count:N0} rows";
    }

    private void OnCellCopyRequested(object sender, RoutedEventArgs e)
    {
        var request = (CellCopyRequestedEventArgs)e;
        var cell = (LinkedTextBlock)request.OriginalSource;
        if (_copiedCell is not null && _copiedCell != cell)
        {
            _copiedCell.ClearTextSelection();
        }

        _copiedCell = cell;
        Clipboard.SetText(request.Text);
        StatusText.Text = request.IsSelection ? "Copied the selected text." : "Copied the cell.";
    }

    /// <summary>Reads one column's text from the CsvRow a grid row is bound to.</summary>
    private sealed class CellConverter(int columnIndex) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is CsvRow row ? row.CellAt(columnIndex) : string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
