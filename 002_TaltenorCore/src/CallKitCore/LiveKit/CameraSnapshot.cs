namespace Taltenor.Core.CallKitCore.LiveKit;

/// <summary>
/// One JPEG of the first rendered camera frame: the upload bytes as a data URL, and the UI image
/// for the sender's preview.
/// </summary>
public sealed record CameraSnapshot(string DataUrl, object Preview);

/// <summary>
/// Camera effects, branding images and frame capture that do nothing: frames pass through
/// unchanged, no image is found and no snapshot is taken.
/// </summary>
public sealed class NoCallMedia : ICameraEffects, IBrandingImages, ICameraFrameCapture
{
    /// <summary>
    /// Shared by every caller, since it holds no state.
    /// </summary>
    public static readonly NoCallMedia Instance = new();

    private sealed class PassThrough : IVideoProcessor
    {
        public VideoFrame Process(VideoFrame frame) => frame;
    }

    public void Update(Preferences.CameraEffectsPreferences effects) { }

    public void SetBackgroundImage(object? image) { }

    /// <summary>
    /// A new processor for each track; it returns frames unchanged.
    /// </summary>
    public IVideoProcessor ProcessorForNewTrack() => new PassThrough();

    public Task<object?> ImageAsync(string key) => Task.FromResult<object?>(null);

    public Task<CameraSnapshot?> FirstFrameAsync(ILocalVideoTrack track, bool mirrored, TimeSpan timeout) =>
        Task.FromResult<CameraSnapshot?>(null);
}

/// <summary>
/// One supported format of a capture device: dimensions, the frame-rate range it supports, and
/// its pixel subtype.
/// </summary>
public sealed record CameraFormat(VideoDimensions Dimensions, double MinimumFps, double MaximumFps, string Subtype)
{
    /// <summary>
    /// The 1e-6 slack lets a rate equal to a range end match despite floating-point error.
    /// </summary>
    public bool Supports(double fps) => fps >= MinimumFps - 1e-6 && fps <= MaximumFps + 1e-6;
}

/// <summary>
/// The chosen format and selected rate, with the selection step that picked the format.
/// </summary>
public sealed record CameraFormatChoice(CameraFormat Format, double Fps, string Predicate);

/// <summary>
/// Capture format selection and capture ordering by subtype and USB2 bandwidth.
/// </summary>
public static class CameraFormats
{
    /// <summary>
    /// The bandwidth ceiling for uncompressed formats. For example, 640x480 YUY2 at 30 fps needs
    /// 18,432,000 bytes per second and ranks 0, while 1280x720 YUY2 at 30 fps needs 55,296,000 and
    /// ranks 2.
    /// </summary>
    public const double Usb2BytesPerSecond = 24_576_000;

    /// <summary>
    /// Formats ordered by summed axis distance to the target, ties by ascending area; the first one
    /// that matches, in this order: aspect ratio within 1% and the rate supported; aspect ratio
    /// within 1%; the rate supported; any. The rate is clamped to the chosen format's range.
    /// </summary>
    public static CameraFormatChoice? Select(IEnumerable<CameraFormat> formats, VideoDimensions target, double fps)
    {
        // Sorting by area first matters: the distance sort is stable, so formats at equal distance
        // stay in ascending area.
        var sorted = formats.OrderBy(format => (long)format.Dimensions.Width * format.Dimensions.Height).ToList();
        // An empty list gives null before the target ratio is used.
        if (sorted.Count == 0) return null;
        var byDistance = sorted.OrderBy(format =>
            Math.Abs(format.Dimensions.Width - target.Width) + Math.Abs(format.Dimensions.Height - target.Height)).ToList();
        // The aspect test uses the relative difference. 1920x1080 matches a 1280x720 target, while
        // 640x480 is about 25% off.
        double targetRatio = (double)target.Width / target.Height;
        bool aspect(CameraFormat format) =>
            Math.Abs((double)format.Dimensions.Width / format.Dimensions.Height - targetRatio) / targetRatio < 0.01;
        (string Predicate, Func<CameraFormat, bool> Accept)[] steps =
        [
            ("aspectRatio, fps", format => aspect(format) && format.Supports(fps)),
            ("aspectRatio", aspect),
            ("fps", format => format.Supports(fps)),
            ("(fallback)", _ => true),
        ];
        // Steps are tried in order, and formats within a step nearest first. The fallback accepts
        // any format, so a non-empty list always gives a choice.
        foreach (var (predicate, accept) in steps)
            foreach (var format in byDistance)
                if (accept(format)) return new(format, Math.Clamp(fps, format.MinimumFps, format.MaximumFps), predicate);
        return null;
    }

    /// <summary>
    /// Uncompressed within the USB2 ceiling rank 0, MJPG rank 1, uncompressed above the ceiling
    /// rank 2, unknown subtype rank 3; ascending by rank with ties in enumeration order.
    /// </summary>
    public static IReadOnlyList<CameraFormat> CaptureOrder(IEnumerable<CameraFormat> formats) =>
        formats.Select((format, index) => (format, index))
            .OrderBy(pair => Rank(pair.format)).ThenBy(pair => pair.index)
            .Select(pair => pair.format).ToList();

    /// <summary>
    /// The data rate of an uncompressed format at its maximum rate: 4:2:0 subtypes are 1.5 bytes
    /// per pixel, 4:2:2 subtypes 2, RGB24 3, RGB32 and ARGB32 4; null for other subtypes.
    /// </summary>
    public static double? UncompressedBytesPerSecond(CameraFormat format) =>
        format.Subtype.ToUpperInvariant() switch
        {
            "NV12" or "YV12" or "I420" or "IYUV" => 1.5,
            "YUY2" or "UYVY" or "YVYU" => 2,
            "RGB24" => 3,
            "RGB32" or "ARGB32" => 4,
            _ => (double?)null
        } is { } bytesPerPixel
            ? bytesPerPixel * format.Dimensions.Width * format.Dimensions.Height * format.MaximumFps
            : null;

    private static int Rank(CameraFormat format)
    {
        // MJPG ranks 1 whatever its data rate.
        if (format.Subtype.Equals("MJPG", StringComparison.OrdinalIgnoreCase)) return 1;
        if (UncompressedBytesPerSecond(format) is { } bytes) return bytes <= Usb2BytesPerSecond ? 0 : 2;
        return 3;
    }
}
