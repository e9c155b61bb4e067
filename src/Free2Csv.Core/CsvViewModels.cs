/*
 * Describes view settings: sort column and direction, and per-column filter value sets.
 */
namespace Free2Csv.Core;

public enum CsvSortDirection { Ascending, Descending }

public sealed record CsvSort(int ColumnIndex, CsvSortDirection Direction);

public sealed record CsvFilter(int ColumnIndex, IReadOnlySet<string> SelectedValues);
