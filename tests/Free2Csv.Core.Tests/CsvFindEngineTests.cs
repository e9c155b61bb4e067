/*
 * Tests that find returns every case-insensitive, non-overlapping match with its position, and
 * that moving between matches wraps at both ends.
 */
using Free2Csv.Core;

namespace Free2Csv.Core.Tests;

public sealed class CsvFindEngineTests
{
    [Fact]
    public void Find_ReturnsCaseInsensitiveNonOverlappingMatchesWithTheirPlace()
    {
        CsvRow[] rows = [new(7, ["none", "xAaAa"]), new(3, ["AA", ""])];

        IReadOnlyList<CsvFindMatch> matches = CsvFindEngine.Find(rows, "aa");

        // Matches read as view row, source row, column, start and length. "xAaAa" gives starts 1
        // and 3, not 2, because the characters of one match are not reused.
        Assert.Equal(
            new CsvFindMatch[] { new(0, 7, 1, 1, 2), new(0, 7, 1, 3, 2), new(1, 3, 0, 0, 2) },
            matches);
        // An empty search text yields no matches at all.
        Assert.Empty(CsvFindEngine.Find(rows, ""));
    }

    /// <summary>
    /// From -1, forward picks 0 and backward picks the last match. Moves wrap at either end, and a
    /// count of 0 gives -1.
    /// </summary>
    [Theory]
    [InlineData(-1, 3, true, 0)]
    [InlineData(-1, 3, false, 2)]
    [InlineData(2, 3, true, 0)]
    [InlineData(0, 3, false, 2)]
    [InlineData(-1, 0, true, -1)]
    public void Move_WrapsAndStartsFromTheFirstOrLastMatch(int current, int count, bool forward, int expected)
    {
        Assert.Equal(expected, CsvFindEngine.Move(current, count, forward));
    }
}
