using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Core.App;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Sharing;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.CallKitCore;

public sealed partial class CallSession : ObservableObject, IDrawingPublisher {
    /// <summary>
    /// Only remote speakers with an identity count. A speaker who is in the co-located set is a
    /// room-mate, not an outsider.
    /// </summary>
    void PushRemoteSpeakingToSmartRoomAudio() {
        var roommates = SmartRoomAudio.CoLocated;
        bool outsider =
            _room.ActiveSpeakers.Any(participant =>
                participant is { Identity: not null, IsLocal: false }
                && !roommates.Contains(participant.Identity));
        SmartRoomAudio.UpdateOutsiderSpeaking(outsider);
    }

    /// Attaches the far end meter to the microphone of every participant outside this
    /// room while measuring, and detaches it from every track no longer wanted.
    void MeterFarEnd(bool measure) {
        // Keyed by reference, so two distinct track objects never merge. Only the keys matter.
        // Passing false leaves this empty, which detaches the meter from every track.
        var wanted = new Dictionary<IRemoteAudioTrack, bool>(ReferenceEqualityComparer.Instance);

        if (measure) {
            foreach (var participant in _room.RemoteParticipants) {
                var identity = participant.Identity;
                if (identity is null || SmartRoomAudio.CoLocated.Contains(identity)) continue;

                foreach (var publication in participant.AudioTracks) {
                    if (publication.Source != TrackSource.Microphone) continue;
                    if (publication.Track is IRemoteAudioTrack track) wanted[track] = true;
                }
            }
        }

        // The new set is compared with the previous one, so a track that is already metered is
        // never given the meter twice.
        foreach (var track in _meteredTracks.Keys.Where(track => !wanted.ContainsKey(track)))
            track.Remove(_farEndMeter);
        foreach (var track in wanted.Keys.Where(track => !_meteredTracks.ContainsKey(track)))
            track.Add(_farEndMeter);

        // The next call compares against this set.
        _meteredTracks = wanted;
    }

    void PushRosterToSmartRoomAudio() {
        SmartRoomAudio.UpdateLocalGroupId(
            ParticipantMetadata.Parse(_room.LocalParticipant.Metadata)?.NetworkGroupId);
        SmartRoomAudio.UpdatePeers(
            _room.RemoteParticipants
                .Where(participant => participant.Identity is not null)
                .Select(participant => new SmartRoomAudioCoordinator.Peer(
                    participant.Identity!,
                    Metadata(participant)?.NetworkGroupId))
                .ToList());
    }

    /// <summary>
    /// This logs only when the decision changes. Leaving resets _loggedRoomAudio to null, so the
    /// first decision of the next call is always logged.
    /// </summary>
    void LogRoomAudio(RoomAudioAction action) {
        if (action == _loggedRoomAudio) return;
        _loggedRoomAudio = action;
        App.Log.Audio(
            $"room mic gate {(action.PublishMicrophone ? "open" : "closed, another device in this room has the microphone")}, " +
            $"meeting audio {(action.RenderRemoteAudio ? "plays here" : "silent here")}, " +
            $"far end meter {(action.MeasureFarEnd ? "on" : "off")}");
    }

    /// <summary>
    /// Puts the coordinator's decision onto the microphone and the remote audio tracks.
    /// Re-entrant calls are dropped.
    /// </summary>
    async Task ApplyRoomAudioAsync(RoomAudioAction action) {
        // A call that arrives during the awaits below is dropped, not queued. The finally clears
        // the flag even when a step throws.
        if (_isApplyingRoomAudio) return;
        _isApplyingRoomAudio = true;
        try {
            if (action.PublishMicrophone) _micGate.Open();
            else _micGate.Close();

            LogRoomAudio(action);

            // These are snapshots, because the awaits inside can let the participant and track
            // lists change.
            foreach (var participant in _room.RemoteParticipants.ToList()) {
                if (participant.Identity is null) continue;
                // Room-mates are never subscribed. Everyone else follows RenderRemoteAudio.
                var want = !SmartRoomAudio.CoLocated.Contains(participant.Identity) && action.RenderRemoteAudio;

                foreach (var publication in participant.AudioTracks.ToList()) {
                    // Publications that are already in the wanted state are skipped, so a repeated
                    // decision makes no requests.
                    if (publication.IsSubscribed == want) continue;
                    // A failed change is not retried here. The next decision tries again, because
                    // it compares IsSubscribed afresh.
                    try { await publication.SetSubscribedAsync(want); }
                    catch (Exception) { /* best effort */ }
                }
            }

            MeterFarEnd(action.MeasureFarEnd);
        }
        finally {
            _isApplyingRoomAudio = false;
        }
    }

    /// <summary>
    /// A new options object is built on every read.
    /// </summary>
    public static RoomOptions RoomOptions => new(
        new VideoPublishOptions(
            PreferredCodec: VideoCodec.H264,
            Simulcast: true,
            Encoding: PublishDefaults.CameraEncoding,
            SimulcastLayers: PublishDefaults.CameraSimulcastLayers,
            DegradationPreference: DegradationPreference.Auto),
        new AudioPublishOptions(
            Encoding: AudioEncoding.PresetMusicHighQuality,
            Dtx: true, Red: true),
        true,
        true,
        true);

    /// Asks for the token and joins.
    public Task<bool> JoinAsync(string roomId) {
        // Remembered for the wait the token might send us into, which is a request for
        // this same room and named by nothing else in the session at that moment.
        _lastRequestedRoomId = roomId;
        // Using a lambda lets the request start inside the shared join, after the state checks.
        return JoinAsync(() => Api.LivekitTokenAsync(roomId));
    }

    /// Joins the single-use room behind `code` under `displayName`.
    public Task<bool> JoinInstantRoomAsync(string code, string displayName) {
        // An instant room has no room id to knock on. If it refuses with roomLocked, the session
        // ends as RoomLockedNoRetry.
        _lastRequestedRoomId = null;
        return JoinAsync(() => Api.InstantRoomTokenAsync(code, displayName));
    }

    async Task<bool> JoinAsync(Func<Task<LiveKitGrant>> fetchingGrant) {
        // Returns false only when a call or a knock is already under way. Every other outcome,
        // including a failed join, returns true.
        if (IsInCall || IsKnocking) return false;

        // A new connection's own drop has nothing to announce yet.
        _pendingDisconnectReason = null;
        SetState(State.ConnectingValue);

        // The warmup starts before the token is requested, so microphone and camera capture run
        // during the token request.
        var warmup = StartJoinWarmup();

        try {
            // The note says when the token came back, so the rest of the wait can be
            // read off the wall clock.
            var askedAt = Stopwatch.StartNew();
            var grant = await TimedGrantAsync(fetchingGrant);
            App.Log.Call($"token in hand after {askedAt.Elapsed.TotalSeconds.ToString("0.00", CultureInfo.InvariantCulture)} secs");
            await ConnectAsync(grant, warmup);
        }
        catch (APIError error) when (error.RefusalCode == "roomLocked") {
            await DiscardJoinWarmupAsync();
            Grant = null;
            StartKnocking(_lastRequestedRoomId);
        }
        catch (APIError error) {
            await DiscardJoinWarmupAsync();
            SetState(new State.Failed(CallEndReason.FromRefusal(error.RefusalCode, error.Message)));
            Grant = null;
        }
        catch (Exception exception) {
            // Only the exception's type and message are logged. The user sees the generic
            // CouldNotJoin.
            App.Log.Call($"join failed: {exception.GetType().Name}: {exception.Message}");
            await DiscardJoinWarmupAsync();
            SetState(new State.Failed(new CallEndReason.CouldNotJoin()));
            Grant = null;
        }

        return true;
    }

    JoinInputWarmup StartJoinWarmup() {
        // Devices are applied first, so the warmup captures from the chosen devices.
        ApplySelectedInputDevice();
        ApplySelectedOutputDevice();

        // This is read but not reset. ConnectAsync resets it after connecting.
        var inputs = _pendingInputs;
        var warmup = new JoinInputWarmup(_liveKit);
        // With the camera off, neither capture options nor an effects processor is made.
        bool cameraWarmupEnabled = inputs.Camera;
        warmup.Start(
            inputs.Microphone,
            cameraWarmupEnabled ? CameraCaptureOptionsForCall() : null,
            cameraWarmupEnabled ? _cameraEffects.ProcessorForNewTrack() : null);
        _joinWarmup = warmup;
        return warmup;
    }

    /// <summary>
    /// A saved camera that is no longer present is cleared, a notice names the fallback, and the
    /// default camera (null id) is used. With no saved camera, the default is used without a
    /// notice.
    /// </summary>
    CameraCaptureOptions CameraCaptureOptionsForCall() {
        var cameraId = DeviceSettings.CameraId;
        var device = Devices.Camera(cameraId);
        if (device is not null)
            return new CameraCaptureOptions(device.Id);

        if (cameraId is not null) {
            DeviceSettings.ClearSelection(DeviceKind.Camera, cameraId);
            DeviceNotice = Localization.Format(
                "room.deviceNotice.switchedToDefault",
                Localization[DeviceKinds.NameKey(DeviceKind.Camera)]);
        }
        return new CameraCaptureOptions(null);
    }

    async Task DiscardJoinWarmupAsync() {
        // The field is cleared before the await, so a second call during the discard finds nothing
        // to do.
        var warmup = _joinWarmup;
        if (warmup is null) return;
        _joinWarmup = null;
        await warmup.DiscardAsync();
    }

    async Task ConnectAsync(LiveKitGrant grant, JoinInputWarmup? warmup = null) {
        // Set before connecting. The upload and download providers need a Grant and fail with "Not
        // in a call" without one.
        Grant = grant;
        _hasReadRecordingFlag = false;
        Chat.LocalIdentity = grant.Identity;
        Uploads.LocalIdentity = grant.Identity;
        RefreshGooglePickerAvailability();
        FigmaStatus = null;
        RefreshFigmaStatus();

        await _room.ConnectAsync(grant.Url, grant.Token);
        // Attached before the inputs below are published.
        Sharing.Attach(_room);
        // Devices are applied again once the room is connected.
        ApplySelectedInputDevice();
        ApplySelectedOutputDevice();

        // Read once and reset, so a choice made on the join screen applies to this join only.
        var inputs = _pendingInputs;
        _pendingInputs = (true, true);

        // Without a warmup, neither input counts as published, so both are set below from the join
        // screen's choice.
        JoinInputWarmup.Published published = default;
        if (warmup is not null) {
            published = await warmup.PublishAsync(_room.LocalParticipant);
            // Cleared only if the field still holds this warmup, so a newer warmup that started
            // meanwhile is kept.
            if (_joinWarmup == warmup)
                _joinWarmup = null;
        }

        // Only inputs that the warmup did not publish are set here.
        if (!published.Microphone)
            await Try(() => _room.LocalParticipant.SetMicrophoneAsync(inputs.Microphone));
        if (!published.Camera) {
            // Capture options are made only when the camera is wanted on.
            var cameraOptions = inputs.Camera ? CameraCaptureOptionsForCall() : null;
            await Try(() => SetCameraWithEffectsAsync(inputs.Camera, cameraOptions));
        }

        ArmBranding(grant.Branding);

        // Started after connecting, because it reads the local participant's metadata.
        StartSmartRoomAudio(grant.Identity);
        StartRoomPresenceSweep();
        ApplyMetadata(_room.Metadata);
        Refresh();
    }

    // MARK: - Rejoining

    void StartRejoining() {
        // With no room id there is nothing to rejoin, so the session goes idle.
        if (Grant?.RoomId is not { } roomId) {
            SetState(State.IdleValue);
            return;
        }

        IsRejoining = true;
        SetState(State.ReconnectingValue);

        // The inputs noted at the drop win. Otherwise the current ones are used.
        var inputs = _inputsBeforeDrop ?? (IsMicrophoneEnabled, IsCameraEnabled);
        // Any earlier rejoin is cancelled, so only this loop finishes the rejoin.
        _rejoinLoop?.Cancel();
        var loop = new CancellationTokenSource();
        _rejoinLoop = loop;

        Run(async () => {
            if (!await Api.ConfirmRoomAsync(_room.Name ?? roomId))
                return;

            _room.ResetVerification();

            // The reconnect races FallbackTimeout on the session's TimeProvider. If the timeout
            // wins, the call is left.
            var alarm = Task.Delay(FallbackTimeout, _time);
            var reconnect = _room.ReconnectAsync(inputs.Microphone, inputs.Camera);
            var done = await Task.WhenAny(reconnect, alarm);

            if (done == alarm) {
                // Only one fallback leave runs at a time, and none runs once rejoining has
                // stopped.
                if (!IsRejoining || _fallbackInFlight is not null) return;

                async Task<bool> Verdict() {
                    await LeaveAsync();
                    return true;
                }
                _fallbackInFlight = Verdict();
                try { await _fallbackInFlight; }
                finally { _fallbackInFlight = null; }
                return;
            }

            // A failed reconnect, or one whose loop was cancelled, keeps _inputsBeforeDrop for the
            // next attempt.
            if (!reconnect.Result || loop.IsCancellationRequested)
                return;

            // Cleared only after a successful reconnect.
            _inputsBeforeDrop = null;
            this.Sharing.ReplaceTickets(await Api.PublishingTicketsAsync());
            await RepublishIfNeededAsync(inputs);
            StopRejoining();
        });
    }

    void StopRejoining() {
        _rejoinLoop?.Cancel();
        _rejoinLoop = null;
        IsRejoining = false;
    }
    /// <summary>
    /// The same-room warning smart room audio currently reports, if any.
    /// </summary>
    public SameRoomWarning? SameRoomWarning => SmartRoomAudio.Warning;

    /// <summary>
    /// The room-mate whose far end microphone is being filtered, for the tray to name.
    /// </summary>
    public string? SameRoomPeerName {
        get {
            // The room audio device is preferred. Otherwise the ordinally lowest co-located
            // identity is used, so repeated reads name the same person.
            var identity = SmartRoomAudio.RoomAudioDevice
                ?? SmartRoomAudio.CoLocated.OrderBy(id => id, StringComparer.Ordinal).FirstOrDefault();
            if (identity is null) return null;
            // Null when that identity is not in the participant list.
            return Participants.FirstOrDefault(participant => participant.Id == identity)?.DisplayName;
        }
    }

    /// <summary>
    /// The display names of the other participants in the room `participant` is in with
    /// this device, or null when that is not known. See RoomPresenceBook.RoomMates.
    /// </summary>
    public IReadOnlyList<string>? RoomMates(CallParticipant participant) {
        var mates = RoomPresenceBook.RoomMates(
            participant.Id,
            Participants.FirstOrDefault(p => p.IsLocal)?.Id,
            SmartRoomAudio.CoLocated,
            RoomPresence.Claims);
        // Falls back to the identity when no participant with that id is shown or it has no
        // display name.
        return mates?.Select(identity =>
            Participants.FirstOrDefault(p => p.Id == identity)?.DisplayName ?? identity).ToList();
    }

    /// <summary>
    /// Every five seconds, presence claims are pruned to the identities still in the participant
    /// list.
    /// </summary>
    void StartRoomPresenceSweep() {
        _roomPresenceSweep?.Cancel();
        var sweep = new CancellationTokenSource();
        _roomPresenceSweep = sweep;

        Run(async () => {
            while (!sweep.IsCancellationRequested) {
                await SleepAsync(TimeSpan.FromSeconds(5), sweep.Token);
                // Checked again after the sleep, so a sweep cancelled while sleeping does not
                // prune.
                if (sweep.IsCancellationRequested)
                    return;

                var live = Participants.Select(participant => participant.Id)
                    .ToHashSet(StringComparer.Ordinal);
                RoomPresence.Prune(live, now: null);
            }
        });
    }

    /// <summary>
    /// The tray's "I'm in a different room": opens the microphone gate and turns room
    /// awareness off.
    /// </summary>
    public void LeaveRoomHandling() {
        App.Log.Audio("\"I'm in a different room\" pressed: every room-mate released");
        _micGate.Open();
        SmartRoomAudio.OptOut();
    }

    // Clears a failure once the user has seen it.
    public void AcknowledgeEnding() {
        // Only a failure is acknowledged. Any other state is left as it is.
        if (CurrentState is not State.Failed)
            return;
        _pendingDisconnectReason = null;
        SetState(State.IdleValue);
    }

    // MARK: - Knocking

    // Both flows and both answers are told apart by the state alone, not by what
    // they came from.

    /// Stops knocking and forgets the inputs chosen while waiting.
    public void CancelKnocking() {
        _knockLoop?.Cancel();
        _knockLoop = null;
        _pendingInputs = (true, true);
        if (IsKnocking)
            SetState(State.IdleValue);
    }

    /// The mic and camera answers read now, which are where the "after being
    /// allowed in" default comes from (WaitingInputs).
    public (bool Microphone, bool Camera) WaitingInputs => _pendingInputs;

    /// Records the user's answer right away; it is applied once the call connects.
    public void SetWaitingMicrophone(bool enabled) {
        // The tuple field is not observable itself, so the change is raised for WaitingInputs by
        // hand.
        _pendingInputs.Microphone = enabled;
        OnPropertyChanged(nameof(WaitingInputs));
    }

    public void SetWaitingCamera(bool enabled) {
        _pendingInputs.Camera = enabled;
        OnPropertyChanged(nameof(WaitingInputs));
    }

    /// Pressed on the knocking screen; knocks again on the room being waited for.
    public void KnockAgain() {
        if (CurrentState is not State.Knocking knock) return;
        StartKnocking(knock.RoomId);
    }

    /// The answer to a knock: an admission is shown, a refusal also stops the knocking.
    public void KnockAnswered(bool approved) {
        if (CurrentState is not State.Knocking knock) return;
        if (approved) {
            // Admitted is shown, then the state goes to Idle before the join, because JoinAsync
            // returns false while IsInCall or IsKnocking holds.
            SetState(new State.Knocking(knock.RoomId, KnockAnswer.Admitted));
            // Let in: the knocking ends and the join is made again, now with the room's leave.
            _knockLoop?.Cancel();
            _knockLoop = null;
            SetState(State.IdleValue);
            // The join is not awaited. Its outcome arrives through the state.
            _ = JoinAsync(knock.RoomId);
        } else {
            _knockLoop?.Cancel();
            _knockLoop = null;
            // Denied stays on screen. IsAwaitingAnAnswer is then false, so the knock loop exits.
            SetState(new State.Knocking(knock.RoomId, KnockAnswer.Denied));
        }
    }

    void StartKnocking(string? roomId) {
        // A null room id comes from an instant room, which cannot be knocked on again.
        if (roomId is null) {
            SetState(new State.Failed(new CallEndReason.RoomLockedNoRetry()));
            return;
        }

        _knockLoop?.Cancel();
        var loop = new CancellationTokenSource();
        _knockLoop = loop;
        SetState(new State.Knocking(roomId, KnockAnswer.Asking));

        Run(async () => {
            var attempt = 0;
            var wallBudget = Stopwatch.StartNew();

            while (!loop.IsCancellationRequested && IsAwaitingAnAnswer(roomId)) {
                var earlier = attempt;

                // Computed before this knock, from the schedule time up to this attempt or the
                // real time waited, whichever has reached the limit.
                var unAnswered = ConnectionRules.IsSaidUnanswered(earlier, wallBudget.Elapsed);

                // Only an undelivered knock changes the answer. A failed request (null) and a
                // delivered one leave it as it is.
                if (await KnockAsync(roomId) == false)
                    EnterKnocking(unAnswered ? KnockAnswer.Unanswered : KnockAnswer.Denied, roomId);

                // Checked after each await, because an answer or a cancel can arrive meanwhile.
                if (loop.IsCancellationRequested || !IsAwaitingAnAnswer(roomId)) break;

                await SleepAsync(KnockSchedule.Delay(earlier), loop.Token);
                if (loop.IsCancellationRequested || !IsAwaitingAnAnswer(roomId)) break;

                attempt++;
            }
        });
    }

    /// True once the wait up to `beforeAttempt` has run to ninety seconds or more.
    public static bool SaysUnanswered(int beforeAttempt)
        => KnockSchedule.Elapsed(beforeAttempt) >= 90d;

    /// Knocks and reports where that leaves the candidate: true when it reached approvers,
    /// false when it did not, null when the request itself failed.
    async Task<bool?> KnockAsync(string roomId) {
        try {
            var result = await Api.KnockAsync(roomId);
            return result.Delivered;
        }
        catch (Exception) {
            return null;
        }
    }

    /// How a knock answer changes what is already shown, if at all. Once the shown
    /// answer is a definite one, nothing is revisited.
    public static KnockAnswer? NextKnockAnswer(KnockAnswer current, KnockAnswer proposed)
    {
        // A definite answer already on screen is not revisited, whatever else arrives later.
        if (current is KnockAnswer.Admitted or KnockAnswer.Denied)
            return null;

        // The same answer again yields null, so no identical state is set.
        if (current == proposed) return null;

        return proposed;
    }

    void EnterKnocking(KnockAnswer first, string roomId) {
        // From Connecting the knock state is set outright. Otherwise the change goes through
        // Answer and its rules.
        if (CurrentState is State.Connecting) {
            SetState(new State.Knocking(roomId, first));
        } else {
            Answer(first, roomId);
        }
    }

    bool IsAwaitingAnAnswer(string roomId) {
        var knock = CurrentState as State.Knocking;
        // Only Asking and Unanswered still wait. Admitted and Denied end the loop.
        var awaiting = knock?.Answer is KnockAnswer.Asking or KnockAnswer.Unanswered;
        return awaiting && knock!.RoomId == roomId;
    }

    void Answer(KnockAnswer next, string roomId) {
        // An answer for another room, or one arriving outside knocking, is ignored.
        if (CurrentState is not State.Knocking knock || knock.RoomId != roomId)
            return;

        var answer = NextKnockAnswer(knock.Answer, next);
        if (answer is null) return;
        SetState(new State.Knocking(roomId, answer.Value));
    }

    // MARK: - Leaving

    public async Task LeaveAsync() {
        // Held for the whole leave and reset in the finally, even when a step throws.
        _isLeaving = true;
        try {
            // The knock and rejoin loops stop first, so neither acts on the room being taken down.
            CancelKnocking();
            StopRejoining();

            // Shared screens stop before the room itself goes.
            await this.Sharing.StopAllAsync();

            await _room.DisconnectAsync();
            await DiscardJoinWarmupAsync();
            DisarmBranding();
            Grant = null;
            EndRoster();
            IsMicrophoneEnabled = false;
            IsCameraEnabled = false;
            _inputsBeforeDrop = null;
            _pendingDisconnectReason = null;
            IsDeafened = false;
            _volumes = new(StringComparer.Ordinal);
            _volumesBeforeDeafen = new(StringComparer.Ordinal);
            _locallyHiddenVideo.Clear();
            _muteForAllInFlight.Clear();
            // Pending clears are cancelled before the table is emptied.
            foreach (var clear in _mutedForAllClears.Values) clear.Cancel();
            _mutedForAllClears.Clear();
            _mutedForAllClearFailedAt.Clear();
            PendingRemoval = null;
            IsRecordingDialogOpen = false;
            RecordingBlock = null;
            RecordingStartedAt = null;
            IsRecordingAuto = false;
            CloseRecordingPrompt();
            _recordingAskTask?.Cancel();
            _recordingAskTask = null;
            _hasAskedAboutRecording = false;
            RecordingConsent = RecordingConsentState.Initial;
            RecordingConsentAnswer = null;
            CancelConsentChime();
            _shotTask?.Cancel();
            _shotTask = null;
            Shot = new BubbleShotState.Idle();
            _transientLabelTask?.Dispose();
            OwnTransientLabel = null;
            _metadataCache = new(StringComparer.Ordinal);
            SharedRoomEvents = Array.Empty<RoomEvent>();
            HasReadRoomEvents = false;
            ResetRoomEvents();
            ScreenShares = Array.Empty<ScreenShare>();
            PinnedShareId = null;
            ShareViewChoice = new();
            StopMeteringShareSound();
            Strokes.Clear();
            Screenshots.CallEnded();
            Presence.Clear();
            PhrasePlayer.StopAll();
            _roomPresenceSweep?.Cancel();
            _roomPresenceSweep = null;
            RoomPresence.Clear();
            Chat.Clear();
            Uploads.Clear();
            GooglePickerAvailable = false;
            DropTargets.Exit();
            Downloads.Clear();
            ChatImages.Clear();
            LinkPreviewImages.Clear();
            FigmaStatus = null;
            SmartRoomAudio.Stop();
            // An empty wanted set detaches the far end meter from every track.
            MeterFarEnd(false);
            // Removed here. StartSmartRoomAudio installs the gate again on the next join.
            _liveKit.AudioManager.CapturePostProcessingDelegate = null;
            _micGate.Reset();
            _isApplyingRoomAudio = false;
            // Cleared so the next call starts smart room audio and logs output and room audio
            // afresh.
            _smartRoomAudioStartedFor = null;
            _loggedOutputKind = null;
            _loggedRoomAudio = null;

            // Idle is set last, once everything above has been cleared.
            SetState(State.IdleValue);
        }
        finally {
            _isLeaving = false;
        }
    }

    /// <summary>
    /// A leave for the moment the app is quitting, given at most `limit` (or
    /// QuitLeaveLimit) to finish. Returns whether it finished in time.
    /// </summary>
    public async Task<bool> LeaveForQuitAsync(TimeSpan? limit = null) {
        // The leave keeps running after the timeout. Only the wait for it ends.
        var leave = LeaveAsync();
        var timeout = Task.Delay(limit ?? QuitLeaveLimit, _time);
        var finished = await Task.WhenAny(leave, timeout);

        if (finished != leave)
            App.Log.Call($"leave on quit did not finish within {(limit ?? QuitLeaveLimit).TotalSeconds.ToString(CultureInfo.InvariantCulture)} s, quitting anyway");

        return finished == leave;
    }

    public async Task SetMicrophoneAsync(bool enabled) {
        // While a drop is pending, the choice is also noted, so the rejoin uses it.
        if (_inputsBeforeDrop is { } before)
            _inputsBeforeDrop = (enabled, before.Camera);
        await WithDeviceRecoveryAsync(DeviceKind.Microphone, async () => {
            ApplySelectedInputDevice();
            await _room.LocalParticipant.SetMicrophoneAsync(enabled);
        });
        Refresh();
    }

    public async Task SetCameraAsync(bool enabled) {
        if (_inputsBeforeDrop is { } before)
            _inputsBeforeDrop = (before.Microphone, enabled);
        await WithDeviceRecoveryAsync(DeviceKind.Camera, async () => {
            // When turning off, the options still name the saved camera if it is present.
            var options = enabled
                ? CameraCaptureOptionsForCall()
                : Devices.Camera(DeviceSettings.CameraId) is { } device
                    ? new CameraCaptureOptions(device.Id)
                    : null;

            await SetCameraWithEffectsAsync(enabled, options);
        });
        Refresh();
    }

    public async Task SelectMicrophoneAsync(string? id) {
        DeviceSettings.MicrophoneId = id;
        // With the microphone off, only the device is applied and nothing is published.
        if (!IsMicrophoneEnabled) {
            ApplySelectedInputDevice();
            return;
        }

        // With the microphone on, enabling it again moves capture to the new device.
        await SetMicrophoneAsync(true);
    }

    public async Task SelectCameraAsync(string? id) {
        DeviceSettings.CameraId = id;
        var wasOn = IsCameraEnabled;

        // The old camera track is unpublished whether or not it was on.
        if (LocalCameraPublication is { } publication)
            await Try(() => _room.LocalParticipant.UnpublishAsync(publication));

        if (wasOn)
            await WithDeviceRecoveryAsync(DeviceKind.Camera, PublishNewCameraTrackAsync);

        Refresh();
    }

    async Task PublishNewCameraTrackAsync() {
        var track = await _liveKit.CreateCameraTrackAsync(CameraCaptureOptionsForCall());
        track.Processor = _cameraEffects.ProcessorForNewTrack();
        try {
            await _room.LocalParticipant.PublishAsync(track);
        }
        catch (Exception) {
            await Try(track.StopAsync);
            throw;
        }
    }
}
