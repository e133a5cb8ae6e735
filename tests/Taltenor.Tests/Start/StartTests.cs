using LiveKit.Server;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DeepLink;
using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.LiveKit;
using Taltenor.Tests.Jobs;
using Taltenor.Tests.LiveKit;
using Local = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Start;

/// <summary>
/// The start as <c>AppDelegate.DidFinishLaunching</c> joins it (the app's windows can't be made here): the app's
/// parts (<see cref="AppParts"/>) under the call, and the link follower's surfaces over the call.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task A_room_link_given_at_launch_is_held_until_sign_in_then_joins_the_call()
    {
        await using var app = await AppParts.StartAsync();
        // DeafEars and NoDevices keep the call away from the microphone and other real devices.
        var call = new CallSession(app.Api, smartRoomAudio: new SmartRoomAudioCoordinator(new DeafEars()), liveKit: new LiveKitLibrary(new LiveKitRoomTests.NoDevices()));
        var shown = 0;
        var links = new DeepLinkFollower(app.Session, app.Workspaces, app.Api, new LinkNotices(), new DeepLinkSurfaces
        {
            ShowMainWindow = () => shown++,
            OpenWeb = url => Assert.Fail("opened " + url),
            JoinRoom = call.JoinAsync,
            JoinInstantRoom = call.JoinInstantRoomAsync,
            LoadChatHistory = call.LoadChatHistoryAsync,
            LeaveCall = call.LeaveAsync,
        });

        // The launch's link arrives before the session is restored: it waits, over the main window.
        var (outcome, _, _) = links.Handle("taltenor://r/acme/design");
        // With no session yet, the link is held and the main window is brought up once.
        Assert.Equal(DeepLinkFollower.Outcome.Held, outcome);
        Assert.Equal(1, shown);

        // Signed in, the app loads the workspaces and follows what it held.
        await app.SignInAsync(Local.AnaEmail, Local.AnaPassword);
        // This must come after sign-in, so the held link is followed with the workspaces loaded.
        await links.SignedInAsync();

        var design = Assert.Single(app.Workspaces.Rooms, room => room.Name == "Design");
        Assert.Equal("acme", app.Workspaces.Selected?.Slug);
        // The join finishes asynchronously, so the test waits for the state before checking the
        // room.
        await AppParts.EventuallyAsync(() => call.CurrentState is CallSession.State.Connected);
        Assert.IsType<CallSession.State.Connected>(call.CurrentState);
        Assert.Equal(design.Id, call.RoomId);
        // The server side must list the grant's identity as a participant in the room.
        Assert.Contains(call.Grant!.Identity, LiveKitServer.Participants(design.Id));
        // Leaving keeps this participant out of the room for later tests.
        await call.LeaveAsync();
    }

    /// <summary>Ears that hear nothing, as on a machine without a microphone: Smart Room Audio stays out of the call.</summary>
    private sealed class DeafEars : IRoomEars
    {
        public bool IsRunning { get; private set; }
        public string? LastError => null;
        public bool CanHear => false;
        public bool IsSeeking { get; set; }
        public void Start(string identity, SmartRoomAudioPreferences preferences, RoomEarsEvents events) => IsRunning = true;
        public void Stop() => IsRunning = false;
        public double BestMatch(float[] remote) => 0;
        /// <summary>
        /// Negative infinity dBFS is full silence.
        /// </summary>
        public double CurrentLevelDbFs() => double.NegativeInfinity;
    }
}
