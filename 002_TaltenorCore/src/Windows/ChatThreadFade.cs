namespace Taltenor.Core.Windows;

/// <summary>
/// The fade at the scroll viewport's top edge: once the reader has scrolled, rows dissolve over the
/// top 64 points, opacity rising linearly with the distance from the edge. An unscrolled thread
/// shows fully.
/// </summary>
public static class ChatThreadFade
{
    /// <summary>The fade's height, in points (64).</summary>
    public const double Height = 64;

    /// <summary>
    /// The opacity at a vertical position: 0 at the viewport's top edge, 1 from the fade's height on.
    /// </summary>
    /// <param name="y">The position, in points from the viewport's top edge.</param>
    /// <param name="scrolled">Whether the reader has scrolled - the toggle.</param>
    public static double Alpha(double y, bool scrolled) =>
        scrolled ? Math.Clamp(y / Height, 0, 1) : 1;
}
