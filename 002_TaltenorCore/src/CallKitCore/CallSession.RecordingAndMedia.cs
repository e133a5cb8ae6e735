using Taltenor.Core.Drawing;
using Taltenor.Core.Effects;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.App;
using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// One call: the room scene, audio device selection, speaking detection, and media recovery.
/// </summary>
public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    string? _ownTransientLabel;
    bool _isWorkspaceBackgroundActive;
    BubbleShotState _shot;
    bool _isDrawingEnabled;
    double? _drawingColourHue;
    /// <summary>
    /// 1 means the medium preset itself, because DrawingWidth multiplies WidthPresets[1] by this
    /// factor.
    /// </summary>
    double _drawingWidthFactor = 1;

    /// <summary>
    /// Start or stop recording the room. True only when the host's plan keeps the recorder out of reach and that block
    /// is now shown; otherwise false, and DeviceNotice says why when the request failed.
    /// </summary>
    public async Task<bool> SetRecordingAsync(bool recording)
    {
        // The plan block is checked before the consent state is touched, so a blocked press leaves
        // the consent as it was and sends nothing.
        if (recording && RaiseRecordingPlanBlock())
        {
            return true;
        }
        if (recording)
        {
            // The press is marked before the request goes out, so the consent state already
            // reflects it while the request is in flight.
            RecordingConsent = RecordingConsent.PressStarted();
        }
        try
        {
            var started = await RequestRecordingAsync(recording);
            // A false result means nothing was sent: a request was already in flight, there is no
            // room, or recording is unavailable. The press is then rolled back.
            if (recording)
            {
                if (started) { AgreeByPressingRecord(); }
                else { RecordingConsent = RecordingConsent.PressDidNotStart(); }
            }
        }
        catch (APIError error)
        {
            if (recording) { RecordingConsent = RecordingConsent.PressDidNotStart(); }
            // A refusal the server explains as a block is shown as a block and returns true, the
            // same as the local plan check. Any other API error shows its own message.
            if (RecordingBlock.From(error) is { } block)
            {
                RecordingBlock = block;
                return true;
            }
            DeviceNotice = error.Message;
        }
        catch
        {
            // Any other exception rolls back a pending press and shows a localized notice matching
            // the direction that was asked for.
            if (recording) { RecordingConsent = RecordingConsent.PressDidNotStart(); }
            DeviceNotice = recording ? CouldNotStartRecording.Text(Localization) : CouldNotStopRecording.Text(Localization);
        }
        return false;
    }

    /// <summary>
    /// Store the answer for the current recording — each caller gets it once, through their own client, so the
    /// audit names them. Idle while there is no grant, or the answer is already saved.
    /// </summary>
    public async Task AnswerRecordingConsentAsync(RecordingConsentAnswer answer)
    {
        // Without a grant nothing is sent, and the consent state stays untouched.
        if (Grant is not { } grant)
        {
            return;
        }
        // Begin updates the state even when it decides nothing needs sending, for example when the
        // same answer is already stored.
        var (next, send) = RecordingConsent.Begin(answer, RecordingConsentAnswer);
        RecordingConsent = next;
        if (!send)
        {
            return;
        }
        try
        {
            await Api.AnswerRecordingConsentAsync(answer, RecordingConsentSource.Window,
                Localization.Language.RawValue(), grant);
            RecordingConsent = RecordingConsent.Saved();
        }
        catch (Exception error)
        {
            App.Log.Call("recording consent failed: " + error.Message);
            RecordingConsent = RecordingConsent.SaveFailed();
        }
    }

    /// <summary>Dismiss the consent notice.</summary>
    public void DismissRecordingConsent()
    {
        RecordingConsent = RecordingConsent.Dismiss();
    }

    /// <summary>Open the consent notice again after the panel was left shut, without changing the answer.</summary>
    public void ReopenRecordingConsent()
    {
        IsRecordingDialogOpen = false;
        // The dialog is closed first, then the notice follows the current recording's key, so it
        // reopens for that recording and not an earlier one.
        RecordingConsent = RecordingConsent.Follow(RecordingConsentKey).Reopen(false);
    }

    /// <summary>
    /// Agree to the recording from the in-call island. Unless the participant declined before, the recording dialog
    /// closes and the notice reopens, and the result is true. After a refusal the agreement is sent in the background
    /// and the result is false.
    /// </summary>
    public bool AllowRecording()
    {
        // The state is bound to the current recording before its stored answer is read.
        RecordingConsent = RecordingConsent.Follow(RecordingConsentKey);
        // Only a stored refusal takes the background path. Any other answer reopens the notice, so
        // the participant answers there.
        if (RecordingConsentAnswer.GetValueOrDefault() != APIClient.RecordingConsentAnswer.Declined)
        {
            IsRecordingDialogOpen = false;
            RecordingConsent = RecordingConsent.Reopen(true);
            return true;
        }
        if (Grant is not { } grant)
        {
            return false;
        }
        // BeginAllow says whether a send is needed. When it is not, the state is left as it was
        // and nothing is sent.
        var (recording, send) = RecordingConsent.BeginAllow();
        if (!send)
        {
            return false;
        }
        RecordingConsent = recording;
        // The language is captured now, so the request carries the language in effect at the
        // moment of the press.
        var locale = Localization.Language.RawValue();
        Run(async () =>
        {
            try
            {
                await Api.AnswerRecordingConsentAsync(APIClient.RecordingConsentAnswer.Agreed, RecordingConsentSource.Island,
                    locale, grant);
                RecordingConsent = RecordingConsent.AllowSaved();
            }
            catch (Exception error)
            {
                App.Log.Call("recording consent from the island failed: " + error.Message);
                RecordingConsent = RecordingConsent.AllowSaveFailed();
            }
        });
        // The request is still pending here, so the island learns its outcome only through
        // RecordingConsent.
        return false;
    }

    /// <summary>
    /// Send the participant's agreement for a consenting recording the instant they press record — no notice, no extra
    /// press. An agreement that cannot be sent leaves the notice open for the participant to answer from.
    /// </summary>
    void AgreeByPressingRecord()
    {
        // With no grant the agreement cannot be sent, so it is marked failed at once, which leaves
        // the notice open for a manual answer.
        if (Grant is not { } grant)
        {
            RecordingConsent = RecordingConsent.PressAgreementFailed();
            return;
        }
        var locale = Localization.Language.RawValue();
        // A successful send changes nothing here. Only a failure alters the consent state.
        Run(async () =>
        {
            try
            {
                await Api.AnswerRecordingConsentAsync(APIClient.RecordingConsentAnswer.Agreed, RecordingConsentSource.Pressed,
                    locale, grant);
            }
            catch (Exception error)
            {
                App.Log.Call("recording consent on press failed: " + error.Message);
                RecordingConsent = RecordingConsent.PressAgreementFailed();
            }
        });
    }

    /// <summary>
    /// Raise the block saying the host's plan keeps the recorder out of reach. True when there is one, after which no
    /// request is sent: the block is the whole answer.
    /// </summary>
    public bool RaiseRecordingPlanBlock()
    {
        if (RecordingRequiresPlan is not { } plan)
        {
            return false;
        }
        RecordingBlock = RecordingBlock.RequiresPlan(plan);
        return true;
    }

    /// <summary>
    /// Open the notice for the recording under way, so the control shows who is recording.
    /// </summary>
    public void OpenRecordingDialog()
    {
        // Nothing opens while no recording is running.
        if (!IsRecording)
        {
            return;
        }
        IsRecordingDialogOpen = true;
    }

    /// <summary>
    /// The host starts the recording asked about. The request mirrors what pressing the control does; true when a
    /// plan block was raised instead, so no request is sent for it.
    /// </summary>
    public async Task<bool> StartRecordingFromPromptAsync()
    {
        // The prompt is taken down before the request is awaited, so it never stays on screen
        // during the request.
        CloseRecordingPrompt();
        return await SetRecordingAsync(true);
    }

    /// <summary>
    /// Switch the recording off from the prompt. True when the request failed: the recording goes on, so the notice
    /// reopens, showing it and who can switch it off.
    /// </summary>
    public async Task<bool> TurnOffRecordingFromPromptAsync()
    {
        CloseRecordingPrompt();
        try
        {
            // A request that RequestRecordingAsync declines without sending also ends here with
            // false. Only a thrown failure reopens the notice.
            await RequestRecordingAsync(false);
            return false;
        }
        catch
        {
            IsRecordingDialogOpen = true;
            return true;
        }
    }

    /// <summary>The host chose to think about it.</summary>
    public void DismissRecordingPrompt() => CloseRecordingPrompt();

    /// <summary>
    /// A control opening or closing holds the prompt: its time does not count down while one of them is open.
    /// </summary>
    public void HoldRecordingPrompt(bool held, string holder)
    {
        // Holders are tracked only while a prompt and its clock exist, so holds reported with no
        // prompt showing are dropped.
        if (CurrentRecordingPrompt is null || this.RecordingPromptClock is not { } clock)
        {
            return;
        }
        if (held) { _recordingPromptHolders.Add(holder); } else { _recordingPromptHolders.Remove(holder); }
        var now = _time.GetUtcNow();
        // The clock pauses while any holder remains and resumes when the last one leaves.
        // Rescheduling then sets no timer while paused and the remaining time once resumed.
        this.RecordingPromptClock = _recordingPromptHolders.Count == 0 ? clock.Resumed(now) : clock.Paused(now);
        ScheduleRecordingPromptTimeout();
    }

    /// <summary>
    /// Put the prompt on screen for just <paramref name="prompt"/>, with a fresh clock of its own.
    /// </summary>
    void ShowRecordingPrompt(RecordingPrompt prompt)
    {
        // Holders from an earlier prompt are dropped, so they cannot keep this new prompt paused.
        _recordingPromptHolders.Clear();
        CurrentRecordingPrompt = prompt;
        RecordingPromptClock = new(_time.GetUtcNow());
        ScheduleRecordingPromptTimeout();
    }

    void CloseRecordingPrompt()
    {
        // The pending timeout is cancelled, so it cannot close a prompt shown later.
        _recordingPromptTimeout?.Cancel();
        _recordingPromptTimeout = null;
        _recordingPromptHolders.Clear();
        CurrentRecordingPrompt = null;
        RecordingPromptClock = null;
    }

    void ScheduleRecordingPromptTimeout()
    {
        // Any earlier timer is cancelled first, so at most one timeout is pending at a time.
        _recordingPromptTimeout?.Cancel();
        _recordingPromptTimeout = null;
        // A paused clock, or no clock at all, schedules nothing. Resuming calls back here with the
        // time still left.
        if (RecordingPromptClock is not { IsPaused: false } clock) { return; }
        var left = clock.RemainingAt(_time.GetUtcNow());
        var timeout = new CancellationTokenSource();
        _recordingPromptTimeout = timeout;
        Run(async () =>
        {
            // SleepAsync returns false when cancelled, so a timer replaced or cancelled in the
            // meantime never closes the prompt.
            if (!await SleepAsync(left, timeout.Token)) { return; }
            CloseRecordingPrompt();
        });
    }

    /// <summary>
    /// Start or stop the wait for this room's single recording prompt: it exists while the host may have one to give,
    /// so the wait for it to appear is cancelled the instant that falls away — a recording already running, nobody
    /// else to start one, or a prompt already asked this visit.
    /// </summary>
    void UpdateRecordingAsk()
    {
        var shouldAsk = CurrentState is State.Connected && RecordingPromptRules.ShouldAsk(
            CanPressRecord, AutoStartRecording, IsRecording, Participants.Count, _hasAskedAboutRecording);
        if (!shouldAsk)
        {
            _recordingAskTask?.Cancel();
            _recordingAskTask = null;
            return;
        }
        // A wait already running is not restarted, so the delay counts from the moment the
        // conditions first held.
        if (_recordingAskTask is not null) { return; }
        var ask = new CancellationTokenSource();
        _recordingAskTask = ask;
        Run(async () =>
        {
            // Someone else arrives and recording has not yet been touched: ask once, a moment after arriving.
            if (!await SleepAsync(RecordingPromptRules.AskDelay, ask.Token)) { return; }
            // The field is cleared before the recheck, so a later UpdateRecordingAsk can start a
            // fresh wait if this one ends without asking.
            _recordingAskTask = null;
            // The conditions are rebuilt the instant the wait ends: somebody else left during the delay, or the host
            // started the recording some other way, and asking then would be asking about something already true.
            if (CurrentState is not State.Connected || !RecordingPromptRules.ShouldAsk(
                CanPressRecord, AutoStartRecording, IsRecording, Participants.Count, _hasAskedAboutRecording)) { return; }
            // The flag is set before the prompt shows, so ShouldAsk fails from now on and the room
            // is asked once per visit.
            _hasAskedAboutRecording = true;
            ShowRecordingPrompt(RecordingPrompt.Ask);
        });
    }

    /// <summary>
    /// Switch the recording off once the host confirmed.
    /// </summary>
    public async Task StopRecordingConfirmedAsync() => await RequestRecordingAsync(false);

    /// <summary>
    /// Send the recording request both controls make. True when it went through; false while one is already in
    /// flight or the room cannot be recorded — False with nothing sent, so the control can say so quietly.
    /// </summary>
    async Task<bool> RequestRecordingAsync(bool recording)
    {
        // IsChangingRecording keeps two requests from overlapping. A second press while one is out
        // sends nothing.
        if (Grant?.RoomId is not { } roomId || !CanRecord || IsChangingRecording)
        {
            return false;
        }
        // A room whose host's plan has the recorder out of reach sends nothing either: the control shows it disabled,
        // yet a keyboard can still press a disabled control, and the server says it again all the same.
        if (recording && RecordingRequiresPlan is not null)
        {
            return false;
        }
        IsChangingRecording = true;
        try
        {
            await Api.SetRecordingAsync(recording, roomId);
            return true;
        }
        finally
        {
            // The flag is cleared even when the API throws. The exception still reaches the
            // caller, which reports it.
            IsChangingRecording = false;
        }
    }

    /// <summary>
    /// Turn the camera on or off with the given options, attaching the background processors. A track being published
    /// fresh gets them with the publish itself; otherwise they are attached to the running track afterwards.
    /// </summary>
    async Task SetCameraWithEffectsAsync(bool enabled, CameraCaptureOptions options)
    {
        // what is published already keeps its own processors — the SDK replaces the processors of an existing track
        // rather than adding them — so the settings reach it by updating them; a processor handed to a fresh track is the
        // publish's to release
        var processor = enabled && LocalCameraPublication is null ? _cameraEffects.ProcessorForNewTrack() : null;
        // Only a camera with no publication yet receives a processor with the publish. An existing
        // track keeps the one it has until AttachCameraEffects replaces it.
        await _room.LocalParticipant.SetCameraAsync(enabled, options, processor);
        // Effects are attached afterwards when no processor went with the call, or when the
        // resulting track does not carry the one that was passed.
        if (processor is null || LocalCameraTrack?.Processor != processor)
        {
            AttachCameraEffects();
        }
    }

    /// <summary>
    /// Hand the running camera track its processors — always what the held effects say, not what the track already
    /// carries.
    /// </summary>
    void AttachCameraEffects()
    {
        if (LocalCameraTrack is not { } track)
        {
            return;
        }
        // A new processor is built from the current effects each time rather than adjusting the
        // track's existing one.
        track.Processor = _cameraEffects.ProcessorForNewTrack();
    }

    /// <summary>
    /// Replace the filter under the pending effects with the next one in the control's own loop.
    /// </summary>
    public void CycleOwnFilter() => ApplyOwnFilter(CameraFilters.Next(PendingCameraEffects.Filter));

    /// <summary>Put the given filter under the pending effects — the control's chip rows and face rules.</summary>
    public void SetOwnFilter(CameraFilter filter) => ApplyOwnFilter(filter);

    /// <summary>
    /// Whether an incompatible effect is held — a filter cannot be worn over a replaced background or a framed face.
    /// </summary>
    public bool AreOwnFiltersBlocked => EffectiveCameraEffects.Background
        is not BackgroundEffect.None || PendingCameraEffects.AutoFaceFraming;

    /// <summary>
    /// Put a filter under the pending settings and say the filter's name between the tiles — the chip row does the rest.
    /// The settings are handed to the window exactly as the menu does for its own settings.
    /// </summary>
    void ApplyOwnFilter(CameraFilter filter)
    {
        if (AreOwnFiltersBlocked)
        {
            // A blocked filter leaves the pending effects unchanged. Only the label explains the
            // refusal.
            ShowOwnTransientLabel(Localization["room.bubbles.filterBlocked"]);
            return;
        }
        var effects = PendingCameraEffects with { Filter = filter };
        ApplyCameraEffects(effects);
        // The effects are applied here first, then handed to the callback, so the device settings
        // receive what is already on the track.
        OnCameraEffectsChanged?.Invoke(effects);
        ShowOwnTransientLabel(filter.Label());
    }

    /// <summary>The text occupying the own tile's menu row between the face controls, or none.</summary>
    public string? OwnTransientLabel
    {
        get => _ownTransientLabel;
        private set => this.SetProperty(ref _ownTransientLabel, value);
    }

    /// <summary>Put a word in the own tile's menu row for a moment.</summary>
    public void ShowOwnTransientLabel(string text)
    {
        OwnTransientLabel = text;
        // The earlier timer is disposed, so it cannot clear a label shown after it. Each label
        // stands for BubbleShotRules.Settle.
        _transientLabelTask?.Dispose();
        _transientLabelTask = UiTimer.Start(_time, BubbleShotRules.Settle, () => OwnTransientLabel = null);
    }

    /// <summary>The device-side effects settings changed from the call panel, built for the menu control.</summary>
    public Action<CameraEffectsPreferences>? OnCameraEffectsChanged { get; set; }

    /// <summary>Put the effects the device settings hold onto the running track.</summary>
    public void ApplyCameraEffects(CameraEffectsPreferences effects)
    {
        PendingCameraEffects = effects;
        // AreOwnFiltersBlocked reads PendingCameraEffects, which raises no change of its own for
        // it, so the notification is raised here.
        OnPropertyChanged(nameof(AreOwnFiltersBlocked));
        RefreshCameraBackground();
    }

    /// <summary>The workspace's own presentation: camera and chat art, naming and link. Null outside the room.</summary>
    public CallBranding? Branding { get; private set; }

    /// <summary>
    /// Whether the participant allows the workspace's own background — on by default while there is one to show, and
    /// switchable off for this visit.
    /// </summary>
    public bool IsWorkspaceBackgroundActive
    {
        get => _isWorkspaceBackgroundActive;
        private set
        {
            if (this.SetProperty(ref _isWorkspaceBackgroundActive, value))
            {
                // The workspace background feeds EffectiveCameraEffects, which
                // AreOwnFiltersBlocked reads.
                Derived([nameof(AreOwnFiltersBlocked)]);
            }
        }
    }

    /// <summary>The chip's own label, or null while the workspace's background is not in use.</summary>
    public string? WorkspaceBackgroundLabel
        => _workspaceBackgroundImage is not null ? Branding?.WorkspaceName : null;

    /// <summary>Put the workspace's own background back in front of the camera.</summary>
    public void RestoreWorkspaceBackground()
    {
        // With no loaded artwork the background cannot come back, so the flag stays as it is.
        if (_workspaceBackgroundImage is null)
        {
            return;
        }
        IsWorkspaceBackgroundActive = true;
        RefreshCameraBackground();
    }

    /// <summary>Let the workspace's own background go — the chip names the way back.</summary>
    public void DismissWorkspaceBackground()
    {
        if (!IsWorkspaceBackgroundActive)
        {
            return;
        }
        IsWorkspaceBackgroundActive = false;
        RefreshCameraBackground();
    }

    CameraEffectsPreferences EffectiveCameraEffects
    {
        get
        {
            var effects = PendingCameraEffects;
            // the workspace's own background stands in for the picked one only while allowed, loaded, and while the
            // face is not being framed
            if (IsWorkspaceBackgroundActive && _workspaceBackgroundImage is not null && !effects.AutoFaceFraming)
            {
                // "workspace" is a marker rather than a library source. RefreshCameraBackground
                // must resolve it to the loaded artwork before it consults BackgroundLibrary.
                effects = effects with { Background = new BackgroundEffect.Image("workspace") };
            }
            return effects;
        }
    }

    void RefreshCameraBackground()
    {
        var effects = EffectiveCameraEffects;
        _cameraEffects.Update(effects);
        if (effects.Background is not BackgroundEffect.Image image)
        {
            _cameraEffects.SetBackgroundImage(null);
        }
        else if (image.Source == "workspace")
        {
            _cameraEffects.SetBackgroundImage(_workspaceBackgroundImage);
        }
        else
        {
            _cameraEffects.SetBackgroundImage(BackgroundLibrary.Source(image.Source));
        }
    }

    /// <summary>
    /// Take on the workspace's own presentation: load its artwork, use it as camera background once loaded, and hand
    /// the logo to screen sharing as a watermark.
    /// </summary>
    void ArmBranding(CallBranding? branding)
    {
        Branding = branding;
        // on by default while there is something to show
        IsWorkspaceBackgroundActive = branding?.CameraImageUrl is not null;
        // The previous call's artwork and watermark are dropped before loading starts, so they are
        // never shown during the new call's load.
        _workspaceBackgroundImage = null;
        Sharing.Watermark = null;
        RefreshCameraBackground();
        if (branding is null)
        {
            return;
        }
        Run(async () =>
        {
            var background = await _brandingImages.ImageAsync(branding.CameraImageUrl);
            // Both images are awaited before anything is applied, so the camera background also
            // waits for the logo.
            var logo = await _brandingImages.ImageAsync(branding.LogoUrl);
            // a different call, or none at all, took over while the images loaded
            if (Branding != branding)
            {
                return;
            }
            // The flag was set when arming, so the background appears as soon as the image
            // arrives, unless the participant switched it off meanwhile.
            _workspaceBackgroundImage = background;
            OnPropertyChanged(nameof(WorkspaceBackgroundLabel));
            RefreshCameraBackground();
            Sharing.Watermark = logo is null ? null : new ScreenWatermark(logo, branding.LogoPosition);
        });
    }

    void DisarmBranding()
    {
        Branding = null;
        _workspaceBackgroundImage = null;
        IsWorkspaceBackgroundActive = false;
        Sharing.Watermark = null;
        RefreshCameraBackground();
    }

    /// <summary>The own-tile screenshot sequence currently on screen; Idle when there is none.</summary>
    public BubbleShotState Shot
    {
        get => _bubbleShot;
        private set => this.SetProperty(ref _bubbleShot, value);
    }

    /// <summary>Store the accepted capture as this participant's avatar. Null until one is wired in.</summary>
    public Func<string, Task<string?>>? OnAvatarCaptured { get; set; }

    /// <summary>
    /// Start the screenshot flow: any sequence already under way is cancelled, and the countdown only runs while the
    /// camera is on — there is nothing to count down to otherwise.
    /// </summary>
    public void StartShot()
    {
        // With the camera off the flow does not start, and the current state is left alone.
        if (!IsCameraEnabled)
        {
            return;
        }
        // _shotTask holds either a countdown or a save, so starting again also cancels a save in
        // progress. That save then leaves the state alone.
        _shotTask?.Cancel();
        Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.Start());
        var countdown = new CancellationTokenSource();
        _shotTask = countdown;
        Run(() => RunCountdownAsync(countdown.Token));
    }

    /// <summary>Leave the flow and release the still running clock.</summary>
    public void DismissShot()
    {
        _shotTask?.Cancel();
        _shotTask = null;
        Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.Dismiss());
    }

    /// <summary>
    /// Accept the capture and save it as this participant's avatar. Refused while a save is already under way or there
    /// is no capture to accept, so the window can never fire it twice or with nothing behind it.
    /// </summary>
    public void AcceptShot()
    {
        // Only a review that is not already saving can be accepted, so repeated presses start one
        // save.
        if (Shot is not BubbleShotState.Review review || review.IsSaving)
        {
            return;
        }
        // The countdown or settle wait still pending is cancelled, so it cannot dismiss the review
        // while saving.
        _shotTask?.Cancel();
        var save = new CancellationTokenSource();
        _shotTask = save;
        Run(() => SaveAsync(review.Shot, save.Token));
    }

    /// <summary>
    /// Count the shot down, sample the video behind the state, and fail to the state when there is nothing to shoot —
    /// a participant whose frames have not arrived is not left counting numbers that produce nothing.
    /// </summary>
    async Task RunCountdownAsync(CancellationToken cancellation)
    {
        // Two Tick events run inside the loop, and the third sleep brings capture at three Tick
        // periods. For example, a one-second Tick captures at three seconds.
        for (var tick = 1; tick < 3; tick++)
        {
            if (!await SleepAsync(BubbleShotRules.Tick, cancellation))
            {
                return;
            }
            Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.Tick());
        }
        if (!await SleepAsync(BubbleShotRules.Tick, cancellation))
        {
            return;
        }
        CameraSnapshot? snapshot = null;
        if (LocalCameraTrack is { } track)
        {
            // The wait for a frame is bounded by FrameWait and takes no cancellation token, hence
            // the check after it.
            snapshot = await _frameCapture.FirstFrameAsync(track, DeviceSettings.IsMirrored, BubbleShotRules.FrameWait);
        }
        if (cancellation.IsCancellationRequested)
        {
            return;
        }
        // A missing camera track also ends here, as a failed capture.
        if (snapshot is null)
        {
            Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.CaptureFailed());
            await SettleAsync(cancellation);
            return;
        }
        Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.Captured(new BubbleShot(snapshot.DataUrl)
        {
            Preview = snapshot.Preview,
        }));
    }

    /// <summary>
    /// Save the captured frame, showing the saving sequence while the request is out. A frame that cannot be saved is
    /// named as such, and a sequence that ends another way leaves the avatar untouched.
    /// </summary>
    async Task SaveAsync(BubbleShot frame, CancellationToken cancellation)
    {
        Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.SaveStarted());
        try
        {
            // With no handler wired in, the result is null and the flow still reports success,
            // leaving the avatar as it was.
            var saved = OnAvatarCaptured is { } onAvatarCaptured ? await onAvatarCaptured(frame.DataUrl) : null;
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            if (saved is not null)
            {
                // The key replaces the metadata avatar for the local participant when participants
                // are built.
                LocalAvatarKey = saved;
            }
            Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.SaveSucceeded());
            await SettleAsync(cancellation);
        }
        catch
        {
            // A save that fails after cancellation leaves the state to whichever flow cancelled
            // it.
            if (cancellation.IsCancellationRequested)
            {
                return;
            }
            Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.SaveFailed());
        }
    }

    /// <summary>Let the outcome line stand for a beat, then take the flow down.</summary>
    async Task SettleAsync(CancellationToken cancellation)
    {
        if (!await SleepAsync(BubbleShotRules.Settle, cancellation))
        {
            return;
        }
        Shot = BubbleShotRules.Reduce(Shot, new BubbleShotEvent.Dismiss());
    }

    ILocalVideoTrack? LocalCameraTrack => LocalCameraPublication?.Track as ILocalVideoTrack;

    /// <summary>
    /// The first camera-source video publication is used. A publication of another type casts to
    /// null, which reads as no camera.
    /// </summary>
    ILocalTrackPublication? LocalCameraPublication
        => _room.LocalParticipant.VideoTracks.FirstOrDefault(p => p.Source == TrackSource.Camera)
            as ILocalTrackPublication;

    /// <summary>Whether the drawing tool is on.</summary>
    public bool IsDrawingEnabled
    {
        get => _isDrawingEnabled;
        private set => this.SetProperty(ref _isDrawingEnabled, value);
    }

    /// <summary>
    /// The drawing colour as a wheel hue — preset or picked, the same number a remote's own drawings carry — or null
    /// for neutral surface ink.
    /// </summary>
    public double? DrawingColourHue
    {
        get => _drawingColourHue;
        private set
        {
            if (this.SetProperty(ref _drawingColourHue, value))
            {
                Derived([nameof(DrawingColour)]);
            }
        }
    }

    /// <summary>
    /// The drawing width as a factor of <see cref="DrawingPayload.WidthPresets"/>'s medium. Shape correction reads it
    /// through <see cref="DrawingWidth"/> so the snap threshold tracks drawing size.
    /// </summary>
    public double DrawingWidthFactor
    {
        get => _drawingWidthFactor;
        private set
        {
            if (this.SetProperty(ref _drawingWidthFactor, value))
            {
                Derived([nameof(DrawingWidth)]);
            }
        }
    }

    /// <summary>Set the drawing colour by hue; null for neutral.</summary>
    public void SetDrawingColourHue(double? hue) => DrawingColourHue = hue;

    /// <summary>Set the drawing width as a factor of the medium preset.</summary>
    public void SetDrawingWidthFactor(double factor) => DrawingWidthFactor = factor;

    /// <summary>The resolved medium width in points — the shape-correction threshold scales with it.</summary>
    public double DrawingWidth => DrawingPayload.WidthPresets[1] * DrawingWidthFactor;

    /// <summary>The chosen drawing colour as a stroke colour, or null for neutral ink.</summary>
    public string? DrawingColour => DrawingColourHue is { } hue ? OKLCH.Stroke(hue).Hex : null;

    /// <summary>
    /// One edited stroke, identity included — the workspace window draws it exactly as a remote one, by identity, at
    /// the same id, so the two stay one surface. Null until a window is attached.
    /// </summary>
    public event Action<DrawingPayload, string>? DrawingFrame;

    /// <summary>
    /// Remove only this participant's drawings, on their own surface and for remotes alike.
    /// </summary>
    public void ClearOwnDrawings() => Run(() => PublishDrawingAsync(new DrawingPayload.Clear()));

    /// <summary>Apply a drawing to this participant's own surface and publish it to the room, reliably when the payload asks for it.</summary>
    public async Task PublishDrawingAsync(DrawingPayload payload)
    {
        // Without a grant identity the payload is not drawn locally, but it is still published.
        if (Grant?.Identity is { } identity)
        {
            // The identity is passed as both the author and the owner, because these are this
            // participant's own strokes.
            Strokes.Apply(payload, identity, identity);
            DrawingFrame?.Invoke(payload, identity);
        }
        // Only payloads that ask for reliability are sent reliably. Try means a failed publish
        // does not undo the local drawing.
        await Try(() => _room.LocalParticipant.PublishAsync(payload.Encoded(),
            new DataPublishOptions(Topic: "drawing", Reliable: payload.IsReliable)));
    }

    /// <summary>
    /// Open the picker to present a screen, window or application.
    /// </summary>
    public void StartScreenShare(SharePickerStart? start = null)
        => Sharing.PresentPicker(start, Localization);

    /// <summary>Let one of this participant's presentations go, by its identifier.</summary>
    public async Task StopScreenShareAsync(string shareId)
    {
        await Sharing.StopAsync(shareId);
        Refresh();
    }

    /// <summary>The identifiers of this participant's own presentations, in the views' comparison.</summary>
    public IReadOnlySet<string> LocalShareIds
        => Sharing.Published.Keys.ToHashSet(StringComparer.Ordinal);

    /// <summary>Whether another presentation fits.</summary>
    public bool CanShareMoreScreens => Sharing.CanShareMore;

    /// <summary>
    /// Set this participant's volume for the local user. The stored value lives on the participant by identity, so it
    /// can be re-applied when a fresh track arrives.
    /// </summary>
    public void SetVolume(double volume, string identity)
    {
        // The volume is clamped to 0–10, so 12 becomes 10 and -1 becomes 0.
        var clamped = Math.Min(10d, Math.Max(0d, volume));
        // The value is stored even when no track exists yet, so ApplyStoredVolume can put it on a
        // track that arrives later.
        _volumes[identity] = clamped;
        foreach (var remote in _room.RemoteParticipants.Where(participant => participant.Identity == identity))
        {
            foreach (var publication in remote.AudioTracks)
            {
                if (publication.Track is IRemoteAudioTrack track)
                {
                    track.Volume = clamped;
                }
            }
        }
        Refresh();
    }

    /// <summary>The volume this participant is listened to at, or full volume when none was chosen.</summary>
    public double Volume(string identity) => _volumes.TryGetValue(identity, out var volume) ? volume : 1d;

    /// <summary>
    /// Mute this participant for everyone through the API. One request at a time per identity; a second tap is
    /// ignored while one is in flight. A refusal because the microphone is already off or the participant left is
    /// silent; any other failure is shown as a notice while still in the same room.
    /// </summary>
    public void MuteForAll(string identity)
    {
        // Only members of a workspace who are in a room can mute others. A tap on an identity
        // already in flight is dropped.
        if (MemberWorkspaceId is null || Grant?.RoomId is not { } roomId || _muteForAllInFlight.Contains(identity))
        {
            return;
        }
        _muteForAllInFlight.Add(identity);
        Run(async () =>
        {
            try
            {
                await Api.MuteForAllAsync(roomId, identity);
            }
            catch (Exception error)
            {
                var code = (error as APIError)?.Code;
                App.Log.Call("[mute-for-all] refused: " + (code ?? error.Message));
                var silent = code is "microphoneOff" or "participantNotInRoom";
                // No notice is shown once the grant has moved to another room, so a failure from
                // an earlier call never appears in the next one.
                if (!silent && Grant?.RoomId == roomId)
                {
                    ShowEventsNotice(Localization["room.participantMenu.muteForAllFailed"]);
                }
            }
            // The identity is released after either outcome, so it can be tried again.
            _muteForAllInFlight.Remove(identity);
        });
    }

    /// <summary>
    /// Ask the API to clear stale muted-for-all marks. The own mark is cleared at once; each remote mark after a random
    /// delay in <see cref="MutedForAll.FallbackDelay"/>. A clear already pending is left alone, and one refused
    /// moments ago is not asked again yet.
    /// </summary>
    void ClearStaleMutedForAllMarks()
    {
        if (Grant?.RoomId is not { } roomId)
        {
            return;
        }
        var now = _time.GetUtcNow();
        foreach (var due in MutedForAll.Clears(Participants, MemberWorkspaceId is not null))
        {
            if (_mutedForAllClears.ContainsKey(due.Identity))
            {
                continue;
            }
            if (_mutedForAllClearFailedAt.TryGetValue(due.Identity, out var failedAt))
            {
                // a recently refused call will be asked again on a later refresh, not immediately:
                // the companion may simply not have reported the newest commit yet.
                if ((now - failedAt).TotalSeconds < 5d)
                {
                    continue;
                }
            }
            // Remote clears wait a random time between the two bounds, in seconds. With bounds of
            // 1 and 3 and a draw of 0.5, the wait is 2000 ms; fractions of a millisecond are
            // truncated.
            TimeSpan? delay = due.IsLocal
                ? null
                : TimeSpan.FromMilliseconds(
                    (int)((MutedForAll.FallbackDelay.Item1 + _random() * (MutedForAll.FallbackDelay.Item2 - MutedForAll.FallbackDelay.Item1)) * 1000d));
            var clear = new CancellationTokenSource();
            // The clear is registered before it runs, so the next refresh skips this identity
            // instead of starting a second clear.
            _mutedForAllClears[due.Identity] = clear;
            Run(() => ClearMutedForAllAsync(due.Identity, roomId, delay, clear));
        }
    }

    async Task ClearMutedForAllAsync(string identity, string roomId, TimeSpan? delay, CancellationTokenSource clear)
    {
        try
        {
            if (delay is { } period)
            {
                if (!await SleepAsync(period, clear.Token))
                {
                    return;
                }
                // the participant left the room or the committed mark moved on during the wait.
                if (!MutedForAll.Clears(Participants, MemberWorkspaceId is not null).Any(
                    due => due.Identity == identity))
                {
                    return;
                }
            }
            // The grant has moved to another room, so the clear is dropped.
            if (Grant?.RoomId != roomId)
            {
                return;
            }
            try
            {
                await Api.ClearMuteForAllAsync(roomId, identity);
                // A successful clear forgets the earlier refusal, so the five-second pause no
                // longer applies.
                _mutedForAllClearFailedAt.Remove(identity);
            }
            catch (Exception error)
            {
                _mutedForAllClearFailedAt[identity] = _time.GetUtcNow();
                App.Log.Call("[mute-for-all] clear refused: " + ((error as APIError)?.Code ?? error.Message));
            }
        }
        finally
        {
            // Only this clear's own entry is removed, leaving any newer one registered under the
            // same identity.
            if (_mutedForAllClears.TryGetValue(identity, out var current) && current == clear)
            {
                _mutedForAllClears.Remove(identity);
            }
        }
    }

    /// <summary>
    /// Toggle hiding this participant's video for the local user only. The flag is keyed by identity, so it survives
    /// leaving and rejoining the room.
    /// </summary>
    public void ToggleHiddenVideo(string identity)
    {
        // Remove returns false when the identity is absent, and it is then added, which makes this
        // a toggle.
        if (!_locallyHiddenVideo.Remove(identity))
        {
            _locallyHiddenVideo.Add(identity);
        }
        Refresh();
    }

    /// <summary>Re-apply a participant's remembered volume to their freshly created track.</summary>
    public void ApplyStoredVolume(string? identity)
    {
        if (identity is not null && _volumes.TryGetValue(identity, out var volume))
        {
            SetVolume(volume, identity);
        }
    }

    /// <summary>Remove a participant from the call through the API.</summary>
    public async Task RemoveParticipantAsync(string identity)
    {
        // Outside a call this throws an APIError with code 0 instead of sending.
        var roomId = Grant?.RoomId
            ?? throw new APIError(0, "Not in a call");
        await Api.RemoveParticipantAsync(roomId, identity, Grant?.ChatToken);
    }

    /// <summary>
    /// Switch audio off completely — the microphone goes and every other participant is silenced with it. Switching
    /// it back on restores the volumes and microphone state from before.
    /// </summary>
    public async Task SetDeafenedAsync(bool deafened)
    {
        // Repeating the current state does nothing, so the snapshot taken on deafening is never
        // overwritten by a second call.
        if (deafened == IsDeafened)
        {
            return;
        }
        IsDeafened = deafened;

        if (deafened)
        {
            // The volumes are copied before they are zeroed, because SetVolume writes 0 into
            // _volumes for each participant.
            _volumesBeforeDeafen = new Dictionary<string, double>(_volumes, StringComparer.Ordinal);
            _microphoneWasEnabledBeforeDeafen = IsMicrophoneEnabled;
            // A copy of the participants is iterated while each SetVolume refreshes.
            foreach (var participant in Participants.Where(participant => !participant.IsLocal).ToList())
            {
                SetVolume(0d, participant.Id);
            }
            await SetMicrophoneAsync(false);
        }
        else
        {
            // Identities that had no stored volume before deafening get the default 1 put back on
            // their tracks. Swapping the dictionary alone would leave them at 0.
            foreach (var silenced in _volumes.Keys.Except(_volumesBeforeDeafen.Keys).ToList())
                SetVolume(1d, silenced);
            // The pre-deafen values become current again, and ReapplyVolumes puts them back on the
            // tracks.
            _volumes = _volumesBeforeDeafen;
            ReapplyVolumes();
            // The microphone is switched back on only if it was on before deafening.
            if (_microphoneWasEnabledBeforeDeafen)
            {
                await SetMicrophoneAsync(true);
            }
            // The snapshot is emptied, so the next undeafen cannot restore stale values.
            _volumesBeforeDeafen = new Dictionary<string, double>(StringComparer.Ordinal);
        }
        Refresh();
    }
}
