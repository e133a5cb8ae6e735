using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Taltenor.Core;
using Taltenor.Core.App;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Sharing;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The orchestrators of the call
/// </summary>
public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    /// <summary>
    /// The default camera went away, so the camera is taken down and opened again on the new default
    /// </summary>
    private async Task ReopenOnNewDefaultCameraAsync()
    {
        Log.Call("camera: the default one is gone, reopening on Windows' new default");
        // This is read before unpublishing, since the later Refresh recomputes IsCameraEnabled
        // from what is still published.
        var wasOn = IsCameraEnabled;
        var publication = LocalCameraPublication;
        if (publication is not null)
            await Try(() => _room.LocalParticipant.UnpublishAsync(publication));
        if (wasOn)
        {
            try
            {
                await PublishNewCameraTrackAsync();
                Log.Call("camera: the new default one is open");
            }
            catch (Exception failure)
            {
                Log.Call($"camera: the new default one failed to open: {Log.Describe(failure)}");
                // There is no second attempt here; the user only gets the notice.
                DeviceNotice = Localization.Format(
                    "room.deviceNotice.couldNotOpen",
                    Localization[DeviceKinds.NameKey(DeviceKind.Camera)]);
            }
        }
        // This runs whether or not the reopen worked, so the screen shows the camera's real state.
        Refresh();
    }

    /// <summary>
    /// Opens the chosen microphone, or the default one
    /// </summary>
    private void ApplySelectedInputDevice()
    {
        ApplyDevice(
            DeviceKind.Microphone,
            device => _liveKit.AudioManager.InputDevice = device,
            _liveKit.AudioManager.DefaultInputDevice);
    }

    /// <summary>
    /// The id of the speaker sound goes to, or null for the system default
    /// </summary>
    private string? SoundOutputId()
    {
        var output = _liveKit.AudioManager.OutputDevice;
        // An explicitly chosen default device also gives null, so both cases look the same to
        // callers.
        if (output is null || output.IsDefault)
            return null;
        return output.DeviceId;
    }

    /// <summary>
    /// Opens the chosen speaker, or the default one
    /// </summary>
    private void ApplySelectedOutputDevice()
    {
        ApplyDevice(
            DeviceKind.Speaker,
            device => _liveKit.AudioManager.OutputDevice = device,
            _liveKit.AudioManager.DefaultOutputDevice);
    }

    /// <summary>
    /// Hands the chosen audio device to the call, falling back to the default when it is gone
    /// </summary>
    private void ApplyDevice(DeviceKind kind, Action<AudioDevice> set, AudioDevice fallback)
    {
        // The list is refreshed first, so a device unplugged a moment ago resolves as gone rather
        // than as selected.
        Devices.Refresh();
        string? usedId = null;
        switch (DeviceRecovery.Resolve(DeviceSettings.Selection(kind), Devices.Ids(kind)))
        {
            case DeviceRecovery.Resolution.SystemDefault:
                set(fallback);
                break;
            case DeviceRecovery.Resolution.Selected selected:
            {
                var devices = kind == DeviceKind.Microphone
                    ? _liveKit.AudioManager.InputDevices
                    : _liveKit.AudioManager.OutputDevices;
                var device = devices.FirstOrDefault(candidate => candidate.DeviceId == selected.DeviceId);
                // If a selection the device list knows is missing from the audio manager's list,
                // the default is used silently. The saved choice and the notice are left alone.
                if (device is not null)
                {
                    set(device);
                    usedId = device.DeviceId;
                }
                else
                {
                    set(fallback);
                }
                break;
            }
            // Only this path clears the saved choice and tells the user.
            case DeviceRecovery.Resolution.SelectionGone gone:
                set(fallback);
                DeviceSettings.ClearSelection(kind, gone.Was);
                DeviceNotice = Localization.Format(
                    "room.deviceNotice.switchedToDefault",
                    Localization[DeviceKinds.NameKey(kind)]);
                break;
        }
        // This runs on every path. usedId is null whenever the default was used.
        UseDevicesForTheEars(kind, usedId);
    }

    /// <summary>
    /// Follows devices coming and going while in a call
    /// </summary>
    private void OnDeviceListChanged(object? sender, PropertyChangedEventArgs change)
    {
        // Outside a call, device changes are not acted on here.
        if (!IsInCall) return;
        // Smart-room audio hears of microphone and speaker changes before any branch below
        // returns.
        if (change.PropertyName is "Microphones" or "Speakers")
            SmartRoomAudio.NoteDevicesChanged();
        if (change.PropertyName == "Cameras")
        {
            var chosen = DeviceSettings.CameraId;
            // A saved camera that disappeared is switched to the default. With no saved camera, or
            // one still present, only the default-camera check runs.
            if (chosen is not null && IsSelectionGone(DeviceKind.Camera))
            {
                Run(() => SwitchLostCameraToDefaultAsync(chosen));
                return;
            }
            ReopenOnNewDefaultCameraIfGone();
            return;
        }
        // A microphone that merely appears does not take over. The microphone is reapplied only
        // when the chosen one is gone.
        if (change.PropertyName == "Microphones" && IsSelectionGone(DeviceKind.Microphone))
        {
            Log.Call("microphone: the chosen one is gone, the default is used");
            ApplySelectedInputDevice();
            return;
        }
        if (change.PropertyName == "Speakers")
        {
            if (IsSelectionGone(DeviceKind.Speaker))
            {
                Log.Call("speaker: the chosen one is gone, the default is used");
                ApplySelectedOutputDevice();
                IdleMusic.RefreshOutput();
            }
            // The output is pushed on every speaker-list change, even when the choice is still
            // present.
            PushLocalOutput();
        }
    }

    /// <summary>
    /// Whether a device was chosen that is no longer connected
    /// </summary>
    private bool IsSelectionGone(DeviceKind kind)
    {
        var selection = DeviceSettings.Selection(kind);
        // No saved choice means the system default, which is never gone. Ids are matched
        // ordinally, so a difference in case counts as gone.
        return selection is not null && !Devices.Ids(kind).Contains(selection, StringComparer.Ordinal);
    }

    /// <summary>
    /// Tells the same-room listener which microphone and speaker are in use, only when that changed
    /// </summary>
    private void UseDevicesForTheEars(DeviceKind kind, string? deviceId)
    {
        // Only the slot for this kind is replaced; the other keeps the last value sent. Applying
        // microphone "m1" while the speaker was "s2" sends ("m1", "s2").
        var microphoneId = kind == DeviceKind.Microphone ? deviceId : _earsMicrophoneId;
        var speakerId = kind == DeviceKind.Speaker ? deviceId : _earsSpeakerId;
        // Reapplying the same devices makes no call.
        if (microphoneId == _earsMicrophoneId && speakerId == _earsSpeakerId)
            return;
        _earsMicrophoneId = microphoneId;
        _earsSpeakerId = speakerId;
        SmartRoomAudio.UseDevices(microphoneId, speakerId);
    }

    /// <summary>
    /// Runs an operation that opens a device, recovering once when it fails to open the chosen one
    /// </summary>
    private async Task WithDeviceRecoveryAsync(DeviceKind kind, Func<Task> operation)
    {
        // Clearing first means a success leaves no stale notice behind.
        DeviceNotice = null;
        try
        {
            await operation();
            return;
        }
        catch (Exception firstFailure)
        {
            // The first failure is only logged; what the user sees comes from the recovery
            // decision below.
            Log.Call($"{WireEnum.RawValue(kind)} failed to open: {firstFailure.Message}");
        }
        Devices.Refresh();
        // With hasRetried false there is at most one retry, so the operation runs no more than
        // twice.
        switch (DeviceRecovery.RecoveryFor(DeviceSettings.Selection(kind), Devices.Ids(kind), hasRetried: false))
        {
            case DeviceRecovery.Recovery.RetrySameDevice:
                // Retrying the same device leaves the settings and the notice untouched.
                break;
            case DeviceRecovery.Recovery.ClearSelectionAndRetry fallback:
                DeviceSettings.ClearSelection(kind, fallback.Was);
                DeviceNotice = Localization.Format(
                    "room.deviceNotice.switchedToDefault",
                    Localization[DeviceKinds.NameKey(kind)]);
                break;
            case DeviceRecovery.Recovery.ReportFailure:
                DeviceNotice = Localization.Format(
                    "room.deviceNotice.couldNotOpen",
                    Localization[DeviceKinds.NameKey(kind)]);
                // A reported failure makes no second attempt.
                return;
        }
        try
        {
            await operation();
        }
        catch (Exception secondFailure)
        {
            DeviceNotice = Localization.Format(
                "room.deviceNotice.couldNotOpen",
                Localization[DeviceKinds.NameKey(kind)]);
            Log.Call($"{WireEnum.RawValue(kind)} failed again: {secondFailure.Message}");
        }
    }

    /// <summary>
    /// Plays a sound for people who joined, and then for those who left — not when the roster was empty before
    /// </summary>
    private void AnnounceRosterChange(
        IReadOnlyList<CallParticipant> previous,
        IReadOnlyList<CallParticipant> current)
    {
        if (previous.Count == 0 && current.Count == 0) return;
        var before = previous.Select(participant => participant.Id).ToHashSet(StringComparer.Ordinal);
        var after = current.Select(participant => participant.Id).ToHashSet(StringComparer.Ordinal);
        // Going from empty to filled is our own join, so no sound plays. Going to empty still
        // plays the left sound if anyone was listed.
        if (previous.Count == 0)
            return;
        // When people both join and leave in one change, the join sound plays first. Ids {a,b} to
        // {a,c} play both sounds.
        if (after.Except(before).Any())
            Sounds.Play(CallSounds.Joined(IsRecording));
        if (before.Except(after).Any())
            Sounds.Play(CallSounds.Left(IsRecording));
    }

    /// <summary>
    /// The room ended, so the roster is empty once again
    /// </summary>
    private void EndRoster()
    {
        // The announcement must come before the roster is cleared. Once Participants is empty it
        // would return early and stay silent.
        AnnounceRosterChange(Participants, System.Array.Empty<CallParticipant>());
        Participants = System.Array.Empty<CallParticipant>();
    }

    /// <summary>
    /// Reads the session back down and announces anything that changed
    /// </summary>
    private void Refresh()
    {
        var previous = Participants;
        // A disconnected room gives an empty roster, whatever the room object still lists.
        var current = _room.ConnectionState == ConnectionState.Disconnected
            ? (IReadOnlyList<IParticipant>)System.Array.Empty<IParticipant>()
            : CallParticipant.Ordered(_room.LocalParticipant, _room.RemoteParticipants);
        var roster = current.Select((participant, index) => Participant(participant, Metadata(participant), index == 0)).ToList();
        // The roster, the recording ask and the knocks only change when the roster really differs,
        // which avoids change notices that change nothing.
        if (!CallParticipant.SameRoster(roster, Participants))
        {
            Participants = roster;
            UpdateRecordingAsk();
            Knocks.Present(roster.Select(participant => participant.Id).ToHashSet());
        }
        ClearStaleMutedForAllMarks();
        var consent = RecordingConsentAnswers.FromAttributes(_room.LocalParticipant.Attributes);
        if (consent != RecordingConsentAnswer)
            RecordingConsentAnswer = consent;
        if (RecordingConsent.IsPressHeld && consent is not null)
            RecordingConsent = RecordingConsent.Observe(consent);
        Sharing.Reconcile(_room);
        var shares = ScreenShare.Shares(current.Select(ShareSourceOf), Localization);
        if (!shares.SequenceEqual(ScreenShares))
            ScreenShares = shares;
        var pinned = PinnedShareId;
        if (pinned is not null && !ScreenShares.Any(share => share.Id == pinned))
            PinnedShareId = null;
        ShareViewChoice = ShareViewChoice.Update(ScreenShares.Select(share => share.Id).ToList());
        MeterShareSound();
        PushRosterToSmartRoomAudio();
        PushLocalOutput();
        PushRemoteSpeakingToSmartRoomAudio();
        RoomPresence.Prune(roster.Select(participant => participant.Id).ToHashSet(StringComparer.Ordinal));
        SmartRoomAudio.UpdateMicrophoneUserMuted(!ParticipantReading.IsMicrophoneEnabled(_room.LocalParticipant));
        // previous was taken before Participants was replaced, so the sounds compare against the
        // old roster.
        AnnounceRosterChange(previous, roster);
        RefreshIdleMusic();
        var microphone = ParticipantReading.IsMicrophoneEnabled(_room.LocalParticipant);
        if (microphone != IsMicrophoneEnabled)
            IsMicrophoneEnabled = microphone;
        var camera = ParticipantReading.IsCameraEnabled(_room.LocalParticipant);
        if (camera != IsCameraEnabled)
            IsCameraEnabled = camera;
    }

    /// <summary>
    /// How one person's screens and their permission to share them are read
    /// </summary>
    private static ShareSource ShareSourceOf(IParticipant participant) => new(
        participant.Identity,
        participant.Name,
        participant.VideoTracks
            .Where(publication => publication.Source == TrackSource.ScreenShareVideo)
            .Select(publication =>
            {
                var video = publication.Track as IVideoTrack;
                return new SharePublication(
                    publication.Sid,
                    publication.Name,
                    video,
                    ShareVideo.StageDimensions(video?.Dimensions));
            })
            .ToList());

    /// <summary>
    /// Reads a participant's JSON metadata block, remembering each parsed block by its text
    /// </summary>
    private ParticipantMetadata? Metadata(IParticipant participant)
    {
        var json = participant.Metadata;
        // Null or empty text gives null without parsing or caching.
        if (json is not { Length: > 0 })
            return null;
        if (_metadataCache.TryGetValue(json, out var cached))
            return cached;
        var parsed = ParticipantMetadata.Parse(json);
        // A null parse result is cached too, so the same text is never parsed twice.
        _metadataCache[json] = parsed;
        return parsed;
    }

    /// <summary>
    /// Turns the state of our side of the call into the state of the session on screen
    /// </summary>
    private void ApplyConnectionState(ConnectionState connectionState)
    {
        // These reads come before any state change, because the rejoin decision and the remembered
        // inputs depend on the state before this event.
        var wasConnected = CurrentState is State.Connected or State.Reconnecting;
        // The inputs are only remembered when leaving Connected. Dropping again while Reconnecting
        // keeps the earlier pair.
        if (CurrentState is State.Connected && connectionState != ConnectionState.Connected)
            _inputsBeforeDrop = (IsMicrophoneEnabled, IsCameraEnabled);
        switch (connectionState)
        {
            case ConnectionState.Connected:
                _inputsBeforeDrop = null;
                // This must be read before SetState replaces the state.
                var recovering = CurrentState is State.Reconnecting;
                SetState(State.ConnectedValue);
                UpdateRecordingAsk();
                // Presence, volumes and poll votes are only redone after a reconnect, never on the
                // first connect.
                if (recovering)
                {
                    Run(RebroadcastPresenceAsync);
                    ReapplyVolumes();
                    _pollVoteBook.Reconnected();
                    ReadPollVotes();
                }
                break;
            case ConnectionState.Reconnecting:
                SetState(State.ReconnectingValue);
                break;
            case ConnectionState.Disconnected:
                EndRoster();
                // A reason from the server wins: rejoining stops and the state becomes Failed.
                if (_pendingDisconnectReason is { } endedForGood)
                {
                    StopRejoining();
                    SetState(new State.Failed(endedForGood));
                }
                else if (CurrentState is State.Failed)
                {
                    // The state is already Failed, so this returns without the final Refresh.
                    // EndRoster has already run.
                    return;
                }
                else if (ShouldRejoin(wasConnected, _isLeaving))
                {
                    StartRejoining();
                }
                else
                {
                    SetState(State.IdleValue);
                }
                break;
            case ConnectionState.Connecting:
                SetState(State.ConnectingValue);
                break;
            case ConnectionState.Disconnecting:
                // Disconnecting changes no state, but the refresh still runs.
                break;
        }
        Refresh();
    }

    /// <summary>
    /// Locks the room against newcomers, or lets them in again
    /// </summary>
    public async Task SetLockedAsync(bool locked)
    {
        var roomId = RoomId;
        // With no room, or a change already in flight, the request is dropped. This method never
        // sets IsCallLocked; that comes back through ApplyMetadata.
        if (roomId is null || IsChangingLock) return;
        IsChangingLock = true;
        try
        {
            await Api.SetRoomLockAsync(roomId, locked);
        }
        catch (Exception failure)
        {
            Log.Call($"lock failed: {failure.Message}");
        }
        finally
        {
            IsChangingLock = false;
        }
    }

    /// <summary>
    /// Reads room metadata the server wrote: locked or unlocked and who locked it, the shared events, and the recording
    /// </summary>
    private void ApplyMetadata(string metadata)
    {
        var (locked, by) = RoomLockMetadata.Parse(metadata);
        // Every metadata update overwrites the lock fields.
        IsCallLocked = locked;
        LockedByName = by;
        var events = RoomEventsMeta.Parse(metadata);
        if (!events.SequenceEqual(SharedRoomEvents))
            SharedRoomEvents = events;
        // This is set even when the events did not change.
        HasReadRoomEvents = true;
        ReadTimerCues();
        ReadPollVotes();
        var recording = RoomRecordingMetadata.Parse(metadata);
        RecordingStartedAt = recording.StartedAt;
        IsRecordingAuto = recording.IsAutoRecording;
        ApplyIsRecording(recording.IsRecording);
        ReadRoster(metadata);
        if (RecordingConsent.Recording != RecordingConsentKey)
            RecordingConsent = RecordingConsent.Follow(RecordingConsentKey);
    }

    /// <summary>
    /// Turns the flag the server sent into the recording indicator, and says the two out loud once each
    /// </summary>
    private void ApplyIsRecording(bool isRecording)
    {
        // The first reading is what is already true when you join, not news
        var isFirstReading = !_hasReadRecordingFlag;
        _hasReadRecordingFlag = true;
        // When nothing changed, only the ask is updated: no sound and no announcement.
        if (IsRecording == isRecording)
        {
            UpdateRecordingAsk();
            return;
        }
        IsRecording = isRecording;
        if (!isRecording)
            IsRecordingDialogOpen = false;
        // A manual prompt closes when recording starts; the automatic one closes when it stops.
        if (isRecording && CurrentRecordingPrompt == RecordingPrompt.Ask)
            CloseRecordingPrompt();
        if (!isRecording && CurrentRecordingPrompt == RecordingPrompt.Auto)
            CloseRecordingPrompt();
        UpdateRecordingAsk();
        // The first reading updates the indicator silently.
        if (isFirstReading)
            return;
        var kind = !isRecording
            ? RecordingAnnouncement.AnnouncementKind.Stopped
            : IsRecordingAuto
                ? RecordingAnnouncement.AnnouncementKind.StartedAutomatically
                : RecordingAnnouncement.AnnouncementKind.Started;
        RecordingAnnouncement = new RecordingAnnouncement(
            (RecordingAnnouncement?.Id ?? 0) + 1,
            kind);
        Sounds.Play(isRecording ? CallSounds.Event.RecordingStarted : CallSounds.Event.RecordingStopped);
    }

    /// <summary>
    /// Remembers that a disconnect was really a sign from the server, so the reconnect attempt that follows can be stopped instead of trying again
    /// </summary>
    private void ApplyDisconnectError(LiveKitDisconnect? disconnectError)
    {
        // This is assigned on every disconnect, so a null reason clears an older one.
        _pendingDisconnectReason = CallEndReason.FromDisconnect(disconnectError);
        if (disconnectError is { } received)
        {
            var verdict = _pendingDisconnectReason?.ToString() ?? "no verdict, treat as network";
            Log.Call($"disconnected: {received} -> {verdict}");
        }
        // With no reason this is treated as a network drop, and ApplyConnectionState decides about
        // rejoining.
        if (_pendingDisconnectReason is not { } reason)
            return;
        StopRejoining();
        EndRoster();
        // The Disconnected event that follows finds this reason pending and sets an equal Failed
        // state, which SetState ignores.
        SetState(new State.Failed(reason));
    }

    /// <summary>
    /// Whether a call that just dropped on its own should be getting back in.
    /// A disconnect that came from us closing the room must not; a disconnect we did not ask for must.
    /// </summary>
    public static bool ShouldRejoin(bool wasConnected, bool isLeaving) => wasConnected && !isLeaving;

    /// <summary>
    /// Changes the state only when it actually changed, so the page reading it does not start a transition for a state it was already in
    /// </summary>
    private void SetState(State newValue)
    {
        if (CurrentState == newValue) return;
        CurrentState = newValue;
        Log.Call($"state: {newValue}");
        RefreshIdleMusic();
        // Sharing and knocks are only reset on entering Idle or Failed.
        if (newValue is State.Idle or State.Failed)
        {
            Sharing.CallEnded();
            Knocks.Clear();
        }
        OnStateChange?.Invoke(newValue);
    }

    /// <summary>
    /// Starts or stops the music that keeps a one-person call from sitting in silence
    /// </summary>
    public void RefreshIdleMusic()
    {
        var othersInTheCall = Participants.Count(participant => !participant.IsLocal);
        var enabled = IsIdleMusicEnabled();
        var idle = CurrentState is State.Idle or State.Failed;
        var shouldWait = IdleMusicPlayer.ShouldWait(
            CurrentState is State.Connected,
            othersInTheCall,
            enabled,
            IsDeafened);
        // Forgetting the mute does not depend on whether waiting changed.
        if (IdleMusicPlayer.ShouldForgetMute(othersInTheCall, enabled, idle))
            IdleMusic.ClearMute();
        // Only a change in waiting restarts the delay; repeated calls leave the running one alone.
        if (shouldWait == _isWaitingForIdleMusic)
            return;
        _isWaitingForIdleMusic = shouldWait;
        Log.Call($"idle music: {(shouldWait ? "waiting" : "off")} (others {othersInTheCall}, enabled {enabled})");
        _idleMusicTask?.Cancel();
        _idleMusicTask = null;
        if (!shouldWait)
        {
            IdleMusic.Stop();
            return;
        }
        IdleMusic.Prepare();
        var task = new CancellationTokenSource();
        _idleMusicTask = task;
        Run(async () =>
        {
            if (!await SleepAsync(IdleMusicPlayer.Delay, task.Token))
                return;
            // Waiting is checked again after the delay, on top of the token.
            if (!_isWaitingForIdleMusic)
                return;
            IdleMusic.Start();
            Log.Call($"idle music: {IdleMusic.Status}");
        });
    }

    /// <summary>
    /// Says that the derived properties changed, for the store that just did — so the screen is drawn from the truth the moment that truth changes.
    /// Follows the consent chime when the consent form is among them
    /// </summary>
    private void Derived(params string[] names)
    {
        foreach (var name in names)
            OnPropertyChanged(name);
        // The chime is only followed when the consent form's property is among the names.
        if (Array.IndexOf(names, nameof(IsRecordingConsentOpen)) >= 0)
            FollowConsentChime();
    }

    /// <summary>
    /// Starts the quiet note when the form opens by itself, and stops pending one when it does not
    /// </summary>
    private void FollowConsentChime()
    {
        var opens = RecordingConsent.IsOpenByItself(RecordingConsentKey, CurrentState is State.Connected, RecordingConsentAnswer);
        // Only a change restarts the timer.
        if (opens == _isConsentOpenByItself)
            return;
        _isConsentOpenByItself = opens;
        CancelConsentChime();
        if (!opens)
            return;
        _consentChimeTask = UiTimer.Start(_time, ConsentChimeDelay, () =>
        {
            // The field is cleared first, so a later cancel does not dispose a finished timer.
            // Whether it is still open and whether the user is deafened are read when it fires.
            _consentChimeTask = null;
            if (IsRecordingConsentOpen && !IsDeafened)
                ConsentChime.Play();
        });
    }

    /// <summary>
    /// Cancels the pending note
    /// </summary>
    private void CancelConsentChime()
    {
        _consentChimeTask?.Dispose();
        _consentChimeTask = null;
    }

    private void FollowStores()
    {
        IdleMusic.PropertyChanged += (_, _) => Derived(nameof(VibingEvent), nameof(RoomEvents), nameof(IslandEvents));
        SmartRoomAudio.PropertyChanged += (_, _) => Derived(nameof(SameRoomWarning), nameof(SameRoomPeerName));
        RoomPresence.PropertyChanged += (_, _) => Derived(nameof(RoomPresence));
        Sharing.PropertyChanged += (_, _) => Derived(nameof(CanShareMoreScreens), nameof(LocalShareIds));
        Presence.PropertyChanged += (_, _) => Derived(nameof(IsHandRaised));
    }

    /// <summary>
    /// Waits out a delay, but lets it be cut short by cancelling its token — which a plain sleep cannot do.
    /// <para>The delay is measured on the injected clock.</para>
    /// </summary>
    private async Task<bool> SleepAsync(TimeSpan delay, CancellationToken cancellation)
    {
        try
        {
            // A negative delay, including the infinite one, is clamped to zero, which Task.Delay
            // would otherwise reject.
            await Task.Delay(delay < TimeSpan.Zero ? TimeSpan.Zero : delay, _time, cancellation);
            // A cancel that lands just as the delay ends still gives false.
            return !cancellation.IsCancellationRequested;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Runs work whose result nothing is waiting on, logging a failure instead of losing it
    /// </summary>
    private static Task Run(Func<Task> body)
    {
        Task task;
        try
        {
            // A synchronous throw is logged and hidden behind a completed task.
            task = body();
        }
        catch (Exception failure)
        {
            Log.Call($"task failed: {failure.Message}");
            return Task.CompletedTask;
        }
        // A task that is already done is logged right away and returned as it is. A cancelled one
        // is not logged.
        if (task.IsCompleted)
        {
            if (task.IsFaulted)
                Log.Call($"task failed: {task.Exception!.GetBaseException().Message}");
            return task;
        }
        // This only runs on a fault, so Exception is never null here.
        task.ContinueWith(finished => Log.Call($"task failed: {finished.Exception!.GetBaseException().Message}"),
            CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled
            | TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
        return task;
    }

    /// <summary>
    /// Runs work, swallowing the failures cleanup does not want to act on
    /// </summary>
    private static async Task Try(Func<Task> body)
    {
        try
        {
            await body();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Runs the action on the UI thread of the host that drives this controller
    /// </summary>
    private void Hop(Action action)
    {
        // With no captured context, or when already on it, the action runs inline and keeps order
        // with the caller. Otherwise it is posted and runs later.
        if (_ui is null || SynchronizationContext.Current == _ui)
        {
            action();
            return;
        }
        _ui.Post(static state => ((Action)state!)(), action);
    }
}
