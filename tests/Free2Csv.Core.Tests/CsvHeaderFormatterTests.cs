/*
 * Checks that a header made only of whitespace is shown as "Column" plus its one-based number,
 * while a named header is kept as written.
 */
using Free2Csv.Core;

namespace Free2Csv.Core.Tests;

public sealed class CsvHeaderFormatterTests
{
    [Fact]
    public void DisplayName_NamesABlankHeaderByItsColumnNumber()
    {
        Assert.Equal("Column 3", CsvHeaderFormatter.DisplayName(" ", 2));
        Assert.Equal("Name", CsvHeaderFormatter.DisplayName("Name", 2));
    }
}
