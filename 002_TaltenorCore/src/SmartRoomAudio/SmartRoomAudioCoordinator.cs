using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Threading;
using Taltenor.Core.App;
using Taltenor.Core.Observation;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>Wires the pure co-location state machines to the ears and to the meeting.</summary>
/// <remarks>
/// Single-context only: every method, including the ears' callbacks and the internal timer,
/// runs on the context the coordinator was constructed under.
/// </remarks>
public sealed class SmartRoomAudioCoordinator : ObservableObject
{
    /// How often the internal tick runs.
    private static readonly TimeSpan TickInterval = TimeSpan.FromMilliseconds(200);
    /// <summary>
    /// These intervals are in seconds, for comparison with SwiftMath.Seconds.
    /// </summary>
    private const double DeviceStateInterval = 10.0;
    private const double ReclaimInterval = 0.25;
    private const double PingInterval = 5.0;

    /// <summary>How long after the ears lost their device they are reopened.</summary>
    public static readonly TimeSpan ReopenDelay = TimeSpan.FromMilliseconds(500);
    private readonly EarsRetry _earsRetry = new();

    private readonly IRoomEars _listener;
    private readonly TimeProvider _time;
    // The context the coordinator was created under; timer and ear callbacks are posted onto it.
    private readonly SynchronizationContext? _mainThread;

    /// <summary>The one door to the meeting.</summary>
    /// <remarks>The second argument asks for reliable delivery.</remarks>
    public Action<SmartRoomAudioPayload, bool>? OnPublish { get; set; }

    /// <summary>Applies the coordinator's decision to the meeting's microphone.</summary>
    public Action<RoomAudioAction>? OnApply { get; set; }

    /// <summary>How this device is sharing this room right now.</summary>
    public RoomAudioMode Mode
    {
        get => _mode;
        private set => SetProperty(ref _mode, value, nameof(Mode));
    }

    /// <summary>Identities of peers confirmed in the same room, for the UI.</summary>
    public IReadOnlySet<string> CoLocated => _coLocated;

    /// <summary>True when this device is the one broadcasting room audio.</summary>
    public bool IsRoomAudioDevice
    {
        get => _isRoomAudioDevice;
        private set => SetProperty(ref _isRoomAudioDevice, value, nameof(IsRoomAudioDevice));
    }

    /// <summary>Who else is the room's audio device; null when it is this device.</summary>
    public string? RoomAudioDevice
    {
        get => _roomAudioDevice;
        private set => SetProperty(ref _roomAudioDevice, value, nameof(RoomAudioDevice));
    }

    /// <summary>The warning the room is in.</summary>
    /// <remarks>
    /// Derived from the mode, our output, whether we are the room device and whether any
    /// co-located peer is still unconfirmed acoustically.
    /// </remarks>
    public SameRoomWarning? Warning => SameRoomWarnings.Derive(
        _mode,
        _localOutput,
        _isRoomAudioDevice,
        _coLocated.Any(identity => !_acoustic.Contains(identity)));

    /// <summary>The ears' last error while they are not running, surfaced next to the toggle.</summary>
    public string? ListenerError => _listener.IsRunning ? null : _listener.LastError;

    private HashSet<string> _coLocated = new(StringComparer.Ordinal);
    private Preferences.SmartRoomAudioPreferences _preferences = new();
    private RoomAudioMode _mode;
    private bool _isRoomAudioDevice;
    private string? _roomAudioDevice;
    private OutputDeviceKind _localOutput = OutputDeviceKind.Unknown;
    private Dictionary<string, string> _peers = new(StringComparer.Ordinal);
    private HashSet<string> _protocolPeers = new(StringComparer.Ordinal);
    private HashSet<string> _ruledOut = new(StringComparer.Ordinal);
    private Dictionary<string, OutputDeviceKind> _peerOutputs = new(StringComparer.Ordinal);
    private Dictionary<string, DateTimeOffset> _peerOutputsHeardAt = new(StringComparer.Ordinal);
    private MicClaimBook _claims = new();
    private DateTimeOffset _lastDeviceStateAt = SwiftMath.DistantPast;
    private HashSet<string> _acoustic = new(StringComparer.Ordinal);
    private Dictionary<string, PeerVerdictState> _verdicts = new(StringComparer.Ordinal);
    /// <summary>
    /// Negative infinity stands for no level heard.
    /// </summary>
    private double _inputLevelDbFs = double.NegativeInfinity;
    private bool _isSpeaking;
    private bool _claimed;
    private bool _remoteSpeaking;
    private FarEndSpeech _farEnd = new();
    private FarEndSpeech.Signal? _farEndSignal;
    private bool _farEndBroadcasting;
    /// <summary>
    /// This is null until a value is sent in the current broadcast.
    /// </summary>
    private bool? _farEndLastSent;
    private DateTimeOffset _farEndLastSentAt = SwiftMath.DistantPast;
    private FarEndSpeech.Source? _lastFarEndSource;
    private bool _loggedFarEndDeaf;
    private LoudspeakerMargin _margin = new();
    private string? _marginAgainst;
    private double? _loggedMargin;
    private bool _lastPublishedHolds;
    private double _recentLevelDbFs = double.NegativeInfinity;
    private string? _localIdentity;
    private string? _localGroupId;
    private string? _holder;
    private string? _electedDevice;
    private bool _loggedKeeping;
    private bool _optedOut;
    private RoomAudioMode? _lastLoggedMode;
    private string? _lastLoggedElection;
    private RoomAudioAction? _lastAction;
    private RoomAudioAction? _lastApplied;
    private bool _microphoneUserMuted;

    private DateTimeOffset _lastClaimAt = SwiftMath.DistantPast;
    private DateTimeOffset _lastPingAt = SwiftMath.DistantPast;
    private string[] _lastPinged = Array.Empty<string>();
    private ITimer? _ticker;
    private ITimer? _reopenTimer;
    private List<DateTimeOffset> _reopens = new();
    /// <summary>
    /// Counted reopens allowed within ReopenWindow seconds.
    /// </summary>
    private const int ReopenLimit = 5;
    private const double ReopenWindow = 60.0;
    private bool _reopenIsForPickedDevices;

    // Bumped on every open and close, so a late answer from an earlier open is ignored.
    private int _earsAttempt;
    private bool _earsWanted;
    // The microphone and speaker last handed down; null is the system default.
    private (string? microphone, string? speaker) _pickedDevices;
    private TimeSpan _loggedEarsPause;

    public SmartRoomAudioCoordinator(
        IRoomEars ears,
        TimeProvider? time = null,
        SynchronizationContext? mainThread = null)
    {
        _listener = ears;
        _time = time ?? TimeProvider.System;
        _mainThread = mainThread ?? SynchronizationContext.Current;
    }

    private DateTimeOffset Clock() => _time.GetUtcNow();

    /// <summary>Bring the ears down around a fresh identity, so the next sample carries it.</summary>
    private void ReopenEarsForNewPreferences(string localIdentity)
    {
        _isSpeaking = false;
        YieldClaim();

        // When the ears are not wanted, the new preferences take effect at the next OpenEars from
        // UpdateEars.
        if (!_earsWanted) { return; }

        _listener.Stop();
        OpenEars(localIdentity);
        Decide();
    }

    /// <summary>
    /// Start the 200 ms tick that drives claims, peer outputs, pings and the device state.
    /// </summary>
    /// <remarks>
    /// The callback is posted onto the captured context, so every tick runs where the rest
    /// of the coordinator runs.
    /// </remarks>
    private ITimer StartTicker()
    {
        var context = _mainThread
            ?? throw new InvalidOperationException(
                $"{nameof(SmartRoomAudioCoordinator)} runs on the UI thread: create it where " +
                "a SynchronizationContext is current.");

        // Weak, and identity-compared before acting: a callback from a timer that was
        // stopped or replaced does nothing.
        var owner = new WeakReference<SmartRoomAudioCoordinator>(this);
        ITimer? ticker = null;
        ticker = _time.CreateTimer(
            state => context.Post(
                _ =>
                {
                    // The check reads the captured variable, which is assigned once CreateTimer
                    // returns. Start then stores the result in _ticker. Because the callback is
                    // posted to the same single context, it cannot run before both assignments
                    // finish.
                    if (!owner.TryGetTarget(out var self) || self._ticker != ticker) { return; }
                    self.Tick();
                },
                null),
            state: null,
            dueTime: TickInterval,
            period: TickInterval);
        return ticker;
    }

    /// <summary>
    /// Starts for the meeting joined as <paramref name="localIdentity"/> in the network group
    /// <paramref name="localGroupId"/>; called again with new preferences, the ears reopen with them.
    /// </summary>
    public void Start(string localIdentity, string? localGroupId, Preferences.SmartRoomAudioPreferences preferences)
    {
        // Switching identity runs a full Stop, which leaves _localIdentity null, so reopen below
        // is false. Ears reopen for new preferences only under an unchanged identity.
        if (_localIdentity is not null && _localIdentity != localIdentity) { Stop(); }
        var reopen = _localIdentity == localIdentity && preferences != _preferences;
        _preferences = preferences;
        _localIdentity = localIdentity;
        UpdateLocalGroupId(localGroupId);
        // The ticker is created only once; repeated Start calls keep the running one.
        _ticker ??= StartTicker();
        if (reopen) { ReopenEarsForNewPreferences(localIdentity); }
        Decide();
    }

    public void Stop()
    {
        // The pending reopen goes first, so it cannot bring the ears back after ShutEars below.
        _reopenTimer?.Dispose();
        _reopenTimer = null;
        _reopens = new List<DateTimeOffset>();
        _reopenIsForPickedDevices = false;

        _earsRetry.Reset();
        // ShutEars bumps the attempt counter, so open or failure reports already queued are
        // ignored.
        ShutEars();

        SetAcoustic(new HashSet<string>(StringComparer.Ordinal));
        _verdicts = new(StringComparer.Ordinal);

        _isSpeaking = false;
        _inputLevelDbFs = double.NegativeInfinity;
        // Clearing the flag directly publishes no MicYield on stop.
        _claimed = false;
        _remoteSpeaking = false;

        _farEnd = new FarEndSpeech();
        _farEndSignal = null;
        _farEndBroadcasting = false;
        _farEndLastSent = null;
        _farEndLastSentAt = SwiftMath.DistantPast;
        _lastFarEndSource = null;
        _loggedFarEndDeaf = false;

        _margin = new LoudspeakerMargin();
        _marginAgainst = null;
        _loggedMargin = null;
        _lastPublishedHolds = false;
        _recentLevelDbFs = double.NegativeInfinity;

        _holder = null;
        _electedDevice = null;
        _loggedKeeping = false;
        _microphoneUserMuted = false;

        _lastClaimAt = SwiftMath.DistantPast;
        _lastPingAt = SwiftMath.DistantPast;
        _lastPinged = Array.Empty<string>();

        // A tick already posted finds _ticker changed and does nothing.
        _ticker?.Dispose();
        _ticker = null;
        _localIdentity = null;
        _localGroupId = null;

        _peers = new(StringComparer.Ordinal);
        _protocolPeers = new(StringComparer.Ordinal);
        _ruledOut = new(StringComparer.Ordinal);
        _peerOutputs = new(StringComparer.Ordinal);
        _peerOutputsHeardAt = new(StringComparer.Ordinal);
        _claims = new MicClaimBook();

        SetCoLocated(new HashSet<string>(StringComparer.Ordinal));
        _optedOut = false;
        Mode = RoomAudioMode.Idle;
        IsRoomAudioDevice = false;
        RoomAudioDevice = null;
        _lastAction = null;
        _lastApplied = null;
        _lastDeviceStateAt = SwiftMath.DistantPast;
        _lastLoggedMode = null;
        _lastLoggedElection = null;

        NotifyWarningIfChanged();
    }

    /// <summary>The meeting reports whether their far-end LiveKit audio is speaking.</summary>
    public void UpdateOutsiderSpeaking(bool speaking)
    {
        if (speaking == _farEnd.LiveKitSpeaking) { return; }

        _farEnd.NoteLiveKit(speaking, Clock());
        Decide();
    }

    /// <summary>We heard the far end at this device.</summary>
    public void NoteFarEndHeard()
    {
        _farEnd.NoteHeard(Clock());
        Decide();
    }

    /// <summary>The person at this computer muting the microphone is the veto above them all.</summary>
    /// <remarks>
    /// Releases a held claim at once. Unmuting does not re-claim: the next voice activity does.
    /// </remarks>
    public void UpdateMicrophoneUserMuted(bool muted)
    {
        if (muted == _microphoneUserMuted) { return; }

        _microphoneUserMuted = muted;
        if (muted) { YieldClaim(); }
        Decide();
    }

    /// <summary>The local output kind, from wiring that arrives late after construction.</summary>
    public void UpdateLocalOutput(OutputDeviceKind localOutput)
    {
        if (localOutput == _localOutput) { return; }

        _localOutput = localOutput;

        // Re-announce so peers elect the right device.
        AnnounceDeviceState();
        Decide();
    }

    /// <summary>Use the meeting's picked microphone and speaker, or the system defaults where null.</summary>
    /// <remarks>
    /// A change of pick while the ears are wanted marks the next reopen as one for the picked
    /// devices, which does not count against the reopen limit.
    /// </remarks>
    public void UseDevices(string? microphoneId, string? speakerId)
    {
        var (priorMic, priorSpeaker) = _pickedDevices;
        if (priorMic != microphoneId || priorSpeaker != speakerId)
        {
            // The flag is consumed by the next ReopenEars. It is not set while the ears are
            // unwanted, because the next open uses the new pick anyway.
            if (_earsWanted)
            {
                _reopenIsForPickedDevices = true;
            }
        }

        _pickedDevices = (microphoneId, speakerId);
        _listener.UseDevices(microphoneId, speakerId);
        // The retry pause is cleared on every call, even when the pick is unchanged.
        _earsRetry.Reset();
    }

    /// <summary>The device list changed; the ears may try again at once.</summary>
    public void NoteDevicesChanged() => _earsRetry.Reset();

    // MARK: - Inputs

    /// <summary>Hand over the roster with each member's network group.</summary>
    /// <remarks>An unchanged roster is ignored; departed peers are forgotten.</remarks>
    public void UpdatePeers(IReadOnlyList<Peer> roster)
    {
        var next = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var peer in roster)
        {
            // For a duplicate identity, the last entry wins.
            next[peer.Identity] = peer.NetworkGroupId;
        }
        if (SameRoster(next, _peers)) { return; }

        // A new face clears the ping time, so the next tick pings, provided anyone is co-located.
        if (!next.Keys.All(_peers.ContainsKey))
        {
            // A new face: ping again now.
            _lastPingAt = SwiftMath.DistantPast;
        }

        // The list is copied first, because ForgetPeer removes entries from _peers.
        foreach (var identity in _peers.Keys.Where(identity => !next.ContainsKey(identity)).ToList())
        {
            ForgetPeer(identity);
        }

        _peers = next;
        Decide();
    }

    /// <summary>
    /// Same keys with the same values, regardless of order.
    /// </summary>
    private static bool SameRoster(Dictionary<string, string> left, Dictionary<string, string> right)
    {
        // Dictionary keys are unique, so equal counts plus every left entry matching on the right
        // means equal rosters.
        if (left.Count != right.Count) { return false; }

        foreach (var (identity, group) in left)
        {
            if (!right.TryGetValue(identity, out var other) || other != group) { return false; }
        }

        return true;
    }

    public void PeerLeft(string identity)
    {
        ForgetPeer(identity);
        Decide();
    }

    private void ForgetPeer(string identity)
    {
        _peers.Remove(identity);
        _protocolPeers.Remove(identity);
        _peerOutputs.Remove(identity);
        _peerOutputsHeardAt.Remove(identity);
        // Forgetting also clears the ruled-out mark, so a peer who leaves and rejoins is judged
        // again.
        _ruledOut.Remove(identity);
        _verdicts.Remove(identity);

        if (_coLocated.Contains(identity))
        {
            SetCoLocated(Without(_coLocated, identity));
        }

        _claims.Release(identity);
    }

    public void Receive(SmartRoomAudioPayload payload, string from)
    {
        // Our own echoes, and everything while disabled, are dropped before the sender can count
        // as a protocol peer.
        if (!_preferences.Enabled || from == _localIdentity) { return; }

        // A peer is part of the protocol once we have heard from them.
        if (_protocolPeers.Add(from))
        {
            // Announce and ping at once, not on the next tick.
            AnnounceDeviceState(force: true);
            // force bypasses the one-second announce limit.
            _lastPingAt = SwiftMath.DistantPast;
        }

        switch (payload)
        {
            case SmartRoomAudioPayload.DeviceState(var output):
                _peerOutputs[from] = output;
                _peerOutputsHeardAt[from] = Clock();
                break;

            case SmartRoomAudioPayload.CoLocationDeny(var identities):
                // A peer that denies sharing a room with us is ruled out from our side too.
                if (_localIdentity is { } local && identities.Contains(local))
                {
                    Release(from);
                }
                break;

            case SmartRoomAudioPayload.MicClaim(var level, var holds):
                _claims.Record(from, level, Clock(), holdsThroughFarEnd: holds);
                break;

            case SmartRoomAudioPayload.FarEndSpeech(var speaking, var off):
                if (off)
                {
                    // An "off" from a peer other than the current signal's source leaves that
                    // signal in place.
                    if (_farEndSignal?.From == from) { _farEndSignal = null; }
                }
                else
                {
                    _farEndSignal = new FarEndSpeech.Signal(from, speaking, Clock());
                }
                break;

            case SmartRoomAudioPayload.MicYield:
                _claims.Release(from);
                break;

            case SmartRoomAudioPayload.CoLocationPing(var targets):
                if (_localIdentity is { } localId && targets.Contains(localId))
                {
                    Confirm(from);
                }
                break;

            case SmartRoomAudioPayload.AudioFingerprint(var encoded, var level):
                Judge(encoded, level, from);
                break;
        }

        Decide();
    }

    public void OptOut()
    {
        if (_optedOut) { return; }
        _optedOut = true;

        // Everyone co-located or on the roster is denied at once. The list is sorted ordinally, so
        // the payload does not depend on set order. Opting out lasts until Stop.
        var said = new HashSet<string>(_coLocated, StringComparer.Ordinal);
        said.UnionWith(_peers.Keys);
        _ruledOut.UnionWith(said);
        SetCoLocated(new HashSet<string>(StringComparer.Ordinal));

        if (said.Count != 0)
        {
            OnPublish?.Invoke(
                new SmartRoomAudioPayload.CoLocationDeny([.. said.Order(StringComparer.Ordinal)]),
                /*reliable*/ true);
        }

        Decide();
    }

    /// <summary>Our network group ID, learned asynchronously at startup.</summary>
    public void UpdateLocalGroupId(string? localGroupId)
    {
        if (localGroupId == _localGroupId) { return; }
        _localGroupId = localGroupId;

        Log.Audio($"our network group is now {localGroupId ?? "unknown"}");
        Decide();
    }

    /// <summary>The ears report voice activity at this device.</summary>
    private void NoteVoiceActivity(bool speaking, double level, double recentLevel)
    {
        _isSpeaking = speaking;
        _inputLevelDbFs = level;
        _recentLevelDbFs = recentLevel;
        var now = Clock();

        // This runs before farEndTalking is read below, so that reading reflects this sample.
        if (_localIdentity is { } localIdentity && _electedDevice is { } elected)
        {
            UpdateFarEnd(localIdentity, elected);
        }

        var highRisk = _mode == RoomAudioMode.HighRisk;
        var farEndTalking = highRisk && _remoteSpeaking;

        // The margin is measured against one room device; a new one starts it over.
        if (_electedDevice is { } device && _marginAgainst != device)
        {
            _marginAgainst = device;
            _margin = new LoudspeakerMargin();
            _loggedMargin = null;
        }

        // holdsThroughFarEnd requires high risk, that we are not the room device, that we are
        // speaking and unmuted, that the room device signals far-end speech, and that the measured
        // margin allows it.
        var holdsThroughFarEnd =
            highRisk && !_isRoomAudioDevice && speaking && !_microphoneUserMuted &&
            FarEndSpeech.RoomDeviceSignals(_farEndSignal, _electedDevice ?? "", now) &&
            _margin.MayHoldThroughFarEnd(recentLevel);

        var weHold = _localIdentity is not null && _holder == _localIdentity;
        // Far-end speech never starts a claim. It can only keep one we already hold, when
        // holdsThroughFarEnd allows it.
        var claiming = speaking && _coLocated.Count != 0 && !_microphoneUserMuted &&
            (!farEndTalking || (holdsThroughFarEnd && weHold));

        if (highRisk && !_isRoomAudioDevice)
        {
            // The margin learns from the loudspeaker while the far end talks and we are not
            // claiming. It learns from our own voice while we hold with the far end quiet.
            if (farEndTalking)
            {
                if (!claiming) { _margin.NotePlayback(recentLevel, now); }
            }
            else if (claiming && weHold)
            {
                _margin.NoteOwnVoice(recentLevel, now);
            }
            LogMarginIfMoved();
        }

        if (!claiming)
        {
            YieldClaim();
            return;
        }

        var score = VoiceActivity.ClaimScore(level);
        _claims.Record(_localIdentity ?? "", score, now, holdsThroughFarEnd);
        _claimed = true;

        // The claim is recorded locally on every sample but republished at most every 0.25 s,
        // unless the hold flag flipped. For example, with samples at 0, 0.1 and 0.3 s, publishes
        // go out at 0 and 0.3 s. Claims go out unreliable; the yield in DropClaim goes out
        // reliable.
        if (SwiftMath.Seconds(now, _lastClaimAt) >= ReclaimInterval || holdsThroughFarEnd != _lastPublishedHolds)
        {
            _lastClaimAt = now;
            _lastPublishedHolds = holdsThroughFarEnd;
            OnPublish?.Invoke(new SmartRoomAudioPayload.MicClaim(score, holdsThroughFarEnd), false);
        }

        Decide();
    }

    private void YieldClaim()
    {
        if (!_claimed) { return; }

        DropClaim();
        Decide();
    }

    /// <summary>
    /// Unlike YieldClaim, this does not call Decide. UpdateFarEnd calls it, and UpdateFarEnd runs
    /// inside DecideRoom, so a Decide here would re-enter the decision.
    /// </summary>
    private void DropClaim()
    {
        if (!_claimed) { return; }

        _claimed = false;
        _lastPublishedHolds = false;
        if (_localIdentity is { } localIdentity)
        {
            _claims.Release(localIdentity);
        }
        OnPublish?.Invoke(new SmartRoomAudioPayload.MicYield(), true);
    }

    /// <summary>Logs the loudspeaker margin when it has moved by 3 dB or more since last logged.</summary>
    private void LogMarginIfMoved()
    {
        if (_margin.MarginDb is not { } margin) { return; }
        // Example: after logging 10.0 dB, a margin of 12.5 is not logged, while 13.0 is.
        if (_loggedMargin is { } logged && Math.Abs(margin - logged) < 3.0) { return; }

        _loggedMargin = margin;
        Log.Audio(
            $"loudspeaker {Rounded(margin, 1)} dB below our person at our microphone, " +
            (margin >= 12.0
                ? "far enough to keep our microphone while the far end talks"
                : "too close to keep our microphone while the far end talks"));
    }

    /// <summary>Works out whether the far end is speaking, and broadcasts it when we are the room device.</summary>
    private void UpdateFarEnd(string localIdentity, string elected)
    {
        var now = Clock();
        // We can only be the room device while someone is co-located.
        var weAreRoomDevice = _coLocated.Count != 0 && elected == localIdentity;
        // Measuring runs only in high risk, on the room device, and until the measurement went
        // deaf.
        _farEnd.SetMeasuring(_mode == RoomAudioMode.HighRisk && weAreRoomDevice && !_farEnd.Deaf, now);
        var verdict = _farEnd.Evaluate(elected, weAreRoomDevice, _farEndSignal, now);

        // The deaf notice is logged once per run, until Stop resets the flag.
        if (_farEnd.Deaf && !_loggedFarEndDeaf)
        {
            _loggedFarEndDeaf = true;
            Log.Audio("far end measurement heard nothing while LiveKit reported speech, dropped");
        }

        // The source is logged only while co-located, and only when it changes.
        if (_coLocated.Count != 0 && verdict.Source != _lastFarEndSource)
        {
            _lastFarEndSource = verdict.Source;
            switch (verdict.Source)
            {
                case FarEndSpeech.Source.Measured:
                    Log.Audio("far end speech measured here");
                    break;
                case FarEndSpeech.Source.RoomDevice:
                    Log.Audio($"far end speech from {elected}");
                    break;
                case FarEndSpeech.Source.LiveKit:
                    Log.Audio("far end speech from LiveKit");
                    break;
            }
        }

        if (verdict.Speaking != _remoteSpeaking)
        {
            _remoteSpeaking = verdict.Speaking;
            // When far-end speech starts in high risk, our claim is dropped. The exception is a
            // claim recorded as holding through the far end.
            if (_remoteSpeaking && _mode == RoomAudioMode.HighRisk && !_claims.HoldsThroughFarEnd(localIdentity))
            {
                DropClaim();
            }
        }

        if (verdict.Broadcast)
        {
            _farEndBroadcasting = true;
            // The value is resent when it changes, and otherwise once per second while
            // broadcasting. A steady value therefore costs one reliable message per second.
            if (verdict.Speaking != _farEndLastSent || SwiftMath.Seconds(now, _farEndLastSentAt) >= 1.0)
            {
                _farEndLastSent = verdict.Speaking;
                _farEndLastSentAt = now;
                OnPublish?.Invoke(new SmartRoomAudioPayload.FarEndSpeech(verdict.Speaking, false), true);
            }
        }
        else if (_farEndBroadcasting)
        {
            _farEndBroadcasting = false;
            _farEndLastSent = null;
            OnPublish?.Invoke(new SmartRoomAudioPayload.FarEndSpeech(false, true), true);
        }
    }

    /// <summary>The ears heard an ultrasonic token; confirm every peer it belongs to.</summary>
    private void NoteTokenHeard(int token)
    {
        foreach (var identity in _peers.Keys.ToList())
        {
            // Every roster peer whose token matches is confirmed, so two identities sharing a
            // token are both confirmed.
            if (UltrasonicToken.Token(identity) == token)
            {
                Confirm(identity);
            }
        }
    }

    private void Confirm(string identity)
    {
        // Confirmation never overrides a rule-out or an opt-out, and repeats are no-ops.
        if (_ruledOut.Contains(identity) || _optedOut || _acoustic.Contains(identity)) { return; }

        SetAcoustic(With(_acoustic, identity));
        SetCoLocated(With(_coLocated, identity));
        _verdicts.Remove(identity);
        Log.Audio($"same room as {identity}, confirmed");
        Decide();
    }

    /// <summary>Compares a peer's audio fingerprint against what our ears heard.</summary>
    private void Judge(string encoded, double? level, string identity)
    {
        if (_acoustic.Contains(identity) || _ruledOut.Contains(identity)) { return; }
        // A fingerprint is judged only from a roster peer on our network, while the ears can hear,
        // and only when it decodes.
        if (!_peers.TryGetValue(identity, out var groupId) || !SharesNetwork(groupId) || !_listener.CanHear) { return; }
        if (AudioFingerprint.Decode(encoded) is not { } fingerprint) { return; }

        var state = _verdicts.GetValueOrDefault(identity, new PeerVerdictState());
        var probe = new VerdictProbe(
            _listener.BestMatch(fingerprint),
            level ?? double.NegativeInfinity,
            _listener.CurrentLevelDbFs());
        var verdict = state.Apply(probe, _preferences.FingerprintCorrelationThreshold);
        // The state is stored back so that evidence builds up across probes until a verdict is
        // reached.
        _verdicts[identity] = state;

        Log.Audio(
            $"probe {identity} score {Rounded(probe.Score, 3)} theirs {Rounded(probe.RemoteLevelDbFs, 1)} dB" +
            $" ours {Rounded(probe.LocalLevelDbFs, 1)} dB -> {CoLocationVerdicts.SwiftName(verdict)}");

        switch (verdict)
        {
            case CoLocationVerdict.Confirmed:
                Confirm(identity);
                break;

            case CoLocationVerdict.RuledOut:
                Release(identity);
                _verdicts.Remove(identity);
                OnPublish?.Invoke(new SmartRoomAudioPayload.CoLocationDeny([identity]), true);
                Decide();
                break;
        }
    }

    private void Release(string identity)
    {
        // The rule-out sticks until the peer leaves or Stop runs.
        _ruledOut.Add(identity);
        if (_coLocated.Contains(identity))
        {
            SetCoLocated(Without(_coLocated, identity));
        }
        _claims.Release(identity);
        Log.Audio($"released {identity}, not in this room");
    }

    // MARK: - Private

    /// <summary>The 200 ms tick: expire outputs, announce, ping, decide and apply.</summary>
    private void Tick()
    {
        // Stale outputs are dropped before this tick's decision sees them.
        ExpirePeerOutputs();

        if (SwiftMath.Seconds(Clock(), _lastDeviceStateAt) >= DeviceStateInterval)
        {
            AnnounceDeviceState();
        }

        // Deterministic ordering, so onPublish gets the same argument twice running.
        var pinging = _preferences.Enabled
            ? _coLocated.Order(StringComparer.Ordinal).ToArray()
            : Array.Empty<string>();
        var dueAgain = pinging.Length != 0 && SwiftMath.Seconds(Clock(), _lastPingAt) >= PingInterval;

        // A ping goes out whenever the co-located set changes, including once when it empties.
        // Otherwise it repeats every 5 s while the set is non-empty.
        if (!pinging.SequenceEqual(_lastPinged) || dueAgain)
        {
            _lastPingAt = Clock();
            _lastPinged = pinging;
            OnPublish?.Invoke(new SmartRoomAudioPayload.CoLocationPing(pinging), true);
        }

        Decide();

        // After the decision, so a switch made on this tick is the one applied.
        if (_lastAction is { } action) { OnApply?.Invoke(action); }
    }

    private void ExpirePeerOutputs()
    {
        var now = Clock();
        var stale = _peerOutputsHeardAt
            .Where(entry => SwiftMath.Seconds(now, entry.Value) > SmartRoomAudioCoordinator.DeviceStateStaleAfter)
            .Select(entry => entry.Key)
            .ToList();

        foreach (var identity in stale)
        {
            _peerOutputs.Remove(identity);
            _peerOutputsHeardAt.Remove(identity);
        }
    }

    // How long, in seconds, a peer's device state counts after it was last heard.
    internal const double DeviceStateStaleAfter = 35.0;

    private void AnnounceDeviceState(bool force = false)
    {
        if (!_preferences.Enabled || _localIdentity is null || _optedOut) { return; }
        if (!force && SwiftMath.Seconds(Clock(), _lastDeviceStateAt) < 1.0) { return; }

        _lastDeviceStateAt = Clock();
        OnPublish?.Invoke(new SmartRoomAudioPayload.DeviceState(_localOutput), true);
    }

    private void Decide()
    {
        DecideRoom();
        NotifyWarningIfChanged();
    }

    private void DecideRoom()
    {
        // Until Start, or while disabled, nothing is decided and the published state stays as it
        // was.
        if (!_preferences.Enabled || _localIdentity is not { } localIdentity) { return; }
        // The ears are brought up or down before the sets below are rebuilt, so they follow the
        // previous decision's sets.
        UpdateEars(localIdentity);

        var coLocated = new HashSet<string>(_coLocated, StringComparer.Ordinal);

        if (!_optedOut)
        {
            foreach (var (identity, groupId) in _peers)
            {
                // Candidates join the set; members already confirmed stay unless removed below.
                if (IsCandidate(identity, groupId)) { coLocated.Add(identity); }
            }

            // Acoustic confirmation outlives a peer no longer being a candidate.
            coLocated.RemoveWhere(
                identity => !_acoustic.Contains(identity) && !IsCandidate(identity, _peers.GetValueOrDefault(identity)));
        }

        // Only roster members count, and a rule-out wins even over acoustic confirmation.
        coLocated.IntersectWith(_peers.Keys);
        coLocated.ExceptWith(_ruledOut);
        SetCoLocated(coLocated);

        var acoustic = new HashSet<string>(_acoustic, StringComparer.Ordinal);
        acoustic.IntersectWith(coLocated);
        // Acoustic confirmation is kept only for peers still co-located.
        SetAcoustic(acoustic);

        Mode = RoomAudioPolicy.DeriveMode(_coLocated, _localOutput, _peerOutputs);

        var outputs = _peerOutputs;
        var ourOutput = _localOutput;
        var device = RoomAudioPolicy.ElectRoomAudioDevice(
            localIdentity,
            _coLocated,
            identity => identity == localIdentity
                ? ourOutput
                : outputs.GetValueOrDefault(identity, OutputDeviceKind.Unknown));

        var isRoomDevice = device == localIdentity;
        IsRoomAudioDevice = isRoomDevice;
        RoomAudioDevice = isRoomDevice ? null : device;
        _electedDevice = device;
        UpdateFarEnd(localIdentity, device);

        if (Mode != _lastLoggedMode || device != _lastLoggedElection)
        {
            _lastLoggedMode = Mode;
            _lastLoggedElection = device;
            Log.Audio(
                $"mode {Mode.SwiftName()}, room audio on {(_isRoomAudioDevice ? "us" : device)}," +
                $" co-located {string.Join(",", _coLocated.Order(StringComparer.Ordinal))}," +
                $" our output {_localOutput.RawValue()}");
        }

        // Keep probing while some peer on our network is neither confirmed nor ruled out.
        _listener.IsSeeking = !_optedOut && _peers.Any(entry =>
            !_acoustic.Contains(entry.Key) && !_ruledOut.Contains(entry.Key) && SharesNetwork(entry.Value));

        var holder = RoomAudioPolicy.RoomMicHolder(_claims.Holder(Clock()), localIdentity, _coLocated, device);
        var farEndTalking = _remoteSpeaking;
        var heldThroughFarEnd = holder is not null && _claims.HoldsThroughFarEnd(holder);
        var action = RoomAudioPolicy.DecideAction(
            _mode,
            isRoomDevice,
            hasHolder: holder is not null,
            weHold: holder == localIdentity,
            farEndTalking,
            heldThroughFarEnd);

        _holder = holder;

        // Logged on the edges only.
        var keeping = _mode == RoomAudioMode.HighRisk && farEndTalking && holder == localIdentity && heldThroughFarEnd;
        if (keeping != _loggedKeeping)
        {
            _loggedKeeping = keeping;
            Log.Audio(keeping
                ? "far end talking, our microphone stays with our person"
                : "our microphone no longer kept through far end speech");
        }
        _lastAction = action;

        // OnApply fires here only on a change; Tick re-applies every 200 ms.
        if (action != _lastApplied)
        {
            _lastApplied = action;
            OnApply?.Invoke(action);
        }
    }

    /// <summary>Brings the ears up while co-location is being evaluated, and down once nothing is.</summary>
    private void UpdateEars(string localIdentity)
    {
        // The ears stay up while anything is co-located, even after opting out, and while any
        // unruled peer shares our network.
        var evaluating =
            (!_optedOut &&
             _peers.Any(entry => !_ruledOut.Contains(entry.Key) && SharesNetwork(entry.Value))) ||
            _coLocated.Count != 0;

        if (evaluating && !_earsWanted)
        {
            // While the retry pause runs, the ears stay closed and this decision goes on without
            // them.
            if (!_earsRetry.MayTry(Clock())) { return; }

            OpenEars(localIdentity);
        }
        else if (!evaluating && _earsWanted)
        {
            ShutEars();

            // The flag is cleared directly, so no MicYield is published when the ears go down.
            _isSpeaking = false;
            _claimed = false;
        }
    }

    /// <summary>Open the ears, and count the attempt.</summary>
    private void OpenEars(string localIdentity)
    {
        _earsAttempt++;
        _earsWanted = true;
        _listener.Start(localIdentity, _preferences, EarEvents(_earsAttempt));
    }

    /// <summary>Set the ears down, and make any open still in flight uncounted when it lands.</summary>
    private void ShutEars()
    {
        _earsWanted = false;
        // The bump comes before Stop, so an open still in flight that lands later is treated as
        // stale.
        _earsAttempt++;
        _listener.Stop();
    }

    /// <summary>An open that stayed up forgives the device its failures.</summary>
    private void EarsOpened(int attempt)
    {
        // Each open captures the attempt number it was made with. ShutEars and a newer OpenEars
        // bump the counter, so an open or failure reported for an earlier attempt changes nothing.
        if (attempt != _earsAttempt) { return; }

        _earsRetry.Reset();
    }

    /// <summary>An open that failed says when the ears may try again, once per pause.</summary>
    private void EarsFailedToOpen(int attempt, string reason)
    {
        if (attempt != _earsAttempt) { return; }

        // Marking the ears unwanted lets UpdateEars try again once MayTry allows it.
        _earsWanted = false;
        var pause = _earsRetry.Failed(Clock());

        if (_earsRetry.GaveUp)
        {
            Log.Audio($"ears stay shut for this meeting, they would not open: {reason}");
            return;
        }

        // InvariantCulture keeps the decimal point regardless of culture.
        if (pause != _loggedEarsPause)
        {
            // The pause is logged only when it differs from the last pause logged.
            Log.Audio($"ears: next try in {pause.TotalSeconds.ToString("0.0", CultureInfo.InvariantCulture)} s");
        }
        _loggedEarsPause = pause;
    }

    // Each ear event hops to the context the coordinator was constructed under.
    private RoomEarsEvents EarEvents(int attempt)
    {
        var owner = new WeakReference<SmartRoomAudioCoordinator>(this);
        var context = _mainThread;

        void On(Action<SmartRoomAudioCoordinator> body)
        {
            // Without a context, every ear event is dropped.
            if (context is null) { return; }
            context.Post(
                _ => { if (owner.TryGetTarget(out var self)) { body(self); } },
                null);
        }

        return new RoomEarsEvents(
            onVoiceActivity: (speaking, level, recentLevel) =>
                On(self => self.NoteVoiceActivity(speaking, level, recentLevel)),
            onTokenHeard: token => On(self => self.NoteTokenHeard(token)),
            onFingerprint: (fingerprint, level) =>
                On(self => self.OnPublish?.Invoke(
                    new SmartRoomAudioPayload.AudioFingerprint(fingerprint, level),
                    /*reliable*/ false)),
            onDeviceChange: () => On(self => self.EarsLostTheirDevice()),
            onOpened: () => On(self => self.EarsOpened(attempt)),
            onOpenFailed: reason => On(self => self.EarsFailedToOpen(attempt, reason)));
    }

    /// <summary>
    /// The ears' device vanished under them; reopen them after ReopenDelay.
    /// </summary>
    private void EarsLostTheirDevice()
    {
        // Disposing the pending timer coalesces a burst of device changes into one reopen,
        // ReopenDelay after the last change.
        _reopenTimer?.Dispose();
        var context = _mainThread;
        if (context is null) { return; }

        // Weak, and identity-compared before acting: a stale timer must not fire the reopen.
        var owner = new WeakReference<SmartRoomAudioCoordinator>(this);
        ITimer? reopen = null;
        reopen = _time.CreateTimer(
            state => context.Post(
                _ =>
                {
                    if (!owner.TryGetTarget(out var self) || self._reopenTimer != reopen) { return; }
                    self._reopenTimer = null;
                    self.ReopenEars();
                },
                null),
            state: null,
            dueTime: ReopenDelay,
            period: Timeout.InfiniteTimeSpan);

        _reopenTimer = reopen;
    }

    /// <summary>Closes and reopens the ears once, yielding a held claim first; never on a loop.</summary>
    private void ReopenEars()
    {
        if (!_earsWanted || _localIdentity is not { } localIdentity) { return; }

        _isSpeaking = false;
        YieldClaim();

        // A reopen for newly picked devices does not count against the limit.
        var forPicked = _reopenIsForPickedDevices;
        _reopenIsForPickedDevices = false;

        var now = Clock();
        // Example: five counted reopens within 60 s refuse a sixth, and it is allowed once the
        // oldest is 60 s old. A reopen for picked devices is neither checked nor counted.
        _reopens = _reopens.Where(at => SwiftMath.Seconds(now, at) < ReopenWindow).ToList();
        if (!forPicked)
        {
            if (_reopens.Count >= ReopenLimit)
            {
                Log.Audio("ears stay shut, the audio device kept changing");
                return;
            }
            _reopens.Add(now);
        }

        _listener.Stop();
        OpenEars(localIdentity);
    }

    /// <summary>Whether a peer's network group matches ours; an unknown group counts as shared.</summary>
    private bool SharesNetwork(string? groupId)
    {
        if (_preferences.ForceRoomMode) { return true; }
        // A group unknown on either side counts as shared, so co-location is still probed.
        if (_localGroupId is not { } local || groupId is not { } other) { return true; }
        return local == other;
    }

    private bool IsCandidate(string identity, string? groupId)
    {
        // A peer is a candidate only after it has spoken the protocol to us.
        if (_ruledOut.Contains(identity) || !_protocolPeers.Contains(identity)) { return false; }

        return SharesNetwork(groupId);
    }

    private void SetCoLocated(HashSet<string> next)
    {
        if (next.SetEquals(_coLocated)) { return; }

        // The set is replaced rather than mutated, so a CoLocated set already handed out never
        // changes under its reader.
        _coLocated = next;
        OnPropertyChanged(nameof(CoLocated));
    }

    private void SetAcoustic(HashSet<string> next)
    {
        if (next.SetEquals(_acoustic)) { return; }

        // Nothing is notified here; Warning picks the change up through NotifyWarningIfChanged.
        _acoustic = next;
    }

    // Notifies Warning only when the derived value differs from the one last published.
    private SameRoomWarning? _publishedWarning;
    private void NotifyWarningIfChanged()
    {
        var next = Warning;
        if (next == _publishedWarning) { return; }
        _publishedWarning = next;
        OnPropertyChanged(nameof(Warning));
    }

    private static HashSet<string> With(HashSet<string> set, string identity)
        => new(set, StringComparer.Ordinal) { identity };

    private static HashSet<string> Without(HashSet<string> set, string identity)
    {
        var result = new HashSet<string>(set, StringComparer.Ordinal);
        result.Remove(identity);
        return result;
    }

    // Non-finite values are spelled "nan", "inf" and "-inf" in the logs.
    private static string Rounded(double value, int places) =>
        double.IsFinite(value)
            ? value.ToString("F" + places, System.Globalization.CultureInfo.InvariantCulture)
            : double.IsNaN(value) ? "nan" : value > 0 ? "inf" : "-inf";

    public sealed record Peer(string Identity, string NetworkGroupId);
}
