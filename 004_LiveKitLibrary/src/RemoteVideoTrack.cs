using System.Runtime.InteropServices;
using System.Threading.Channels;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Sharing;

namespace Taltenor.LiveKit;

/// <summary>
/// Subscribed remote video. While at least one renderer is attached, a pump
/// reads the native track as I420 and delivers each frame to the renderers;
/// the last renderer detaching, or the subscription ending, stops it.
/// </summary>
internal sealed class RemoteVideoTrack : IVideoTrack, IShareVideoTrack
{
    private readonly LiveKitLibrary _library;
    private readonly RemotePublication _publication;
    private CancellationTokenSource? _pump;
    /// <summary>
    /// The last frame's dimensions in the packed form VideoPush uses. Dimensions falls back to the
    /// publication's until a frame arrives.
    /// </summary>
    private long _dimensions;
    // Frames received from the native stream, whether rendered or not.
    private long _framesReceived;
    private readonly VideoRendererSet _renderers = new();
    private readonly Lock _lock = new();

    /// <summary>The native stream's queue capacity.</summary>
    private const int StreamCapacity = 2;

    public RemoteVideoTrack(LiveKitLibrary library, global::LiveKit.Rtc.RemoteVideoTrack native, RemotePublication publication)
    {
        _library = library;
        _publication = publication;
        Native = native;
    }

    public global::LiveKit.Rtc.RemoteVideoTrack Native { get; }

    public string? Sid => string.IsNullOrEmpty(Native.Sid) ? _publication.Sid : Native.Sid;

    public TrackSource Source => _publication.Source;

    public VideoDimensions? Dimensions => VideoPush.Read(ref _dimensions) ?? _publication.Dimensions;

    /// <summary>Frames the native stream produced for this track, renderers or not.</summary>
    internal long FramesReceived => Interlocked.Read(ref _framesReceived);

    /// <summary>The current renderer set, read by adaptive streaming.</summary>
    internal IReadOnlyList<IVideoRenderer> Renderers => _renderers.Current;

    public void Add(IVideoRenderer renderer)
    {
        // Only the first renderer starts the pump, and only removing the last one stops it.
        if (_renderers.Add(renderer))
        {
            Start();
        }
    }

    public void Remove(IVideoRenderer renderer)
    {
        if (_renderers.Remove(renderer))
        {
            Stop();
        }
    }

    /// <summary>The subscription ended under us; drop the pump without waiting for the renderers.</summary>
    internal void Ended() => Stop();

    private void Start()
    {
        CancellationTokenSource source;
        using (var scope = _lock.EnterScope())
        {
            // A second Start while a pump exists does nothing.
            if (_pump is not null)
            {
                return;
            }

            source = new CancellationTokenSource();
            _pump = source;
        }

        // The task is discarded; PumpAsync catches its own exceptions.
        _ = Task.Run(() => PumpAsync(source.Token));
    }

    private void Stop()
    {
        CancellationTokenSource? source;
        using (var scope = _lock.EnterScope())
        {
            source = _pump;
            _pump = null;
        }

        // Cancelled outside the lock, so the pump's finally can take the lock without waiting on
        // Stop.
        source?.Cancel();
    }

    private async Task PumpAsync(CancellationToken cancellation)
    {
        try
        {
            using var stream = global::LiveKit.Rtc.VideoStream.FromTrack(
                Native,
                global::LiveKit.Proto.VideoBufferType.I420,
                StreamCapacity);

            while (!cancellation.IsCancellationRequested)
            {
                var next = await stream.ReadAsync(cancellation);
                if (next is null)
                {
                    break;
                }

                var frame = next.Value.Frame;
                // Dimensions and the frame count update before rendering, so they reflect every
                // frame received.
                VideoPush.Write(ref _dimensions, frame.Width, frame.Height);
                Interlocked.Increment(ref _framesReceived);

                var descriptor = new VideoFrame(
                    frame.Width,
                    frame.Height,
                    VideoFrameFormat.I420,
                    frame.DataBytes,
                    next.Value.TimestampUs,
                    Degrees(next.Value.Rotation));

                // A failing renderer is logged and skipped by the set; the loop keeps going.
                _renderers.Render(descriptor, _library.Log);
            }
        }
        catch (OperationCanceledException)
        {
            // Unsubscribed or left the room.
        }
        catch (Exception ex)
        {
            _library.Log($"remote video {Sid} stopped: {ex.Message}");
        }
        finally
        {
            // Release the slot only if this pump still owns it, so a late
            // finish does not clear a successor's.
            using (var scope = _lock.EnterScope())
            {
                var current = _pump;
                // Clears only when the installed source is still this pump's and uncancelled.
                // After a Stop the slot is already null or belongs to a successor.
                if (current is not null && !current.IsCancellationRequested && cancellation == current.Token)
                {
                    _pump = null;
                }
            }
        }
    }

    /// <summary>
    /// Any other rotation value maps to 0 degrees.
    /// </summary>
    private static int Degrees(global::LiveKit.Proto.VideoRotation rotation) => rotation switch
    {
        global::LiveKit.Proto.VideoRotation._90 => 90,
        global::LiveKit.Proto.VideoRotation._180 => 180,
        global::LiveKit.Proto.VideoRotation._270 => 270,
        _ => 0,
    };
}
