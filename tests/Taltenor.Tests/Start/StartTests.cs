using LiveKit.Server;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DeepLink;
using Taltenor.Core.Preferences;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.LiveKit;
using Taltenor.StandIn.CredentialManager;
using Taltenor.Tests.LiveKit;
using Local = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Start;

/// <summary>
/// The start as <c>AppDelegate.DidFinishLaunching</c> joins it (the app's windows can't be made here): one
/// APIClient under the session, the workspaces and the call, and the link follower's surfaces over the call.
/// </summary>
public class StartTests
{
    [Fact]
    public async Task A_room_link_given_at_launch_is_held_until_sign_in_then_joins_the_call()
    {
        await Local.ServerAsync();
        var l = new Localization();
        var api = new APIClient();
        var session = new AuthSession(api, new SessionKeychain(new CredentialVaultStandIn("start-" + Guid.NewGuid())), localization: l);
        var workspacesApi = new WorkspacesAPI(api, session.AccessTokenForRequestAsync, session.TokenAfterRejectionAsync);
        var workspaces = new WorkspaceStore(workspacesApi, localization: l);
        var call = new CallSession(workspacesApi, smartRoomAudio: new SmartRoomAudioCoordinator(new DeafEars()), liveKit: new LiveKitLibrary(new LiveKitRoomTests.NoDevices()));
        var shown = 0;
        var links = new DeepLinkFollower(session, workspaces, workspacesApi, new LinkNotices(), new DeepLinkSurfaces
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
        Assert.Equal(DeepLinkFollower.Outcome.Held, outcome);
        Assert.Equal(1, shown);

        // Signed in, the app loads the workspaces and follows what it held.
        await session.SignInAsync(Local.AnaEmail, Local.AnaPassword);
        await workspaces.LoadAsync(null);
        await links.SignedInAsync();

        var design = Assert.Single(workspaces.Rooms, room => room.Name == "Design");
        Assert.Equal("acme", workspaces.Selected?.Slug);
        for (var waited = 0; call.CurrentState is not CallSession.State.Connected && waited < 100; waited++)
            await Task.Delay(50);
        Assert.IsType<CallSession.State.Connected>(call.CurrentState);
        Assert.Equal(design.Id, call.RoomId);
        Assert.Contains(call.Grant!.Identity, LiveKitServer.Participants(design.Id));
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
        public double CurrentLevelDbFs() => double.NegativeInfinity;
    }
}
