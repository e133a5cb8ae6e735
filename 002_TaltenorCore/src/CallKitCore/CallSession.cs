/*
 * Holds the observable state of a live call: private backing fields for call, recording, consent,
 * lock, chat, poll, timer and audio status, plus the public properties the UI binds to. Settable
 * properties go through SetProperty, and those that feed computed values then hand Derived the
 * names of the computed properties that read them, such as FloatingTiles, CallTiles and
 * ShowsShareStage, so one input change refreshes every view built from it. Many read-only
 * properties are worked out from Grant on each read and fall back to false or null while no grant
 * is held. The Participants and ScreenShares lists are replaced whole through their setters rather
 * than edited in place.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.Settings;
using Taltenor.Core.Sharing;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.Core.Windows;
using System.Collections.Concurrent;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The brains behind a live workspace call: the camera/microphone/deafen
/// state, recording, chat, screenshots, and the people in the room.
/// </summary>
public sealed partial class CallSession : ObservableObject, IDrawingPublisher
{
    private readonly TimeProvider _time;
    private readonly SynchronizationContext _ui;
    private readonly ILiveKit _liveKit;
    private readonly ILiveKitRoom _room;
    private readonly ICameraEffects _cameraEffects;
    private readonly IBrandingImages _brandingImages;
    private readonly ICameraFrameCapture _frameCapture;
    private readonly Func<double> _random;
    private readonly RoomDelegateBridge _delegateBridge;
    private bool _isDeafened;
    private bool _microphoneWasEnabledBeforeDeafen;
    private ParticipantMenuModel _pendingRemoval;
    private string? _pinnedShareId;
    private LiveKitGrant? _grant;
    private bool _isRecording;
    private bool _isRecordingAuto;
    private RecordingPrompt? _currentRecordingPrompt;
    private RecordingPromptClock? _recordingPromptClock;
    private RecordingAnnouncement _recordingAnnouncement;
    private RecordingConsentAnswer? _recordingConsentAnswer;
    private bool _hasAskedAboutRecording;
    private CancellationTokenSource? _recordingAskTask;
    private CancellationTokenSource? _recordingPromptTimeout;
    private DateTimeOffset? _recordingStartedAt;
    private RecordingBlock _recordingBlock;
    private bool _isRecordingDialogOpen;
    private string? _recordingRoomName;
    private bool _isSchedulingFromChat;
    private ScheduledMeetingsModel? _chatMeetings;
    private bool _hasReadRecordingFlag;
    private bool _isCallLocked;
    private string? _lockedByName;
    private bool _isChangingLock;
    private bool _isChatRequested;
    private ChatHandOff _chatHandOff;
    private bool _isFloatingLocked;
    private string? _localAvatarKey;
    private bool _isMicrophoneEnabled;
    private bool _isCameraEnabled;

    /// <summary>Which inputs the next connect starts with:
    /// <c>(microphone on?, camera on?)</c>.</summary>
    private (bool Microphone, bool Camera)? _inputsBeforeDrop;

    /// <summary>
    /// The null! initializer only silences the nullable check; reading this before it is assigned
    /// yields null.
    /// </summary>
    private JoinInputWarmup _joinWarmup = null!;

    private CancellationTokenSource? _roomPresenceSweep;

    private Taltenor.Core.Settings.FigmaStatus _figmaStatus;
    private string? _deviceNotice;
    private bool _isChangingRecording;
    private bool _isRejoining;
    private bool _isLeaving;

    /// <summary>Why the in-flight disconnect is happening.</summary>
    private CallEndReason _pendingDisconnectReason;

    private string? _lastRequestedRoomId;

    private CancellationTokenSource? _knockLoop;

    private CancellationTokenSource? _rejoinLoop;

    private CancellationTokenSource? _idleMusicTask;

    private bool _isWaitingForIdleMusic;

    private bool _isConsentOpenByItself;
    private UiTimer? _consentChimeTask;
    private bool _isApplyingRoomAudio;

    private string? _smartRoomAudioStartedFor;

    private OutputDeviceKind? _loggedOutputKind;
    private readonly FarEndMeter _farEndMeter;

    private RoomAudioAction? _loggedRoomAudio;
    private string? _transientLabel;
    private UiTimer? _transientLabelTask;

    /// <summary>
    /// The artwork currently painted behind the workspace tiles.
    /// </summary>
    private object? _workspaceBackgroundImage;
    private bool _isTakingShot;
    private CancellationTokenSource? _shotTask;
    private bool _isCameraSwitching;
    private double? _cameraZoom;
    private bool _isEarsMode;
    private (string, ITrack)? _stoppedDefaultCamera;
    private string? _earsMicrophoneId;
    private string? _earsSpeakerId;
    private double _earsVolume;
    private string? _activePollId;
    private bool _isPollOpen;
    private bool _hasVoted;
    private bool _isShowingPollResults;
    private CancellationTokenSource? _pollRecheckTask;
    private bool _isEndingPoll;
    private bool _isTimerRunning;
    private CancellationTokenSource? _timerCuesTask;
    private UiTimer? _eventsNoticeTask;
    private bool _isControllingTimer;
    private RosterEvent _lastRosterEvent;
    private DateTimeOffset? _lastRosterEventAt;
    private string? _rosterCueSaid;
    private CancellationTokenSource? _rosterTask;
    private double? _rosterCueVolume;

    public State CurrentState
    {
        get => _state;
        // Derived runs only when SetProperty reports a real change, so setting the same state
        // twice refreshes nothing downstream.
        private set
        {
            if (SetProperty(ref _state, value))
                Derived(DependsOnState);
        }
    }

    public Action<State>? OnStateChange { get; set; }

    public IReadOnlyList<CallParticipant> Participants
    {
        get => _participants;
        // There is no equality check here: every assignment raises Participants and its
        // dependents, even when the new list holds the same people.
        private set
        {
            _participants = value;
            OnPropertyChanged(nameof(Participants));
            Derived(DependsOnParticipants);
        }
    }

    public IReadOnlyList<ScreenShare> ScreenShares
    {
        get => _screenShares;
        // Like Participants, this always notifies. The four names passed to Derived are the
        // computed properties that read ScreenShares, so dropping one would leave that view stale
        // after a share starts or stops.
        private set
        {
            _screenShares = value;
            OnPropertyChanged(nameof(ScreenShares));
            Derived(new[] { nameof(FloatingTiles), nameof(PinnedShareIndex), nameof(CallTiles), nameof(ShowsShareStage) });
        }
    }

    /// <summary>
    /// This is rebuilt on every read and has no backing field. While IsFloatingLocked is true, the
    /// share link is left out by passing null instead of ShareLinkUrl.
    /// </summary>
    public IReadOnlyList<FloatingTileItem> FloatingTiles
        => FloatingTileItem.Row(Participants, ScreenShares, IsFloatingLocked ? null : ShareLinkUrl);

    /// <summary>
    /// Unlike FloatingTiles, this always gets ShareLinkUrl, so the link tile depends only on the
    /// participant count and SharePath.
    /// </summary>
    public IReadOnlyList<BubbleFieldItem> CallTiles
        => BubbleFieldItem.Field(Participants, ScreenShares, ShareLinkUrl);

    public bool IsDeafened { get => _isDeafened; private set => SetProperty(ref _isDeafened, value); }

    public ParticipantMenuModel PendingRemoval { get => _pendingRemoval; set => SetProperty(ref _pendingRemoval, value); }

    public string? PinnedShareId
    {
        get => _pinnedShareId;
        private set
        {
            if (SetProperty(ref _pinnedShareId, value))
                Derived(new[] { nameof(PinnedShareIndex) });
        }
    }

    public ShareViewChoice ShareViewChoice
    {
        get => _shareViewChoice;
        private set
        {
            if (SetProperty(ref _shareViewChoice, value))
                Derived(new[] { nameof(ShowsShareStage) });
        }
    }

    /// <summary>
    /// The ids are projected into a fresh list on each read. The result depends on both
    /// ShareViewChoice and the current shares, which is why both setters refresh it.
    /// </summary>
    public bool ShowsShareStage
        => ShareViewChoice.ShowsStage(ScreenShares.Select(share => share.Id).ToList());

    public IReadOnlySet<string> SoundingShareIds { get => _soundingShareIds; private set => SetProperty(ref _soundingShareIds, value); }

    public LiveKitGrant? Grant
    {
        get => _grant;
        private set
        {
            if (SetProperty(ref _grant, value))
                Derived(DependsOnGrant);
        }
    }

    public bool IsRecording
    {
        get => _isRecording;
        private set
        {
            if (SetProperty(ref _isRecording, value))
                Derived(DependsOnRecording);
        }
    }

    public bool IsRecordingAuto { get => _isRecordingAuto; private set => SetProperty(ref _isRecordingAuto, value); }

    public RecordingPrompt? CurrentRecordingPrompt { get => _currentRecordingPrompt; private set => SetProperty(ref _currentRecordingPrompt, value); }

    public RecordingPromptClock? RecordingPromptClock { get => _recordingPromptClock; private set => SetProperty(ref _recordingPromptClock, value); }

    public RecordingAnnouncement RecordingAnnouncement { get => _recordingAnnouncement; private set => SetProperty(ref _recordingAnnouncement, value); }

    public RecordingConsentState RecordingConsent
    {
        get => _recordingConsent;
        // IsRecordingConsentOpen reads this value, so it is refreshed on change.
        private set
        {
            if (SetProperty(ref _recordingConsent, value))
                Derived(new[] { nameof(IsRecordingConsentOpen) });
        }
    }

    public RecordingConsentAnswer? RecordingConsentAnswer
    {
        get => _recordingConsentAnswer;
        // IsRecordingConsentOpen also takes this answer, so the answer and the consent state both
        // refresh it.
        private set
        {
            if (SetProperty(ref _recordingConsentAnswer, value))
                Derived(new[] { nameof(IsRecordingConsentOpen) });
        }
    }

    public DateTimeOffset? RecordingStartedAt
    {
        get => _recordingStartedAt;
        // The start time feeds RecordingConsentKey, which feeds IsRecordingConsentOpen, and it
        // also feeds RecordingClockStartedAt, so all three are refreshed together.
        private set
        {
            if (SetProperty(ref _recordingStartedAt, value))
                Derived(new[] { nameof(RecordingConsentKey), nameof(IsRecordingConsentOpen), nameof(RecordingClockStartedAt) });
        }
    }

    public RecordingBlock RecordingBlock { get => _recordingBlock; set => SetProperty(ref _recordingBlock, value); }

    public bool IsRecordingDialogOpen { get => _isRecordingDialogOpen; set => SetProperty(ref _isRecordingDialogOpen, value); }

    public string? RecordingRoomName { get => _recordingRoomName; set => SetProperty(ref _recordingRoomName, value); }

    public bool IsSchedulingFromChat { get => _isSchedulingFromChat; set => SetProperty(ref _isSchedulingFromChat, value); }

    public ScheduledMeetingsModel? ChatMeetings { get => _chatMeetings; private set => SetProperty(ref _chatMeetings, value); }

    /// <summary>
    /// Returns the cached model while it belongs to the member's current workspace. Otherwise it
    /// builds a new one and stores it. For example, a null cache, or a model whose WorkspaceId
    /// differs from MemberWorkspaceId, causes a rebuild, and the new model is what later calls
    /// return.
    /// </summary>
    public ScheduledMeetingsModel ChatMeetingsModel()
    {
        var meetings = ChatMeetings;
        if (meetings != null && meetings.WorkspaceId == MemberWorkspaceId)
            return meetings;

        ChatMeetings = MakeScheduledMeetingsModel();
        return ChatMeetings;
    }

    public bool IsCallLocked { get => _isCallLocked; private set => SetProperty(ref _isCallLocked, value); }

    public string? LockedByName { get => _lockedByName; private set => SetProperty(ref _lockedByName, value); }

    public bool IsChangingLock { get => _isChangingLock; private set => SetProperty(ref _isChangingLock, value); }

    public bool IsChatRequested { get => _isChatRequested; set => SetProperty(ref _isChatRequested, value); }

    public ChatHandOff ChatHandOff { get => _chatHandOff; set => SetProperty(ref _chatHandOff, value); }

    public bool IsFloatingLocked
    {
        get => _isFloatingLocked;
        // FloatingTiles reads this flag, so a change must raise FloatingTiles too, or the floating
        // row would keep showing or hiding the share link.
        set
        {
            if (SetProperty(ref _isFloatingLocked, value))
                OnPropertyChanged(nameof(FloatingTiles));
        }
    }

    public string? LocalAvatarKey { get => _localAvatarKey; set => SetProperty(ref _localAvatarKey, value); }

    public bool IsMicrophoneEnabled { get => _isMicrophoneEnabled; private set => SetProperty(ref _isMicrophoneEnabled, value); }

    public bool IsCameraEnabled { get => _isCameraEnabled; private set => SetProperty(ref _isCameraEnabled, value); }

    /// <summary>
    /// A get-only auto property like this can be assigned only in a constructor. Until then, the
    /// null! initializer leaves it null.
    /// </summary>
    public Taltenor.Core.SmartRoomAudio.RoomPresenceBook RoomPresence { get; } = null!;

    /// <summary>
    /// Null while no grant is held.
    /// </summary>
    public string? RoomId => Grant?.RoomId;

    public bool CanRecord => Grant?.CanRecord ?? false;

    /// <summary>Whether this member can lock the call, parsed from the API's
    /// grant.</summary>
    public bool CanLock => Grant?.CanLock ?? false;

    /// <summary>Whether this member can attach a workspace file to chat, parsed
    /// from the same grant as <see cref="CanLock"/>.</summary>
    public bool CanAttachWorkspaceFiles => Grant?.CanAttachWorkspaceFiles ?? false;

    /// <summary>
    /// Whether the grant asks for a recording to start the moment the call
    /// connects. False while there is no grant.
    /// </summary>
    public bool AutoStartRecording => Grant?.AutoStartRecording ?? false;

    /// <summary>
    /// Requires both the grant's record right and no plan requirement. For example, CanRecord true
    /// with RecordingRequiresPlan set to a plan name gives false.
    /// </summary>
    public bool CanPressRecord => CanRecord && RecordingRequiresPlan == null;

    /// <summary>
    /// The consent prompt can only count as open while the state is Connected. The check combines
    /// that with the consent key and the member's answer.
    /// </summary>
    public bool IsRecordingConsentOpen
        => RecordingConsent.IsOpen(RecordingConsentKey, CurrentState is State.Connected, RecordingConsentAnswer);

    /// <summary>Whether the member has signed into a workspace rather than joined
    /// as a guest.</summary>
    public bool IsRecordingConsentForWorkspace
    {
        get
        {
            var grant = Grant;
            // Returns false when there is no grant, and also when the grant's identity is a guest
            // identity.
            return grant != null && !LiveKitIdentity.IsGuest(grant.Identity);
        }
    }

    /// <summary>
    /// The key changes whenever IsRecording or RecordingStartedAt changes, so a new recording
    /// yields a new key, and an answer given for an earlier one no longer matches.
    /// </summary>
    public string RecordingConsentKey => RecordingConsentState.Key(IsRecording, RecordingStartedAt);

    public string? WorkspaceName
    {
        get
        {
            // A name that is only whitespace trims to empty and is reported as null. For example,
            // "  " becomes "" and then null, so callers only need a null check.
            var name = Grant?.WorkspaceName?.Trim();
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }

    public string? RecordingRequiresPlan => Grant?.RecordingRequiresPlan;
    /// <summary>
    /// A recording that is already running is not reported as blocked, even if the plan would
    /// forbid starting one.
    /// </summary>
    public bool IsRecordingBlockedByPlan => RecordingRequiresPlan != null && !IsRecording;
    public string? SharePath => Grant?.SharePath;
    /// <summary>
    /// The link exists only when exactly one participant is present and the grant carries a share
    /// path. With one participant and a path, the room link is returned. Once a second participant
    /// joins, the result is null, so the invite tile disappears.
    /// </summary>
    public Uri? ShareLinkUrl => Participants.Count == 1 && SharePath is { } sharePath
        ? ShareLinks.Room(sharePath)
        : null;

    /// <summary>
    /// Connecting counts as being in the call here, but WantsHotKeys excludes it, so hot keys stay
    /// off until the connection is up or being restored.
    /// </summary>
    public bool IsInCall => CurrentState is State.Connected or State.Reconnecting or State.Connecting;
    /// <summary>True while this member is waiting in the room's lobby.</summary>
    public bool IsKnocking => CurrentState is State.Knocking;

    /// <summary>
    /// Whether hot keys apply to a session in <paramref name="state"/>:
    /// connected or reconnecting.
    /// </summary>
    public static bool WantsHotKeys(State state)
        => state is State.Connected or State.Reconnecting;

    public WorkspacesAPI Api { get; }
    /// <summary>
    /// Like RoomPresence, this get-only property can be set only in a constructor and reads as null
    /// until then.
    /// </summary>
    public ScreenshotCoordinator Screenshots { get; } = null!;
    public StrokeStore Strokes { get; }
    public CallPresenceStore Presence { get; }
    public ChatLog Chat { get; }
    public FileUploadCoordinator Uploads { get; }
    public Taltenor.Core.Settings.FigmaStatus FigmaStatus
    {
        get => _figmaStatus;
        set => SetProperty(ref _figmaStatus, value);
    }
    public Action<string>? OnOpenSettings { get; set; }
    public Taltenor.Core.Devices.DeviceCatalog Devices { get; }
    public Taltenor.Core.Devices.DeviceSettings DeviceSettings { get; }
    public string? DeviceNotice { get => _deviceNotice; private set => SetProperty(ref _deviceNotice, value); }
    public bool IsChangingRecording { get => _isChangingRecording; private set => SetProperty(ref _isChangingRecording, value); }
    public bool IsRejoining { get => _isRejoining; private set => SetProperty(ref _isRejoining, value); }
    public Action? OnTypingLocally { get; set; }
    public PhrasePlayer PhrasePlayer { get; }
    public IdleMusicPlayer IdleMusic { get; }
    public CallSounds Sounds { get; }
    public CallChime ChatChime { get; }
    public CallChime ConsentChime { get; }
    public Action<ChatMessage>? OnChatUnread { get; set; }
    public Action<string, AnnouncementPriority>? OnAnnounce { get; set; }
}
