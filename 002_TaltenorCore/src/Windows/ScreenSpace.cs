using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

/// <remarks>
/// Conversions between screen pixels and points, with the vertical axis
/// flipped between the two.
/// </remarks>
public static class ScreenSpace
{
    /// <summary>The same screen in another scale: the display's scale factor.</summary>
    public static CGRect ToPoints(PixelRect rect, double scale) =>
        new(rect.Left / scale, -rect.Bottom / scale, rect.Width / scale, rect.Height / scale);

    /// <summary>
    /// This undoes ToPoints. For a rect with Top 100 and Bottom 300 at scale 2, Y is -150 and MaxY
    /// is -50, and negating MaxY gives back Top 100.
    /// </summary>
    public static PixelRect ToPixels(CGRect rect, double scale) =>
        PixelRect.FromSize(Round(rect.MinX * scale), Round(-rect.MaxY * scale), Round(rect.Width * scale), Round(rect.Height * scale));

    public static int Pixels(double points, double scale) => Round(points * scale);

    /// <summary>
    /// Midpoints round away from zero, so 2.5 gives 3 and -2.5 gives -3, not the even neighbour.
    /// </summary>
    private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);
}
