/*
 * Translates the managed options into the binding's option objects for joining a room and for
 * publishing video, audio and data, and maps the binding's enums back to managed values. Video
 * publishing chooses between camera and screen-share settings by source, and the two differ only
 * in which encoding and simulcast layers apply. NotCarried names the options that were set but
 * have no binding field, so the publisher can log them. Unrecognised binding values map to a
 * fallback such as Other, Disconnected, Unknown or a rotation of zero, while an unrecognised
 * managed format or codec throws.
 */
using Taltenor.Core.CallKitCore.LiveKit;
using DisconnectReason = global::Taltenor.Core.CallKitCore.LiveKitDisconnect;

namespace Taltenor.LiveKit;

/// <summary>
/// Building the binding's arguments from the managed options, and reading its values
/// back out.
/// </summary>
public static class PublishSettings
{
    /// <summary>
    /// Only these three flags reach the binding; no other room option is carried.
    /// </summary>
    public static global::LiveKit.Rtc.RoomOptions Room(RoomOptions options) => new()
    {
        AutoSubscribe = options.AutoSubscribe,
        AdaptiveStream = options.AdaptiveStream,
        Dynacast = options.Dynacast,
    };

    /// <summary>
    /// The camera uses Encoding, and the screen share below uses ScreenShareEncoding. Codec,
    /// simulcast and degradation are built the same way for both.
    /// </summary>
    public static global::LiveKit.Rtc.TrackPublishOptions Camera(VideoPublishOptions options) => new()
    {
        Source = global::LiveKit.Proto.TrackSource.SourceCamera,
        Simulcast = options.Simulcast,
        VideoCodec = Codec(options.PreferredCodec),
        VideoEncoding = Encoding(options.Encoding),
        DegradationPreference = Degradation(options.DegradationPreference),
    };

    public static global::LiveKit.Rtc.TrackPublishOptions ScreenShare(VideoPublishOptions options) => new()
    {
        Source = global::LiveKit.Proto.TrackSource.SourceScreenshare,
        Simulcast = options.Simulcast,
        VideoCodec = Codec(options.PreferredCodec),
        VideoEncoding = Encoding(options.ScreenShareEncoding),
        DegradationPreference = Degradation(options.DegradationPreference),
    };

    /// <summary>The options for either video source.</summary>
    public static global::LiveKit.Rtc.TrackPublishOptions Video(VideoPublishOptions options, TrackSource source) =>
        source == TrackSource.ScreenShareVideo ? ScreenShare(options) : Camera(options);

    /// <summary>
    /// With no encoding set, AudioEncoding stays null and the binding keeps its own default
    /// bitrate.
    /// </summary>
    public static global::LiveKit.Rtc.TrackPublishOptions Microphone(AudioPublishOptions options) => new()
    {
        Source = global::LiveKit.Proto.TrackSource.SourceMicrophone,
        AudioEncoding = options.Encoding is { } encoding
            ? new global::LiveKit.Rtc.AudioEncodingOptions { MaxBitrate = (uint)encoding.MaxBitrate }
            : null,
        Dtx = options.Dtx,
        Red = options.Red,
    };

    /// <summary>
    /// The parts of the managed publish options the binding's options type does not
    /// carry, named for what publishing reports of them. Empty when nothing set is
    /// dropped: "the Rust core decides" is then the whole story.
    /// </summary>
    public static IReadOnlyList<string> NotCarried(VideoPublishOptions options, TrackSource source)
    {
        // A camera with two SimulcastLayers and a BackupCodec gives ["simulcastLayers",
        // "backupCodec"]. A screen share checks only ScreenShareSimulcastLayers. Null or empty
        // layer lists add nothing.
        var notCarried = new List<string>();
        if (source == TrackSource.ScreenShareVideo)
        {
            if (options.ScreenShareSimulcastLayers is { Count: > 0 }) notCarried.Add("screenShareSimulcastLayers");
        }
        else if (options.SimulcastLayers is { Count: > 0 })
        {
            notCarried.Add("simulcastLayers");
        }
        if (options.BackupCodec is not null) notCarried.Add("backupCodec");
        return notCarried;
    }

    public static global::LiveKit.Rtc.DataPublishOptions Data(DataPublishOptions? options)
    {
        // Null options are replaced by a default instance, so the code below reads its fields
        // without null checks.
        options ??= new DataPublishOptions(null, null, false);
        var result = new global::LiveKit.Rtc.DataPublishOptions
        {
            Reliable = options.Reliable,
            // null means everyone present, which is what an empty list also says.
            DestinationIdentities = options.Destinations.Count == 0
                ? null
                : options.Destinations.ToArray(),
        };
        // The topic is set only when one is given; otherwise the binding's default stays.
        if (options.Topic is { } topic) result.Topic = topic;
        return result;
    }

    /// <summary>Null when the server did not end the connection.</summary>
    public static DisconnectReason? Disconnect(global::LiveKit.Proto.DisconnectReason reason) => reason switch
    {
        global::LiveKit.Proto.DisconnectReason.ClientInitiated => null,
        global::LiveKit.Proto.DisconnectReason.DuplicateIdentity => DisconnectReason.DuplicateIdentity,
        global::LiveKit.Proto.DisconnectReason.ParticipantRemoved => DisconnectReason.ParticipantRemoved,
        global::LiveKit.Proto.DisconnectReason.RoomDeleted => DisconnectReason.RoomDeleted,
        _ => DisconnectReason.Other,
    };

    /// <summary>
    /// Any state other than connected or reconnecting, including values added to the binding later,
    /// reads as Disconnected.
    /// </summary>
    public static ConnectionState State(global::LiveKit.Proto.ConnectionState state) => state switch
    {
        global::LiveKit.Proto.ConnectionState.ConnConnected => ConnectionState.Connected,
        global::LiveKit.Proto.ConnectionState.ConnReconnecting => ConnectionState.Reconnecting,
        _ => ConnectionState.Disconnected,
    };

    /// <summary>
    /// Any value that is not listed maps to Unknown.
    /// </summary>
    public static ConnectionQuality Quality(global::LiveKit.Proto.ConnectionQuality quality) => quality switch
    {
        global::LiveKit.Proto.ConnectionQuality.QualityExcellent => ConnectionQuality.Excellent,
        global::LiveKit.Proto.ConnectionQuality.QualityGood => ConnectionQuality.Good,
        global::LiveKit.Proto.ConnectionQuality.QualityPoor => ConnectionQuality.Poor,
        global::LiveKit.Proto.ConnectionQuality.QualityLost => ConnectionQuality.Lost,
        _ => ConnectionQuality.Unknown,
    };

    /// <summary>
    /// Sources with no managed counterpart map to Unknown.
    /// </summary>
    public static TrackSource Source(global::LiveKit.Proto.TrackSource source) => source switch
    {
        global::LiveKit.Proto.TrackSource.SourceCamera => TrackSource.Camera,
        global::LiveKit.Proto.TrackSource.SourceMicrophone => TrackSource.Microphone,
        global::LiveKit.Proto.TrackSource.SourceScreenshare => TrackSource.ScreenShareVideo,
        global::LiveKit.Proto.TrackSource.SourceScreenshareAudio => TrackSource.ScreenShareAudio,
        _ => TrackSource.Unknown,
    };

    /// <summary>
    /// Throws for any format without a binding buffer type, instead of sending frames in a wrong
    /// layout.
    /// </summary>
    public static global::LiveKit.Proto.VideoBufferType Buffer(VideoFrameFormat format) => format switch
    {
        VideoFrameFormat.I420 => global::LiveKit.Proto.VideoBufferType.I420,
        VideoFrameFormat.NV12 => global::LiveKit.Proto.VideoBufferType.Nv12,
        VideoFrameFormat.BGRA => global::LiveKit.Proto.VideoBufferType.Bgra,
        VideoFrameFormat.RGBA => global::LiveKit.Proto.VideoBufferType.Rgba,
        _ => throw new ArgumentOutOfRangeException(nameof(format)),
    };

    /// <summary>
    /// Normalises into 0 to 359 first: -90 gives -90 % 360 = -90, plus 360 = 270, so the result is
    /// _270, and 450 gives 90. Angles that are not multiples of 90, such as 45, fall to _0.
    /// </summary>
    public static global::LiveKit.Proto.VideoRotation Rotation(int degrees) => (((degrees % 360) + 360) % 360) switch
    {
        90 => global::LiveKit.Proto.VideoRotation._90,
        180 => global::LiveKit.Proto.VideoRotation._180,
        270 => global::LiveKit.Proto.VideoRotation._270,
        _ => global::LiveKit.Proto.VideoRotation._0,
    };

    /// <summary>
    /// Null passes through, which leaves the codec choice to the binding. An undefined enum value
    /// throws.
    /// </summary>
    private static global::LiveKit.Proto.VideoCodec? Codec(VideoCodec? codec) => codec switch
    {
        null => null,
        VideoCodec.VP8 => global::LiveKit.Proto.VideoCodec.Vp8,
        VideoCodec.H264 => global::LiveKit.Proto.VideoCodec.H264,
        VideoCodec.AV1 => global::LiveKit.Proto.VideoCodec.Av1,
        VideoCodec.H265 => global::LiveKit.Proto.VideoCodec.H265,
        VideoCodec.VP9 => global::LiveKit.Proto.VideoCodec.Vp9,
        _ => throw new ArgumentOutOfRangeException(nameof(codec)),
    };

    /// <summary>
    /// A null encoding leaves both limits to the binding; otherwise bitrate and frame rate are cast
    /// to unsigned.
    /// </summary>
    private static global::LiveKit.Rtc.VideoEncodingOptions? Encoding(VideoEncoding? encoding) => encoding is null ? null
        : new global::LiveKit.Rtc.VideoEncodingOptions { MaxBitrate = (uint)encoding.MaxBitrate, MaxFramerate = (uint)encoding.MaxFps };

    /// <summary>
    /// Values not listed here become null, so the binding applies its own preference.
    /// </summary>
    private static global::LiveKit.Proto.DegradationPreference? Degradation(DegradationPreference preference) => preference switch
    {
        DegradationPreference.MaintainFramerate => global::LiveKit.Proto.DegradationPreference.MaintainFramerate,
        DegradationPreference.MaintainResolution => global::LiveKit.Proto.DegradationPreference.MaintainResolution,
        DegradationPreference.Balanced => global::LiveKit.Proto.DegradationPreference.Balanced,
        _ => null,
    };
}
