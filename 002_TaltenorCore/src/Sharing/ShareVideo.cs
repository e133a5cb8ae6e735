using Taltenor.Core.DesignSystem;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Sharing;

// The share's video shape resolved to view points. LiveKit publishes an 8×8
// placeholder before the first keyframe; letting that through would draw the
// stream at 8×8 before the real shape arrives.
public static class ShareVideo
{
    public const int ServerPlaceholderEdge = 8;

    /// <summary>
    /// Both sides must be positive and at most 8, so 8×8 and 4×6 count as placeholders, while 8×9
    /// and 0×0 do not.
    /// </summary>
    public static bool IsServerPlaceholder(int width, int height)
        => width > 0 && height > 0 && width <= ServerPlaceholderEdge && height <= ServerPlaceholderEdge;

    // An unknown or placeholder shape reports none, so the stage falls back to its
    // default aspect.
    public static CGSize? StageDimensions(VideoDimensions? dimensions)
        => dimensions is { Width: > 0, Height: > 0 } known && !IsServerPlaceholder(known.Width, known.Height)
            ? new CGSize(known.Width, known.Height)
            : null;

    public static CGRect VideoRect(CGSize box, VideoDimensions? video, VideoLayoutMode mode)
    {
        // Fill, or an unknown shape, takes the whole box, and negative box sides clamp to zero.
        if (mode == VideoLayoutMode.Fill || video is not { Width: > 0, Height: > 0 } known)
            return new CGRect(0, 0, SwiftMath.Max(0, box.Width), SwiftMath.Max(0, box.Height));
        // The same rectangle the tile renders at.
        return ShareStageLayout.ContainedRect(box, new CGSize(known.Width, known.Height));
    }
}
