/*
 * Wraps one native LiveKit room and turns its events into calls on registered room delegates. It
 * also hands out participant, publication and track wrappers, and the same native object maps to
 * the same wrapper while that object lives. Each connect after the first builds a fresh native
 * room: the old one is detached from the handlers, then disposed in the background. One lock
 * guards the connection state, the delegate list and the native-room swap. Speaker sets are
 * replaced whole through volatile reads and writes, and join times are read from raw FFI events.
 * Remote audio tracks start on subscribe and are kept in a set so that unsubscribes, departures
 * and disconnects can stop them.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using LiveKit.Proto;
using LiveKit.Rtc;
using LiveKit.Rtc.Internal;
using Taltenor.Core;
using Taltenor.Core.CallKitCore.LiveKit;
using ConnectionState = Taltenor.Core.CallKitCore.LiveKit.ConnectionState;
using ConnectionQuality = Taltenor.Core.CallKitCore.LiveKit.ConnectionQuality;
using TrackSource = Taltenor.Core.CallKitCore.LiveKit.TrackSource;
using ParticipantState = Taltenor.Core.CallKitCore.LiveKit.ParticipantState;
using ProtoConnectionState = LiveKit.Proto.ConnectionState;
using Participant = LiveKit.Rtc.Participant;
using Track = LiveKit.Rtc.Track;
using RoomOptions = Taltenor.Core.CallKitCore.LiveKit.RoomOptions;
using App = Taltenor.Core.App;

namespace Taltenor.LiveKit;

public sealed class LiveKitRoom : ILiveKitRoom
{
  /// <summary>
  /// A single empty map, reachable only through the read-only interface, for callers that need an
  /// attribute map with nothing in it.
  /// </summary>
  internal static readonly IReadOnlyDictionary<string, string> NoAttributes =
    new Dictionary<string, string>();

  private readonly LiveKitLibrary _library;
  private readonly LocalParticipant _local;
  private readonly AdaptiveStreamLoop? _adaptiveStream;
  /// <summary>
  /// Each table entry lives only as long as its native key. GetValue builds a wrapper once per
  /// native object, so later lookups return the same instance.
  /// </summary>
  private readonly ConditionalWeakTable<global::LiveKit.Rtc.RemoteParticipant, RemoteParticipant> _remotes = new();
  /// <summary>
  /// Holds both remote and local publication wrappers under one table, which is why the value type
  /// is object and the Wrap methods cast it back.
  /// </summary>
  private readonly ConditionalWeakTable<global::LiveKit.Rtc.TrackPublication, object> _publications = new();
  private readonly ConditionalWeakTable<global::LiveKit.Rtc.Track, ITrack> _tracks = new();
  /// <summary>
  /// Keyed by participant identity with ordinal comparison; an entry is removed when that remote
  /// participant disconnects.
  /// </summary>
  private readonly ConcurrentDictionary<string, ConnectionQuality> _quality =
    new(StringComparer.Ordinal);
  /// <summary>
  /// Filled only from FFI events by Record; a later record for the same identity overwrites the
  /// earlier one.
  /// </summary>
  private readonly ConcurrentDictionary<string, DateTimeOffset> _joinedAt = new(StringComparer.Ordinal);
  /// <summary>
  /// Used as a set of started remote audio tracks; the byte value is always 0.
  /// </summary>
  private readonly ConcurrentDictionary<RemoteAudioTrack, byte> _playing = new();
  /// <summary>
  /// Guards _state, _delegates, and the swap of _native together with _hasConnected.
  /// </summary>
  private readonly Lock _lock = new();
  private ConnectionState _state = ConnectionState.Disconnected;
  /// <summary>
  /// Copy-on-write: the array is replaced whole under the lock and never changed in place, so Raise
  /// can iterate a snapshot without holding the lock.
  /// </summary>
  private IRoomDelegate[] _delegates = Array.Empty<IRoomDelegate>();
  /// <summary>
  /// Written under the lock but read without it, through Native, so reads go through Volatile.
  /// </summary>
  private global::LiveKit.Rtc.Room _native;
  /// <summary>
  /// The first connect uses the room built in the constructor; every later connect replaces it.
  /// </summary>
  private bool _hasConnected;
  /// <summary>
  /// Set only after a successful connect, and reused by ReconnectAsync.
  /// </summary>
  private (string Url, string Token)? _lastConnection;

  /// <summary>
  /// Swapped whole rather than mutated, so IsSpeaking never reads a set that is being changed.
  /// </summary>
  private HashSet<string> _speaking = new(StringComparer.Ordinal);
  private IReadOnlyList<IParticipant> _activeSpeakers = Array.Empty<IParticipant>();

  /// <summary>
  /// Subscribes to the shared FFI client before any connect, so the join times sent in the first
  /// connect result are seen. The adaptive-stream loop exists only when the options ask for it.
  /// </summary>
  internal LiveKitRoom(LiveKitLibrary library, RoomOptions options)
  {
    _library = library;
    Options = options;
    _local = new LocalParticipant(this, library);
    if (options.AdaptiveStream)
      _adaptiveStream = new AdaptiveStreamLoop(library.Log);
    FfiClient.Instance.EventReceived += OnFfiEvent;

    _native = new global::LiveKit.Rtc.Room();
    Attach(_native);
  }

  internal RoomOptions Options { get; }

  internal global::LiveKit.Rtc.Room Native => Volatile.Read(ref _native);

  /// <summary>
  /// The SDK reports no SID as an empty string, and this turns that into null.
  /// </summary>
  public string? Sid
  {
    get
    {
      var sid = Native.Sid;
      return string.IsNullOrEmpty(sid) ? null : sid;
    }
  }

  public string Metadata => Native.Metadata;

  public ConnectionState ConnectionState
  {
    get { using (_lock.EnterScope()) { return _state; } }
  }

  public ILocalParticipant LocalParticipant => _local;

  /// <summary>
  /// Wraps each native remote participant through the weak table, and gives an empty list when the
  /// SDK dictionary is null.
  /// </summary>
  public IReadOnlyList<IRemoteParticipant> RemoteParticipants =>
    Native.RemoteParticipants?.Values.Select(Wrap).ToList<IRemoteParticipant>()
    ?? [];

  public IReadOnlyList<IParticipant> ActiveSpeakers => Volatile.Read(ref _activeSpeakers);

  /// <summary>
  /// Stops the previous connection's local tracks and swaps in a fresh native room if this room has
  /// connected before. It then moves through Connecting and ends in Connected or, on failure,
  /// Disconnected before rethrowing.
  /// </summary>
  public async Task ConnectAsync(string url, string token)
  {
    global::LiveKit.Rtc.Room? old = null;
    _local.StopTracksOfEndedConnection();
    global::LiveKit.Rtc.Room native;
    using (_lock.EnterScope())
    {
      if (_hasConnected)
      {
        old = _native;
        // Handlers come off the old room before it is replaced, so its late events cannot reach
        // delegates as if they belonged to the new connection.
        Detach(old);
        _native = new global::LiveKit.Rtc.Room();
        Attach(_native);
      }

      _hasConnected = true;
      native = _native;
    }

    // Disposal runs on the thread pool, and DisposeQuietly logs any failure, so the caller neither
    // waits for it nor sees its exception.
    if (old is not null)
      _ = Task.Run(() => DisposeQuietly(old));

    // Called outside the lock because Transition raises delegates.
    Transition(ConnectionState.Connecting);
    try
    {
      await native.ConnectAsync(url, token, PublishSettings.Room(Options));
    }
    catch
    {
      Transition(ConnectionState.Disconnected);
      throw;
    }

    // Recorded only after success, so a failed attempt leaves the earlier credentials in place for
    // ReconnectAsync.
    _lastConnection = (url, token);
    Transition(ConnectionState.Connected);
  }

  /// <summary>Connects again with the last connection's URL and token, publishing the microphone when asked;
  /// the camera, with its processor, is the session's to publish again.</summary>
  public async Task<bool> ReconnectAsync(bool microphone, bool camera)
  {
    // With no earlier successful connect there is nothing to reuse, so the result is false.
    if (_lastConnection is not { } last)
      return false;
    try
    {
      await ConnectAsync(last.Url, last.Token);
      if (microphone)
        await _local.SetMicrophoneAsync(true);
      return true;
    }
    catch (Exception)
    {
      // A failure in the connect or in publishing the microphone comes back as false; the
      // exception itself is not passed on.
      return false;
    }
  }

  private static void DisposeQuietly(global::LiveKit.Rtc.Room old)
  {
    try { old.Dispose(); }
    catch (Exception ex)
    {
      // The room it replaced, on its way out; a problem closing it changes nothing about this one.
      App.Log.Call($"previous connection did not close cleanly: {ex.Message}");
    }
  }

  /// <summary>
  /// Awaits the native disconnect, then stops remote audio and local tracks. If the SDK's
  /// Disconnected handler has already set the state, the final Transition does nothing.
  /// </summary>
  public async Task DisconnectAsync()
  {
    await Native.DisconnectAsync();
    StopPlaying();
    _local.StopTracksOfEndedConnection();
    Transition(ConnectionState.Disconnected);
  }

  public void Add(IRoomDelegate roomDelegate)
  {
    using (_lock.EnterScope())
    {
      // Duplicates are ignored, so a delegate added twice is still called once per event.
      if (_delegates.Contains(roomDelegate))
        return;

      _delegates = [.. _delegates, roomDelegate];
    }
  }

  public void Remove(IRoomDelegate roomDelegate)
  {
    using (_lock.EnterScope())
      _delegates = _delegates.Where(existing => !ReferenceEquals(existing, roomDelegate)).ToArray();
  }

  public Task SimulateFullReconnectAsync() =>
    Native.SimulateScenarioAsync(SimulateScenarioKind.FullReconnect);

  /// <summary>
  /// Unsubscribes from FFI first, so no more join times are recorded. Handlers are detached before
  /// the native room is disposed, so events raised during disposal reach no delegate.
  /// </summary>
  public void Dispose()
  {
    FfiClient.Instance.EventReceived -= OnFfiEvent;
    StopPlaying();
    _adaptiveStream?.Dispose();
    Detach(Native);
    _local.StopTracksOfEndedConnection();
    Native.Dispose();
  }

  /// <summary>The adaptive-stream requests most recently put to the SDK, keyed by track SID; empty when
  /// adaptive streaming is off. Asks the SDK for nothing of its own.</summary>
  public IReadOnlyDictionary<string, AdaptiveStreamRequest> AdaptiveStreamRequests() =>
    _adaptiveStream?.Sent() ?? new Dictionary<string, AdaptiveStreamRequest>();

  /// <summary>
  /// Only builds the exception; callers throw it.
  /// </summary>
  internal static InvalidOperationException NotConnected() =>
    new("The room is not connected.");

  /// <summary>
  /// Reads the current snapshot of speaker identities; a null identity is never speaking.
  /// </summary>
  internal bool IsSpeaking(string? identity) =>
    identity is not null && Volatile.Read(ref _speaking).Contains(identity);

  /// <summary>
  /// An unknown or null identity gives the enum's default value.
  /// </summary>
  internal ConnectionQuality Quality(string? identity) =>
    identity is not null && _quality.TryGetValue(identity, out var quality)
      ? quality : default;

  internal DateTimeOffset? JoinedAt(string? identity) =>
    identity is not null && _joinedAt.TryGetValue(identity, out var joined) ? joined : null;

  /// <summary>
  /// Receives every event from the shared FFI client. Only room events and connect results are
  /// read, and only to capture participants' join times.
  /// </summary>
  private void OnFfiEvent(object? sender, FfiEvent ffiEvent)
  {
    switch (ffiEvent.MessageCase)
    {
      case FfiEvent.MessageOneofCase.RoomEvent:
        var roomEvent = ffiEvent.RoomEvent;
        Record(roomEvent.ParticipantConnected?.Info?.Info);
        if (roomEvent.ParticipantsUpdated is { } updated)
          foreach (var info in updated.Participants)
            Record(info);
        break;
      case FfiEvent.MessageOneofCase.Connect:
        if (ffiEvent.Connect.Result is { } result)
        {
          Record(result.LocalParticipant?.Info);
          foreach (var participant in result.Participants)
            Record(participant.Participant?.Info);
        }
        break;
    }
  }

  private void Record(ParticipantInfo? info)
  {
    // Skips infos without a positive join time or without an identity. For example, JoinedAt 1500
    // is read as milliseconds and stored as 1.5 seconds after the Unix epoch.
    if (info is not { HasJoinedAt: true, JoinedAt: > 0 } || string.IsNullOrEmpty(info.Identity))
      return;
    _joinedAt[info.Identity] = DateTimeOffset.FromUnixTimeMilliseconds(info.JoinedAt);
  }

  /// <summary>
  /// Repeated calls for the same native participant return the same wrapper, so delegates can
  /// compare participants by reference.
  /// </summary>
  internal RemoteParticipant Wrap(global::LiveKit.Rtc.RemoteParticipant participant) =>
    _remotes.GetValue(participant, native => new RemoteParticipant(this, native));

  /// <summary>
  /// Any participant that is not remote maps to this room's single local wrapper.
  /// </summary>
  internal IParticipant Wrap(Participant participant) => participant switch
  {
    global::LiveKit.Rtc.RemoteParticipant remote => Wrap(remote),
    _ => _local
  };

  /// <summary>
  /// The cast holds because a remote publication key can only have been created through this
  /// factory.
  /// </summary>
  internal RemotePublication Wrap(global::LiveKit.Rtc.RemoteTrackPublication publication) =>
    (RemotePublication)_publications.GetValue(publication,
      native => new RemotePublication(this, (global::LiveKit.Rtc.RemoteTrackPublication)native));

  internal LocalPublication Wrap(global::LiveKit.Rtc.LocalTrackPublication publication) =>
    (LocalPublication)_publications.GetValue(publication,
      native => new LocalPublication(_library, (global::LiveKit.Rtc.LocalTrackPublication)native));

  /// <summary>
  /// A publication that is neither remote nor local throws ArgumentException.
  /// </summary>
  internal ITrackPublication Wrap(global::LiveKit.Rtc.TrackPublication publication) => publication switch
  {
    global::LiveKit.Rtc.RemoteTrackPublication remote => Wrap(remote),
    global::LiveKit.Rtc.LocalTrackPublication local => Wrap(local),
    _ => throw new ArgumentException("An unknown publication.", nameof(publication))
  };

  /// <summary>
  /// Null gives null, and kinds other than audio or video get a generic wrapper. The publication is
  /// used only when a wrapper is first built; later calls return the existing wrapper whatever
  /// publication they pass.
  /// </summary>
  internal ITrack? Wrap(global::LiveKit.Rtc.Track track, RemotePublication publication) => track switch
  {
    null => null,
    global::LiveKit.Rtc.RemoteAudioTrack audio =>
      _tracks.GetValue(audio, native => new RemoteAudioTrack(_library, (global::LiveKit.Rtc.RemoteAudioTrack)native, publication)),
    global::LiveKit.Rtc.RemoteVideoTrack video =>
      _tracks.GetValue(video, native => new RemoteVideoTrack(_library, (global::LiveKit.Rtc.RemoteVideoTrack)native, publication)),
    _ => _tracks.GetValue(track, native => new OtherRemoteTrack(native, publication))
  };

  /// <summary>
  /// Must stay the exact mirror of Detach. A handler added here but not removed there would keep a
  /// replaced room calling into this object.
  /// </summary>
  private void Attach(global::LiveKit.Rtc.Room room)
  {
    room.ConnectionStateChanged += OnConnectionStateChanged;
    room.Reconnecting += OnReconnecting;
    room.Reconnected += OnReconnected;
    room.Disconnected += OnDisconnected;
    room.DataReceived += OnDataReceived;
    room.RoomMetadataChanged += OnRoomMetadataChanged;
    room.ParticipantMetadataChanged += OnParticipantMetadataChanged;
    room.ParticipantAttributesChanged += OnParticipantAttributesChanged;
    room.ParticipantConnected += OnParticipantConnected;
    room.ParticipantDisconnected += OnParticipantDisconnected;
    room.ParticipantActive += OnParticipantActive;
    room.ActiveSpeakersChanged += OnActiveSpeakersChanged;
    room.ConnectionQualityChanged += OnConnectionQualityChanged;
    room.TrackPublished += OnTrackPublished;
    room.TrackUnpublished += OnTrackUnpublished;
    room.LocalTrackPublished += OnLocalTrackPublished;
    room.LocalTrackUnpublished += OnLocalTrackUnpublished;
    room.LocalTrackRepublished += OnLocalTrackRepublished;
    room.TrackSubscribed += OnTrackSubscribed;
    room.TrackUnsubscribed += OnTrackUnsubscribed;
    room.TrackMuted += OnTrackMuted;
    room.TrackUnmuted += OnTrackUnmuted;
  }

  private void Detach(global::LiveKit.Rtc.Room room)
  {
    room.ConnectionStateChanged -= OnConnectionStateChanged;
    room.Reconnecting -= OnReconnecting;
    room.Reconnected -= OnReconnected;
    room.Disconnected -= OnDisconnected;
    room.DataReceived -= OnDataReceived;
    room.RoomMetadataChanged -= OnRoomMetadataChanged;
    room.ParticipantMetadataChanged -= OnParticipantMetadataChanged;
    room.ParticipantAttributesChanged -= OnParticipantAttributesChanged;
    room.ParticipantConnected -= OnParticipantConnected;
    room.ParticipantDisconnected -= OnParticipantDisconnected;
    room.ParticipantActive -= OnParticipantActive;
    room.ActiveSpeakersChanged -= OnActiveSpeakersChanged;
    room.ConnectionQualityChanged -= OnConnectionQualityChanged;
    room.TrackPublished -= OnTrackPublished;
    room.TrackUnpublished -= OnTrackUnpublished;
    room.LocalTrackPublished -= OnLocalTrackPublished;
    room.LocalTrackUnpublished -= OnLocalTrackUnpublished;
    room.LocalTrackRepublished -= OnLocalTrackRepublished;
    room.TrackSubscribed -= OnTrackSubscribed;
    room.TrackUnsubscribed -= OnTrackUnsubscribed;
    room.TrackMuted -= OnTrackMuted;
    room.TrackUnmuted -= OnTrackUnmuted;
  }

  /// <summary>
  /// Snapshots the delegate array under the lock and calls the delegates outside it. A throwing
  /// delegate is logged and the rest are still called.
  /// </summary>
  private void Raise(Action<IRoomDelegate> call)
  {
    IRoomDelegate[] delegates;
    using (_lock.EnterScope())
      delegates = _delegates;

    foreach (var roomDelegate in delegates)
    {
      try { call(roomDelegate); }
      catch (Exception ex) { _library.Log($"room delegate failed: {ex}"); }
    }
  }

  private void Transition(ConnectionState next)
  {
    using (_lock.EnterScope())
    {
      // Only real changes notify. For example, a Reconnected event while already Connected raises
      // nothing.
      if (_state == next)
        return;
      _state = next;
    }

    Raise(roomDelegate => roomDelegate.DidUpdateConnectionState(next));
  }

  private void OnConnectionStateChanged(object? sender, ProtoConnectionState state) =>
    Transition(PublishSettings.State(state));

  private void OnReconnecting(object? sender, EventArgs e) => Transition(ConnectionState.Reconnecting);
  private void OnReconnected(object? sender, EventArgs e) => Transition(ConnectionState.Connected);

  /// <summary>
  /// Clears the connection's playback, local tracks, adaptive-stream state and speakers before
  /// notifying. Delegates receive DidDisconnect before the Disconnected state change.
  /// </summary>
  private void OnDisconnected(object? sender, DisconnectReason reason)
  {
    App.Log.Call($"connection ended: {reason}");
    StopPlaying();
    _local.StopTracksOfEndedConnection();
    _adaptiveStream?.Clear();
    // A fresh set is written instead of clearing the old one, since readers may still hold the old
    // reference.
    Volatile.Write(ref _speaking, new HashSet<string>(StringComparer.Ordinal));
    Volatile.Write<IReadOnlyList<IParticipant>>(ref _activeSpeakers, Array.Empty<IParticipant>());
    var error = PublishSettings.Disconnect(reason);
    Raise(roomDelegate => roomDelegate.DidDisconnect(error));
    Transition(ConnectionState.Disconnected);
  }

  private void OnDataReceived(object? sender, DataReceivedEventArgs e)
  {
    // Data from anything other than a remote participant is reported with a null participant.
    var participant = e.Participant is global::LiveKit.Rtc.RemoteParticipant remote ? Wrap(remote) : null;
    var data = e.Data ?? Array.Empty<byte>();
    var topic = e.Topic ?? "";

    // A test seam, so it is shielded like any other listener.
    try
    {
      // The observer runs before the room delegates and is shielded the same way.
      DataObserved?.Invoke(new ObservedData(
        participant?.Identity,
        data,
        topic,
        e.Kind == DataPacketKind.KindReliable));
    }
    catch (Exception failure)
    {
      _library.Log($"data observer failed: {failure.Message}");
    }

    Raise(roomDelegate => roomDelegate.DidReceiveData(participant, data, topic));
  }

  /// <summary>What came through the data channel, for whoever is listening beyond the room delegate: a test on
  /// the other end of an established route, not an application.</summary>
  public event Action<ObservedData>? DataObserved;

  /// <summary>
  /// Reliable is true only for packets of the reliable kind.
  /// </summary>
  public sealed record ObservedData(string? ParticipantIdentity, byte[] Data, string Topic, bool Reliable);

  private void OnRoomMetadataChanged(object? sender, string metadata) =>
    Raise(roomDelegate => roomDelegate.DidUpdateMetadata(metadata));

  private void OnParticipantMetadataChanged(object? sender, Participant participant)
  {
    var wrapped = Wrap(participant);
    Raise(roomDelegate => roomDelegate.ParticipantDidUpdateMetadata(wrapped));
  }

  private void OnParticipantAttributesChanged(object? sender, ParticipantAttributesChangedEventArgs e)
  {
    var wrapped = Wrap(e.Participant);
    Raise(roomDelegate => roomDelegate.ParticipantDidUpdateAttributes(wrapped));
  }

  private void OnParticipantConnected(object? sender, Participant participant)
  {
    if (participant is not global::LiveKit.Rtc.RemoteParticipant remote)
      return;
    var wrapped = Wrap(remote);
    Raise(roomDelegate => roomDelegate.ParticipantDidConnect(wrapped));
  }

  /// <summary>
  /// Stops any playing audio track whose reference matches one of the departing participant's audio
  /// publications, then drops that participant's quality entry before notifying.
  /// </summary>
  private void OnParticipantDisconnected(object? sender, Participant participant)
  {
    if (participant is not global::LiveKit.Rtc.RemoteParticipant remote)
      return;
    var wrapped = Wrap(remote);
    // Stop removes from _playing during this enumeration, which ConcurrentDictionary's key
    // enumeration permits.
    foreach (var track in _playing.Keys.Where(track =>
      wrapped.AudioTracks.Any(publication => ReferenceEquals(publication.Track, track))))
    {
      Stop(track);
    }

    if (wrapped.Identity is { } identity)
      _quality.TryRemove(identity, out _);
    Raise(roomDelegate => roomDelegate.ParticipantDidDisconnect(wrapped));
  }

  private void OnParticipantActive(object? sender, global::LiveKit.Rtc.RemoteParticipant participant)
  {
    var wrapped = Wrap(participant);
    Raise(roomDelegate => roomDelegate.ParticipantDidUpdateState(wrapped, ParticipantState.Active));
  }

  /// <summary>
  /// Keeps the SDK's speaker order for the list. Speakers without an identity appear in the list
  /// but not in the set used by IsSpeaking.
  /// </summary>
  private void OnActiveSpeakersChanged(object? sender, ActiveSpeakersChangedEventArgs e)
  {
    var speakers = (e.Speakers ?? Array.Empty<Participant>()).Select(Wrap).ToList<IParticipant>();
    var speaking = new HashSet<string>(speakers.Select(speaker => speaker.Identity).OfType<string>(),
      StringComparer.Ordinal);
    Volatile.Write(ref _speaking, speaking);
    Volatile.Write(ref _activeSpeakers, speakers);
    Raise(roomDelegate => roomDelegate.DidUpdateSpeakingParticipants(speakers));
  }

  /// <summary>
  /// Stores the mapped quality by identity before notifying, so Quality already returns the new
  /// value inside the delegate call.
  /// </summary>
  private void OnConnectionQualityChanged(object? sender, ConnectionQualityChangedEventArgs e)
  {
    var wrapped = Wrap(e.Participant);
    var quality = PublishSettings.Quality(e.Quality);
    if (wrapped.Identity is { } identity)
      _quality[identity] = quality;
    Raise(roomDelegate => roomDelegate.ParticipantDidUpdateConnectionQuality(wrapped, quality));
  }

  private void OnTrackPublished(object? sender, TrackPublishedEventArgs e)
  {
    var participant = Wrap(e.Participant);
    var publication = Wrap(e.Publication);
    Raise(roomDelegate => roomDelegate.ParticipantDidPublishTrack(participant, publication));
  }

  /// <summary>
  /// Stops audio, ends video and drops the publication from adaptive streaming before delegates
  /// hear of the unpublish.
  /// </summary>
  private void OnTrackUnpublished(object? sender, TrackPublishedEventArgs e)
  {
    var participant = Wrap(e.Participant);
    var publication = Wrap(e.Publication);
    if (publication.Track is RemoteAudioTrack audio)
      Stop(audio);
    if (publication.Track is RemoteVideoTrack video)
      video.Ended();
    if (publication is { } ended)
      _adaptiveStream?.Forget(ended);
    Raise(roomDelegate => roomDelegate.ParticipantDidUnpublishTrack(participant, publication));
  }

  private void OnLocalTrackPublished(object? sender, LocalTrackPublishedEventArgs e)
  {
    var publication = Wrap(e.Publication);
    Raise(roomDelegate => roomDelegate.ParticipantDidPublishTrack(_local, publication));
  }

  private void OnLocalTrackUnpublished(object? sender, LocalTrackPublishedEventArgs e)
  {
    var publication = Wrap(e.Publication);
    Raise(roomDelegate => roomDelegate.ParticipantDidUnpublishTrack(_local, publication));
  }

  private void OnLocalTrackRepublished(object? sender, LocalTrackRepublishedEventArgs e) =>
    Republish(e.PreviousSid, Wrap(e.Publication));

  /// <summary>
  /// The SDK has replaced a local publication and given it a new SID. The library's registry moves
  /// from the previous SID to the new one, and the track is marked published under the new SID.
  /// </summary>
  internal void Republish(string? previousSid, ILocalTrackPublication current)
  {
    var track = current.Track as ILocalTrack;
    _library.Unpublished(previousSid);
    if (track is not null)
    {
      // Assumes the new publication carries a SID whenever it has a local track.
      _library.Published(current.Sid!, track);
      LocalTracks.MarkPublished(track, current.Sid!);
    }

    // Delegates see the old SID's unpublish before the new publication's publish, through a record
    // that carries the old SID and the current track.
    var former = new FormerPublication(previousSid, current.Name, current.Source, current.IsMuted, track);
    Raise(roomDelegate => roomDelegate.ParticipantDidUnpublishTrack(_local, former));
    Raise(roomDelegate => roomDelegate.ParticipantDidPublishTrack(_local, current));
  }

  /// <summary>
  /// Audio is added to _playing before it starts, so any later stop path finds it. Video is handed
  /// to the adaptive-stream loop when that loop exists.
  /// </summary>
  private void OnTrackSubscribed(object? sender, TrackSubscribedEventArgs e)
  {
    var participant = Wrap(e.Participant);
    var publication = Wrap(e.Publication);
    var track = Wrap(e.Track, publication);
    if (track is RemoteAudioTrack audio)
    {
      _playing[audio] = 0;
      audio.Start();
    }
    else if (track is RemoteVideoTrack)
    {
      _adaptiveStream?.Track(publication);
    }

    Raise(roomDelegate => roomDelegate.ParticipantDidSubscribeTrack(participant, publication));
  }

  /// <summary>
  /// Stops audio, or ends video and drops it from adaptive streaming; no delegate callback is
  /// raised here.
  /// </summary>
  private void OnTrackUnsubscribed(object? sender, TrackSubscribedEventArgs e)
  {
    var publication = Wrap(e.Publication);
    var track = Wrap(e.Track, publication);
    switch (track)
    {
      case RemoteAudioTrack audio:
        Stop(audio);
        break;
      case RemoteVideoTrack video:
        video.Ended();
        _adaptiveStream?.Forget(publication);
        break;
    }
  }

  private void OnTrackMuted(object? sender, TrackMutedEventArgs e) => Muted(e, true);
  private void OnTrackUnmuted(object? sender, TrackMutedEventArgs e) => Muted(e, false);

  /// <summary>
  /// Mute and unmute share this path and differ only in the flag passed to delegates.
  /// </summary>
  private void Muted(TrackMutedEventArgs e, bool isMuted)
  {
    var participant = Wrap(e.Participant);
    var publication = Wrap(e.Publication);
    Raise(roomDelegate => roomDelegate.ParticipantDidUpdateIsMuted(participant, publication, isMuted));
  }

  /// <summary>
  /// Removes the track from the set before stopping it, so it is never stopped twice through
  /// StopPlaying.
  /// </summary>
  private void Stop(RemoteAudioTrack track)
  {
    _playing.TryRemove(track, out _);
    track.Stop();
  }

  private void StopPlaying()
  {
    // Key enumeration tolerates the removals that Stop makes while it runs.
    foreach (var track in _playing.Keys)
      Stop(track);
  }

  // A publication the SDK has dropped while the track itself lives on.
  private sealed record FormerPublication(
    string? Sid,
    string Name,
    TrackSource Source,
    bool IsMuted,
    ITrack? Track) : ILocalTrackPublication;
}
