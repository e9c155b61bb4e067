/*
 * Tests that CsvViewEngine.Apply requires a row to pass every column filter and sorts one column
 * with blanks last. It also checks that a row-number direction overrides a column sort.
 */
using Free2Csv.Core;

namespace Free2Csv.Core.Tests;

public sealed class CsvViewEngineTests
{
    [Fact]
    public void Apply_CombinesFiltersAndAnEmptySelectionHidesEveryRow()
    {
        CsvRow[] rows = [Row(2, "x", "1"), Row(3, "x", "2"), Row(4, "y", "1")];
        var filters = new Dictionary<int, CsvFilter>
        {
            [1] = new(1, new HashSet<string> { "1" }),
            [0] = new(0, new HashSet<string> { "x" })
        };

        // Only source row 2 has "x" in column 0 and "1" in column 1, since rows 3 and 4 each fail
        // one filter; the order in which the dictionary lists the filters does not matter.
        Assert.Equal(new[] { 2 }, SourceRowNumbers(CsvViewEngine.Apply(rows, filters)));
        // A filter with an empty selection hides every row, which differs from having no filter on
        // the column.
        Assert.Empty(CsvViewEngine.Apply(rows, new Dictionary<int, CsvFilter> { [0] = new(0, new HashSet<string>()) }));
    }

    /// <summary>
    /// Same-letter values tie case-insensitively and are then ordered ordinally, so "A" comes
    /// before "a" in both directions. The empty and whitespace-only cells end up last either way.
    /// </summary>
    [Theory]
    [InlineData(CsvSortDirection.Ascending, new[] { "A", "a", "b", "C", "", " " })]
    [InlineData(CsvSortDirection.Descending, new[] { "C", "b", "a", "A", "", " " })]
    public void Apply_SortsCaseInsensitivelyWithAnOrdinalTieBreakAndBlanksLast(CsvSortDirection direction, string[] expected)
    {
        CsvRow[] rows = [Row(2, "b"), Row(3, ""), Row(4, "a"), Row(5, " "), Row(6, "C"), Row(7, "A")];

        IReadOnlyList<CsvRow> sorted = CsvViewEngine.Apply(rows, sort: new CsvSort(0, direction));

        Assert.Equal(expected, sorted.Select(row => row.CellAt(0)));
    }

    [Fact]
    public void Apply_RowNumberDirectionWinsOverAColumnSort()
    {
        // A column sort alone would give rows 3, 2, 4, but the descending row-number direction
        // wins and gives 4, 3, 2.
        CsvRow[] rows = [Row(2, "b"), Row(3, "a"), Row(4, "c")];

        IReadOnlyList<CsvRow> sorted = CsvViewEngine.Apply(
            rows, sort: new CsvSort(0, CsvSortDirection.Ascending), rowNumberSortDirection: CsvSortDirection.Descending);

        Assert.Equal(new[] { 4, 3, 2 }, SourceRowNumbers(sorted));
    }

    private static CsvRow Row(int sourceRowNumber, params string[] cells) => new(sourceRowNumber, cells);

    private static IEnumerable<int> SourceRowNumbers(IEnumerable<CsvRow> rows) => rows.Select(row => row.SourceRowNumber);
}
