using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Sharing;

/// <summary>
/// The local member's screen shares: whether the picker is open, the last
/// failure to show, a capture handle per published share, and the
/// watermark painted over shared screens.
/// </summary>
public sealed class ScreenSharePublisher : ObservableObject
{
    /// <summary>
    /// Screens one member can be sharing at once; the picker is refused at
    /// the cap.
    /// </summary>
    public const int MaximumShares = 3;

    /// <summary>
    /// Send caps for shared screens.
    /// </summary>
    public const int ShareMaxBitrate = 8_000_000;
    public const int ShareMaxFps = 30;

    /// <summary>
    /// Ceilings for a capture's long and short edges.
    /// </summary>
    public const double MaximumLongEdge = 2560;
    public const double MaximumShortEdge = 1440;

    /// <summary>
    /// Size and rate of the buffered capture track.
    /// </summary>
    public const int BufferTrackWidth = 1920;
    public const int BufferTrackHeight = 1080;
    public const int CaptureFramesPerSecond = 30;
    public const int CaptureQueueDepth = 6;

    /// <summary>
    /// Options for the buffered capture track: its size and frame rate.
    /// </summary>
    public static BufferCaptureOptions BufferCaptureOptions => new(
        new VideoDimensions(BufferTrackWidth, BufferTrackHeight),
        CaptureFramesPerSecond
    );

    /// <summary>
    /// A single screen-share encoding at the send caps, no simulcast, and
    /// resolution held when the link is constrained.
    /// </summary>
    public static VideoPublishOptions PublishOptions(VideoDimensions surface)
    {
        var encoding = new VideoEncoding(ShareMaxBitrate, ShareMaxFps);
        return new VideoPublishOptions(
            BackupCodec: null,
            SimulcastLayers: null, // single layer: no simulcast
            Simulcast: false,
            DegradationPreference: DegradationPreference.MaintainResolution,
            Encoding: null,
            ScreenShareEncoding: encoding,
            ScreenShareSimulcastLayers: null
        );
    }
    /// <summary>True while the picker is presented.</summary>
    public bool IsPickerOpen
    {
        get => _isPickerOpen;
        private set => SetProperty(ref _isPickerOpen, value);
    }
    bool _isPickerOpen;
    /// <summary>Last failure for the bar to show; null once one starts cleanly.</summary>
    public string? LastError
    {
        get => _lastError;
        private set
        {
            // SetProperty returns false on an unchanged value, so the same failure set twice is
            // announced once. Clearing to null never announces.
            if (!SetProperty(ref _lastError, value)) return;
            if (value is not null) LastErrorAnnounced?.Invoke(value);
        }
    }
    string? _lastError;
    /// <summary>
    /// Raised whenever [LastError] becomes a new failure, so the caller can
    /// announce it.
    /// </summary>
    public event System.Action<string>? LastErrorAnnounced;

    /// <summary>
    /// Share ids are matched exactly, case included.
    /// </summary>
    readonly Dictionary<string, Capture> _published = new(StringComparer.Ordinal);
    /// <summary>
    /// Captures this member has published, by share id.
    /// </summary>
    public IReadOnlyDictionary<string, Capture> Published => _published;

    /// <summary>
    /// Only a screen capture with a known display can be annotated.
    /// </summary>
    public static bool SupportsAnnotations(Capture capture)
        => capture.Surface == ShareSurface.Monitor && capture.DisplayId is not null;

    /// <summary>
    /// Another share is allowed
    /// </summary>
    public bool CanShareMore => ShareCount < MaximumShares;

    /// <summary>
    /// How many screens this publisher believes are live: seeded in tests,
    /// the recorded captures otherwise.
    /// </summary>
    int ShareCount => _publishedShareIdsForTesting?.Count ?? _published.Count;

    HashSet<string>? _publishedShareIdsForTesting;

    internal void SeedForTesting(IEnumerable<string> shareIds)
    {
        // Seeding replaces any earlier seed, and duplicate ids collapse into one.
        _publishedShareIdsForTesting = new HashSet<string>();
        foreach (var id in shareIds) _publishedShareIdsForTesting.Add(id);
    }

    /// <summary>Asks to open the picker; false (and a reason) at the cap.</summary>
    public bool BeginPresentingPicker(Localization? localization = null)
    {
        if (!CanShareMore)
        {
            LastError = Words.AtTheCap.Text(localization);
            return false;
        }
        LastError = null;
        IsPickerOpen = true;
        return true;
    }

    /// <summary>The picker was dismissed.</summary>
    public void PickerClosed() => IsPickerOpen = false;

    /// <summary>Records why a pick did not complete (<see cref="Words"/>).</summary>
    public void ReportFailure(string error)
    {
        IsPickerOpen = false;
        LastError = error;
    }

    /// <summary>
    /// The call ended: the recorded failure and the picker go with it, and
    /// any shares still up are stopped.
    /// </summary>
    public void CallEnded()
    {
        LastError = null;
        IsPickerOpen = false;
        // Not awaited. PickerDeactivated fires while later shares may still be forgetting and
        // unpublishing, one after another.
        if (_published.Count > 0)
        {
            Log.Share($"call ended with {_published.Count} share(s) up, stopping them");
            _ = StopAllAsync();
        }
        PickerDeactivated?.Invoke();
    }

    /// <summary>
    /// Raised when a call ends, so the caller can dismiss a picker that is
    /// still up.
    /// </summary>
    public event System.Action? PickerDeactivated;

    /// <summary>
    /// The watermark painted over shared screens.
    /// </summary>
    public ScreenWatermark? Watermark
    {
        get => _watermark;
        set
        {
            if (Equals(_watermark, value)) return;
            _watermark = value;
            OnPropertyChanged();
        }
    }
    ScreenWatermark? _watermark;

    ILiveKitRoom? _room;

    /// <summary>
    /// The room shares publish to.
    /// </summary>
    public ILiveKitRoom? Room => _room;

    public void Attach(ILiveKitRoom room) => _room = room;

    /// <summary>
    /// Presents the shell's picker.
    /// </summary>
    public Action<SharePickerStart?>? Present { get; set; }

    /// <summary>
    /// Grabs a screen's current picture as PNG bytes, for the picker's
    /// thumbnails.
    /// </summary>
    public Func<string, System.Threading.Tasks.Task<byte[]>>? Snapshot { get; set; }

    /// <param name="start">An optional choice the picker opens with.</param>
    /// <param name="localization">Used for the cap message.</param>
    public void PresentPicker(SharePickerStart? start = null, Localization? localization = null)
    {
        if (!BeginPresentingPicker(localization))
        {
            Log.Share($"picker not opened: at the cap of {MaximumShares}");
            return;
        }
        Present?.Invoke(start);
    }

    /// <summary>
    /// Stops a share from the app: forgets it, stops its capture and
    /// unpublishes its track.
    /// </summary>
    public async System.Threading.Tasks.Task StopAsync(string shareId)
    {
        // Forgotten first, so a second stop for the same id, or a Reconcile, finds nothing and
        // returns early.
        var capture = Forget(shareId);
        if (capture is null) return;
        Log.Share($"share {shareId} stopped in the app");
        capture.StopCapture?.Invoke();
        if (capture.Publication is { } publication && _room is { } room)
        {
            try
            {
                // Failures are swallowed; the share is already forgotten and its capture stopped
                // either way.
                await room.LocalParticipant.UnpublishAsync(publication);
            }
            catch (Exception)
            {
                // The room going down mid-call unpublishes on its own.
            }
        }
    }

    public async System.Threading.Tasks.Task StopAllAsync()
    {
        // A snapshot of the keys, because each StopAsync removes its entry from the dictionary
        // being walked.
        foreach (var shareId in _published.Keys.ToList())
        {
            await StopAsync(shareId);
        }
    }

    /// <summary>
    /// Matches recorded shares against the room's screen-share publications.
    /// A share whose track was published again under a new id is moved to
    /// that id with its capture kept; one that is gone has its capture
    /// stopped.
    /// </summary>
    public void Reconcile(ILiveKitRoom room)
    {
        var shares = room.LocalParticipant.VideoTracks
            .Where(publication => publication.Source == TrackSource.ScreenShareVideo)
            .ToList();
        var live = shares.Select(publication => publication.Sid).ToHashSet(StringComparer.Ordinal);
        // Reconcile returns a list, so moving or forgetting entries inside this loop does not
        // disturb the iteration.
        foreach (var shareId in Reconcile(live))
        {
            // Matched by the very same track object. A publication already recorded under its sid
            // cannot be claimed twice, even by a second stale entry.
            var fresh = Republished(_published[shareId], shares);
            if (fresh is not null)
            {
                Log.Share($"share {shareId} published again as {fresh.Sid} after a reconnect, capture kept");
                var capture = _published[shareId];
                _published.Remove(shareId);
                // The record is copied with the new publication, so StopCapture and the display
                // stay with the share.
                _published[fresh.Sid] = capture with { Publication = fresh };
            }
            else
            {
                Log.Share($"share {shareId} no longer published by the room, capture stopped");
                // The room no longer has the track, so only the capture is stopped; there is
                // nothing to unpublish.
                Forget(shareId)?.StopCapture?.Invoke();
            }
        }
    }

    /// <summary>
    /// A publication of this share's own track that is not yet recorded.
    /// </summary>
    ILocalTrackPublication? Republished(
        Capture capture,
        IReadOnlyList<ITrackPublication> shares)
    {
        // Without a publication and track there is nothing to match, so such a share is always
        // stopped.
        if (capture.Publication?.Track is not { } track)
        {
            return null;
        }
        return shares.OfType<ILocalTrackPublication>()
            .FirstOrDefault(publication => ReferenceEquals(publication.Track, track)
                && !_published.ContainsKey(publication.Sid));
    }

    /// <summary>
    /// Records a newly published share.
    /// </summary>
    public void Record(string shareId, Capture capture) =>
        _published[shareId] = capture;

    /// <summary>Forgets a share, handing its record back for teardown.</summary>
    public Capture? Forget(string shareId)
    {
        if (!_published.Remove(shareId, out var capture)) return null;
        return capture;
    }

    /// <summary>
    /// The recorded shares that are no longer live in the room.
    /// </summary>
    public IReadOnlyList<string> Reconcile(IReadOnlySet<string> liveShareIds) =>
        _published.Keys.Where(shareId => !liveShareIds.Contains(shareId)).ToList();

    /// <summary>
    /// The share's content area in capture pixels: the logical bounds at
    /// the scale, shrunk (never grown) to fit the long and short edge
    /// ceilings, then made encode-safe. Zero for any empty bounds.
    /// </summary>
    public static (int Width, int Height) CaptureSize(CGSize points, double scale)
    {
        var nativeWidth = points.Width * scale;
        var nativeHeight = points.Height * scale;
        // The negated comparison also rejects NaN, not just zero and negative sizes.
        if (!(nativeWidth > 0) || !(nativeHeight > 0)) return (0, 0);
        // The tighter of the two ceilings wins, capped at 1 so nothing grows. A 2560x1440-point
        // display at scale 2 is 5120x2880 pixels; both ratios give 0.5, so the result is
        // 2560x1440.
        var fit = SwiftMath.Min(
            1.0,
            SwiftMath.Min(MaximumLongEdge / SwiftMath.Max(nativeWidth, nativeHeight), MaximumShortEdge / SwiftMath.Min(nativeWidth, nativeHeight))
        );
        // Floored here, then EncodeSafe drops any odd pixel: 1001x601 pixels at scale 1 become
        // 1000x600.
        return EncodeSafe(new CGSize(Math.Floor(nativeWidth * fit), Math.Floor(nativeHeight * fit)));
    }

    /// <summary>
    /// The capture size for a frame measured in pixels.
    /// </summary>
    public static (int Width, int Height) SurfaceForPixels(int width, int height) =>
        CaptureSize(new CGSize(width, height), 1);

    /// <summary>
    /// Where a content area sits when it's fitted into a surface: never
    /// scaled up (1:1 when it fits), scaled down when it doesn't.
    /// </summary>
    public static (double Width, double Height) DrawSize(
        (int Width, int Height) content, (int Width, int Height) surface)
    {
        // A zero or negative content side draws nothing rather than dividing by zero.
        if (content.Width <= 0 || content.Height <= 0) return (0, 0);
        // 3840x2160 content on a 1920x1080 surface gives a fit of 0.5 and draws at 1920x1080;
        // content smaller than the surface stays 1:1.
        var fit = SwiftMath.Min(1.0, SwiftMath.Min(
            (double)surface.Width / content.Width,
            (double)surface.Height / content.Height));
        return (content.Width * fit, content.Height * fit);
    }

    /// <summary>
    /// A size as a video surface wants it: even sides, truncated.
    /// </summary>
    public static (int Width, int Height) EncodeSafe(CGSize size) =>
        (SwiftInt(size.Width) & ~1, SwiftInt(size.Height) & ~1);

    /// <summary>
    /// Whether both sides are at least two pixels.
    /// </summary>
    public static bool IsResizable((int Width, int Height) size)
        => size.Width >= 2 && size.Height >= 2;

    /// <summary>
    /// Truncation toward zero.
    /// </summary>
    static int SwiftInt(double value) => (int)Math.Truncate(value);

    public static readonly TimeSpan FirstFrameTimeout = TimeSpan.FromSeconds(10);
    public static readonly TimeSpan ResizeSettle = TimeSpan.FromMilliseconds(400);
    public static readonly TimeSpan ResizeFrameWait = TimeSpan.FromMilliseconds(700);
    /// <summary>
    /// 333,333 ticks of 100 ns is about 33.33 ms, one frame at 30 per second.
    /// </summary>
    public static readonly TimeSpan MinimumFrameInterval = TimeSpan.FromTicks(333_333);
    /// <summary>
    /// 2 ms under the frame interval, about 31.33 ms.
    /// </summary>
    public static readonly TimeSpan CaptureUpdateInterval = MinimumFrameInterval - TimeSpan.FromMilliseconds(2);

    public static class Words
    {
        public static readonly WindowsWords AtTheCap =
            new("windowsApp.share.atTheCap", $"You can share at most {MaximumShares} screens at once.");
        public static readonly WindowsWords CouldNotStart =
            new("windowsApp.share.couldNotStart", "Could not start sharing that screen.");
    }

    /// <summary>
    /// One capture's published handle. Surface names what kind of thing
    /// the member chose; DisplayId identifies a screen capture's display.
    /// Publication is the room-side unpublish handle. StopCapture winds
    /// down the platform capture behind a publication.
    /// </summary>
    public sealed record Capture(
        ShareSurface Surface,
        string? DisplayId,
        ILocalTrackPublication? Publication = null,
        Action? StopCapture = null
    );
}

/// <summary>
/// Where a captured frame's content area sits inside its surface.
/// </summary>
public readonly record struct FrameGeometry(
    CGSize Surface,
    CGSize Content)
{
    /// <summary>True when the content leaves a visible border.</summary>
    public bool IsPadded =>
        Surface.Width - Content.Width > 2 || Surface.Height - Content.Height > 2;
}

/// <summary>
/// One share's first-frame race: a frame (<see cref="Outcome.Frame"/>),
/// the capture stopping (<see cref="Outcome.Stopped"/>), or the timeout
/// (<see cref="Outcome.TimedOut"/>). Exactly one verdict wins, and the
/// timer is cancelled once the wait ends.
/// </summary>
public sealed class FirstFrameGate
{
    readonly TimeProvider _time;
    /// <summary>
    /// Continuations run asynchronously, so whoever settles, the timer included, does not run the
    /// waiter's code inline.
    /// </summary>
    readonly TaskCompletionSource<Outcome> _outcome = new(
        TaskCreationOptions.RunContinuationsAsynchronously);

    public FirstFrameGate(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// The first settle wins; later ones are ignored.
    /// </summary>
    public void Settle(Outcome result) => _outcome.TrySetResult(result);

    /// <summary>Waits without a deadline.</summary>
    public Task<Outcome> WaitAsync() => _outcome.Task;

    public async Task<Outcome> WaitAsync(TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource();
        // A cancelled delay settles nothing. The timer thus cannot report TimedOut once the wait
        // has already ended another way.
        _ = Task.Delay(timeout, _time, cancel.Token).ContinueWith(
            task => { if (!task.IsCanceled) Settle(Outcome.TimedOut); },
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        try
        {
            return await _outcome.Task.ConfigureAwait(false);
        }
        finally
        {
            // Stops the timer whichever verdict won, so a finished wait leaves no delay pending.
            cancel.Cancel();
        }
    }

    public enum Outcome { Frame, Stopped, TimedOut }
}

/// <summary>
/// The logo a share draws over each of the member's screens: scaled to a
/// fixed fraction of the frame width (aspect held), inset from the frame's
/// edges, at a fixed opacity.
/// </summary>
public sealed record ScreenWatermark(
    object Image,
    WatermarkPosition Position)
{
    public const double WidthRatio = 0.12;
    public const double InsetRatio = 0.025;
    public const double Opacity = 0.9;

    /// <summary>
    /// Where the logo goes in a frame; empty when either size is empty.
    /// </summary>
    public static WatermarkPlacement Place(
        double frameWidth, double frameHeight,
        double logoWidth, double logoHeight,
        WatermarkPosition position)
    {
        if (!(logoWidth > 0) || !(logoHeight > 0) || !(frameWidth > 0) || !(frameHeight > 0))
        {
            // The default placement is all zeros, which draws nothing.
            return default;
        }
        // The logo's width always comes out at 12% of the frame width. For a 1920-wide frame and a
        // 400x100 logo, scale is 0.576, giving 230.4x57.6 with a 48 inset; top right puts x at
        // 1641.6.
        var scale = frameWidth * WidthRatio / logoWidth;
        var width = logoWidth * scale;
        var height = logoHeight * scale;
        var inset = frameWidth * InsetRatio;
        var x = position switch
        {
            WatermarkPosition.TopLeft or WatermarkPosition.MiddleLeft or WatermarkPosition.BottomLeft => inset,
            WatermarkPosition.TopRight or WatermarkPosition.MiddleRight or WatermarkPosition.BottomRight => frameWidth - inset - width,
            _ => frameWidth / 2 - width / 2,
        };
        var y = position switch
        {
            WatermarkPosition.TopLeft or WatermarkPosition.TopCenter or WatermarkPosition.TopRight => inset,
            WatermarkPosition.BottomLeft or WatermarkPosition.BottomCenter or WatermarkPosition.BottomRight => frameHeight - inset - height,
            _ => frameHeight / 2 - height / 2,
        };
        return new WatermarkPlacement(x, y, width, height);
    }
}
