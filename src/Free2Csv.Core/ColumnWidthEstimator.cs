/*
 * Turns cell text into pixel widths for a grid and then fits them to a viewport. Estimate averages
 * the longest line of each sampled value, keeps the larger of that and the header length, and
 * gives extra pixels per character beyond a base count, within a fixed band. FitToViewport clamps
 * widths to the same band. It then shrinks only the leading guaranteed columns, in proportion, so
 * they fit the space left after fixed width and padding. The two methods share only the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Free2Csv.Core;

/// <summary>Estimates practical grid column widths from header and value content.</summary>
public static class ColumnWidthEstimator
{
    public const double MinimumWidth = 240;
    public const double MaximumWidth = 1200;
    public const int MinimumVisibleColumns = 8;
    public const int MaximumSampleRows = 500;
    public const int MinimumWidthCharacterCount = 16;
    public const double PixelsPerAdditionalCharacter = 7.2;

    /// <summary>Estimates a per-column width without treating embedded newlines as one long line.</summary>
    public static double Estimate(string header, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(header);
        ArgumentNullException.ThrowIfNull(values);

        // Only the first 500 values are sampled, so the cost stays bounded on large files; null
        // values count as empty text.
        string[] samples = [.. values.Take(MaximumSampleRows)];
        double averageLongestLine = samples.Length == 0
            ? 0
            : samples.Average(value => LongestLineLength(value ?? string.Empty));
        // The header wins when it is longer. Example: header 10, average 30 gives 30 characters,
        // 14 beyond the base, so 240 + 14 * 7.2 = 340.8 pixels.
        double characters = Math.Max(header.Length, averageLongestLine);
        double additionalCharacters = Math.Max(0, characters - MinimumWidthCharacterCount);
        // The upper bound is reached at about 149.3 characters (16 + 960 / 7.2); anything longer
        // is clamped to 1200.
        return Math.Clamp(
            MinimumWidth + (additionalCharacters * PixelsPerAdditionalCharacter),
            MinimumWidth,
            MaximumWidth);
    }

    /// <summary>
    /// Reduces already-estimated widths proportionally without allowing the first visible columns to
    /// fall below <see cref="MinimumWidth"/>, preserving at least the requested number of evenly sized columns.
    /// </summary>
    public static IReadOnlyList<double> FitToViewport(
        IEnumerable<double> estimatedWidths,
        double viewportWidth,
        double fixedWidth = 0,
        double viewportPadding = 0,
        int minimumVisibleColumns = MinimumVisibleColumns)
    {
        ArgumentNullException.ThrowIfNull(estimatedWidths);
        ArgumentOutOfRangeException.ThrowIfNegative(minimumVisibleColumns);

        // Clamping first makes each width at least MinimumWidth, so the shrinking step below never
        // sees a negative surplus.
        double[] widths = [.. estimatedWidths.Select(width => Math.Clamp(width, MinimumWidth, MaximumWidth))];
        int guaranteedColumns = Math.Min(minimumVisibleColumns, widths.Length);
        // With no columns, or a viewport width that is infinite or NaN, the clamped widths come
        // back unchanged.
        if (guaranteedColumns == 0 || !double.IsFinite(viewportWidth))
        {
            return Array.AsReadOnly(widths);
        }

        double availableWidth = viewportWidth - fixedWidth - viewportPadding;
        double minimumRequiredWidth = guaranteedColumns * MinimumWidth;
        // When even minimum-width guaranteed columns cannot fit, nothing is shrunk.
        if (availableWidth < minimumRequiredWidth)
        {
            return Array.AsReadOnly(widths);
        }

        double estimatedVisibleWidth = widths.Take(guaranteedColumns).Sum();
        double excessEstimatedWidth = estimatedVisibleWidth - minimumRequiredWidth;
        // An excess of zero or less means every guaranteed column already sits at the minimum.
        if (estimatedVisibleWidth <= availableWidth || excessEstimatedWidth <= 0)
        {
            return Array.AsReadOnly(widths);
        }

        // The scale makes the guaranteed columns sum exactly to the available width. Example: 8
        // columns, 2400 available, 1920 required, 3360 estimated gives scale 480 / 1440 = 1/3, so
        // a 600 column becomes 360.
        double scale = Math.Clamp((availableWidth - minimumRequiredWidth) / excessEstimatedWidth, 0, 1);
        // Columns past the guaranteed count keep their clamped estimates.
        for (int index = 0; index < guaranteedColumns; index++)
        {
            widths[index] = MinimumWidth + ((widths[index] - MinimumWidth) * scale);
        }

        return Array.AsReadOnly(widths);
    }

    /// <summary>
    /// CR and LF are split separately with empty entries removed, so CRLF adds no empty line; empty
    /// or newline-only text yields 0 through DefaultIfEmpty.
    /// </summary>
    private static int LongestLineLength(string value)
    {
        return value
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Length)
            .DefaultIfEmpty()
            .Max();
    }
}
