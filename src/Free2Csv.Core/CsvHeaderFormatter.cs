using System;

namespace Free2Csv.Core;

/// <summary>Creates stable CSV header labels, including duplicate and empty source names.</summary>
public static class CsvHeaderFormatter
{
    public static string DisplayName(string header, int columnIndex)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(columnIndex);
        return string.IsNullOrWhiteSpace(header) ? $"Column {columnIndex + 1}" : header;
    }
}
