using Taltenor.Core.APIClient;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Presence;

namespace Taltenor.Core.CallKitCore;

public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    private bool _hasReadRoomEvents;
    private IReadOnlyDictionary<string, int> _myPollVotes = new Dictionary<string, int>(StringComparer.Ordinal);
    private bool _isVoting, _isStartingPoll, _isStartingTimer;
    private double _serverClockOffsetMs;
    private string? _eventsNotice;
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _dismissedEvents = new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
    private RosterEvent? _rosterEvent;
    private DateTimeOffset? _meetingStartedAt;
    private double? _rosterContinueFor;
    public bool HasReadRoomEvents
    {
        get => _hasReadRoomEvents;
        set => SetProperty(ref _hasReadRoomEvents, value);
    }
    /// <summary>
    /// My recorded answer per open poll, by poll id, in ONE observable unit so a vote updates the
    /// tiles as one settled readout.
    /// </summary>
    public IReadOnlyDictionary<string, int> MyPollVotes
    {
        get => _myPollVotes;
        set { _myPollVotes = value; OnPropertyChanged(); OnPropertyChanged(nameof(IslandPollVotes)); }
    }
    public bool IsVoting
    {
        get => _isVoting;
        set => SetProperty(ref _isVoting, value);
    }
    public bool IsStartingPoll
    {
        get => _isStartingPoll;
        set => SetProperty(ref _isStartingPoll, value);
    }
    public bool IsStartingTimer
    {
        get => _isStartingTimer;
        set => SetProperty(ref _isStartingTimer, value);
    }
    
    /// <summary>
    /// The room timer's chime; sound only, never a tile.
    /// </summary>
    public CallChime TimerChime { get; }
    /// <summary>
    /// The in-call idle music's tile: present while the idle music is playing or muted, null otherwise. The start instant is in
    /// milliseconds since the Unix epoch.
    /// </summary>
    public VibingEvent? VibingEvent
    {
        get
        {
            if (IdleMusic.StartedAt is not { } startedAt) return null;
            // Dividing ticks as a double keeps the sub-millisecond part: 15,000 ticks give 1.5 ms.
            double startedMs = (startedAt - DateTimeOffset.UnixEpoch).Ticks / (double)TimeSpan.TicksPerMillisecond;
            return IdleMusic.Status switch
            {
                IdleMusicPlayer.MusicStatus.Playing => new VibingEvent(startedMs, VibingEvent.VibingStatus.Playing),
                IdleMusicPlayer.MusicStatus.Muted => new VibingEvent(startedMs, VibingEvent.VibingStatus.Muted),
                _ => null,
            };
        }
    }

    /// <summary>
    /// The living canvas's room events: the idle music first, then the Roster, then the shared room events.
    /// </summary>
    public IReadOnlyList<RoomEvent> RoomEvents
    {
        get
        {
            var events = new List<RoomEvent>();
            // The order here is the display order: idle music, then the Roster, then the shared
            // events.
            if (VibingEvent is { } vibing) events.Add(new RoomEvent.Vibing(vibing));
            if (RosterEvent is { } roster) events.Add(new RoomEvent.Roster(roster));
            events.AddRange(SharedRoomEvents);
            return events;
        }
    }
    /// <summary>
    /// My participant identity — the poll's self row and vote key: the grant's identity, falling back to the local participant's id.
    /// </summary>
    public string IslandIdentity => Grant?.Identity ?? Participants.FirstOrDefault(participant => participant.IsLocal)?.Id ?? "";
    public IReadOnlyList<PollTally.Participant> IslandParticipants => Participants.Select(participant => new PollTally.Participant(participant.Id, false)).ToList();
    public IReadOnlyDictionary<string, int> IslandPollVotes => MyPollVotes;

    public void MuteIdleMusic()
    {
        IdleMusic.Mute();
    }

    public void UnmuteIdleMusic()
    {
        IdleMusic.Unmute();
    }
    
    public IReadOnlyList<RoomEvent> IslandEvents
    {
        get
        {
            // Dismissing one hides it in every window of that room.
            var dismissed = Grant is { } grant && DismissedEvents.TryGetValue(grant.RoomId, out var ids)
                ? ids.ToHashSet(StringComparer.Ordinal) : new HashSet<string>();
            // With nothing dismissed the list is returned without a filtered copy.
            return dismissed.Count == 0 ? RoomEvents : RoomEvents.Where(roomEvent => !dismissed.Contains(roomEvent.Id)).ToList();
        }
    }
    // The local clock in ms with the server offset folded in.
    public double ServerNowMs => NowMs() + ServerClockOffsetMs;

    private double NowMs()
    {
        return (_time.GetUtcNow() - DateTimeOffset.UnixEpoch).Ticks / (double)TimeSpan.TicksPerMillisecond;
    }

    /// <summary>
    /// MY server-clock offset, written by the timer bootstrap. Defaults to zero: `ServerNowMs` is the local clock until then.
    /// </summary>
    public double ServerClockOffsetMs
    {
        get => _serverClockOffsetMs;
        set => SetProperty(ref _serverClockOffsetMs, value);
    }

    /// <summary>
    /// Wraps a grant fetch and learns the server-clock offset from it: `start` the very instant we ask, `end` once the grant
    /// arrives, and the server's own time inside the grant.
    /// </summary>
    public async Task<LiveKitGrant> TimedGrantAsync(Func<Task<LiveKitGrant>> fetch)
    {
        // Start is taken before the fetch and end after it, so the round trip brackets the instant
        // the server stamped.
        double start = NowMs();
        LiveKitGrant grant = await fetch();
        double end = NowMs();
        // A missing or non-finite server time leaves the previous offset in place.
        if (grant.ServerNow is { } serverNow && double.IsFinite(serverNow))
        {
            ServerClockOffsetMs = TimerClock.OffsetMs(serverNow, start, end);
        }
        return grant;
    }

    /// <summary>
    /// Dismisses ONE pinned event in the current room. Per room, never persisted; only the latest twenty are kept.
    /// </summary>
    public void DismissEvent(string id)
    {
        if (Grant?.RoomId is not { } roomId) return;
        // The stored list is copied, never edited, because the dictionary handed out earlier must
        // not change under its readers.
        List<string> ids = DismissedEvents.TryGetValue(roomId, out var existing) ? existing.ToList() : new List<string>();
        // Dismissing the same id twice is a no-op and raises no change.
        if (ids.Contains(id)) return;
        ids.Add(id);
        // A new dictionary goes through the setter so IslandEvents is notified. With 21 ids,
        // Skip(1) keeps the latest 20.
        DismissedEvents = new Dictionary<string, IReadOnlyList<string>>(DismissedEvents, StringComparer.Ordinal)
        {
            [roomId] = ids.Skip(Math.Max(0, ids.Count - 20)).ToList(),
        };
    }

    /// <summary>Starts the room timer for everyone.</summary>
    public async Task<EventStartOutcome> StartTimerAsync(double durationMs)
    {
        LiveKitGrant? grant = Grant;
        // A second start while one is in flight is refused at once, with no notice shown.
        if (grant is null || IsStartingTimer) return EventStartOutcome.Failed.Value;
        IsStartingTimer = true;
        try
        {
            // The duration is rounded to whole milliseconds, halves away from zero: 1,500.5
            // becomes 1,501.
            await Api.StartRoomTimerAsync((int)Math.Round(durationMs, MidpointRounding.AwayFromZero), grant);
            return EventStartOutcome.Started.Value;
        }
        catch (Exception exception)
        {
            EventStartOutcome outcome = EventStartOutcome.Refusal(exception, SharedEventKind.Timer);
            // Only a Failed outcome logs and shows a notice; any other refusal is returned for the
            // caller to handle.
            if (outcome is EventStartOutcome.Failed)
            {
                App.Log.Call($"[room-events] timer start refused: {(exception as APIError)?.Code ?? exception.Message}");
                ShowEventsNotice(Localization["room.events.errorTimer"]);
            }
            return outcome;
        }
        finally
        {
            IsStartingTimer = false;
        }
    }

    /// <summary>
    /// Pauses / resumes / ends the room's timer.
    /// </summary>
    public void ControlTimer(string timerId, TimerControl control)
    {
        LiveKitGrant? grant = Grant;
        // A second control while one is pending is dropped, not queued.
        if (grant is null || _isControllingTimer) return;
        _isControllingTimer = true;
        Run(async () =>
        {
            try
            {
                await Api.ControlRoomTimerAsync(timerId, control, grant);
            }
            catch (Exception exception)
            {
                App.Log.Call($"[room-events] timer {control} refused: {(exception as APIError)?.Code ?? exception.Message}");
            }
            // This runs after the catch, so a refused call unlocks the next control too.
            _isControllingTimer = false;
        });
    }

    /// <summary>
    /// The transient notice above the island's event controls — clears itself after five seconds, reset in place so
    /// repeated sentences don't stack.
    /// </summary>
    public string? EventsNotice
    {
        get => _eventsNotice;
        set => SetProperty(ref _eventsNotice, value);
    }
    public void ShowEventsNotice(string text)
    {
        EventsNotice = text;
        // The earlier timer is disposed, so it cannot clear a newer notice before its own five
        // seconds are up.
        _eventsNoticeTask?.Dispose();
        _eventsNoticeTask = UiTimer.Start(_time, TimeSpan.FromSeconds(5), () => EventsNotice = null);
    }

    /// <summary>Opens a poll for EVERYONE.</summary>
    public async Task<EventStartOutcome> StartPollAsync(string question, IReadOnlyList<string> answers)
    {
        LiveKitGrant? grant = Grant;
        if (grant is null || IsStartingPoll) return EventStartOutcome.Failed.Value;
        IsStartingPoll = true;
        try
        {
            await Api.StartRoomPollAsync(question, answers, grant);
            return EventStartOutcome.Started.Value;
        }
        catch (Exception exception)
        {
            EventStartOutcome outcome = EventStartOutcome.Refusal(exception, SharedEventKind.Poll);
            if (outcome is EventStartOutcome.Failed)
            {
                App.Log.Call($"[room-events] poll start refused: {(exception as APIError)?.Code ?? exception.Message}");
                ShowEventsNotice(Localization["room.events.errorPoll"]);
            }
            return outcome;
        }
        finally
        {
            IsStartingPoll = false;
        }
    }

    /// <summary>Records my answer. False = no vote counted.</summary>
    public async Task<bool> VoteAsync(string pollId, int answer)
    {
        LiveKitGrant? grant = Grant;
        if (grant is null || IsVoting) return false;
        IsVoting = true;
        try
        {
            // The server's recorded answer is kept, which may differ from the answer sent.
            int recorded = await Api.VoteInRoomPollAsync(pollId, answer, grant);
            // Their answer, not the tap — and only if that same call is still our call.
            if (Grant?.RoomId != grant.RoomId) return false;
            _pollVoteBook.Voted(pollId, recorded);
            PublishPollVotes();
            return true;
        }
        catch (Exception exception)
        {
            string? code = (exception as APIError)?.Code;
            App.Log.Call($"[room-events] vote refused: {code ?? exception.Message}");
            // A call that moved on owns nothing this model still holds, so there is nothing here to correct.
            if (Grant?.RoomId != grant.RoomId) return false;
            PollVoteRefusal refusal = PollVoteRefusals.From(exception);
            // Only a plain failure shows a notice.
            if (refusal == PollVoteRefusal.Failed)
            {
                ShowEventsNotice(Localization["room.events.errorVote"]);
            }
            // Drop my stale memory too, or nothing in this call would ever re-read it.
            if (refusal != PollVoteRefusal.Closed)
            {
                _pollVoteBook.Forget(pollId);
                ReadPollVotes();
            }
            return false;
        }
        finally
        {
            IsVoting = false;
        }
    }

    /// <summary>Closes a poll for EVERYONE. Nothing draws until the closed event arrives.</summary>
    public void EndPoll(string pollId)
    {
        LiveKitGrant? grant = Grant;
        if (grant is null || _isEndingPoll) return;
        _isEndingPoll = true;
        Run(async () =>
        {
            try
            {
                await Api.CloseRoomPollAsync(pollId, grant);
            }
            catch (Exception exception)
            {
                App.Log.Call($"[room-events] end poll refused: {(exception as APIError)?.Code ?? exception.Message}");
            }
            _isEndingPoll = false;
        });
    }

    /// <summary>
    /// Reads MY recorded answer for every open poll, and schedules a recheck for answers that may have changed.
    /// </summary>
    public void ReadPollVotes()
    {
        var polls = SharedRoomEvents.OfType<RoomEvent.Poll>().Select(poll => poll.Event).ToList();
        // Answers for polls no longer in the shared events are dropped before anything is
        // published.
        _pollVoteBook.Prune(polls.Select(poll => poll.Id));
        PublishPollVotes();
        // Publishing comes before the grant check, so pruned answers leave the readout even
        // without a grant.
        if (Grant is not { } grant) return;
        foreach (string id in _pollVoteBook.ToAsk(polls))
        {
            if (polls.FirstOrDefault(poll => poll.Id == id) is not { } poll) continue;
            _pollVoteBook.Begin(id);
            // The client is captured now, so the read uses the client that was current when it was
            // scheduled.
            var api = Api;
            Run(async () =>
            {
                try
                {
                    int? answer = await api.MyRoomPollVoteAsync(id, grant);
                    // The same room the answer belongs to — a switch in between settles nothing.
                    if (Grant?.RoomId != grant.RoomId) return;
                    // The voter count is the one read when the request was scheduled, not when the
                    // answer came back.
                    _pollVoteBook.Answered(id, answer, poll.VoterCount);
                }
                catch (Exception exception)
                {
                    // After a room switch a failed read is not even logged.
                    if (Grant?.RoomId != grant.RoomId) return;
                    App.Log.Call($"[room-events] my vote read refused: {(exception as APIError)?.Code ?? exception.Message}");
                    _pollVoteBook.ReadFailed(id, poll.VoterCount);
                }
                // Reached after both an answer and a failure, but not after a room switch.
                PublishPollVotes();
            });
        }
        // A scheduled check finds what changed without anyone thinking to ask again.
        var due = _pollVoteBook.ToRecheck(polls);
        if (due.Count == 0) return;
        // Only one recheck is ever pending; a newer read replaces the older one.
        _pollRecheckTask?.Cancel();
        var recheck = new CancellationTokenSource();
        _pollRecheckTask = recheck;
        Run(async () =>
        {
            // A false result ends the run without forgetting anything.
            if (!await SleepAsync(PollVoteBook.RecheckDelay, recheck.Token)) return;
            // Forgetting the due ids makes the next read ask the server for them again.
            foreach (string id in due) _pollVoteBook.Forget(id);
            ReadPollVotes();
        });
    }
    
    private void PublishPollVotes()
    {
        IReadOnlyDictionary<string, int> snapshot = _pollVoteBook.Answers;
        // Same values means the same readout — nothing for the projection to project anew.
        if (MyPollVotes.Count == snapshot.Count &&
            snapshot.All(pair => MyPollVotes.TryGetValue(pair.Key, out int mine) && mine == pair.Value)) return;
        // The answers are copied, so later changes in the book do not alter the published value.
        MyPollVotes = new Dictionary<string, int>(snapshot, StringComparer.Ordinal);
    }
    // By room for the room, never persisted, exactly like the events UI itself.
    public IReadOnlyDictionary<string, IReadOnlyList<string>> DismissedEvents
    {
        get => _dismissedEvents;
        set { _dismissedEvents = value; OnPropertyChanged(); OnPropertyChanged(nameof(IslandEvents)); }
    }
    public IReadOnlyList<RoomEvent> SharedRoomEvents
    {
        get => _roomEvents;
        private set
        {
            _roomEvents = value;
            OnPropertyChanged();
            OnPropertyChanged(nameof(RoomEvents));
            OnPropertyChanged(nameof(IslandEvents));
        }
    }
    
    /// <summary>
    /// Voices a timer or poll that WENT ACTIVE since the last read, and the timer's finish cue; the chime plays unless Deafened.
    /// Call it after SharedRoomEvents has been refreshed.
    /// </summary>
    public void ReadTimerCues()
    {
        // Timers are judged on the server clock, the same clock their instants are stated in.
        TimerCues.Output output = _timerCues.Read(SharedRoomEvents, ServerNowMs);
        foreach (string duration in output.Started)
        {
            OnAnnounce?.Invoke(Localization.Format("room.timer.announce", [duration]), AnnouncementPriority.Medium);
        }
        foreach (string question in output.PollsStarted)
        {
            OnAnnounce?.Invoke(Localization.Format("room.poll.announce", [question]), AnnouncementPriority.Medium);
        }
        if (output.Finished.Count > 0)
        {
            // While deafened the chime is skipped, but the announcement is still made.
            if (!IsDeafened)
            {
                TimerChime.Play();
            }
            OnAnnounce?.Invoke(Localization["room.timer.timeIsUp"], AnnouncementPriority.High);
        }
        // Any pending wake is cancelled before deciding whether a new one is needed.
        _timerCuesTask?.Cancel();
        // Re-read exactly when the next running timer meets zero, which no state change ever restates.
        if (output.NextZeroAt is not { } zeroAt)
        {
            _timerCuesTask = null;
            return;
        }
        // With zero at 10,000 and now at 9,000, the wait is 1,005 ms; a zero already passed waits
        // 5 ms.
        double wait = Math.Max(0, zeroAt - ServerNowMs) + 5; // five past the zero — the row has settled
        var task = new CancellationTokenSource();
        _timerCuesTask = task;
        Run(async () =>
        {
            // The cast drops the fractional milliseconds.
            if (!await SleepAsync(TimeSpan.FromMilliseconds((int)wait), task.Token)) return;
            ReadTimerCues();
        });
    }
    /// <summary>
    /// Clears every room-event fact at the room's own edges: nothing of one room's events may survive into the next.
    /// </summary>
    public void ResetRoomEvents()
    {
        // Each room gets a fresh book and fresh cues, so the next room's first read remembers
        // nothing of this one.
        _pollVoteBook = new PollVoteBook();
        _pollRecheckTask?.Cancel();
        _pollRecheckTask = null;
        MyPollVotes = new Dictionary<string, int>(StringComparer.Ordinal);
        IsVoting = false;
        IsStartingPoll = false;
        _isEndingPoll = false;
        _timerCues = new TimerCues();
        _timerCuesTask?.Cancel();
        _timerCuesTask = null;
        _eventsNoticeTask?.Dispose();
        _eventsNoticeTask = null;
        EventsNotice = null;
        _isControllingTimer = false;
        // The Roster is reset here as well.
        ResetRoster();
    }
    
    /// <summary>
    /// The Roster tile's event, set only when the derivation CHANGES, through a changed-value guard.
    /// </summary>
    public RosterEvent? RosterEvent
    {
        get => _rosterEvent;
        private set
        {
            // An equal value raises nothing, so RefreshRoster can run on every wake without
            // repainting.
            if (Equals(_rosterEvent, value)) return;
            _rosterEvent = value;

            // The pinned-tile list is IslandEvents' too.
            OnPropertyChanged();
            OnPropertyChanged(nameof(RoomEvents));
            OnPropertyChanged(nameof(IslandEvents));
            // RosterContinueEvent is derived from this value.
            OnPropertyChanged(nameof(RosterContinueEvent));
        }
    }
    /// <summary>
    /// The room's own start instant, read from the room's metadata while recording; none otherwise.
    /// </summary>
    public DateTimeOffset? MeetingStartedAt
    {
        get => _meetingStartedAt;
        private set
        {
            if (SetProperty(ref _meetingStartedAt, value))
            {
                // RecordingClockStartedAt falls back from this value, so it changes with it.
                OnPropertyChanged(nameof(RecordingClockStartedAt));
            }
        }
    }
    /// <summary>
    /// THE ONE instant the recording clock runs from: the room's own start when one is known, and THIS device's own
    /// capture-start instant otherwise.
    /// </summary>
    public DateTimeOffset? RecordingClockStartedAt => MeetingStartedAt ?? RecordingStartedAt;
    /// <summary>
    /// Recomputes the Roster from the room's metadata; outside a recording everything settles to its initial state.
    /// </summary>
    public void ReadRoster(string metadata)
    {
        RosterMeta newMeta = RosterMeta.Parse(metadata);
        // The parsed metadata is kept even when not recording.
        _rosterMeta = newMeta;
        if (IsRecording)
        {
            _rosterTrack = RosterChange.Track(_rosterTrack, newMeta, ServerNowMs);
            // Milliseconds become ticks, rounded away from zero: 1.5 ms becomes 15,000 ticks.
            MeetingStartedAt = newMeta.MeetingStartedAt is { } unix ? DateTimeOffset.UnixEpoch.AddTicks((long)Math.Round(unix * TimeSpan.TicksPerMillisecond, MidpointRounding.AwayFromZero)) : null;
        }
        else
        {
            // Outside a recording the track starts over, so a later recording does not inherit old
            // changes.
            _rosterTrack = RosterTrack.Initial;
            MeetingStartedAt = null;
        }
        RefreshRoster();
    }

    /// <summary>
    /// The first-change instant the Continue confirmation is open for; null while it is closed.
    /// </summary>
    public double? RosterContinueFor
    {
        get => _rosterContinueFor;
        private set
        {
            if (SetProperty(ref _rosterContinueFor, value))
            {
                OnPropertyChanged(nameof(RosterContinueEvent));
            }
        }
    }
    public RosterEvent? RosterContinueEvent => RosterChange.ContinueDialog(RosterEvent, RosterContinueFor);
    /// <summary>
    /// Opens the Continue confirmation, when there is one to show for that change.
    /// </summary>
    public void AskRosterContinue(double firstChangeAt)
    {
        // The confirmation opens only when ContinueDialog offers one for that exact change.
        if (RosterChange.ContinueDialog(RosterEvent, firstChangeAt) == null) return;
        RosterContinueFor = firstChangeAt;
    }
    /// <summary>
    /// Closes the confirmation BESIDE the tile, leaving the tile's own choice mounted.
    /// </summary>
    public void CloseRosterContinue()
    {
        RosterContinueFor = null;
    }
    /// <summary>
    /// Recomputes the Roster event, then the timer that wakes it exactly when its Done state runs out. Cancels the prior
    /// timer first; nothing is re-armed unless the state is Done.
    /// </summary>
    private void RefreshRoster()
    {
        RosterEvent = IsRecording ? RosterChange.Event(_rosterMeta, _rosterTrack, IslandIdentity, ServerNowMs) : null;
        // An open confirmation closes once the current event no longer offers it.
        if (RosterContinueEvent == null) RosterContinueFor = null;
        // Cues are read after RosterEvent is set, so they speak the new state.
        ReadRosterCues();
        _rosterTask?.Cancel();
        _rosterTask = null;
        if (RosterEvent?.State is not RosterEvent.RosterState.Done done) return;
        // With Until at 20,000 and now at 19,990, the wait is 15 ms.
        double wait = Math.Max(0, done.Until - ServerNowMs) + 5;
        var task = new CancellationTokenSource();
        _rosterTask = task;
        Run(async () =>
        {
            if (!await SleepAsync(TimeSpan.FromMilliseconds((int)wait), task.Token)) return;
            RefreshRoster();
        });
    }

    /// <summary>
    /// Announces ONE sentence when the Roster's cue key CHANGES; silent when there is no row or its cue key has not changed.
    /// </summary>
    private void ReadRosterCues()
    {
        // No row, or an unchanged cue key, stays silent and leaves the remembered key as it is.
        if (RosterEvent is not { CueKey: var cueKey } roster || cueKey == _rosterCueSaid)
        {
            return;
        }
        _rosterCueSaid = cueKey;
        var speech = new RosterText(roster, Localization);
        string said;
        if (roster.State is RosterEvent.RosterState.Open open)
        {
            // The person and the closing length together, one line a listener grasps in a single pass.
            said = speech.OpenAnnouncement(open.Newcomer, open.CanContinue);
        }
        else
        {
            said = speech.Confirmation;
        }
        OnAnnounce?.Invoke(said, AnnouncementPriority.Medium);
    }
    /// <summary>
    /// Sends the local participant's Roster choice; the room's own metadata does the changing.
    /// </summary>
    public async Task PressRosterChangeAsync(RosterChangePress outcome)
    {
        // With no grant the press is reported as a cancellation, not a refusal.
        if (Grant is not { } grant) throw new OperationCanceledException();
        try
        {
            await Api.PressRosterChangeAsync(outcome, grant);
        }
        catch (Exception exception)
        {
            App.Log.Call($"[roster] {WireEnum.RawValue(outcome)} refused: {(exception as APIError)?.Code ?? exception.Message}");
            // The exception is rethrown after logging, so the caller still sees the refusal.
            throw;
        }
    }
    /// <summary>
    /// Clears everything the Roster runs on, cancelling the pending timer. Run with ResetRoomEvents at the room's edges.
    /// </summary>
    public void ResetRoster()
    {
        _rosterTask?.Cancel();
        _rosterTask = null;
        _rosterMeta = RosterMeta.None;
        _rosterTrack = RosterTrack.Initial;
        _rosterCueSaid = null;
        RosterEvent = null;
        RosterContinueFor = null;
        MeetingStartedAt = null;
    }
    
    public CallChime KnockChime { get; }
    public IReadOnlyList<KnockRequests.Request> VisibleKnocks => CanAnswerKnocks ? Knocks.Pending : [];
    public bool CanAnswerKnocks => CanLock && IsInCall;
    
    /// <summary>
    /// Stores a knock pushed by the presence client. A knock while the call is not connected or reconnecting is ignored.
    /// </summary>
    public void ReceiveKnock(PresenceEvents.Knock knock)
    {
        bool mayReceive = CurrentState is State.Connected or State.Reconnecting;
        if (!mayReceive) return;
        // Whether the knock is new decides the chime below; a replay still reaches the Pending
        // check.
        bool arrived = Knocks.Receive(knock, RoomId);
        // A knock that did NOT land surfaces nothing anywhere.
        if (!Knocks.Pending.Any(request => request.UserId == knock.UserId)) return;
        // A knock that ARRIVED while it can be answered chimes — not on a replay, and not while Deafened.
        if (arrived && CanAnswerKnocks && !IsDeafened)
        {
            KnockChime.Play();
        }
        ReadKnockerPhotos();
    }

    // The server's answer to a knock closes that row on every surface.
    public void KnockWasAnswered(PresenceEvents.KnockAnswered answer)
    {
        Knocks.Answered(answer, RoomId);
    }

    /// <summary>
    /// The single outbound door for an answer — the row leaves the request boards when the answer is SENT; a server refusal
    /// leaves the row to the next presence snapshot or answer event.
    /// </summary>
    public void AnswerKnock(string userId, bool approved)
    {
        if (RoomId is not { } roomId) return;
        // The row leaves before the answer is sent, and a refusal does not restore it here.
        Knocks.Forget(userId);
        // The task is discarded; its failures are only logged inside AnswerKnockAsync.
        _ = AnswerKnockAsync(roomId, userId, approved);
    }
    private async Task AnswerKnockAsync(string roomId, string userId, bool approved)
    {
        try
        {
            await Api.AnswerKnockAsync(roomId, userId, approved);
        }
        catch (Exception exception)
        {
            App.Log.Call("knock answer failed: " + exception.Message);
        }
    }

    /// <summary>
    /// "Let everyone in": each visible ask answered through the single door above.
    /// </summary>
    public void LetEveryoneIn()
    {
        // The list is copied first, because each answer removes a row from Knocks while the loop
        // runs.
        foreach (KnockRequests.Request request in VisibleKnocks.ToList())
        {
            AnswerKnock(request.UserId, true);
        }
    }
    /// <summary>
    /// Reads the workspace's members ONLY to put a photo beside a knocker, when the knock requests say the photos are due.
    /// </summary>
    private void ReadKnockerPhotos()
    {
        // The members are read only when a member workspace is known and the knock requests say
        // photos are due.
        if (MemberWorkspaceId is not { } workspaceId || !Knocks.NeedsPhotos(workspaceId, _time.GetUtcNow())) return;
        Knocks.WillReadPhotos(workspaceId, _time.GetUtcNow());
        _ = ReadKnockerPhotosAsync(workspaceId);
    }
    private async Task ReadKnockerPhotosAsync(string workspaceId)
    {
        try
        {
            var members = await Api.ListMembersAsync(workspaceId);
            Hop(() => Knocks.SetPhotos(members));
        }
        catch (Exception)
        {
            // A failed read is simply stale next pass; the name never needed the photo.
            Hop(Knocks.PhotosFailed);
        }
    }

    /// <summary>
    /// The call's connection states.
    /// </summary>
    public abstract partial record State
    {
        /// <summary>
        /// A private constructor means only records nested in State can derive from it.
        /// </summary>
        private State()
        {
        }
    }
    /// <summary>
    /// The delay before the recording consent chime plays.
    /// </summary>
    public static readonly TimeSpan ConsentChimeDelay = TimeSpan.FromSeconds(0.8);
    public static readonly TimeSpan ShareSoundHold = TimeSpan.FromMilliseconds(600);
    public static readonly TimeSpan QuitLeaveLimit = TimeSpan.FromSeconds(5);
    
    public static readonly App.WindowsWords CouldNotStartRecording = new("windowsApp.recording.couldNotStart", "Could not start recording.");
    public static readonly App.WindowsWords CouldNotStopRecording = new("windowsApp.recording.couldNotStop", "Could not stop recording.");
    /// <summary>
    /// &amp; and = are removed from the allowed set, so a value containing them is escaped and
    /// cannot split a query item.
    /// </summary>
    private static readonly UrlCharacterSet QueryItemAllowed = UrlCharacterSet.UrlQueryAllowed.Removing("&=");

    // The property names that change with each source.
    private static readonly string[] DependsOnState = ["IsInCall", "IsKnocking", "IsRecordingConsentOpen"];
    /// <summary>
    /// These are property names held as strings, so renaming a property means updating these lists
    /// by hand.
    /// </summary>
    private static readonly string[] DependsOnGrant = ["RoomId", "CanRecord", "CanLock", "CanAttachWorkspaceFiles", "AutoStartRecording",
        "CanPressRecord", "IsRecordingConsentForWorkspace", "WorkspaceName", "RecordingRequiresPlan", "IsRecordingBlockedByPlan", "SharePath",
        "ShareLinkUrl", "CallTiles", "FloatingTiles", "MemberWorkspaceId", "FigmaAvailable", "IsHandRaised", "IslandIdentity", "IslandEvents"];

    private static readonly string[] DependsOnParticipants = ["FloatingTiles", "CallTiles", "ShareLinkUrl", "IslandParticipants",
        "IslandIdentity", "SameRoomPeerName"];
    private static readonly string[] DependsOnRecording = ["IsRecordingBlockedByPlan", "RecordingConsentKey", "IsRecordingConsentOpen"];
}
