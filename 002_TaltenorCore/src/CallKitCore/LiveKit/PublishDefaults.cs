/*
 * Fixed capture and encoding settings for publishing camera and screen-share video, with default
 * audio processing flags.
 */
namespace Taltenor.Core.CallKitCore.LiveKit;

public sealed record BufferCaptureOptions(VideoDimensions Dimensions, int Fps);

public sealed record AudioCaptureOptions(bool EchoCancellation = true, bool AutoGainControl = true, bool NoiseSuppression = true, bool HighpassFilter = false, bool TypingNoiseDetection = false);

public static class PublishDefaults
{
    public const int CameraCaptureFps = 30;

    public static readonly VideoDimensions CameraCaptureDimensions = new(1280, 720);

    public static readonly VideoEncoding CameraEncoding = new(1_700_000, 30);

    /// <summary>
    /// Both lower layers sit under the 1280x720 capture, at a quarter and a half of its size.
    /// </summary>
    public static readonly IReadOnlyList<VideoLayer> CameraSimulcastLayers =
    [
        new VideoLayer(new VideoDimensions(320, 180), new VideoEncoding(160_000, 15)),
        new VideoLayer(new VideoDimensions(640, 360), new VideoEncoding(450_000, 20))
    ];

    public static IReadOnlyList<VideoLayer> ScreenShareLayers(VideoDimensions top, VideoEncoding encoding)
    {
        int engineSourceFps = encoding.MaxFps;
        int width = (int)Math.Floor(top.Width / 2.0);
        int height = (int)Math.Floor(top.Height / 2.0);
        // engineSourceFps equals MaxFps, so the ratio is 1 and reference is MaxBitrate / 4. For
        // example, 1920x1080 at 3_000_000 gives a 960x540 layer at 750_000, while 400_000 gives
        // 100_000, which is raised to 150_000.
        int reference = (int)Math.Floor(encoding.MaxBitrate / (Math.Pow(2, 2) * (encoding.MaxFps / (double)engineSourceFps)));
        return
        [
            new VideoLayer(new VideoDimensions(width, height), new VideoEncoding(Math.Max(150_000, reference), engineSourceFps))
        ];
    }
}
