/*
 * Checks that a column's width estimate follows the longest single line of any value and is
 * clamped to the minimum and maximum widths. Also checks that fitting widths into a viewport
 * either scales them to the room left or leaves them alone.
 */
using Free2Csv.Core;

namespace Free2Csv.Core.Tests;

public sealed class ColumnWidthEstimatorTests
{
    [Fact]
    public void Estimate_UsesTheLongestLineOfAValueAndClamps()
    {
        string twentySix = new('x', 26);

        // Only the 26-character middle line is measured, not the whole three-line value, and the
        // expected width is ten characters' worth above the minimum.
        Assert.Equal(
            ColumnWidthEstimator.MinimumWidth + (10 * ColumnWidthEstimator.PixelsPerAdditionalCharacter),
            ColumnWidthEstimator.Estimate("Id", [$"short\n{twentySix}\nend"]),
            precision: 6);
        // A header with no values gives the minimum width, and a 500-character value is cut to the
        // maximum width.
        Assert.Equal(ColumnWidthEstimator.MinimumWidth, ColumnWidthEstimator.Estimate("Id", []));
        Assert.Equal(ColumnWidthEstimator.MaximumWidth, ColumnWidthEstimator.Estimate("Id", [new string('x', 500)]));
    }

    [Fact]
    public void FitToViewport_ShrinksTheFirstColumnsToTheRoomLeft()
    {
        // The room left is 700 - 40 - 20 = 640. Each expected width is the input times 0.8, which
        // is 640 divided by 800, the sum of the first two widths.
        IReadOnlyList<double> widths = ColumnWidthEstimator.FitToViewport(
            [400, 400, 1500], viewportWidth: 700, fixedWidth: 40, viewportPadding: 20, minimumVisibleColumns: 2);

        Assert.Equal(new double[] { 320, 320, 1200 }, widths);
    }

    [Fact]
    public void FitToViewport_LeavesWidthsWhenTheRoomIsBelowTheMinimum()
    {
        // No padding is passed here, and the widths are expected back unchanged rather than
        // shrunk.
        IReadOnlyList<double> widths = ColumnWidthEstimator.FitToViewport(
            [400, 400], viewportWidth: 500, fixedWidth: 40, minimumVisibleColumns: 2);

        Assert.Equal(new double[] { 400, 400 }, widths);
    }
}
