/*
 * Builds a call session by wiring its stores, sound players, LiveKit room and upload/download
 * providers around a shared time source and the API client, and holds the smart room audio and
 * screen-share sound logic. Providers and publish hooks read Grant at the moment they run, so they
 * answer with a "Not in a call" error until a grant exists. Smart room audio is started per local
 * identity and restarted when preferences change during a call. Screen-share audio meters are
 * attached to remote tracks, and their heard callbacks keep a share id in SoundingShareIds until
 * its hold timer runs out.
 */
using System.Globalization;
using System.Threading;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Sharing;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.Core.Devices;

namespace Taltenor.Core.CallKitCore;

/// The call in its running state: the connection, the mesh, and every feature that works while a
/// call is going. Observable so screens bind to it directly; services are local and call-scoped.
/// Main-thread only.
public sealed partial class CallSession : ObservableObject, IDrawingPublisher {
    private State _state = State.IdleValue;
    private IReadOnlyList<CallParticipant> _participants = [];
    private IReadOnlyList<ScreenShare> _screenShares = [];
    private Dictionary<string, double> _volumesBeforeDeafen = new(StringComparer.Ordinal);
    private Dictionary<string, double> _volumes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _muteForAllInFlight = new(StringComparer.Ordinal);
    private readonly Dictionary<string, CancellationTokenSource> _mutedForAllClears = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> _mutedForAllClearFailedAt = new(StringComparer.Ordinal);
    private readonly HashSet<string> _locallyHiddenVideo = new(StringComparer.Ordinal);
    private Dictionary<string, ParticipantMetadata> _metadataCache = new(StringComparer.Ordinal);
    private ShareViewChoice _shareViewChoice = new();
    private IReadOnlySet<string> _soundingShareIds = new HashSet<string>(StringComparer.Ordinal);
    private RecordingConsentState _recordingConsent = RecordingConsentState.Initial;
    private readonly HashSet<string> _recordingPromptHolders = new(StringComparer.Ordinal);
    /// <summary>
    /// Both inputs default to on.
    /// </summary>
    private (bool Microphone, bool Camera) _pendingInputs = (true, true);

    public ScreenSharePublisher Sharing { get; } = new();
    public DropTargetState DropTargets { get; } = new();
    public FileDownloader Downloads { get; } = new(null, null);
    public ChatImageStore ChatImages { get; } = new(null);
    public LinkPreviewImageStore LinkPreviewImages { get; } = new(null);
    public Func<bool> SocketCarriesChatUpdates { get; set; } = () => false;
    public Func<bool> HasAccount { get; set; } = () => true;
    private DateTimeOffset _lastTypingSentAt = DateTimeOffset.MinValue;
    public Localization Localization { get; set; } = new(null);
    public Func<(AppLanguage Language, Gender Gender)> PhraseVoice { get; set; } =
        () => (AppLanguage.En, Gender.Male);
    public Func<bool> IsIdleMusicEnabled { get; set; } = () => true;
    private SmartRoomAudioPreferences _smartRoomAudioPreferences = new();
    public SmartRoomAudioCoordinator SmartRoomAudio { get; }
    /// <summary>
    /// Preferences are always stored, even outside a call, so a later start uses them. A restart
    /// happens only in a call with a known identity, and only when the preferences differ or the
    /// last start was for another identity. For example, reapplying identical preferences after
    /// rejoining under a new identity still restarts.
    /// </summary>
    public void ApplySmartRoomAudio(SmartRoomAudioPreferences preferences) {
        var changed = preferences != _smartRoomAudioPreferences;
        _smartRoomAudioPreferences = preferences;
        if (changed) Log.Audio("preferences applied: " + Describe(preferences));
        if (IsInCall is false || Grant?.Identity is not { } identity) return;
        if (!changed && _smartRoomAudioStartedFor == identity) return;
        StartSmartRoomAudio(identity);
    }

    /// <summary>
    /// The threshold uses the invariant culture and up to three decimals, so 0.75 reads "threshold
    /// 0.75" and 0.12345 reads "threshold 0.123" whatever the user's locale.
    /// </summary>
    internal static string Describe(SmartRoomAudioPreferences preferences) => string.Join(", ",
        preferences.Enabled ? "on" : "off",
        "ultrasonic " + (preferences.UltrasonicEnabled ? "on" : "off"),
        "fingerprint " + (preferences.FingerprintEnabled ? "on" : "off"),
        "output " + PreferenceEnums.RawValue(preferences.OutputDeviceMode),
        "forced room " + (preferences.ForceRoomMode ? "on" : "off"),
        $"token every {preferences.TokenBroadcastIntervalMs} ms",
        $"fingerprint every {preferences.FingerprintIntervalMs} ms",
        string.Create(CultureInfo.InvariantCulture, $"threshold {preferences.FingerprintCorrelationThreshold:0.###}") );

    private readonly RoomMicGate _micGate = new();
    /// <summary>
    /// Keyed by track object identity through ReferenceEqualityComparer, not by any equality the
    /// track type defines.
    /// </summary>
    private Dictionary<IRemoteAudioTrack, bool> _meteredTracks = new(ReferenceEqualityComparer.Instance);
    private Dictionary<IRemoteAudioTrack, ShareSoundMeter> _shareSoundMeters = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, ITimer> _shareSoundHolds = new(StringComparer.Ordinal);
    public CameraEffectsPreferences PendingCameraEffects { get; private set; } = new();
    private BubbleShotState _bubbleShot = new BubbleShotState.Idle();
    private double _scale = 1d;
    private IReadOnlyList<RoomEvent> _roomEvents = [];
    private IReadOnlyDictionary<string, IReadOnlyList<string>> _groupsById =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal);
    private IReadOnlyDictionary<string, int> _countsById = new Dictionary<string, int>(StringComparer.Ordinal);
    private PollVoteBook _pollVoteBook = new();
    private TimerCues _timerCues = new();
    private RosterMeta _rosterMeta = RosterMeta.None;
    private RosterTrack _rosterTrack = RosterTrack.Initial;
    /// The meeting's knock requests, every participant's.
    public KnockRequests Knocks { get; } = new();

    public CallSession(WorkspacesAPI api, DeviceCatalog? devices = null,
                        DeviceSettings? settings = null,
                        SmartRoomAudioCoordinator? smartRoomAudio = null,
                        ILiveKit? liveKit = null, TimeProvider? time = null,
                        ISoundLibrary? sounds = null, IRemoteTracks? idleMusicTracks = null,
                        ICameraEffects? cameraEffects = null, IBrandingImages? brandingImages = null,
                        ICameraFrameCapture? frameCapture = null,
                        Func<double>? random = null) {
        // The time source is set first because the stores, players and meters built below all take
        // it.
        _time = time ?? TimeProvider.System;
        // Captures the constructing thread's synchronization context, which may be null if none is
        // installed.
        _ui = SynchronizationContext.Current;
        _random = random ?? Random.Shared.NextDouble;
        Api = api;
        // The LiveKit instance must exist before Devices, which queries its AudioManager, and
        // before the room is created.
        _liveKit = liveKit ?? new DisconnectedLiveKit();
        SmartRoomAudio = smartRoomAudio ?? DefaultSmartRoomAudio(_time);
        Devices = devices ?? new(new AudioManagerDeviceQuery(_liveKit.AudioManager));
        DeviceSettings = settings ?? new(null);
        Devices.PropertyChanged += OnDeviceListChanged;
        _cameraEffects = cameraEffects ?? NoCallMedia.Instance;
        _brandingImages = brandingImages ?? NoCallMedia.Instance;
        _frameCapture = frameCapture ?? NoCallMedia.Instance;
        Strokes = new StrokeStore(_time);
        Presence = new CallPresenceStore(_time);
        RoomPresence = new RoomPresenceBook(_time);
        Chat = new ChatLog(_time);
        Uploads = new FileUploadCoordinator(null, _time);
        PhrasePlayer = new PhrasePlayer(sounds);
        IdleMusic = new IdleMusicPlayer(sounds, _time, idleMusicTracks);
        TimerChime = new CallChime("timer-chime", sounds);
        KnockChime = new CallChime("knock", sounds);
        ChatChime = new CallChime("chat-message", sounds);
        ConsentChime = new CallChime("consent-prompt", sounds);
        Sounds = new CallSounds(sounds);
        _farEndMeter = new FarEndMeter(_time);
        // The room is created from RoomOptions and given the delegate bridge before FollowStores
        // runs.
        _room = _liveKit.CreateRoom(RoomOptions);
        _delegateBridge = new RoomDelegateBridge(this);
        _room.Add(_delegateBridge);
        FollowStores();
        PhrasePlayer.OutputDeviceUID = SoundOutputId;
        IdleMusic.OutputDeviceUID = SoundOutputId;
        TimerChime.OutputDeviceUid = SoundOutputId;
        KnockChime.OutputDeviceUid = SoundOutputId;
        ChatChime.OutputDeviceUid = SoundOutputId;
        ConsentChime.OutputDeviceUid = SoundOutputId;
        Sounds.OutputDeviceUid = SoundOutputId;
        // The chime is skipped while deafened, but the unread callback still fires.
        Chat.OnUnread = message => {
            if (!IsDeafened) ChatChime.Play();
            OnChatUnread?.Invoke(message);
        };
        // Far-end speech goes only to co-located identities, sorted ordinally, and is dropped when
        // there are none. Every other payload is published with an empty destination list.
        SmartRoomAudio.OnPublish = (payload, reliable) => {
            IReadOnlyList<string> destinations = [];
            if (payload is SmartRoomAudioPayload.FarEndSpeech) {
                destinations = SmartRoomAudio.CoLocated.OrderBy(identity => identity, StringComparer.Ordinal).ToList();
                if (destinations.Count == 0) return;
            }
            Run(() => _room.LocalParticipant.PublishAsync(payload.Encoded(_time.GetUtcNow()),
                new DataPublishOptions(destinations, "smart-room-audio", reliable)));
        };
        // The far-end meter callback is routed through Hop rather than calling the coordinator
        // directly.
        _farEndMeter.OnHeard = () => Hop(() => SmartRoomAudio.NoteFarEndHeard());
        SmartRoomAudio.OnApply = action => Run(() => ApplyRoomAudioAsync(action));
        // Each provider checks Grant when invoked, not at construction, so this one wiring serves
        // every join; without a grant the task faults with APIError(0, "Not in a call").
        Uploads.Uploader = (file, progress, cancellation) =>
            Grant is { } credentials ? Api.UploadFileAsync(credentials, file, progress, cancellation) : NotInACall<ChatMessage>();
        // The importer needs only the grant's room id, not the whole grant.
        Uploads.Importer = (fileId, progress, cancellation) =>
            Grant?.RoomId is { } roomId ? Api.ImportGoogleFileAsync(roomId, fileId, progress, cancellation) : NotInACall<ChatMessage>();
        Uploads.Stager = (file, progress, cancellation) =>
            Grant is { } credentials ? Api.StagePictureAsync(credentials, file, progress, cancellation) : NotInACall<ChatAttachment>();
        Uploads.Committer = fileIds =>
            Grant is { } credentials ? Api.CommitGalleryAsync(credentials, fileIds) : NotInACall<ChatMessage>();
        Uploads.OnSent = AnnounceAsync;
        Screenshots = new ScreenshotCoordinator(_time, null);
        WireScreenshots();
        Downloads.LinkProvider = attachment =>
            Grant is { } credentials ? Api.DownloadLinkAsync(credentials, attachment.Id) : NotInACall<FileDownloadLink>();
        ChatImages.LinkProvider = (attachment, _) =>
            Grant is { } credentials ? Api.ViewLinkAsync(credentials, attachment.Id) : NotInACall<FileDownloadLink>();
        LinkPreviewImages.LinkProvider = (previewId, _) =>
            Grant is { } credentials ? Api.LinkPreviewViewLinkAsync(credentials, previewId) : NotInACall<FileDownloadLink>();
    }

    /// <summary>
    /// Declared to return a coordinator but always throws, so constructing without a smartRoomAudio
    /// argument fails with ArgumentNullException.
    /// </summary>
    private static SmartRoomAudioCoordinator DefaultSmartRoomAudio(TimeProvider time) =>
        throw new ArgumentNullException("smartRoomAudio",
            $"Release builds pass a {nameof(SmartRoomAudioCoordinator)} built on the device's ears " +
            "(Taltenor.Media).");

    private static Task<T> NotInACall<T>() =>
        Task.FromException<T>(new APIClient.APIError(0, "Not in a call"));

    /// <summary>
    /// The identity is recorded first so ApplySmartRoomAudio can tell whether a start for this
    /// identity has already happened.
    /// </summary>
    private void StartSmartRoomAudio(string localIdentity) {
        _smartRoomAudioStartedFor = localIdentity;
        Log.Audio(_smartRoomAudioPreferences.Enabled
            ? "smart room audio started for this meeting"
            : "smart room audio is switched off for this account");
        // The mic gate is installed as the capture post-processing delegate and reset before the
        // coordinator starts, so the gate does not carry state from an earlier start.
        _liveKit.AudioManager.CapturePostProcessingDelegate = _micGate;
        _micGate.Reset();
        // The network group id comes from the local participant's parsed metadata and is null when
        // parsing gives nothing.
        SmartRoomAudio.Start(localIdentity,
            ParticipantMetadata.Parse(_room.LocalParticipant.Metadata)?.NetworkGroupId,
            _smartRoomAudioPreferences);
        // Output kind and roster are pushed right after Start so the coordinator has both from the
        // outset.
        PushLocalOutput();
        PushRosterToSmartRoomAudio();
    }

    private OutputDeviceKind CurrentOutputKind() =>
        OutputDeviceKinds.Resolve(_smartRoomAudioPreferences.OutputDeviceMode,
            Devices.Speakers, DeviceSettings.SpeakerId);

    /// <summary>
    /// The log line is written only when the resolved kind changes, but the kind is passed to the
    /// coordinator on every call.
    /// </summary>
    private void PushLocalOutput() {
        var kind = CurrentOutputKind();
        if (kind != _loggedOutputKind) {
            _loggedOutputKind = kind;
            Log.Audio($"our output is {OutputDeviceKinds.RawValue(kind)} ({PreferenceEnums.RawValue(_smartRoomAudioPreferences.OutputDeviceMode)})");
        }
        SmartRoomAudio.UpdateLocalOutput(kind);
    }

    /// <summary>
    /// Reconciles attached meters with the current rooms' screen-share audio in three passes: map
    /// tracks to share ids, keep or detach existing meters, then attach meters to newly seen
    /// tracks.
    /// </summary>
    private void MeterShareSound() {
        var announced = new Dictionary<IRemoteAudioTrack, string>(ReferenceEqualityComparer.Instance);
        foreach (var participant in _room.RemoteParticipants) {
            // A participant's audio can be matched to a share only if that participant publishes
            // screen-share video, so participants without one are skipped.
            var shares = participant.VideoTracks
                .Where(publication => publication.Source == TrackSource.ScreenShareVideo)
                .Select(publication => (publication.Sid, publication.Name))
                .ToList();
            if (shares.Count == 0) continue;
            foreach (var publication in participant.AudioTracks
                .Where(publication => publication.Source == TrackSource.ScreenShareAudio)) {
                if (publication.Track is not IRemoteAudioTrack track) continue;
                // Tracks whose audio name maps to no share id get no meter.
                if (ShareName.ShareIdForAudioName(publication.Name, shares) is { } shareId)
                    announced[track] = shareId;
            }
        }
        var existing = new Dictionary<IRemoteAudioTrack, ShareSoundMeter>(ReferenceEqualityComparer.Instance);
        // A meter survives only if its track still maps to the same share id. A track that now
        // maps to a different share loses its old meter here and gets a new one in the next loop.
        foreach (var (track, meter) in _shareSoundMeters) {
            if (announced.TryGetValue(track, out var name) && name == meter.ShareId) existing[track] = meter;
            else track.Remove(meter);
        }
        foreach (var (track, shareId) in announced)
            if (!existing.ContainsKey(track)) {
                var meter = new ShareSoundMeter(shareId, _time) { OnHeard = heard => Hop(() => HeardShareSound(heard)) };
                track.Add(meter);
                existing[track] = meter;
            }
        _shareSoundMeters = existing;
        // Drops sounding ids for shares no longer in ScreenShares. The set is replaced only when
        // it holds such an id.
        var usIds = ScreenShares.Select(share => share.Id).ToHashSet(StringComparer.Ordinal);
        if (!SoundingShareIds.IsSubsetOf(usIds))
            SoundingShareIds = SoundingShareIds.Where(usIds.Contains).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Detaches every meter and cancels every pending hold. The sounding set is replaced only if it
    /// was non-empty.
    /// </summary>
    private void StopMeteringShareSound() {
        foreach (var (track, meter) in _shareSoundMeters) track.Remove(meter);
        _shareSoundMeters = new(ReferenceEqualityComparer.Instance);
        foreach (var hold in _shareSoundHolds.Values) hold.Dispose();
        _shareSoundHolds.Clear();
        if (SoundingShareIds.Count > 0) SoundingShareIds = new HashSet<string>(StringComparer.Ordinal);
    }

    /// <summary>
    /// Sound for a share not in ScreenShares is ignored.
    /// </summary>
    private void HeardShareSound(string shareId) {
        if (!ScreenShares.Any(share => share.Id == shareId)) return;
        // A new set is built rather than adding to the existing one, so SoundingShareIds gets a
        // new instance.
        if (!SoundingShareIds.Contains(shareId))
            SoundingShareIds = new HashSet<string>(SoundingShareIds, StringComparer.Ordinal) { shareId };
        // Disposing the previous hold means each heard sound restarts the countdown; the id stays
        // sounding until ShareSoundHold passes with no further sound.
        if (_shareSoundHolds.Remove(shareId, out var old)) old.Dispose();
        // Declared before assignment so the timer callback can compare itself against the stored
        // hold.
        ITimer? hold = null;
        hold = _time.CreateTimer(_ => Hop(() => {
            // A callback from a hold that has since been replaced or removed finds a different or
            // missing entry and does nothing.
            if (!_shareSoundHolds.TryGetValue(shareId, out var current) || !ReferenceEquals(current, hold)) return;
            _shareSoundHolds.Remove(shareId);
            current.Dispose();
            if (SoundingShareIds.Contains(shareId))
                SoundingShareIds = SoundingShareIds.Where(id => id != shareId).ToHashSet(StringComparer.Ordinal);
        }), null, ShareSoundHold, Timeout.InfiniteTimeSpan);
        _shareSoundHolds[shareId] = hold;
    }
}
