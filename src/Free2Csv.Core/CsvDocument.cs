/*
 * Reads a comma-separated file into an in-memory document of text cells. The loader decodes with
 * strict UTF-8 and takes the first record as headers. It reads each later record into a CsvRow
 * numbered from 2. Any data record whose field count differs from the header's ends loading with
 * CsvFormatException. Parser, decoding and I/O failures are wrapped in that same type, while
 * cancellation passes through. CsvRow.CellAt returns empty text for an index outside the row.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CsvHelper;
using CsvHelper.Configuration;

namespace Free2Csv.Core;

public sealed record CsvRow(int SourceRowNumber, IReadOnlyList<string> Cells)
{
    /// <summary>Returns the stored cell or an empty value if the schema has changed unexpectedly.</summary>
    public string CellAt(int columnIndex)
    {
        // An out-of-range index yields empty text instead of throwing, so callers with a stale
        // column index keep working.
        return columnIndex < 0 || columnIndex >= Cells.Count ? string.Empty : Cells[columnIndex];
    }
}

public sealed record CsvDocument(
    string FilePath,
    IReadOnlyList<string> Headers,
    IReadOnlyList<CsvRow> Rows)
{
    public string FileName => Path.GetFileName(FilePath);
}

/// <summary>
/// Loads a comma-delimited UTF-8 file through CsvHelper while preserving CSV values as text.
/// </summary>
public sealed class CsvDocumentLoader
{
    /// <summary>
    /// Invalid bytes throw DecoderFallbackException instead of being replaced; it is caught below
    /// and reported as CsvFormatException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public async Task<CsvDocument> LoadAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        cancellationToken.ThrowIfCancellationRequested();

        // The stored path is absolute. The missing-file exception is thrown before the try block,
        // so it is not wrapped.
        string fullPath = Path.GetFullPath(filePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("The CSV file does not exist.", fullPath);
        }

        try
        {
            // FileShare.ReadWrite lets the file open while another process holds it for writing.
            // The reader may still switch encoding when the file starts with a byte order mark.
            await using FileStream stream = new(
                fullPath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.ReadWrite,
                bufferSize: 64 * 1024,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            using StreamReader reader = new(stream, StrictUtf8, detectEncodingFromByteOrderMarks: true);
            using CsvReader csv = new(reader, CreateConfiguration());

            // HasHeaderRecord is off, so the first record is read here by hand as the headers; an
            // empty file fails at this point.
            if (!await csv.ReadAsync().ConfigureAwait(false))
            {
                throw new CsvFormatException("The CSV does not contain a header row.");
            }

            cancellationToken.ThrowIfCancellationRequested();
            string[] headers = csv.Parser.Record?.ToArray() ?? [];
            if (headers.Length == 0)
            {
                throw new CsvFormatException("The CSV header is empty.");
            }

            List<CsvRow> rows = [];
            // Header is row 1. The counter advances per record, not per physical line, so skipped
            // blank lines and multi-line quoted fields make it differ from file line numbers.
            int sourceRowNumber = 2;
            while (await csv.ReadAsync().ConfigureAwait(false))
            {
                cancellationToken.ThrowIfCancellationRequested();
                string[]? record = csv.Parser.Record;
                if (record is null)
                {
                    continue;
                }

                // The configuration turns off CsvHelper's own column-count checks, so this is the
                // only enforcement. Example: 3 headers and a 2-field record give "Record 5 has 2
                // values; expected 3."
                if (record.Length != headers.Length)
                {
                    throw new CsvFormatException(
                        $"Record {sourceRowNumber} has {record.Length} values; expected {headers.Length}.");
                }

                // ToArray gives each row its own array apart from the parser's record.
                rows.Add(new CsvRow(sourceRowNumber, Array.AsReadOnly(record.ToArray())));
                sourceRowNumber++;
            }

            return new CsvDocument(fullPath, Array.AsReadOnly(headers), rows.AsReadOnly());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (CsvFormatException)
        {
            throw;
        }
        catch (Exception exception) when (exception is CsvHelperException or DecoderFallbackException
            or IOException or UnauthorizedAccessException)
        {
            // The original exception is kept as the inner exception.
            throw new CsvFormatException("The CSV could not be read.", exception);
        }
    }

    private static CsvConfiguration CreateConfiguration()
    {
        // Invariant culture, a fixed comma, RFC 4180 quoting and no trimming keep cell text
        // exactly as written; blank lines are skipped.
        return new CsvConfiguration(System.Globalization.CultureInfo.InvariantCulture)
        {
            HasHeaderRecord = false,
            Delimiter = ",",
            IgnoreBlankLines = true,
            Mode = CsvMode.RFC4180,
            DetectColumnCountChanges = false,
            MissingFieldFound = null,
            TrimOptions = TrimOptions.None,
            WhiteSpaceChars = [' ', '\t']
        };
    }
}
