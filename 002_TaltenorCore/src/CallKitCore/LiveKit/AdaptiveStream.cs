namespace Taltenor.Core.CallKitCore.LiveKit;

/// <summary>
/// The adaptive-stream request for a remote video: whether any renderer has it enabled, and the
/// largest rendering size reported (the zero size when none is reported).
/// </summary>
public readonly record struct AdaptiveStreamRequest(bool IsEnabled, VideoDimensions Dimensions);

/// <summary>
/// The adaptive-stream sizing of a remote video: renderer sizes from the view, the video and the
/// screen scale, and the request aggregated over the video's renderers.
/// </summary>
public static class AdaptiveStream
{
    /// <summary>The largest screen scale applied to a reported size.</summary>
    public const double MaximumDensity = 3;

    /// <summary>Aspect ratio comparison tolerance for fit modes.</summary>
    public const double AspectRatioTolerance = 0.01;

    /// <summary>
    /// The poll interval for renderer size reports.
    /// </summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(0.3);

    /// <summary>
    /// The rendering size to report: the view bounded to the video's aspect ratio per the layout
    /// mode, times the screen scale capped at <see cref="MaximumDensity"/>.
    /// </summary>
    /// <param name="video">Null until the first frame has dimensions. Missing or non-positive sizes
    /// give the zero size.</param>
    public static VideoDimensions RendererSize(
        double viewWidth, double viewHeight,
        VideoDimensions? video, VideoLayoutMode mode, double screenScale)
    {
        if (video is not { } v || v.Width <= 0 || v.Height <= 0 || viewWidth <= 0 || viewHeight <= 0)
            return default;
        double width = viewWidth, height = viewHeight;
        // Each value is a scale from the video to the view on one axis, not a width-to-height
        // ratio. For a 400x300 view and 1280x720 video they are 0.3125 and about 0.4167.
        double viewAspect = width / v.Width, videoAspect = height / v.Height, deviation = Math.Abs(videoAspect - viewAspect);
        // Scales within 1% of each other, or a non-finite deviation, keep the view size unchanged.
        if (double.IsFinite(deviation) && deviation >= AspectRatioTolerance)
        {
            // Fill uses the larger scale so the video covers the view; other modes use the smaller
            // so it fits inside. With the numbers above, Fill gives 533.3x300 and the others
            // 400x225.
            if (mode == VideoLayoutMode.Fill ? videoAspect > viewAspect : videoAspect < viewAspect)
                width = height / v.Height * v.Width;
            else
                height = width / v.Width * v.Height;
        }
        var density = Density(screenScale);
        // Rounds up, so 533.33 at scale 2 (1066.67) reports 1067.
        return new VideoDimensions((int)Math.Ceiling(width * density), (int)Math.Ceiling(height * density));
    }

    /// <summary>
    /// NaN, zero or negative scales count as 1; scales above 3 are capped at 3.
    /// </summary>
    public static double Density(double screenScale) =>
        double.IsNaN(screenScale) || screenScale <= 0 ? 1 : Math.Min(screenScale, MaximumDensity);

    /// <summary>
    /// Enabled when any renderer has adaptive stream enabled; the size is the field-wise maximum
    /// over the enabled renderers that reported a nonzero size.
    /// </summary>
    public static AdaptiveStreamRequest Request(IEnumerable<IVideoRenderer> renderers)
    {
        bool isEnabled = false;
        int width = 0, height = 0;
        foreach (var renderer in renderers)
        {
            if (!renderer.IsAdaptiveStreamEnabled) continue;
            isEnabled = true;
            var size = renderer.AdaptiveStreamSize;
            // A renderer that has not reported a size still turns the request on but does not
            // shrink or set the size.
            if (size.Width == 0 && size.Height == 0) continue;
            width = Math.Max(width, size.Width);
            height = Math.Max(height, size.Height);
        }
        // With no enabled renderer the size is zero, even if some renderer reported one.
        return new AdaptiveStreamRequest(isEnabled, isEnabled ? new VideoDimensions(width, height) : default);
    }
}
