using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Sharing;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.Core.Windows;

namespace Taltenor.Core.CallKitCore;

/// State of an active LiveKit call: who is in it, the local media state, and
/// the controls the call window binds to.
public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    private bool _microphoneWasEnabledBeforePushToTalk;

    public async Task SetPushToTalkAsync(bool active)
    {
        if (active)
        {
            // This records the state from before the key went down, so release restores it:
            // already unmuted stays unmuted, muted goes back to muted. A second press with no
            // release in between records the microphone as on, and the release then leaves it on.
            _microphoneWasEnabledBeforePushToTalk = IsMicrophoneEnabled;
            await SetMicrophoneAsync(true);
        }
        else
        {
            await SetMicrophoneAsync(_microphoneWasEnabledBeforePushToTalk);
        }
    }

    /// Put every remote audio track back at the level it was set to.
    private void ReapplyVolumes()
    {
        // This loops over a snapshot, so SetVolume may change _volumes without breaking the
        // enumeration.
        foreach (var (participant, level) in _volumes.ToList())
        {
            SetVolume(level, participant);
        }
    }

    /// <summary>
    /// Any SDK value not listed maps to Unknown.
    /// </summary>
    private static CallConnectionQuality Quality(ConnectionQuality quality) => quality switch
    {
        ConnectionQuality.Excellent => CallConnectionQuality.Excellent,
        ConnectionQuality.Good => CallConnectionQuality.Good,
        ConnectionQuality.Poor => CallConnectionQuality.Poor,
        ConnectionQuality.Lost => CallConnectionQuality.Lost,
        _ => CallConnectionQuality.Unknown,
    };

    /// Pin a share so it sits alone on the stage; tapping the same one again
    /// lets go
    public void TogglePin(string shareId) { PinnedShareId = PinnedShareId == shareId ? null : shareId; }

    /// Show every share as a bubble in the chat column instead of on the
    /// stage, even with only one of them
    public void ShowBubbles()
    {
        // The ids are copied as they are now. Shares that start later are not in this list.
        ShareViewChoice = ShareViewChoice.ShowBubbles(ScreenShares.Select(share => share.Id).ToList());
        IsDrawingEnabled = false;
    }

    /// Put a share back on the stage, pinned
    public void ShowShare(string shareId) { Pin(shareId); ShareViewChoice = ShareViewChoice.ShowStage(); }

    /// Pin a share so the stage stays on it while others share. Null lets go
    /// of the pin; an id that is not being shared is ignored
    public void Pin(string shareId)
    {
        // Null passes this check and clears the pin.
        if (shareId != null && !ScreenShares.Any(share => share.Id == shareId)) return;
        PinnedShareId = shareId;

        // Drawing needs a share on the stage to draw on
        if (PinnedShareIndex == null) IsDrawingEnabled = false;
    }

    /// The position of the pinned share: @null when nothing is pinned or it is
    /// not being shared any more
    public int? PinnedShareIndex
    {
        get
        {
            // The stage has nothing else to show, so the one share is the
            // pinned one whether anyone pinned it or not
            if (ScreenShares.Count == 1) return 0;
            string pinned = PinnedShareId;
            if (pinned == null) return null;

            // For shares [a, b, c] with "b" pinned this gives 1. With "d" pinned it gives null.
            for (int index = 0; index < ScreenShares.Count; index++)
            {
                if (ScreenShares[index].Id == pinned) return index;
            }
            return null;
        }
    }

    public async Task SetHandRaisedAsync(bool raised)
    {
        string identity = Grant?.Identity;
        if (identity == null) return;

        // Showing our own hand is not waiting for the server to echo it back
        Presence.Apply(new PresencePayload.Hand(raised), identity);
        // Hand state goes reliably, since a lost frame would leave others showing the wrong hand
        // until it changes again.
        await PublishPresenceAsync(new PresencePayload.Hand(raised), new DataPublishOptions(Reliable: true));
    }

    public async Task ReactAsync(string emoji)
    {
        string identity = Grant?.Identity;
        if (identity == null) return;

        // As with the hand, the reaction is shown here before anyone else hears of it.
        Presence.Apply(new PresencePayload.Reaction(emoji), identity);
        await PublishPresenceAsync(new PresencePayload.Reaction(emoji));
    }

    /// Play a phrase for everyone in the call, returning when it finishes.
    ///
    /// The local copy goes first, and publishing only tells the others. If
    /// publishing fails the phrase is heard here and nowhere else.
    ///
    /// Returns false without publishing when there is no local user or the
    /// phrase could not be started.
    public async Task<bool> SayPhraseAsync(Phrase phrase)
    {
        string identity = Grant?.Identity;
        if (identity == null) return false;

        var (language, voice) = PhraseVoice();
        // Our own copy plays at full level, 1.0. Others hear it at the level they set for us.
        bool started = PhrasePlayer.Play(phrase, language, voice, identity, 1.0);
        if (!started) return false;

        await Try(() => _room.LocalParticipant.PublishAsync(
            new PresencePayload.SpokenPhrase(phrase, language, voice).Encoded(),
            new DataPublishOptions(Reliable: true)));

        // Returning while it played out would put the next phrase - and the
        // member's own voice - over the end
        while (PhrasePlayer.IsPlaying(identity))
        {
            // This wait cannot be cancelled. It ends only when PhrasePlayer stops reporting our
            // own identity as playing, and each check is 100 ms apart.
            await SleepAsync(TimeSpan.FromMilliseconds(100), CancellationToken.None);
        }
        return true;
    }

    public bool IsHandRaised
    {
        get
        {
            string identity = Grant?.Identity;
            return identity != null && Presence.RaisedHands.Contains(identity);
        }
    }

    private Task PublishPresenceAsync(PresencePayload payload, DataPublishOptions options = null)
    {
        return Try(() => _room.LocalParticipant.PublishAsync(payload.Encoded(), options));
    }

    // Anyone who joins afterwards would think the member had their hand down,
    // so the current state is sent again
    private async Task RebroadcastPresenceAsync()
    {
        // Only a raised hand is sent again; a lowered hand is what a newcomer assumes anyway.
        if (!IsHandRaised) return;
        await PublishPresenceAsync(new PresencePayload.Hand(true), new DataPublishOptions(Reliable: true));
    }

    // Someone arriving after us has never seen our hand go up, so the member
    // who has the hand up answers them
    private async Task ParticipantBecameActiveAsync(string identity, ParticipantState state)
    {
        var frame = HandResync.Frame(state, identity, Grant?.Identity, IsHandRaised);
        // A null frame means nothing is sent to the newcomer.
        if (frame == null) return;

        await Try(() => _room.LocalParticipant.PublishAsync(frame.Data, frame.Options));
    }

    /// The name to give a message's author: the one the API wrote down if it
    /// has one, then whoever is in the room now, then "Guest" for a guest, then
    /// @unknown.
    public string AuthorName(ChatMessage message, string unknown)
    {
        string tokenName = message.AuthorName;
        // An empty name counts as absent and falls through to the next source.
        if (tokenName is { Length: > 0 }) return tokenName;

        // The first participant whose id matches the author identity wins.
        var participant = Participants.FirstOrDefault(participant => participant.Id == message.AuthorIdentity);
        if (participant != null) return participant.DisplayName;

        if (LiveKitIdentity.IsGuest(message.AuthorIdentity)) return Localization["room.bubbles.guest"];

        return unknown;
    }

    /// Send a typed message through the API, then show it here and pass it on
    /// the call's data channel.
    public async Task SendMessageAsync(string body)
    {
        // Whitespace-only input sends nothing. Surrounding spaces are never sent.
        string trimmed = body.Trim();
        if (Grant is not { } grant || trimmed.Length == 0) return;

        ChatMessage sent;
        try
        {
            sent = await Api.SendMessageAsync(grant, trimmed);
        }
        catch (Exception)
        {
            // Left in the box, so sending it again is one keystroke
            return;
        }

        // What is shown and relayed is the message the API returned, not the typed text.
        await AnnounceAsync(sent);
    }

    /// Take a screenshot of a share's latest frame. A share of someone else's
    /// may fall back on @backup for the picture
    public void TakeScreenshot(ScreenShare share, Func<Task<byte[]>> backup)
    {
        // Only one screenshot runs at a time. A request while one is in progress is dropped, not
        // queued.
        if (!IsInCall || Grant is not { } grant || Screenshots.IsWorking) return;

        bool own = share.ParticipantIdentity == grant.Identity;
        string participantName = Participants.FirstOrDefault(participant => participant.Id == grant.Identity)?.DisplayName;
        // Each fallback skips empty values. Only the local participant name is trimmed.
        string name = participantName is { Length: > 0 } ? participantName
                      : _room.LocalParticipant.Name?.Trim() is { Length: > 0 } displayName ? displayName
                      : grant.Identity is { Length: > 0 } identity ? identity
                      : Localization["common.someone"];

        string body = ScreenshotText.Body(
            Localization,
            share.ParticipantName,
            share.ScreenName,
            name);
        // Own shares get no backup, since their frame comes from OwnShareFrame wired below.
        _ = Run(() => Screenshots.TakeAsync(new ScreenshotTarget(share.Id, share.ParticipantIdentity, own, body, own ? null : backup)));
    }

    // WireScreenshots binds the coordinator's seams to this call
    private void WireScreenshots()
    {
        // A screenshot payload goes only to the one identity, on the topic Receive routes to
        // Screenshots.
        Screenshots.Send = (payload, identity) => _room.LocalParticipant.PublishAsync(
            payload.Encoded(), new DataPublishOptions([identity], "screenshot", Reliable: true));
        Screenshots.IsOwnShare = shareId => Sharing.Published.ContainsKey(shareId);
        // With no snapshot provider the frame is null rather than an exception.
        Screenshots.OwnShareFrame = shareId => Sharing.Snapshot is { } snapshot ? snapshot(shareId) : Task.FromResult<byte[]>(null);
        Screenshots.Stage = async (png, forIdentity) =>
        {
            // Grant is read when the call happens, not when wired, so a call left in between ends
            // in NotInACall.
            if (Grant is not { } grant) return await NotInACall<string>();

            var staged = await Api.StageScreenshotAsync(grant, png, ScreenshotText.FileName(_time.GetLocalNow().DateTime), forIdentity);
            return staged.Id;
        };
        Screenshots.Commit = (fileId, body) =>
        {
            if (Grant is not { } grant) return NotInACall<ChatMessage>();
            return Api.CommitScreenshotAsync(grant, fileId, body);
        };
        Screenshots.Announce = AnnounceAsync;
        Screenshots.OnFailed = () => OnAnnounce?.Invoke(Localization["room.stage.screenshotFailed"], AnnouncementPriority.Medium);
    }

    // The message is shown here first, then passed on to everyone else in
    // the call
    private async Task AnnounceAsync(ChatMessage sent)
    {
        // Appending comes first, so the message stays shown here whatever publishing does.
        Chat.Append(sent, fromChat: true, fromSelf: true);

        // This goes on the "chat" topic, which receivers decode in Receive.
        await Try(() => _room.LocalParticipant.PublishAsync(sent.EncodedForChannel(),
            new DataPublishOptions(Topic: "chat", Reliable: true)));
    }

    /// Share files with the call. Only in a call
    public void ShareFiles(IReadOnlyList<string> paths)
    {
        if (!IsInCall || Grant is not { } grant) return;
        // The identity is set on every call, so uploads are credited to the current grant even
        // after rejoining.
        Uploads.LocalIdentity = grant.Identity;
        Uploads.Enqueue(paths, false);
    }

    public void ShareDropped(IReadOnlyList<string> paths)
    {
        if (!IsInCall || Grant is not { } grant) return;
        Uploads.LocalIdentity = grant.Identity;
        Uploads.Enqueue(paths, FileUploadCoordinator.Routing.PicturesInline);
    }

    /// Let everyone in the call see these pictures, without anyone
    /// downloading them
    public void ShareImages(IReadOnlyList<string> paths)
    {
        if (!IsInCall || Grant is not { } grant) return;
        Uploads.LocalIdentity = grant.Identity;
        Uploads.Enqueue(paths, true);
    }

    private bool _googlePickerAvailable;

    public bool GooglePickerAvailable
    {
        get => _googlePickerAvailable;
        private set { SetProperty(ref _googlePickerAvailable, value); }
    }

    /// Show the Picker for @a title with @a url, and return what was chosen.
    /// Supplied by the platform, which owns the surface the Picker draws
    /// itself over - the session only knows how to build the URL
    public Func<string, string, Task<IReadOnlyList<GooglePick>>> OnOpenGooglePicker { get; set; }

    /// Turn Import from Google off until the check says it can run. Only
    /// members who may attach workspace files are checked
    private void RefreshGooglePickerAvailability()
    {
        // This starts out false, so the option stays off while the check runs. It stays off
        // entirely for members who may not attach workspace files.
        GooglePickerAvailable = false;
        if (!CanAttachWorkspaceFiles) return;

        _ = Run(CheckGooglePickerAvailabilityAsync);
    }

    /// Import from Google.
    ///
    /// Opens the Picker with a session the server hands out, and queues
    /// whatever was picked through the same uploader as a file dropped in.
    public async Task PickFromGoogleAsync(GoogleImportSource source, string title, string locale)
    {
        if (!IsInCall || !GooglePickerAvailable || OnOpenGooglePicker is not { } openPicker) return;

        GooglePickerSession session = null;
        try
        {
            session = await Api.GooglePickerSessionAsync();
        }
        catch (Exception)
        {
            // Nothing to open with
        }
        // A failed or empty session turns Import from Google off until the next availability
        // check.
        if (session == null)
        {
            GooglePickerAvailable = false;
            return;
        }

        // If any pair fails to encode, url is null and the picker is not opened.
        string url = Query(
            ("token", session.AccessToken),
            ("key", session.ApiKey),
            ("app", session.AppId),
            ("source", WireEnum.RawValue(source)),
            ("locale", locale),
            ("title", title)
        );
        if (url == null) return;

        var picks = await openPicker(url, title);
        // A cancelled or empty pick queues nothing.
        if (picks == null || picks.Count == 0) return;

        // Grant may be gone by the time the picker closes, which leaves the identity null.
        Uploads.LocalIdentity = Grant?.Identity;
        Uploads.EnqueueImport(picks, source);
    }

    // Query pairs, both sides percent-encoded, so a quote or an ampersand in a
    // value cannot reorder the query. Returns null rather than a partial query
    // when an encoding fails
    private static string Query(params (string Name, string Value)[] items)
    {
        var parts = new List<string>();
        foreach (var (name, value) in items)
        {
            string encodedName = PercentEncoding.Encode(name, QueryItemAllowed);
            // The value is not encoded when the name already failed. Either failing makes the
            // whole query null. An empty list of items gives an empty string, not null.
            string encodedValue = encodedName == null ? null : PercentEncoding.Encode(value, QueryItemAllowed);
            if (encodedValue == null) return null;

            parts.Add($"{encodedName}={encodedValue}");
        }
        return string.Join("&", parts);
    }

    /// Files already uploaded to the workspace that could be joined to this
    /// call. Search and paging are the API's - this only tells it which room
    /// the member is sitting in
    public async Task<Paginated<AttachableFile>> AttachableFilesAsync(string query, string cursor)
    {
        // With no grant this throws rather than return an empty page.
        if (Grant is not { } grant) throw new OperationCanceledException();
        return await Api.AttachableFilesAsync(grant.RoomId, query, cursor);
    }

    /// Join @a fileIds to this call. Each comes back as the message announcing
    /// it, so the same route is taken as for a file dropped in
    public async Task AttachWorkspaceFilesAsync(IReadOnlyList<string> fileIds)
    {
        if (!IsInCall || Grant is not { } grant || fileIds.Count == 0) return;
        // Messages are announced one at a time in the API's order. A failure part way leaves the
        // earlier ones announced.
        foreach (var message in await Api.AttachFilesAsync(grant.RoomId, fileIds))
        {
            await AnnounceAsync(message);
        }
    }

    /// Who to schedule as. Workspace, not room: a meeting is scheduled against
    /// the workspace
    public string MemberWorkspaceId => Grant?.MemberWorkspaceId;

    /// Build the model that talks to the service for this member's scheduled
    /// meetings; null without a workspace to schedule in
    public ScheduledMeetingsModel MakeScheduledMeetingsModel()
    {
        if (MemberWorkspaceId is not { } workspaceId) return null;
        return new ScheduledMeetingsModel(workspaceId, Api);
    }

    /// Ask the service to post a meeting card into the call, then show it
    /// and pass it on like any other message
    public async Task PostMeetingCardAsync(string meetingId)
    {
        if (!IsInCall || Grant is not { } grant) return;
        var card = await Api.PostMeetingCardAsync(grant.RoomId, meetingId);
        await AnnounceAsync(card);
    }

    /// Whether the service was configured to let members connect their Figma
    /// account at all
    public bool FigmaAvailable => Grant?.FigmaAvailable == true;

    /// Ask the service whether this member's Figma account is linked. Nothing
    /// is asked when the integration is not available
    public void RefreshFigmaStatus()
    {
        // Nothing is asked without a workspace either.
        if (!FigmaAvailable || MemberWorkspaceId == null) return;
        _ = Run(async () =>
        {
            try
            {
                var status = await IntegrationsAPI.FigmaStatusAsync(Api);
                // A null status keeps the last known one.
                if (status != null) FigmaStatus = status;
            }
            catch (Exception)
            {
                // Last known state stays on screen
            }
        });
    }

    /// Where to send someone to connect their Figma account.
    ///
    /// Null when the request did not reach the service - the caller should
    /// say nothing rather than open an address it never had
    public async Task<Uri> StartFigmaConnectAsync()
    {
        try
        {
            return await IntegrationsAPI.StartFigmaConnectAsync(Api);
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// Work out what a pasted Figma address refers to. A failure to reach the
    /// service is treated as this device being offline
    public async Task<ResolvedFigmaLink> ResolveFigmaLinkAsync(
        string url,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Any exception becomes Busy with the Unreachable reason.
        try { return await Api.ResolveFigmaLinkAsync(url); }
        catch (Exception)
        {
            return new ResolvedFigmaLink.Busy(FigmaBusyReason.Unreachable, null);
        }
    }

    /// Add already-resolved Figma addresses to the call and drop them into the
    /// transcript
    public async Task PostFigmaLinksAsync(IReadOnlyList<string> links, LinkLayout layout)
    {
        if (!IsInCall || Grant is not { } grant) return;
        try
        {
            var message = await Api.PostFigmaLinksAsync(grant.RoomId, links, layout);
            await AnnounceAsync(message);
        }
        catch (APIError error) when (error.Status == 409)
        {
            // The account was disconnected since the last look - ask again
            RefreshFigmaStatus();
            throw;
        }
    }

    /// Pull a fresh preview for one attachment of a message we already hold.
    /// The whole message comes back and replaces the one shown
    public async Task RefreshLinkPreviewAsync(string messageId, string previewId)
    {
        var message = await Api.RefreshLinkPreviewAsync(messageId, previewId);
        Chat.Update(message);
    }

    /// Fetch @a messageId again after it was edited. With the chat socket
    /// carrying updates this is left to the socket
    private void RefetchUpdatedMessage(string messageId)
    {
        // When the socket carries updates, fetching here as well would apply the edit twice.
        if (Grant is not { } grant || SocketCarriesChatUpdates()) return;
        _ = Run(async () =>
        {
            ChatMessage message;
            // If the fetch fails, the old copy stays on screen.
            try { message = await Api.FetchMessageAsync(grant, messageId); }
            catch (Exception) { return; }
            Chat.Update(message);
        });
    }

    /// Where a downloaded file is revealed, for a window to open it in the
    /// file manager
    public Action<string> RevealFile { get; set; }

    /// Save the .ics that @a card points at under Downloads, then reveal it
    public async Task DownloadMeetingIcsAsync(MeetingCard card)
    {
        if (Grant is not { } grant) return;

        byte[] data = await Api.MeetingCardIcsAsync(grant, card.Id);
        // UniqueUrl picks an unused name. The bytes go to a .partial file first and are then
        // moved, so the final name never holds half a file.
        string destination = DownloadsFolder.UniqueUrl(
            DownloadsFolder.Url, DownloadsFolder.SafeFileName(MeetingIcs.Filename(card.Name)));
        string temporary = destination + ".partial";
        await File.WriteAllBytesAsync(temporary, data);
        File.Move(temporary, destination, overwrite: true);
        // The file is marked only after the move, so the mark lands on the final name.
        ZoneIdentifierMark.Instance.Mark(destination, Api.Api.BaseUrl);
        RevealFile?.Invoke(destination);
    }

    public void NoteLocalTyping()
    {
        DateTimeOffset now = _time.GetUtcNow();
        // At most one typing event goes out per 3 seconds. Typing at 0 s, 2 s and 3.5 s sends at 0
        // and 3.5. A gap of exactly 3 s is still suppressed.
        if ((now - _lastTypingSentAt).TotalSeconds <= 3) return;
        _lastTypingSentAt = now;
        OnTypingLocally?.Invoke();
    }

    public async Task LoadChatHistoryAsync()
    {
        if (Grant is not { } grant) return;
        try
        {
            // Only the latest 50 are merged. If loading fails, the chat keeps what it already
            // holds.
            Chat.Merge(await Api.ListMessagesAsync(grant, 50));
        }
        catch (Exception error)
        {
            App.Log.Call("chat history did not load: " + error.Message);
        }
    }

    // Handles the relayed data the SDK emits. Each topic goes to its own
    // decoder, so a frame on one channel is never read as another's
    private void Receive(byte[] data, string topic, string identity)
    {
        // An edited message is only fetched again for a frame that has no
        // participant identity behind it
        if (topic == "chat-update")
        {
            // A chat-update frame whose message id does not decode is dropped.
            if (identity is not null || ChatUpdateFrame.MessageId(data) is not { } messageId) return;
            RefetchUpdatedMessage(messageId);
            return;
        }

        // Everything below decodes someone's frame, so without an identity
        // there is nobody to take one from
        if (identity is null) return;

        switch (topic)
        {
            case "chat":
                if (ChatMessage.Decode(data, identity) is { } message)
                {
                    Chat.Append(message, fromChat: false, fromSelf: true);
                }
                return;

            case "drawing":
                if (DrawingPayload.Decode(data) is { } drawing)
                {
                    Strokes.Apply(drawing, identity, Grant?.Identity);
                    // Strokes are applied before DrawingFrame is raised, so subscribers see the
                    // updated strokes.
                    DrawingFrame?.Invoke(drawing, identity);
                }
                return;

            case "screenshot":
                if (ScreenshotPayload.Decode(data) is { } shot)
                {
                    Screenshots.Receive(shot, identity);
                }
                return;

            case "smart-room-audio":
                if (SmartRoomAudioPayload.Decode(data) is not { } proximity) return;

                // Who is in the same room is recorded here, before the audio
                // coordinator acts on the frame
                if (proximity is SmartRoomAudioPayload.CoLocationPing ping) RoomPresence.Record(ping.CoLocatedWith, identity);
                SmartRoomAudio.Receive(proximity, identity);
                return;

            // Presence frames - hands, reactions and spoken phrases - go out
            // with no topic
            case "":
                if (PresencePayload.Decode(data) is not { } presence) return;

                if (presence is PresencePayload.SpokenPhrase phrase)
                {
                    // A phrase from someone else plays at the volume set for that person. At 0 or
                    // below it is not played at all. Hands and reactions are applied regardless of
                    // volume.
                    double level = Volume(identity);
                    if (level <= 0) return;
                    PhrasePlayer.Play(phrase.Phrase, phrase.Language, phrase.Voice, identity, level);
                }
                else
                {
                    Presence.Apply(presence, identity);
                }
                return;
        }
    }

    /// Pick a speaker and apply it to playback now, not at next connect
    public void SelectSpeaker(string id)
    {
        // The id is saved before it is applied, so the apply step reads the new choice.
        DeviceSettings.SpeakerId = id;
        ApplySelectedOutputDevice();

        // The idle track follows the output whether or not anyone is in a
        // call
        IdleMusic.RefreshOutput();

        if (IsInCall) PushLocalOutput();
    }

    /// Called when a capture or playback device stops while in use, with the
    /// id that stopped
    public void NoteDeviceLost(DeviceKind kind, string deviceId)
    {
        Hop(() =>
        {
            if (kind == DeviceKind.Camera)
            {
                NoteCameraStopped(deviceId);
                return;
            }

            // Only one that is still the chosen one - an id the member moved away from has nothing to fix here
            if (DeviceSettings.Selection(kind) != deviceId) return;

            // The choice is forgotten so the next open goes straight to the OS default, and the member is told
            App.Log.Call(WireEnum.RawValue(kind) + ": the chosen one stopped and would not open again, the default is used");
            DeviceSettings.ClearSelection(kind, deviceId);
            // Outside a call the choice is cleared without telling the member.
            if (!IsInCall) return;

            DeviceNotice = Localization.Format(
                "room.deviceNotice.switchedToDefault",
                [Localization[DeviceKinds.NameKey(kind)]]);
            // Camera was handled above, so any kind that is not a microphone is treated as output
            // here.
            if (kind == DeviceKind.Microphone)
            {
                ApplySelectedInputDevice();
            }
            else
            {
                ApplySelectedOutputDevice();

                // The idle track is its own player on the same device
                IdleMusic.RefreshOutput();
                PushLocalOutput();
            }
        });
    }

    // A stopped camera is switched to the default only once it is gone from
    // the list; one still listed is left to resume on its own
    private void NoteCameraStopped(string stoppedId)
    {
        // Listing again here is what offers a camera plugged in since the
        // last look
        string chosen = DeviceSettings.CameraId;
        Devices.Refresh();

        // Outside a call only the device list is refreshed.
        if (!IsInCall) return;

        if (chosen is null)
        {
            NoteDefaultCameraStopped(stoppedId);
            return;
        }

        if (DeviceSettings.CameraId != chosen) return; // the member has moved on since

        if (IsSelectionGone(DeviceKind.Camera))
        {
            // The switch runs in the background; SwitchLostCameraToDefaultAsync checks the choice
            // again when it starts.
            _ = Run(() => SwitchLostCameraToDefaultAsync(chosen));
        }
        else
        {
            App.Log.Call("camera: the chosen one stopped but is still listed, left as it is");
        }
    }

    private async Task SwitchLostCameraToDefaultAsync(string chosen)
    {
        // This is checked again because the selection may have changed between queuing this task
        // and running it.
        if (DeviceSettings.CameraId != chosen) return;

        // With no camera left to fall back on, the choice is forgotten and the
        // camera turned off
        if (Devices.Ids(DeviceKind.Camera).Count == 0)
        {
            DeviceSettings.ClearSelection(DeviceKind.Camera, chosen);
            await DropGoneCameraAsync("the chosen one");
            return;
        }

        App.Log.Call("camera: the chosen one is gone, the default is used");
        DeviceSettings.ClearSelection(DeviceKind.Camera, chosen);
        string notice = DeviceNotice = Localization.Format(
            "room.deviceNotice.switchedToDefault",
            [Localization[DeviceKinds.NameKey(DeviceKind.Camera)]]);

        // This is read before the unpublish below, so the check after it reflects whether the
        // camera was on when it was lost.
        bool wasOn = IsCameraEnabled;
        ILocalTrackPublication publication = LocalCameraPublication;
        if (publication is not null)
        {
            // The lost track is unpublished whether or not the camera was on.
            await Try(() => _room.LocalParticipant.UnpublishAsync(publication));
        }

        // Only open one again when the member had it on, and a camera the OS
        // refuses leaves them off
        if (wasOn)
        {
            try
            {
                await PublishNewCameraTrackAsync();
                App.Log.Call("camera: the default one is open");
            }
            catch (Exception error)
            {
                App.Log.Call("camera: the default one failed to open: " + App.Log.Describe(error));
                // A failed open replaces the switched-to-default notice with a could-not-open one.
                DeviceNotice = Localization.Format(
                    "room.deviceNotice.couldNotOpen",
                    [Localization[DeviceKinds.NameKey(DeviceKind.Camera)]]);
            }
        }

        Refresh();
    }

    // Without an id there is nothing to watch for in the list, so the stop
    // is only logged
    private void NoteDefaultCameraStopped(string stoppedId)
    {
        // An empty id is only logged, and nothing is recorded.
        if (stoppedId.Length == 0)
        {
            App.Log.Call("camera: the default one stopped");
            return;
        }

        // The stopped id and the track published at that moment are kept together. A later check
        // can then tell whether the member has changed the track since.
        _stoppedDefaultCamera = (stoppedId, LocalCameraPublication?.Track);
        // The list may already lack the stopped id, so this check runs at once.
        if (ReopenOnNewDefaultCameraIfGone()) return;

        // Left to the camera's own resume - a capture whose id is still
        // listed may come back
        App.Log.Call("camera: the default one stopped but is still listed, left as it is");
    }

    // Switch to the new default camera once the one that stopped is no longer
    // listed. Returns false while it is still there, or when the member has
    // since picked a camera or the published track has changed
    private bool ReopenOnNewDefaultCameraIfGone()
    {
        if (_stoppedDefaultCamera is not { } stopped) return false;
        var (stoppedId, track) = stopped;

        // A camera picked or a track changed in between is the member's own
        // doing, and no reason to switch their lens
        if (DeviceSettings.CameraId is not null
            || !ReferenceEquals(LocalCameraPublication?.Track, track))
        {
            _stoppedDefaultCamera = null;
            return false;
        }

        var listed = Devices.Ids(DeviceKind.Camera);
        // Device ids are matched without regard to case.
        if (listed.Contains(stoppedId, StringComparer.OrdinalIgnoreCase)) return false;

        _stoppedDefaultCamera = null;
        // When no camera is listed the camera is dropped. Otherwise it reopens on the new default.
        if (listed.Count == 0) _ = Run(() => DropGoneCameraAsync("the default one"));
        else _ = Run(ReopenOnNewDefaultCameraAsync);
        // True means the stop was handled. Only while the stopped id is still listed does the
        // record survive this call.
        return true;
    }

    // Turn the camera off when the OS no longer lists any camera to fall
    // back on
    private async Task DropGoneCameraAsync(string which)
    {
        App.Log.Call("camera: " + which + " is gone and no other camera is listed, turned off");
        ILocalTrackPublication publication = LocalCameraPublication;
        if (publication is not null)
        {
            await Try(() => _room.LocalParticipant.UnpublishAsync(publication));
        }
        Refresh();
    }
}
