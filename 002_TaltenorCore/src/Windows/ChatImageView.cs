using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Windows;

/// <summary>
/// Size of an inline picture in the chat transcript, from the dimensions that travel with the
/// message. The picture keeps its proportions, is never wider than its own width or the
/// available width, stays within a maximum height, and has a minimum side.
/// </summary>
public static class ChatImageView
{
    private const double MaxHeight = 500;
    private const double MinSide = 48;

    /// <summary>Frame of the picture for <paramref name="availableWidth"/>. Without usable dimensions
    /// a small square</summary>
    public static CGSize Frame(ChatImageSize size, double availableWidth)
    {
        double width = size.Width, height = size.Height;
        // NaN fails these "> 0" tests as well, so it also gets the small square.
        if (!(width > 0) || !(height > 0) || !(availableWidth > 0)) return new CGSize(MinSide, MinSide);
        double ratio = width / height;
        // For a 1000 × 2000 picture (ratio 0.5) in 800 points, this is min(800, 250) = 250, giving
        // 250 × 500.
        double fit = SwiftMath.Min(SwiftMath.Min(width, availableWidth), MaxHeight * ratio);
        double fittedWidth = SwiftMath.Max(MinSide, fit);
        double fittedHeight = SwiftMath.Min(MaxHeight, SwiftMath.Max(MinSide, fittedWidth / ratio));
        return new CGSize(fittedWidth, fittedHeight);
    }
}
