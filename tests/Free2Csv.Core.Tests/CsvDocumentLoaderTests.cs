/*
 * Tests the CSV loader against files in a temporary folder that each test instance creates and
 * deletes in Dispose. Content is written as Latin-1 bytes, so ASCII text reaches the loader
 * unchanged. A character such as é, however, becomes a single byte that is not valid UTF-8.
 */
using System.Text;
using Free2Csv.Core;

namespace Free2Csv.Core.Tests;

public sealed class CsvDocumentLoaderTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("free2csv-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public async Task LoadAsync_ReadsHeadersQuotedCellsAndSourceRowNumbers()
    {
        // The quoted first cell holds a comma, the second holds a line break, and a blank line
        // comes before Bob's row.
        string path = Write("people.csv", "Name,Note\n\"Doe, Jane\",\"line one\nline two\"\n\nBob,plain\n");

        CsvDocument document = await new CsvDocumentLoader().LoadAsync(path);

        Assert.Equal("people.csv", document.FileName);
        Assert.Equal(new[] { "Name", "Note" }, document.Headers);
        Assert.Equal(new[] { 2, 3 }, document.Rows.Select(row => row.SourceRowNumber));
        Assert.Equal(new[] { "Doe, Jane", "line one\nline two" }, document.Rows[0].Cells);
        Assert.Equal(new[] { "Bob", "plain" }, document.Rows[1].Cells);
    }

    /// <summary>
    /// Three cases: a row with three values under two headers, an empty file, and é written as a
    /// lone Latin-1 byte that UTF-8 decoding rejects.
    /// </summary>
    [Theory]
    [InlineData("A,B\n1,2\n1,2,3\n")]
    [InlineData("")]
    [InlineData("A,B\n1,\u00E9\n")]
    public async Task LoadAsync_RejectsWrongValueCountEmptyFileAndBytesThatAreNotUtf8(string latin1Content)
    {
        string path = Write("bad.csv", latin1Content);

        await Assert.ThrowsAsync<CsvFormatException>(() => new CsvDocumentLoader().LoadAsync(path));
    }

    [Fact]
    public async Task LoadAsync_ThrowsFileNotFoundForAMissingFile()
    {
        // A missing path surfaces as FileNotFoundException rather than a format error, matching
        // what MainWindow catches.
        await Assert.ThrowsAsync<FileNotFoundException>(
            () => new CsvDocumentLoader().LoadAsync(Path.Combine(_folder, "missing.csv")));
    }

    private string Write(string fileName, string latin1Content)
    {
        string path = Path.Combine(_folder, fileName);
        File.WriteAllBytes(path, Encoding.Latin1.GetBytes(latin1Content));
        return path;
    }
}
