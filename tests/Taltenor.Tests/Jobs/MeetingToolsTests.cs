/*
 * Drives meeting tools end to end. InCallAsync signs a member in, selects a workspace by slug,
 * joins a room and waits for Connected before any test acts. Calls go through OnUiAsync. Room
 * state arrives asynchronously, so the tests poll with AppParts.EventuallyAsync instead of
 * asserting straight after a call. Timer and Poll read only the first shared event of their kind,
 * so each test works with one timer or poll at a time. The tests cover recording and its plan
 * block, per-participant consent, timer controls, poll voting, and the roster change on joining a
 * recorded meeting.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>Recording, consent, the shared timer and poll, and the roster change, in a call on the stand-ins.</summary>
public class MeetingToolsTests
{
    /// <summary>A signed-in member in their own new room of <paramref name="slug"/>, connected.</summary>
    private static async Task<(CallParts Parts, string RoomId)> InCallAsync(string email, string password, string slug, string? roomId = null)
    {
        var parts = await CallParts.StartAsync(email, password);
        // First throws if the account has no workspace with this slug, so a wrong slug fails the
        // test here.
        await parts.App.Workspaces.SelectAsync(parts.App.Workspaces.Workspaces.First(w => w.Slug == slug));
        // Without a room id a new room named "Meet" is created; passing an id lets a second member
        // join the first member's room.
        roomId ??= await parts.NewRoomAsync("Meet");
        Assert.True(await parts.JoinAsync(roomId));
        // A successful join is not enough: the state is polled until Connected, so callers only
        // act on a live session.
        await AppParts.EventuallyAsync(() => parts.Call.CurrentState is CallSession.State.Connected);
        return (parts, roomId);
    }

    /// <summary>
    /// Returns null when the room shares no timer event, which the Stop check in the timer test
    /// relies on.
    /// </summary>
    private static TimerEvent? Timer(CallSession call) => call.SharedRoomEvents.OfType<RoomEvent.Timer>().FirstOrDefault()?.Event;
    private static PollEvent? Poll(CallSession call) => call.SharedRoomEvents.OfType<RoomEvent.Poll>().FirstOrDefault()?.Event;

    [Fact]
    public async Task Recording_starts_and_stops_from_room_metadata_and_a_free_plan_is_blocked()
    {
        var (ana, _) = await InCallAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword, "acme");
        await using (ana)
        {
            // SetRecordingAsync returns false when the request went ahead and true when it was
            // blocked before asking, as the free-plan case below shows.
            Assert.False(await ana.OnUiAsync(() => ana.Call.SetRecordingAsync(true)));
            // The flag and the start time come from room metadata, so they are polled rather than
            // checked at once.
            await AppParts.EventuallyAsync(() => ana.Call.IsRecording && ana.Call.RecordingStartedAt is not null);
            await AppParts.EventuallyAsync(() => ana.Call.RecordingConsentAnswer == RecordingConsentAnswer.Agreed); // pressing record agrees
            await ana.OnUiAsync(() => ana.Call.StopRecordingConfirmedAsync());
            await AppParts.EventuallyAsync(() => !ana.Call.IsRecording);
        }

        // The second account's free workspace, where recording needs a higher plan.
        var (ben, freeRoom) = await InCallAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword, "side-project");
        await using (ben)
        {
            // The grant carries the plan recording requires, here "pro", which lets the client
            // block the call before asking.
            Assert.Equal("pro", ben.Call.Grant?.RecordingRequiresPlan);
            Assert.True(await ben.OnUiAsync(() => ben.Call.SetRecordingAsync(true))); // blocked before asking
            Assert.Equal(RecordingBlock.BlockReason.NotOnPlan, ben.Call.RecordingBlock.Reason);
            // Calling the API directly skips the client-side block and shows the server refuses
            // too: the APIError has refusal code planRequired, and RecordingBlock.From reads the
            // required plan back out of it.
            var refusal = await Assert.ThrowsAsync<APIError>(() => ben.App.Api.SetRecordingAsync(true, freeRoom));
            Assert.Equal("planRequired", refusal.RefusalCode);
            Assert.Equal("pro", RecordingBlock.From(refusal)?.RequiredPlan);
            // Neither the blocked call nor the refused request turned recording on.
            Assert.False(ben.Call.IsRecording);
        }
    }

    [Fact]
    public async Task Consent_is_agreed_or_declined_per_participant()
    {
        var (ana, roomId) = await InCallAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword, "acme");
        await using (ana)
        {
            // Passing roomId puts the second member in the first member's room, so the recording
            // started next reaches them.
            var (ben, _) = await InCallAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword, "acme", roomId);
            await using (ben)
            {
                Assert.False(await ana.OnUiAsync(() => ana.Call.SetRecordingAsync(true)));
                // The consent prompt opens on the other participant once the recording reaches
                // their call.
                await AppParts.EventuallyAsync(() => ben.Call.IsRecording && ben.Call.IsRecordingConsentOpen);
                await ben.OnUiAsync(() => ben.Call.AnswerRecordingConsentAsync(RecordingConsentAnswer.Declined));
                await AppParts.EventuallyAsync(() => ben.Call.RecordingConsentAnswer == RecordingConsentAnswer.Declined);
                Assert.False(await ben.OnUiAsync(() => Task.FromResult(ben.Call.AllowRecording()))); // after a refusal the agreement goes in the background
                // AllowRecording's false means the answer is not settled synchronously; the
                // agreement only shows up later through polling.
                await AppParts.EventuallyAsync(() => ben.Call.RecordingConsentAnswer == RecordingConsentAnswer.Agreed);
                // Recording is stopped by the member who started it, before both calls are
                // disposed.
                await ana.OnUiAsync(() => ana.Call.StopRecordingConfirmedAsync());
            }
        }
    }

    [Fact]
    public async Task A_shared_timer_starts_pauses_resumes_gains_a_minute_stops_and_a_second_one_is_busy()
    {
        var (ana, _) = await InCallAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword, "acme");
        await using var _ = ana;
        var call = ana.Call;
        // The duration is in milliseconds: 120_000 is two minutes.
        Assert.IsType<EventStartOutcome.Started>(await ana.OnUiAsync(() => call.StartTimerAsync(120_000)));
        await AppParts.EventuallyAsync(() => Timer(call)?.State is TimerEvent.TimerState.Running);
        var id = Timer(call)!.Id;
        // While a timer runs, a second start is refused as Busy carrying the running timer's id;
        // it does not replace the timer.
        Assert.Equal(new EventStartOutcome.Busy(id), await ana.OnUiAsync(() => call.StartTimerAsync(60_000)));

        await PressAsync(TimerControl.Pause, () => Timer(call)?.State is TimerEvent.TimerState.Paused);
        // AddMinute extends the two-minute timer by 60 000 ms: 120 000 + 60 000 = 180 000.
        await PressAsync(TimerControl.AddMinute, () => Timer(call)?.DurationMs == 180_000);
        await PressAsync(TimerControl.Resume, () => Timer(call)?.State is TimerEvent.TimerState.Running);
        // After Stop the room shares no timer event, so Timer returns null.
        await PressAsync(TimerControl.Stop, () => Timer(call) is null);

        // ControlTimer drops a press while the last one's request is still out, as the button does; the room can show
        // the last change before its request returns, so a press that changed nothing in 2 s is pressed again.
        async Task PressAsync(TimerControl control, Func<bool> done)
        {
            // At most five presses, each waiting up to 2 s, so a control that never takes effect
            // fails after about 10 s; no press is sent if done already holds.
            for (var press = 0; press < 5 && !done(); press++)
            {
                await ana.OnUiAsync(() => call.ControlTimer(id, control));
                var until = DateTime.UtcNow.AddSeconds(2);
                while (!done() && DateTime.UtcNow < until) await Task.Delay(25);
            }
            // The message names the control the room never reflected.
            Assert.True(done(), $"the timer never took {control}");
        }
    }

    [Fact]
    public async Task A_poll_takes_one_vote_each_reads_mine_back_and_refuses_votes_once_closed()
    {
        var (ana, _) = await InCallAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword, "acme");
        await using var _ = ana;
        var call = ana.Call;
        // A poll with a single option is refused as Failed; the same question with three options
        // is accepted.
        Assert.IsType<EventStartOutcome.Failed>(await ana.OnUiAsync(() => call.StartPollAsync("Lunch?", ["Yes"])));
        Assert.IsType<EventStartOutcome.Started>(await ana.OnUiAsync(() => call.StartPollAsync("Lunch?", ["Yes", "No", "Later"])));
        await AppParts.EventuallyAsync(() => Poll(call) is not null);
        var id = Poll(call)!.Id;

        // Votes give the option's index, with 0 as the first option; 2 is the third, "Later".
        Assert.True(await ana.OnUiAsync(() => call.VoteAsync(id, 2)));
        // MyPollVotes, keyed by poll id, holds the vote as soon as VoteAsync returns true.
        Assert.Equal(2, call.MyPollVotes[id]);
        Assert.False(await ana.OnUiAsync(() => call.VoteAsync(id, 0))); // alreadyVoted: my vote is read again
        // After the refused second vote, the stored answer is still 2, not the rejected 0.
        await AppParts.EventuallyAsync(() => call.MyPollVotes.TryGetValue(id, out var mine) && mine == 2);

        await ana.OnUiAsync(() => call.EndPoll(id));
        // Closing is only confirmed once the shared poll event reaches Closed.
        await AppParts.EventuallyAsync(() => Poll(call)?.State is PollEvent.PollState.Closed);
        Assert.False(await ana.OnUiAsync(() => call.VoteAsync(id, 1))); // pollClosed
        // Calling the API directly exposes the server's code, pollClosed, behind VoteAsync's
        // false.
        Assert.Equal("pollClosed", (await Assert.ThrowsAsync<APIError>(() => call.Api.VoteInRoomPollAsync(id, 1, call.Grant!))).Code);
    }

    [Fact]
    public async Task Someone_joining_a_recorded_meeting_opens_a_roster_change_decided_once()
    {
        var (ana, roomId) = await InCallAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword, "acme");
        await using (ana)
        {
            // Recording must be on before the second member joins, since the roster event checked
            // below opens on a join into a recorded meeting.
            Assert.False(await ana.OnUiAsync(() => ana.Call.SetRecordingAsync(true)));
            await AppParts.EventuallyAsync(() => ana.Call.IsRecording);
            var (ben, _) = await InCallAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword, "acme", roomId);
            await using (ben)
            {
                await AppParts.EventuallyAsync(() => ana.Call.RosterEvent?.State is RosterEvent.RosterState.Open);
                // The first member decides New; the joining member then sees Done with
                // RosterOutcome.New and a meeting start time.
                await ana.OnUiAsync(() => ana.Call.PressRosterChangeAsync(RosterChangePress.New));
                await AppParts.EventuallyAsync(() => ben.Call.RosterEvent?.State is RosterEvent.RosterState.Done { Outcome: RosterOutcome.New });
                Assert.NotNull(ben.Call.MeetingStartedAt);
                await ben.OnUiAsync(() => ben.Call.PressRosterChangeAsync(RosterChangePress.Continue)); // alreadyDecided is ignored
            }
            // Stopped after the second member's parts are disposed, by the member who started
            // recording.
            await ana.OnUiAsync(() => ana.Call.StopRecordingConfirmedAsync());
        }
    }
}
