/*
 * Tests screen sharing between two members of one room. PickDisplayAsync acts out the Windows
 * picker and capture: it hooks Present and Snapshot on the sharer's Sharing, starts the share and
 * closes the picker. It then publishes a 64×48 buffer track as screen-share video and records it,
 * so the call knows the publication. The tests check three things: the other side sees, pins and
 * stages the share until it stops; the viewer's strokes reach the sharer's overlay; and a
 * screenshot reaches both chats.
 */
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.StandIn.Server;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Ana shares her screen to Ben in a room of their own; the capture is Windows' host, so the test makes the frames.</summary>
public class SharingJobsTests
{
    /// <summary>
    /// A 64×48 PNG handed out by the picker's Snapshot hook.
    /// </summary>
    private static readonly byte[] Shot = StandInServer.Png(64, 48);

    /// <summary>
    /// The picker, as ScreenShareCapture answers it on Windows: the whole display picked, its frames (made here)
    /// fed to a LiveKit buffer track, published as screencast and recorded with the publisher.
    /// </summary>
    private static async Task<string> PickDisplayAsync(CallParts sharer)
    {
        // Completes when the picker is presented, so the test waits for StartScreenShare to reach
        // the picker before closing it; the wait gives up after 10 s.
        var picked = new TaskCompletionSource();
        sharer.Call.Sharing.Present = _ => picked.TrySetResult();
        sharer.Call.Sharing.Snapshot = _ => Task.FromResult(Shot);
        await sharer.OnUiAsync(() => sharer.Call.StartScreenShare());
        await picked.Task.WaitAsync(TimeSpan.FromSeconds(10));
        await sharer.OnUiAsync(() => sharer.Call.Sharing.PickerClosed());

        var size = new VideoDimensions(64, 48);
        // The track's size matches the 64×48 frame it is fed, at 30 frames per second.
        var buffer = await sharer.LiveKit.CreateBufferTrackAsync("Screen 1", TrackSource.ScreenShareVideo, new BufferCaptureOptions(size, 30));
        buffer.Capture(CallParts.HostDevices.Frame(64, 48));
        var publication = await sharer.Call.Sharing.Room!.LocalParticipant.PublishAsync(buffer, ScreenSharePublisher.PublishOptions(size));
        // Recording the publication under its sid, with the monitor surface and display-1, makes
        // it a local share; display-1 is also the only display OverlayWindow reports.
        await sharer.OnUiAsync(() => sharer.Call.Sharing.Record(publication.Sid, new ScreenSharePublisher.Capture(ShareSurface.Monitor, "display-1", publication)));
        return publication.Sid;
    }

    [Fact]
    public async Task A_share_is_published_as_screencast_pinned_and_staged_on_the_other_side_and_gone_once_stopped()
    {
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Share");
        await using var _a = ana;
        await using var _b = ben;

        var shareId = await PickDisplayAsync(ana);
        Assert.Contains(shareId, ana.Call.LocalShareIds);
        await AppParts.EventuallyAsync(() => ben.Call.ScreenShares.Count == 1);
        var share = ben.Call.ScreenShares.Single();
        Assert.Equal(ana.Call.Grant!.Identity, share.ParticipantIdentity);

        Assert.Equal(0, ben.Call.PinnedShareIndex); // the only share is on the stage
        await ben.OnUiAsync(() => ben.Call.TogglePin(share.Id));
        Assert.Equal(share.Id, ben.Call.PinnedShareId);
        await ben.OnUiAsync(() => ben.Call.ShowBubbles());
        // After ShowBubbles the pinned share leaves the stage, and ShowShare brings it back.
        Assert.False(ben.Call.ShareViewChoice.ShowsStage([share.Id]));
        await ben.OnUiAsync(() => ben.Call.ShowShare(share.Id));
        Assert.True(ben.Call.ShareViewChoice.ShowsStage([share.Id]));

        // Stopping empties the local ids at once, while the viewer's side is polled until its
        // share is gone.
        await ana.OnUiAsync(() => ana.Call.StopScreenShareAsync(shareId));
        Assert.Empty(ana.Call.LocalShareIds);
        await AppParts.EventuallyAsync(() => ben.Call.ScreenShares.Count == 0);
    }

    [Fact]
    public async Task Strokes_reach_the_sharers_overlay_which_burns_in_and_a_screenshot_of_the_share_is_posted()
    {
        var (ana, ben) = await CallParts.AnaAndBenInAcmeAsync("Share");
        await using var _a = ana;
        await using var _b = ben;
        var shareId = await PickDisplayAsync(ana);
        await AppParts.EventuallyAsync(() => ben.Call.ScreenShares.Count == 1);
        var share = ben.Call.ScreenShares.Single();

        var setting = new ScreenOverlaySetting(ana.App.Defaults);
        // The overlay is built for the sharer's call; Heartbeat sets the target share and
        // OverlayReady activates it.
        var overlay = ScreenAnnotationOverlay.ForSession(ana.Call, setting, new OverlayWindow());
        overlay.Heartbeat();
        Assert.Equal(shareId, overlay.TargetShareId);
        overlay.OverlayReady();
        Assert.True(overlay.IsActive);
        // Once the overlay is active, the viewer sees strokes on that share marked as burned in.
        await AppParts.EventuallyAsync(() => ben.Call.Strokes.IsBurnedIn(share.Id));

        // Ben's pen, as DrawingLayer holds it: the width is the session's, untouched (the medium preset).
        var pen = new Pen();
        // Points are fractions of the share's size; the width is the session's, which the check
        // below expects to equal WidthPresets[1].
        pen.Begin(new CGPoint(0.1, 0.2), share.Id, ben.Call.DrawingWidth, "#ff0000", ben.Call);
        pen.Append(new CGPoint(0.3, 0.4));
        pen.End();
        // The sharer's overlay receives the stroke with both points and the medium width factor.
        await AppParts.EventuallyAsync(() => overlay.Strokes.StrokesForShare(shareId).SingleOrDefault() is { Points.Count: 2 } stroke
            && stroke.WidthFactor == DrawingPayload.WidthPresets[1]);
        await ben.OnUiAsync(() => ben.Call.ClearOwnDrawings());
        await AppParts.EventuallyAsync(() => overlay.Strokes.StrokesForShare(shareId).Count == 0);
        // Turning the setting off deactivates the overlay at once.
        setting.IsEnabled = false;
        Assert.False(overlay.IsActive);

        // The byte provider returns null, and a PNG attachment still reaches both chats.
        await ben.OnUiAsync(() => ben.Call.TakeScreenshot(share, () => Task.FromResult<byte[]>(null!)));
        await AppParts.EventuallyAsync(() => new[] { ana, ben }.All(parts => parts.Call.Chat.Messages.Any(m => m.Attachment?.MimeType == "image/png")));
        var posted = ben.Call.Chat.Messages.Single(m => m.Attachment?.MimeType == "image/png");
        Assert.Equal(64, posted.Attachment!.Image?.Width);
    }

    /// <summary>The sharer's overlay window (Windows' host): one display, shown or hidden.</summary>
    private sealed class OverlayWindow : IAnnotationOverlaySurface
    {
        /// <summary>
        /// Only display-1 exists, the id recorded in PickDisplayAsync.
        /// </summary>
        public bool HasDisplay(string displayId) => displayId == "display-1";
        public void Show(string displayId) { }
        public void Hide() { }
    }
}
