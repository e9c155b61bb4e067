/*
 * Builds a filtered, sorted snapshot of CSV rows without altering the source: Apply chains lazy
 * filters, then at most one ordering, then materializes the result.
 */
namespace Free2Csv.Core;

using System.Collections.ObjectModel;

/// <summary>Pure deterministic transformation of an immutable source onto a non-destructive CSV view.</summary>
public static class CsvViewEngine
{
    public static IReadOnlyList<CsvRow> Apply(
        IEnumerable<CsvRow> source,
        IReadOnlyDictionary<int, CsvFilter>? filters = null,
        CsvSort? sort = null,
        CsvSortDirection? rowNumberSortDirection = null)
    {
        ArgumentNullException.ThrowIfNull(source);
        IEnumerable<CsvRow> results = source;
        // Filters combine as AND: a row survives only if each filtered column's cell is among that
        // filter's selected values.
        if (filters != null)
            foreach (CsvFilter filter in filters.Values.OrderBy(filter => filter.ColumnIndex))
                results = results.Where(row => filter.SelectedValues.Contains(row.CellAt(filter.ColumnIndex)));
        // A row-number direction overrides any column sort.
        if (rowNumberSortDirection is { } rowOrder)
            results = rowOrder == CsvSortDirection.Ascending ? results.OrderBy(row => row.SourceRowNumber) : results.OrderByDescending(row => row.SourceRowNumber);
        else if (sort != null)
            results = sort.Direction == CsvSortDirection.Ascending
                ? results.OrderBy(row => IsBlank(row.CellAt(sort.ColumnIndex))).ThenBy(row => SortValue(row.CellAt(sort.ColumnIndex)), CsvCellComparer.Instance)
                : results.OrderBy(row => IsBlank(row.CellAt(sort.ColumnIndex))).ThenByDescending(row => SortValue(row.CellAt(sort.ColumnIndex)), CsvCellComparer.Instance);
        // ToList runs the deferred query once, fixing the snapshot.
        return new ReadOnlyCollection<CsvRow>(results.ToList());
    }

    private static bool IsBlank(string? value) => string.IsNullOrWhiteSpace(value);
    private static string SortValue(string? value) => IsBlank(value) ? string.Empty : value!;

    private sealed class CsvCellComparer : IComparer<string?>
    {
        public static CsvCellComparer Instance { get; } = new();

        public int Compare(string? left, string? right)
        {
            int result = StringComparer.CurrentCultureIgnoreCase.Compare(left, right);
            // Ties under culture-aware case-insensitive order fall back to ordinal, so "apple" and
            // "Apple" order with "Apple" first.
            return result == 0 ? StringComparer.Ordinal.Compare(left, right) : result;
        }
    }
}
