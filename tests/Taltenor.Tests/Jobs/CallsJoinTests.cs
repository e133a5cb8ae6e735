using LiveKit.Server;
using Taltenor.Core.CallKitCore;
using Xunit;
using static Taltenor.Tests.Jobs.AppParts;

namespace Taltenor.Tests.Jobs;

/// <summary>Joining, instant meetings, locking, removing, leaving, through CallParts against the stand-ins.</summary>
public sealed class CallsJoinTests
{

    [Fact]
    public async Task JoiningARoomConnectsPublishesLoadsHistoryAndEntersPresence()
    {
        await using var ana = await CallParts.StartAsync(1);
        await using var ben = await CallParts.StartAsync(2);
        var roomId = await ana.NewRoomAsync("C1");
        // The message is sent before anyone joins, so it can reach the chat only through the
        // history load in JoinAsync.
        await ana.App.Api.SendMessageAsync(roomId, "before the call");
        // The second member reloads rooms so the new room is in its list; presence enter on
        // connect requires the room to be there.
        await ben.App.Workspaces.ReloadRoomsAsync();

        Assert.True(await ana.JoinAsync(roomId));
        await EventuallyAsync(() => ana.Call.CurrentState is CallSession.State.Connected);
        Assert.Equal(roomId, ana.Call.RoomId);
        // Seat 1 is an odd seat, so it owns the workspace and may lock the call.
        Assert.True(ana.Call.CanLock);
        await EventuallyAsync(() => ana.Call.IsMicrophoneEnabled && ana.Call.IsCameraEnabled);
        await EventuallyAsync(() => ana.Devices.Microphone != null && ana.Devices.Camera != null);
        Assert.Contains(ana.Call.Chat.Messages, message => message.Body == "before the call");
        // The second member sees one occupant through presence only if the first member's enter
        // went out on connect.
        await EventuallyAsync(() => ben.App.Presence.Store.OccupantCount(roomId) == 1);

        Assert.True(await ben.JoinAsync(roomId));
        // Each side counts itself and the other, so both lists reach 2.
        await EventuallyAsync(() => ana.Call.Participants.Count == 2 && ben.Call.Participants.Count == 2);
    }

    [Fact]
    public async Task InstantMeetingByCodeUnderADisplayName()
    {
        await using var ana = await CallParts.StartAsync(3);
        var room = await ana.App.Api.CreateInstantRoomAsync(ana.App.Workspaces.Selected!.Id);

        Assert.True(await ana.OnUiAsync(() => ana.Call.JoinInstantRoomAsync(room.InviteCode!, "Guest Ana")));
        await EventuallyAsync(() => ana.Call.CurrentState is CallSession.State.Connected);
        Assert.Contains(ana.Call.Participants, participant => participant.IsLocal && participant.DisplayName == "Guest Ana");
    }

    [Fact]
    public async Task LockAndUnlockThenLeaveAndRemovalShowsWhy()
    {
        // Seats 5 and 6 join; seat 5 owns the workspace and makes the room, so it may lock and
        // remove.
        var (ana, ben, roomId) = await CallParts.BothInARoomAsync(5, "C5");
        await using var _ = ana;
        await using var __ = ben;

        await ana.OnUiAsync(() => ana.Call.SetLockedAsync(true));
        // The lock reaches both sides, and the second side names who locked it.
        await EventuallyAsync(() => ana.Call.IsCallLocked && ben.Call.IsCallLocked && ben.Call.LockedByName == "Call5 Tester");
        await ana.OnUiAsync(() => ana.Call.SetLockedAsync(false));
        await EventuallyAsync(() => !ana.Call.IsCallLocked && !ben.Call.IsCallLocked);

        var benIdentity = ben.Call.Grant!.Identity;
        await ana.OnUiAsync(() => ana.Call.RemoveParticipantAsync(benIdentity));
        // The removed side ends in Failed with the removal reason rather than returning to Idle.
        await EventuallyAsync(() => ben.Call.CurrentState is CallSession.State.Failed { Reason: CallEndReason.RemovedFromRoom });
        await EventuallyAsync(() => ana.Call.Participants.Count == 1);
        await EventuallyAsync(() => !LiveKitServer.Participants(roomId).Contains(benIdentity));

        // Occupancy is first confirmed at 1 so that the drop to 0 after leaving comes from this
        // leave.
        await EventuallyAsync(() => ana.App.Presence.Store.OccupantCount(roomId) == 1);
        await ana.LeaveAsync();
        // Idle is checked without polling, because LeaveAsync completes the call's leave before
        // returning.
        Assert.IsType<CallSession.State.Idle>(ana.Call.CurrentState);
        Assert.Null(ana.Call.RoomId);
        await EventuallyAsync(() => ana.App.Presence.Store.OccupantCount(roomId) == 0);
    }
}

/// <summary>A hand, a reaction and a spoken phrase reach the other side as LiveKit data.</summary>
public sealed class CallsPresenceTests
{
    [Fact]
    public async Task HandReactionAndPhraseReachTheOtherSide()
    {
        var (ana, ben, roomId) = await CallParts.BothInARoomAsync(15, "C12");
        await using var _ = ana;
        await using var __ = ben;
        var anaId = ana.Call.Grant!.Identity;

        await ana.OnUiAsync(() => ana.Call.SetHandRaisedAsync(true));
        await ana.OnUiAsync(() => ana.Call.ReactAsync("🎉"));
        await EventuallyAsync(() => ben.Call.Presence.RaisedHands.Contains(anaId));
        await EventuallyAsync(() => ben.Call.Presence.Reactions.GetValueOrDefault(anaId) == "🎉");
        await ana.OnUiAsync(() => ana.Call.SetHandRaisedAsync(false));
        await EventuallyAsync(() => !ben.Call.Presence.RaisedHands.Contains(anaId));

        // The expected clip name uses the speaker's own language and voice, as the listener's side
        // is expected to.
        var (language, voice) = ana.Call.PhraseVoice();
        Assert.True(await ana.OnUiAsync(() => ana.Call.SayPhraseAsync(Phrase.Yes)));
        await EventuallyAsync(() => ben.Sounds.Played.Contains(Phrase.Yes.ClipName(language, voice)));
    }
}
