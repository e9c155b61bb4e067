/*
 * Finds every case-insensitive occurrence of a query in the rows it is given. Each match records
 * its position in the list, source row number, column and character span. Find scans rows, then
 * columns, then left to right, so matches come in reading order. Move steps an index through that
 * list with wraparound.
 */
using System;
using System.Collections.Generic;

namespace Free2Csv.Core;

/// <summary>Identifies a case-insensitive substring in a visible row and column.</summary>
public sealed record CsvFindMatch(int ViewRowIndex, int SourceRowNumber, int ColumnIndex, int StartIndex, int Length);

/// <summary>Searches the sort- and filter-visible CSV grid with non-overlapping occurrences.</summary>
public static class CsvFindEngine
{
    public static IReadOnlyList<CsvFindMatch> Find(IReadOnlyList<CsvRow> rows, string query)
    {
        ArgumentNullException.ThrowIfNull(rows);
        if (string.IsNullOrEmpty(query))
        {
            return [];
        }

        List<CsvFindMatch> matches = [];
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            CsvRow row = rows[rowIndex];
            for (int columnIndex = 0; columnIndex < row.Cells.Count; columnIndex++)
            {
                string value = row.Cells[columnIndex];
                int searchFrom = 0;
                // The loop stops once the remaining text is shorter than the query.
                while (searchFrom <= value.Length - query.Length)
                {
                    // The comparison is ordinal and culture-independent, and the match length is
                    // taken as the query length.
                    int startIndex = value.IndexOf(query, searchFrom, StringComparison.OrdinalIgnoreCase);
                    if (startIndex < 0)
                    {
                        break;
                    }

                    matches.Add(new CsvFindMatch(
                        rowIndex,
                        row.SourceRowNumber,
                        columnIndex,
                        startIndex,
                        query.Length));
                    // Jumping past the whole match keeps occurrences from overlapping: "aa" in
                    // "aaaa" matches at 0 and 2 only.
                    searchFrom = startIndex + Math.Max(1, query.Length);
                }
            }
        }

        return matches.AsReadOnly();
    }

    /// <summary>Moves through matches with wraparound; -1 means there are no matches.</summary>
    public static int Move(int currentIndex, int matchCount, bool forward)
    {
        if (matchCount <= 0)
        {
            return -1;
        }

        // An index outside the list, such as -1 for no selection, starts at the first match going
        // forward or the last going back.
        if (currentIndex < 0 || currentIndex >= matchCount)
        {
            return forward ? 0 : matchCount - 1;
        }

        // Example: with 5 matches, going back from 0 gives (0 - 1 + 5) % 5 = 4.
        return forward
            ? (currentIndex + 1) % matchCount
            : (currentIndex - 1 + matchCount) % matchCount;
    }
}
