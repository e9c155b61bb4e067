using System;

namespace Free2Csv.Core;

/// <summary>Reports unsupported or malformed CSV content at the application boundary.</summary>
public sealed class CsvFormatException : Exception
{
    public CsvFormatException(string message) : base(message)
    {
    }

    public CsvFormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
