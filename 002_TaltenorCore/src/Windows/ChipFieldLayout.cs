using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

/// <summary>
/// Where the Figma popover's chips and the input after them go, given the width the field
/// offers. Pure on purpose: the popover window lays its subviews out from this, so the wrap
/// decision stays testable.
/// </summary>
public static class ChipFieldLayout
{
    /// <summary>The gap between a chip and the next one (and the input), and between rows.</summary>
    public const double Spacing = 6d;

    /// <summary>The narrowest the input may be left next to chips; below this it moves to
    /// its own row.</summary>
    public const double MinimumInputWidth = 120d;

    /// <summary>One control row.</summary>
    public const double RowHeight = 30d;

    /// <summary>
    /// The chips in order, then the input, in the given width. A chip is never wider than
    /// the field; the input moves to the next row when fewer than its floor of points remain.
    /// </summary>
    public static IReadOnlyList<CGRect> Place(IReadOnlyList<double> chipWidths, double width)
    {
        var frames = new List<CGRect>();
        double x = 0, y = 0;
        foreach (var widthRaw in chipWidths)
        {
            var chipWidth = Math.Min(widthRaw, width);
            // The first chip on a row never wraps, so an empty row is never emitted.
            if (x > 0 && x + chipWidth > width)
            {
                x = 0;
                y += RowHeight + Spacing;
            }
            frames.Add(new CGRect(x, y, chipWidth, RowHeight));
            // The trailing gap is kept, so the input or next chip starts Spacing after this chip.
            x += chipWidth + Spacing;
        }
        // With no chips x stays 0, so the input keeps the first row even when the field is
        // narrower than the floor.
        if (x > 0 && width - x < MinimumInputWidth) // leave it enough to type in next to a full row
        {
            x = 0;
            y += RowHeight + Spacing;
        }
        frames.Add(new CGRect(x, y, Math.Max(0, width - x), RowHeight));
        return frames;
    }

    /// <summary>
    /// Place always returns the input frame, so the empty case only covers lists built elsewhere.
    /// Example: chips on one row and the input on the next give 30 + 6 + 30 = 66.
    /// </summary>
    public static double Height(IReadOnlyList<CGRect> frames) => frames.Count == 0 ? RowHeight : frames.Max(frame => frame.Y + frame.Height);
}
