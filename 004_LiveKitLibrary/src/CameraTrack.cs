/*
 * Publishes local video to LiveKit from two kinds of feed. The camera track opens device capture
 * on start and receives frames through a callback, while the buffer track is fed one frame at a
 * time by its caller. Both send every frame through VideoPush, which applies the optional
 * processor, records the sent size in a packed long, converts the frame and hands it to the native
 * source. VideoPush then returns the frame so the track's renderers show what was sent.
 * LocalTracks stores the server-assigned sid on whichever of the three concrete track types it
 * receives.
 */
using System.Runtime.InteropServices;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Sharing;

namespace Taltenor.LiveKit;

/// <summary>A camera publication. Capture opens lazily on <see cref="StartAsync"/>, so not publishing
/// never touches the device.</summary>
internal sealed class CameraTrack : ILocalVideoTrack, IShareVideoTrack
{
    /// <summary>
    /// Guards _capture so that concurrent StartAsync and StopAsync calls see one consistent capture
    /// and open the device at most once.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly LiveKitLibrary _library;
    private readonly CameraCaptureOptions _options;
    private readonly global::LiveKit.Rtc.VideoSource _source;
    private readonly VideoRendererSet _renderers = new();
    private IVideoCaptureSource? _capture;
    private string? _sid;
    /// <summary>
    /// Holds the width in the upper 32 bits and the height in the lower 32 bits; 0 means no frame
    /// has been sent yet.
    /// </summary>
    private long _dimensions;
    private IVideoProcessor? _processor;

    public CameraTrack(LiveKitLibrary library, CameraCaptureOptions options)
    {
        _library = library;
        _options = options;
        // The native source takes its size from the requested capture size, but each pushed frame
        // still carries its own width and height.
        _source = new global::LiveKit.Rtc.VideoSource(options.Size.Width, options.Size.Height);
        Native = global::LiveKit.Rtc.LocalVideoTrack.Create("camera", _source);
    }

    internal global::LiveKit.Rtc.LocalVideoTrack Native { get; }

    public string? Sid => Volatile.Read(ref _sid);
    public TrackSource Source => TrackSource.Camera;
    public VideoDimensions? Dimensions => VideoPush.Read(ref _dimensions);

    public IVideoProcessor? Processor
    {
        get => Volatile.Read(ref _processor);
        set => Volatile.Write(ref _processor, value);
    }

    internal void MarkPublished(string sid) => Volatile.Write(ref _sid, sid);

    public Task StartAsync()
    {
        lock (_lock)
        {
            // Capture is already running, so the method returns without opening the device a
            // second time.
            if (_capture is not null) return Task.CompletedTask;
            // _capture is assigned only after OpenCamera and Start both succeed. If either one
            // throws, the lock is released and _capture stays null, so a later StartAsync tries
            // again.
            IVideoCaptureSource capture = _library.Devices.OpenCamera(_options);
            capture.Start(OnFrame);
            _capture = capture;
        }
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        lock (_lock)
        {
            // Stopping a track that was never started does nothing. Clearing the field lets a
            // later StartAsync reopen the camera.
            _capture?.Stop();
            _capture = null;
        }
        return Task.CompletedTask;
    }

    public void Add(IVideoRenderer renderer) => _renderers.Add(renderer);
    public void Remove(IVideoRenderer renderer) => _renderers.Remove(renderer);

    private void OnFrame(VideoFrame frame)
    {
        // Runs on the capture callback. A null result means the processor dropped the frame, so no
        // renderer receives it.
        if (VideoPush.Push(_source, Processor, frame, ref _dimensions, _library.Log) is { } rendered)
            _renderers.Render(rendered, _library.Log);
    }
}

/// <summary>A video publication fed one frame at a time with <see cref="Capture"/>.</summary>
internal sealed class BufferTrack : IBufferVideoTrack
{
    private readonly LiveKitLibrary _library;
    private readonly global::LiveKit.Rtc.VideoSource _source;
    private readonly VideoRendererSet _renderers = new();
    private string? _sid;
    private long _dimensions;
    private IVideoProcessor? _processor;
    public BufferTrack(LiveKitLibrary library, string name, TrackSource source, BufferCaptureOptions options)
    {
        _library = library;
        Source = source;
        // Only screen-share sources go through ScreencastSource.Create. Its returned flag becomes
        // IsScreencast, and the message is logged only when that flag is true.
        if (source == TrackSource.ScreenShareVideo)
        {
            (_source, IsScreencast) = ScreencastSource.Create(options.Dimensions.Width, options.Dimensions.Height, library.Log);
            if (IsScreencast) library.Log($"screen share source {options.Dimensions.Width}x{options.Dimensions.Height} made as a screencast");
        }
        else _source = new global::LiveKit.Rtc.VideoSource(options.Dimensions.Width, options.Dimensions.Height);

        Native = global::LiveKit.Rtc.LocalVideoTrack.Create(name, _source);
    }

    internal global::LiveKit.Rtc.LocalVideoTrack Native { get; }

    public bool IsScreencast { get; }

    public string? Sid => Volatile.Read(ref _sid);
    public TrackSource Source { get; }
    public VideoDimensions? Dimensions => VideoPush.Read(ref _dimensions);

    public IVideoProcessor? Processor
    {
        get => Volatile.Read(ref _processor);
        set => Volatile.Write(ref _processor, value);
    }

    internal void MarkPublished(string sid) => Volatile.Write(ref _sid, sid);

    /// <summary>There is no capture to open; frames arrive only through <see cref="Capture"/>.</summary>
    public Task StartAsync() => Task.CompletedTask;
    public Task StopAsync() => Task.CompletedTask;

    /// <summary>
    /// Disposes the native track first and then the source it was created from.
    /// </summary>
    internal void Release()
    {
        Native.Dispose();
        _source.Dispose();
    }

    public void Capture(VideoFrame frame)
    {
        // Runs on the caller's thread and follows the same path as the camera's frame callback.
        if (VideoPush.Push(_source, Processor, frame, ref _dimensions, _library.Log) is { } rendered)
            _renderers.Render(rendered, _library.Log);
    }

    public void Add(IVideoRenderer renderer) => _renderers.Add(renderer);
    public void Remove(IVideoRenderer renderer) => _renderers.Remove(renderer);
}

/// <summary>Marks any local track published without naming its kind.</summary>
internal static class LocalTracks
{
    public static void MarkPublished(ILocalTrack track, string sid)
    {
        // Any track that is not one of these three types falls through and is left unmarked.
        switch (track)
        {
            case MicrophoneTrack microphone:
                microphone.MarkPublished(sid);
                break;
            case CameraTrack camera:
                camera.MarkPublished(sid);
                break;
            case BufferTrack buffer:
                buffer.MarkPublished(sid);
                break;
        }
    }
}

/// <summary>Hands one frame to a publication's source, returning the rendered frame or <c>null</c> when a
/// processor dropped it. Shared by camera and buffer tracks so the two publish identically.</summary>
internal static class VideoPush
{
    /// <summary>Pushes <paramref name="frame"/> through <paramref name="processor"/> and into
    /// <paramref name="source"/>. <paramref name="dimensions"/> is updated to what was sent.</summary>
    public static VideoFrame? Push(
        global::LiveKit.Rtc.VideoSource source,
        IVideoProcessor? processor,
        VideoFrame frame,
        ref long dimensions,
        Action<string> log)
    {
        VideoFrame rendered = frame;
        if (processor is not null)
        {
            VideoFrame? processed = processor.Process(frame);
            // The processor dropped the frame. The method returns before the dimensions are
            // written, so Dimensions keeps the size of the last frame that was sent.
            if (processed is null) return null;
            rendered = processed;
        }

        // The size is recorded before the native send, so it is updated even when the conversion
        // or send below throws.
        Write(ref dimensions, rendered.Width, rendered.Height);
        try
        {
            var video = new global::LiveKit.Rtc.VideoFrame(
                rendered.Width, rendered.Height, PublishSettings.Buffer(rendered.Format),
                Bytes(rendered.Data));
            source.CaptureFrame(video, rendered.TimestampMicroseconds, PublishSettings.Rotation(rendered.RotationDegrees));
        }
        catch (Exception error)
        {
            // A failed conversion or send is logged and swallowed. The frame is still returned, so
            // the renderers display it anyway.
            log($"video frame not sent: {error.Message}");
        }
        return rendered;
    }

    /// <summary>Stores width and height in one word so a concurrent caller never sees one updated without the other.</summary>
    public static void Write(ref long dimensions, int width, int height) =>
        Interlocked.Exchange(ref dimensions, ((long)width << 32) | (uint)height);

    /// <summary>Reads <paramref name="dimensions"/> as stored by <see cref="Write"/>; <c>null</c> before the first frame.</summary>
    public static VideoDimensions? Read(ref long dimensions)
    {
        long value = Interlocked.Read(ref dimensions);
        // For example, 1280x720 is stored as (1280 << 32) | 720 and reads back as 1280 and 720.
        // The (uint) cast in Write keeps a negative height from sign-extending into the width
        // bits. A 0x0 frame is stored as 0 and therefore reads back as null.
        return value == 0 ? null : new VideoDimensions((int)(value >> 32), (int)(value & 0xFFFFFFFF));
    }

    /// <summary>
    /// Passes the backing array through without copying only when the memory covers the whole array
    /// from offset 0. A 100-byte slice of a 200-byte array, for example, is copied.
    /// </summary>
    private static byte[] Bytes(ReadOnlyMemory<byte> data) =>
        MemoryMarshal.TryGetArray(data, out ArraySegment<byte> segment)
            && segment.Offset == 0 && segment.Count == segment.Array!.Length
                ? segment.Array
                : data.ToArray();
}
