/*
 * Scales all frames by one shared factor so each row fits the given width and the tallest frame
 * fits MaximumHeight, then places them left to right under each row's label band, returning frames
 * in input order with the grid's total height.
 */
namespace Taltenor.Core.CallKitCore;

using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;

/// <summary>Geometry for a grid of scaled frames, each row topped by a label.</summary>
public static class FigmaCompare
{
    public const double Gap = 10;
    public const double RowGap = 12;
    public const double LabelHeight = 16;
    public const double LabelGap = 6;
    public const double MaximumHeight = 300;

    /// <summary>
    /// Exactly four sizes form a two-by-two grid; any other count, zero included, is one row.
    /// </summary>
    private static int[][] Rows(int count) => count == 4
        ? new[] { new[] { 0, 1 }, new[] { 2, 3 } }
        : new[] { Enumerable.Range(0, count).ToArray() };

    public static Result Layout(IReadOnlyList<CGSize> sizes, double width)
    {
        var rows = Rows(sizes.Count);
        var scale = 1.0;
        foreach (var row in rows)
        {
            var total = row.Sum(i => Math.Max(1, sizes[i].Width));
            var available = width - Gap * (row.Length - 1);
            // Scale starts at 1, so frames shrink but never grow. Example: widths 400 and 600 in
            // width 510 give (510 - 10) / 1000 = 0.5.
            scale = Math.Min(scale, available / total);
        }
        var normalized = Math.Max(1, sizes.Count == 0 ? 1 : sizes.Max(size => size.Height));
        // The floor at 0 keeps a too-narrow width from giving a negative scale.
        scale = Math.Max(0, Math.Min(scale, MaximumHeight / normalized));

        var frames = new CGRect[sizes.Count];
        var y = 0.0;
        for (var rowIndex = 0; rowIndex < rows.Length; rowIndex++)
        {
            if (rowIndex > 0) y += RowGap;
            var x = 0.0;
            var tallest = 0.0;
            foreach (var index in rows[rowIndex])
            {
                var cellWidth = Math.Max(1, sizes[index].Width) * scale;
                var cellHeight = Math.Max(1, sizes[index].Height) * scale;
                frames[index] = new(x, y + LabelHeight + LabelGap, cellWidth, cellHeight);
                x += cellWidth + Gap;
                tallest = Math.Max(tallest, cellHeight);
            }
            // With no sizes, the empty row still adds one label band, so Height is 22.
            y += LabelHeight + LabelGap + tallest;
        }
        return new(scale, frames.ToValueList(), y);
    }

    public sealed record Result(double Scale, ValueList<CGRect> Frames, double Height);
}
