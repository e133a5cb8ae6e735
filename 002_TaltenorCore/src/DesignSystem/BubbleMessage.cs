/*
 * Derives message pill font size, width, height and vertical footprint from a bubble diameter;
 * Height builds on FontSize, while FootprintHeight and Cap build on Height and Width.
 */
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Message pill metrics.
/// </summary>
public static class BubbleMessagePillLayout
{
    public const double MinimumBubble = 88;
    public const double MinimumWidth = 168;
    public const double Reserve = 30;
    public const double LineHeight = 1.4;
    public const double PaddingY = 3;
    public const double PaddingX = 10;
    public const double Gap = 6;
    public const double MarkSpacing = 5;

    public static double FontSize(double bubble)
        => SwiftMath.Max(11, Math.Round(bubble * 0.075, MidpointRounding.AwayFromZero));

    public static double Width(double bubble)
        => SwiftMath.Max(Math.Round(bubble * 1.5, MidpointRounding.AwayFromZero), MinimumWidth);

    /// <summary>
    /// Takes the ceiling of one text line plus top and bottom padding, so a font size of 11 gives
    /// 15.4 + 6 = 21.4, which becomes 22.
    /// </summary>
    public static double Height(double bubble)
        => Math.Ceiling(FontSize(bubble) * LineHeight + PaddingY * 2);

    public static double FootprintHeight(double bubble) => Height(bubble) + Gap;

    /// <summary>
    /// A null maximum becomes positive infinity, so only the pill's own width applies.
    /// </summary>
    public static double Cap(double bubble, double? maximumWidth = null)
        => SwiftMath.Min(Width(bubble), maximumWidth ?? double.PositiveInfinity);

    public static double FigmaMarkHeight(double bubble)
        => Math.Round(FontSize(bubble) * 1.08, MidpointRounding.AwayFromZero);
}
