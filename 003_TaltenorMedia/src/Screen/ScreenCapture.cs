using System.Diagnostics;
using Windows.Foundation;
using Windows.Foundation.Metadata;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Sharing;
using Taltenor.Media.Interop;
using Taltenor.Media.Rendering;
using WinRT;
using GraphicsCaptureAccess = Windows.Graphics.Capture.GraphicsCaptureAccess;
using GraphicsCaptureAccessKind = Windows.Graphics.Capture.GraphicsCaptureAccessKind;

namespace Taltenor.Media.Screen;

/// <summary>
/// Owns one capture session: opens the D3D device, builds the frame pool, and turns
/// every WGC frame into a BGRA <see cref="VideoFrame"/> through a
/// <see cref="ScreenFramePipeline"/>.
///
/// Every member may be called from any thread. The pool's FrameArrived is delivered on
/// the pool's free-threaded thread; <see cref="DeviceGate"/> is held while a frame is encoded so
/// a teardown can never recycle the shared device under the encoder.
/// </summary>
public sealed partial class ScreenCapture : IDisposable
{
    private static readonly DirectXPixelFormat PoolFormat = DirectXPixelFormat.B8G8R8A8UIntNormalized;
    /// <summary>
    /// Guards only the creation of the process-wide s_shared device.
    /// </summary>
    private static readonly Lock SharedGate = new();

    /// <summary>Serialises the encode critical section with device teardown.</summary>
    internal static readonly Lock DeviceGate = new();

    private const int PoolBuffers = 2;

    private readonly Lock _gate = new();
    private readonly FirstFrameGate _firstFrame = new();
    private readonly GraphicsCaptureItem _item;
    private readonly bool _wantsBorder;
    private readonly Action<string> _log;

    private D3D11Device? _d3d;
    private IDirect3DDevice? _device;
    private ScreenFramePipeline? _pipeline;
    private Direct3D11CaptureFramePool? _pool;
    private GraphicsCaptureSession? _session;
    private SizeInt32 _poolSize;

    // Content and surface diverge: the surface changes only once a resize has settled,
    // and the content inside it follows the picked window.
    private (int Width, int Height) _content;
    private (int Width, int Height) _surface;

    private bool _hasFrame;
    private bool _stopped;

    // GraphicsCaptureSession.MinUpdateInterval needs Windows 11 build 10.0.26100. Older
    // builds are throttled here by dropping frames arriving faster than 1/30 s.
    private bool _throttleHere;
    /// <summary>
    /// Stopwatch timestamp of the last send; 0 means nothing has been sent yet.
    /// </summary>
    private long _lastSentTicks;
    private long _frameCount;

    private ScreenWatermark? _watermark;

    /// <summary>Coalesces live resizes: the timer is re-armed on every size change.</summary>
    private Timer? _resize;

    // Counters, drained by TakeReport.
    private long _arrived;
    private long _sent;
    private long _tooSoon;
    private long _dropped;
    private long _resized;
    private double _processTotalMs;
    private double _processMaxMs;

    /// <summary>
    /// Status text for the share library, for example
    /// <c>"kept: this Windows has no IsBorderRequired"</c>.
    /// </summary>
    public string BorderState { get; private set; } = "not started";

    /// <summary>Status text for the share library naming this session's actual frame interval.</summary>
    public string FrameRateCap { get; private set; } = "not started";

    /// <summary>Status text for the diagnostics report: which GPU renders this share's frames.</summary>
    public string Adapter { get; private set; } = "none";

    /// <summary>
    /// Raised once when Windows ends the capture on its own (the captured window closed,
    /// or another app took control). Never raised for a caller-initiated
    /// <see cref="Stop"/>. Raised on a capture thread; the receiver marshals to the UI.
    /// </summary>
    public event Action? Stopped;

    /// <summary>Builds a session over an already-picked capture item; call <see cref="StartAsync"/> to run it.</summary>
    public ScreenCapture(GraphicsCaptureItem item, Action<string> log, bool wantsBorder = false)
    {
        _item = item;
        _log = log;
        _wantsBorder = wantsBorder;
    }

    /// <summary>
    /// Receives each converted frame.
    /// </summary>
    public Action<VideoFrame>? Sink { get; set; }

    /// <summary>
    /// What the last delivered frame was built from, or null before the first delivery.
    /// <c>Surface</c> is the size every frame is drawn at; <c>Content</c> is the region
    /// of it the captured source actually filled. The view places that region.
    /// </summary>
    public FrameGeometry? Geometry
    {
        get
        {
            // Surface and content are read under one lock, so the pair always comes from the same
            // frame.
            using var _ = _gate.EnterScope();
            return _hasFrame
                ? new FrameGeometry(new CGSize(_surface.Width, _surface.Height),
                                    new CGSize(_content.Width, _content.Height))
                : null;
        }
    }

    /// <summary>
    /// The surface size the frames are drawn at.
    /// </summary>
    public (int Width, int Height) Surface
    {
        get
        {
            using var _ = _gate.EnterScope();
            return _surface;
        }
    }

    /// <summary>Number of frames handed to <see cref="Sink"/> so far; 0 until the first one lands.</summary>
    public long FrameCount => Interlocked.Read(ref _frameCount);

    /// <summary>True once Windows has ended this capture on its own.</summary>
    public bool HasStopped { get; private set; }

    /// <summary>Display name Windows reports for the picked item.</summary>
    public string ItemName => _item.DisplayName;

    /// <summary>
    /// The picked item's own size in pixels.
    /// </summary>
    public (int Width, int Height) ItemSize => (_item.Size.Width, _item.Size.Height);

    /// <summary>Sets the watermark drawn on the following frames. Valid from any thread.</summary>
    public void UpdateWatermark(ScreenWatermark watermark)
    {
        using var _ = _gate.EnterScope();
        _watermark = watermark;
    }

    /// <summary>
    /// A BGRA copy of the last frame's content with the watermark applied, or null
    /// once stopped or before the first frame.
    /// </summary>
    internal (int Width, int Height, byte[] Bgra)? Snapshot()
    {
        using var _ = _gate.EnterScope();
        if (_stopped || !_hasFrame || _pipeline == null)
        {
            return null;
        }
        // The lock order is _gate then DeviceGate, as in Stop and in Send's callers. Any new path
        // taking both must keep this order.
        using var device = DeviceGate.EnterScope();
        return _pipeline.Snapshot(_content, _watermark);
    }

    /// <summary>Waits until the first captured frame has been handed over, Windows ends the capture, or the timeout passes.</summary>
    public Task<FirstFrameGate.Outcome> WaitForFirstFrameAsync(TimeSpan timeout) =>
        _firstFrame.WaitAsync(timeout);

    /// <summary>
    /// Opens the device, sets up the border, and starts capturing.
    /// </summary>
    public async Task StartAsync()
    {
        // Every session uses the same device. Stop drops this session's references but never
        // disposes the device.
        var (d3d, device) = Shared();
        _device = device;
        _d3d = d3d;
        Adapter = d3d.Adapter;

        _pipeline = new ScreenFramePipeline(d3d, _log);

        _poolSize = _item.Size;
        // A free-threaded pool raises FrameArrived on a worker thread, so no dispatcher is needed.
        _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(_device, PoolFormat, PoolBuffers, _poolSize);

        _session = _pool.CreateCaptureSession(_item);
        _session.IsCursorCaptureEnabled = true;

        // The gate is taken only after this await, so Stop may run during it. That is why _stopped
        // is checked next.
        BorderState = await SetBorderAsync(_session);

        using var _ = _gate.EnterScope();
        // Stopped during the border setup: nothing is subscribed and capture never starts.
        if (_stopped)
        {
            return;
        }

        // The version alone is not enough; the property must also exist before it is written.
        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 26100, 0) &&
            ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName, "MinUpdateInterval"))
        {
            _session.MinUpdateInterval = ScreenSharePublisher.CaptureUpdateInterval;
            FrameRateCap = $"Windows (MinUpdateInterval {ScreenSharePublisher.CaptureUpdateInterval.TotalMilliseconds:0.##} ms)";
        }
        else
        {
            _throttleHere = true;
            FrameRateCap = "this capture (frames closer than 1/30 s dropped)";
        }

        // Handlers are attached before StartCapture, so the first frame and an early close are not
        // missed.
        _item.Closed += OnClosed;
        _pool.FrameArrived += OnFrameArrived;
        _session.StartCapture();
    }

    private async Task<string> SetBorderAsync(GraphicsCaptureSession session)
    {
        if (_wantsBorder)
        {
            return "kept (asked for)";
        }

        if (!ApiInformation.IsPropertyPresent(typeof(GraphicsCaptureSession).FullName, "IsBorderRequired"))
        {
            return "kept: this Windows has no IsBorderRequired";
        }

        Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus access;
        try
        {
            // One request per process: later sessions await the same task, including a faulted
            // one, which fails them the same way.
            access = await (s_borderlessAccess ??= GraphicsCaptureAccess.RequestAccessAsync(
                GraphicsCaptureAccessKind.Borderless).AsTask());
        }
        catch (Exception error)
        {
            return "kept: borderless access request failed (" + error.Message + ")";
        }

        if (access != Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus.Allowed)
        {
            // Denied or unavailable: the request is per-app and remembered, so keep the
            // border rather than set a flag Windows will ignore.
            return $"kept: borderless access {access}";
        }

        try
        {
            // The access state is what Windows gates on, but the write is still worth checking.
            session.IsBorderRequired = false;
            // The value is read back because the write can be accepted without taking effect.
            return session.IsBorderRequired
                ? "kept: IsBorderRequired stayed true"
                : "off (borderless access Allowed, IsBorderRequired false)";
        }
        catch (Exception error)
        {
            return "kept: IsBorderRequired refused (" + error.Message + ")";
        }
    }

    /// <summary>Holds the shared access request in flight so a second session reuses it.</summary>
    private static Task<Windows.Security.Authorization.AppCapabilityAccess.AppCapabilityAccessStatus>? s_borderlessAccess;

    /// <summary>
    /// Encodes one frame and hands it over. Holds the lock across the encode: a
    /// concurrent teardown could otherwise recycle the shared D3D device while the encoder
    /// is still dispatching on it.
    /// </summary>
    private void Send(nint texture, (double Width, double Height) drawSize, long timestampMicroseconds)
    {
        VideoFrame? frame;
        // Callers already hold _gate, so both locks are held across the encode.
        lock (DeviceGate)
        {
            frame = _pipeline!.Process(texture, _content, _surface, drawSize, _watermark,
                                       timestampMicroseconds);
        }

        // Observation only, which is why it happens out here and not inside the lock above.
        double ms = _pipeline.ProcessTime.TotalMilliseconds;
        _processTotalMs += ms;
        _processMaxMs = Math.Max(_processMaxMs, ms);

        // A failed frame is counted as dropped and leaves _hasFrame and the first-frame gate as
        // they were.
        if (frame is null)
        {
            _dropped++;
            return;
        }
        _hasFrame = true;
        Sink?.Invoke(frame);
        _sent++;
        Interlocked.Increment(ref _frameCount);
        _firstFrame.Settle(FirstFrameGate.Outcome.Frame);
    }

    /// <summary>Moves the surface to fit the window once the size has stopped changing for the settle time.</summary>
    private void ScheduleResize()
    {
        // Each size change disposes the pending timer, restarting the settle time, so a drag
        // resizes once after it stops.
        _resize?.Dispose();
        _resize = new Timer(_ =>
        {
            lock (_gate)
            {
                if (_stopped)
                {
                    return;
                }
                var candidate = ScreenSharePublisher.SurfaceForPixels(_content.Width, _content.Height);
                // Nothing to do if the content has returned to the current surface's size, or the
                // candidate cannot be used.
                if (candidate == _surface || !ScreenSharePublisher.IsResizable(candidate))
                {
                    return;
                }
                _log($"share surface {_surface.Width}x{_surface.Height} holds content " +
                     $"{_content.Width}x{_content.Height}; resizing to {candidate.Width}x{candidate.Height}");
                _surface = candidate;
                _resized++;

                // The gap has to be painted now. Without this frame the surface keeps
                // its old size: nothing new arrives while the window is still.
                Send(0, (candidate.Width, candidate.Height),
                    NowMicroseconds());
            }
        }, null, ScreenSharePublisher.ResizeSettle, Timeout.InfiniteTimeSpan);
    }

    private static long NowMicroseconds()
    {
        long ticks = Stopwatch.GetTimestamp();
        long frequency = Stopwatch.Frequency;
        // Whole seconds and the remainder are converted separately so that ticks times a million
        // cannot overflow. At frequency 10,000,000 and ticks 25,000,000, this gives 2,000,000 +
        // 500,000 = 2,500,000 µs.
        return ticks / frequency * 1_000_000L + ticks % frequency * 1_000_000L / frequency;
    }

    private void OnClosed(GraphicsCaptureItem sender, object args)
    {
        // This does not set _stopped; the pool keeps running until Stop is called.
        _log($"screen capture ended by Windows ({sender.DisplayName})");
        HasStopped = true;
        _firstFrame.Settle(FirstFrameGate.Outcome.Stopped);
        Stopped?.Invoke();
    }

    /// <summary>Counts and timings since the last call. Called once a second from the publisher's poll loop.</summary>
    public ScreenCaptureReport TakeReport()
    {
        using var _ = _gate.EnterScope();
        // Only sent and dropped frames went through Process; too-soon frames did not, so they stay
        // out of the mean. Zero processed frames give a mean of 0, not a division by zero.
        long delivered = _sent + _dropped;
        var report = new ScreenCaptureReport(_arrived, _sent, _tooSoon, _dropped, _resized,
                                             delivered == 0 ? 0 : _processTotalMs / delivered, _processMaxMs,
                                             _surface.Width, _surface.Height);
        // Counters cover one interval only and start over after each report.
        _arrived = _sent = _tooSoon = _dropped = _resized = 0;
        _processTotalMs = _processMaxMs = 0;
        return report;
    }

    public void Stop()
    {
        // Detached first, so a caller's Stop can never be reported through Stopped.
        _item.Closed -= OnClosed;
        GraphicsCaptureSession? session;
        Direct3D11CaptureFramePool? pool;
        lock (_gate)
        {
            // Repeated Stop and Dispose calls return here.
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            _resize?.Dispose();
            session = _session;
            pool = _pool;
            _session = null;
            _pool = null;
            if (pool is not null)
            {
                // Detached under the gate; a callback already waiting on the gate will see
                // _stopped and return.
                pool.FrameArrived -= OnFrameArrived;
            }
        }

        // Dispose outside the lock: it can block on WGC's free-threaded callback.
        session?.Dispose();
        pool?.Dispose();

        // The pipeline and the device are used by encode sends while the pool is still alive:
        // Send takes DeviceGate, so once every lock has drained no encode is in flight and the
        // shared objects are safe to recycle.
        lock (_gate)
        lock (DeviceGate)
        {
            _pipeline?.Dispose();
            _pipeline = null;
            // Only references are dropped; the shared device lives on for the next session.
            _device = null;
            _d3d = null;
        }

        // Settled here as well, so a waiter returns even when no frame ever came.
        _firstFrame.Settle(FirstFrameGate.Outcome.Stopped);
    }

    public void Dispose() => Stop();

    private static (D3D11Device D3D, IDirect3DDevice WinRT) Shared()
    {
        using var _ = SharedGate.EnterScope();
        // Created once per process and never replaced.
        if (s_shared is { } cached)
        {
            return cached;
        }
        var d3d = D3D11Device.Create();
        var abi = d3d.WinRTDevice();
        try
        {
            s_shared = (d3d, MarshalInterface<IDirect3DDevice>.FromAbi(abi));
        }
        finally
        {
            // The wrapper keeps its own reference, so the one WinRTDevice handed over is released
            // here.
            ComCall.Release(abi);
        }
        return s_shared.Value;
    }

    private static (D3D11Device D3D, IDirect3DDevice WinRT)? s_shared;
}
