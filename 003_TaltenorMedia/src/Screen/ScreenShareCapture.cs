using System.ComponentModel;

using Windows.Graphics.Capture;

using Taltenor.Core;
using Taltenor.Core.Observation;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using App = Taltenor.Core.App;

namespace Taltenor.Media.Screen;

/// <summary>
/// Turns the publisher's intents into LiveKit work: opens the native picker,
/// starts the capture, registers its track, and answers screenshot requests.
/// </summary>
/// <remarks>
/// The native callbacks land on the UI thread, where these calls only start the real work and
/// attach a continuation.
/// </remarks>
public sealed class ScreenShareCapture : IDisposable
{
    private readonly ScreenSharePublisher _publisher;
    private readonly ILiveKit _liveKit;
    private readonly Func<IntPtr> _ownerWindow;
    private readonly Action<string> _log;
    private readonly SynchronizationContext? _ui;

    private CancellationTokenSource? _picker;
    private int _counter;

    // The live captures paired with their disposers, so neither the screenshot path (by share
    // id) nor the capture's sink (which knows only itself) needs the publisher's publications.
    private readonly Dictionary<ScreenCapture, Action> _live = [];
    private readonly Lock _liveLock = new();

    public ScreenShareCapture(
        ScreenSharePublisher publisher, ILiveKit liveKit, Func<IntPtr> ownerWindow, Action<string> log)
    {
        _publisher = publisher;
        _liveKit = liveKit;
        _ownerWindow = ownerWindow;
        _log = log;
        // The context of the thread that builds this object. It is null when that thread has none,
        // and then an ended capture is unpublished on whatever thread stops it.
        _ui = SynchronizationContext.Current;

        publisher.Present = start => _ = PresentAsync(start);
        publisher.Snapshot = SnapshotAsync;
        publisher.PickerDeactivated += CancelPicker;
        publisher.PropertyChanged += OnPublisherChanged;
    }

    /// <summary>The shell's localization, read when a failure message is published.</summary>
    public Localization? Localization { get; set; }

    /// <summary>The live captures, for layers that draw them, of the app (the preview) or of the plugin.</summary>
    public IReadOnlyList<ScreenCapture> Captures
    {
        get { using (_liveLock.EnterScope()) return [.. _live.Keys]; }
    }

    private async Task PresentAsync(SharePickerStart? start)
    {
        bool cancelled;
        App.Log.Share($"picker opening, start {start?.ToString() ?? "unset"}");
        // Cancelling the previous picker first sends its late answer into the cancelled branch
        // below.
        CancelPicker();
        var cancel = new CancellationTokenSource();
        _picker = cancel;
        GraphicsCaptureItem? item;
        try
        {
            item = await CaptureItems.PickAsync(_ownerWindow(), cancel.Token);
        }
        catch (Exception error)
        {
            App.Log.Share($"picker failed: {error}");
            _publisher.ReportFailure(ScreenSharePublisher.Words.CouldNotStart.Text(Localization));
            return;
        }
        finally
        {
            // Read before the source is disposed. Only the current picker clears _picker, so a
            // newer one opened meanwhile stays cancellable.
            cancelled = cancel.IsCancellationRequested;
            if (ReferenceEquals(_picker, cancel)) _picker = null;
            cancel.Dispose();
        }

        _publisher.PickerClosed();
        if (cancelled)
        {
            // This answer arrived after its window had been cancelled, so a fresh picker is under way.
            App.Log.Share("picker answered after it was cancelled; ignored");
            return;
        }
        if (item is null)
        {
            App.Log.Share("picker cancelled");
            return;
        }
        App.Log.Share("picker picked");
        await BeginCaptureAsync(CaptureItems.Describe(item));
    }

    private void CancelPicker() => _picker?.Cancel();

    /// <summary>
    /// Starts the capture and publish work for a source; the overlay that toggles drawing
    /// the border around a whole display starts it at launch rather than going through the picker.
    /// </summary>
    /// <remarks>
    /// Returns the running capture, or null when it could not start.
    /// </remarks>
    public async Task<ScreenCapture?> BeginCaptureAsync(CaptureSource source, bool wantsBorder = false)
    {
        if (!_publisher.CanShareMore) return null;
        var room = _publisher.Room;
        if (room is null) return null;

        var capture = new ScreenCapture(source.Item, _log, wantsBorder);
        // Set before StartAsync, so the watermark is in place from the capture's first frame.
        capture.UpdateWatermark(_publisher.Watermark);
        try
        {
            await capture.StartAsync();
            var outcome = await capture.WaitForFirstFrameAsync(ScreenSharePublisher.FirstFrameTimeout);
            // A source that goes dark the instant it starts, as a window hidden beside a new
            // screen still does, never gives a frame; publishing it would leave a tile frozen on
            // its first refresh, so refuse it and let the asker try another surface.
            if (outcome is not FirstFrameGate.Outcome.Frame)
            {
                capture.Stop();
                _publisher.ReportFailure(ScreenSharePublisher.Words.CouldNotStart.Text(Localization));
                App.Log.Share($"share {source.Surface} gave no first frame ({outcome}), not published");
                return null;
            }
            var (width, height) = capture.Surface;
            var geometry = capture.Geometry is { } measured
                ? $"surface {(int)measured.Surface.Width}x{(int)measured.Surface.Height} "
                  + $"content {(int)measured.Content.Width}x{(int)measured.Content.Height}"
                : "unmeasured";
            App.Log.Share(
                $"share {source.Surface} of {capture.ItemSize.Width}x{capture.ItemSize.Height} px, "
                + $"first frame {geometry}, border {capture.BorderState}, "
                + $"frame rate capped by {capture.FrameRateCap}, on {capture.Adapter}");

            // Counted only after a first frame has arrived, so a source refused above takes no
            // number.
            _counter++;
            var name = ShareName.Make(_counter, new ShareSourceInfo(source.Surface, null));
            var buffer = await _liveKit.CreateBufferTrackAsync(
                name, TrackSource.ScreenShareVideo, new BufferCaptureOptions(new VideoDimensions(width, height), 30));
            capture.Sink = buffer.Capture;

            var publication = await room.LocalParticipant.PublishAsync(
                buffer, ScreenSharePublisher.PublishOptions(new VideoDimensions(width, height)));
            var sid = publication.Sid;
            Action dispose = () => StopCapture(capture);
            // Entered in _live before the record is made. CaptureOf and ShareIdOf pair the two
            // through this one disposer instance.
            using (_liveLock.EnterScope()) _live[capture] = dispose;
            _publisher.Record(sid, new ScreenSharePublisher.Capture(
                source.Surface, source.DisplayId, publication, dispose));

            // A window closed or a display unplugged ends the capture itself;
            // turning the tile off has to follow, or it would keep its last picture.
            // The unpublishing is LiveKit work and goes to the UI thread when there is one.
            capture.Stopped += () =>
            {
                if (_ui is null) _ = CaptureEndedOutsideTheAppAsync(capture);
                else _ui.Post(_ => _ = CaptureEndedOutsideTheAppAsync(capture), null);
            };
            // Checked after subscribing, so a stop that came before the handler was attached is
            // still unpublished. If both paths run, the later one finds the capture gone from
            // _live and returns.
            if (capture.HasStopped)
            {
                await UnpublishEndedCaptureAsync(capture);
                return null;
            }
            _ = ReportFramesAsync(capture);
            return capture;
        }
        catch (Exception error)
        {
            capture.Stop();
            _publisher.ReportFailure(ScreenSharePublisher.Words.CouldNotStart.Text(Localization));
            App.Log.Share($"screen share failed: {error}");
            return null;
        }
    }

    private void StopCapture(ScreenCapture capture)
    {
        lock (_liveLock) _live.Remove(capture);
        capture.Stop();
    }

    private async Task<byte[]?> SnapshotAsync(string shareId)
    {
        var capture = CaptureOf(shareId);
        if (capture is null) return null;
        // Snapshot the latest frame, then move the PNG encoding (the expensive step) off the UI thread.
        return await Task.Run(async () =>
        {
            // Null when the capture holds no frame yet.
            if (capture.Snapshot() is not (var width, var height, var frame)) return null;
            var png = await ScreenshotPng.EncodeAsync(frame, width, height);
            App.Log.Share($"share {shareId} snapshot {width}x{height}, {png.Length / 1024} KB");
            return png;
        });
    }

    /// <summary>The capture paired with a published share's record, keyed by its disposer.</summary>
    private ScreenCapture? CaptureOf(string shareId)
    {
        // Each capture gets its own disposer lambda, so reference equality with the record's hook
        // picks exactly one capture.
        if (!_publisher.Published.TryGetValue(shareId, out var record) || record.StopCapture is not { } hook)
            return null;
        lock (_liveLock)
            foreach (var (capture, dispose) in _live)
                if (ReferenceEquals(dispose, hook))
                    return capture;
        return null;
    }

    /// <summary>The share id a capture was published under, to log against.</summary>
    private string? ShareIdOf(ScreenCapture capture)
    {
        Action? hook;
        lock (_liveLock)
            if (!_live.TryGetValue(capture, out hook))
                return null;
        foreach (var (sid, record) in _publisher.Published)
            if (ReferenceEquals(record.StopCapture, hook))
                return sid;
        return null;
    }

    /// <summary>
    /// Logs a share's counters once a minute while it runs, so slow statistics show
    /// what was happening during each stretch of it.
    /// </summary>
    private async Task ReportFramesAsync(ScreenCapture capture)
    {
        while (true)
        {
            // The first report comes a minute in. The loop ends once the capture stops or leaves
            // _live.
            await Task.Delay(TimeSpan.FromSeconds(60));
            if (capture.HasStopped || ShareIdOf(capture) is not { } sid) return;
            App.Log.Share($"share {sid} last minute: {capture.TakeReport()}");
        }
    }

    /// <summary>
    /// Runs when a capture stops itself (a window closed, a display unplugged, the session going).
    /// </summary>
    private async Task CaptureEndedOutsideTheAppAsync(ScreenCapture capture)
    {
        await UnpublishEndedCaptureAsync(capture);
    }

    private async Task UnpublishEndedCaptureAsync(ScreenCapture capture)
    {
        // Looked up before the removal below, since ShareIdOf needs the _live entry.
        var sid = ShareIdOf(capture);
        lock (_liveLock) _live.Remove(capture);
        capture.Stop();
        if (sid is null || _publisher.Forget(sid) is not { } record) return;

        App.Log.Share($"share {sid} ended by Windows, unpublishing");
        if (record.Publication is { } pub && _publisher.Room is { } room)
        {
            // A failed unpublish is dropped, because the record has already been forgotten.
            try { await room.LocalParticipant.UnpublishAsync(pub); }
            catch (Exception) { }
        }
    }

    private void OnPublisherChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(ScreenSharePublisher.Watermark)) return;
        // Redraws the watermark on every live capture; captures started later read the same
        // state and start already drawn.
        foreach (var capture in Captures) capture.UpdateWatermark(_publisher.Watermark);
    }

    public void Dispose()
    {
        // The callbacks are detached first, so the publisher cannot open a picker or ask for a
        // snapshot during teardown.
        _publisher.Present = null;
        _publisher.Snapshot = null;
        _publisher.PickerDeactivated -= CancelPicker;
        _publisher.PropertyChanged -= OnPublisherChanged;
        CancelPicker();
        // Captures is a copy, so StopCapture can remove entries from _live while this loop runs.
        foreach (var capture in Captures) StopCapture(capture);
    }
}
