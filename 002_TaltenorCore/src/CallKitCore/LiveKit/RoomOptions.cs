/*
 * Records that bundle publishing defaults: video options carry codec, simulcast, layer,
 * screen-share and degradation settings, and audio options carry encoding, DTX and RED flags.
 * RoomOptions joins one of each with adaptive-stream, dynacast and auto-subscribe flags, while
 * CameraCaptureOptions picks the device, size and frame rate.
 */
namespace Taltenor.Core.CallKitCore.LiveKit;

/// <summary>Publishing options for video (with optional simulcast layers).</summary>
public sealed record VideoPublishOptions(
    VideoCodec? PreferredCodec = null,
    bool Simulcast = true,
    VideoEncoding? Encoding = null,
    IReadOnlyList<VideoLayer>? SimulcastLayers = null,
    VideoEncoding? ScreenShareEncoding = null,
    IReadOnlyList<VideoLayer>? ScreenShareSimulcastLayers = null,
    VideoCodec? BackupCodec = null,
    DegradationPreference DegradationPreference = DegradationPreference.Auto);

/// <summary>Publishing options for audio.</summary>
public sealed record AudioPublishOptions(
    AudioEncoding? Encoding = null,
    bool Dtx = true,
    bool Red = true);

/// <summary>Room-level publishing defaults (mirrors LiveKit's RoomOptions).</summary>
public sealed record RoomOptions(
    VideoPublishOptions DefaultVideoPublishOptions,
    AudioPublishOptions DefaultAudioPublishOptions,
    bool AdaptiveStream,
    bool Dynacast,
    bool AutoSubscribe = true);

/// <summary>Camera capture options.</summary>
public sealed record CameraCaptureOptions(string? DeviceId = null, VideoDimensions? Dimensions = null, int Fps = 30)
{
    /// <summary>
    /// Falls back to the shared camera capture default when Dimensions is null, so callers always
    /// get a size without checking for null.
    /// </summary>
    public VideoDimensions Size => Dimensions ?? PublishDefaults.CameraCaptureDimensions;
}
