// Stands in for LiveKit's SDK and server: a connection to a room. ConnectAsync joins the in-process
// room the token names (see LiveKit.Server.LiveKitServer for the token), so every Room of this
// process in the same room sees the others' participants, tracks, data, metadata and attributes.
// Events are raised in order on a queue of the room's own, never under the server's lock.
using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

public sealed partial class Room : IDisposable
{
    internal static readonly IReadOnlyDictionary<string, string> NoAttributes = new Dictionary<string, string>();
    private static readonly IReadOnlyDictionary<string, RemoteParticipant> NoRemotes = new Dictionary<string, RemoteParticipant>();

    private readonly Lock _queueLock = new();
    private Task _queue = Task.CompletedTask;
    private bool _closed;
    private IReadOnlyDictionary<string, RemoteParticipant> _remotes = NoRemotes;
    private Session? _session;

    public event EventHandler<ConnectionState>? ConnectionStateChanged;
    public event EventHandler? Reconnecting;
    public event EventHandler? Reconnected;
    public event EventHandler<DisconnectReason>? Disconnected;
    public event EventHandler<DataReceivedEventArgs>? DataReceived;
    public event EventHandler<string>? RoomMetadataChanged;
    public event EventHandler<Participant>? ParticipantMetadataChanged;
    public event EventHandler<ParticipantAttributesChangedEventArgs>? ParticipantAttributesChanged;
    public event EventHandler<Participant>? ParticipantConnected;
    public event EventHandler<Participant>? ParticipantDisconnected;
    public event EventHandler<RemoteParticipant>? ParticipantActive;
    public event EventHandler<ActiveSpeakersChangedEventArgs>? ActiveSpeakersChanged;
    public event EventHandler<ConnectionQualityChangedEventArgs>? ConnectionQualityChanged;
    public event EventHandler<TrackPublishedEventArgs>? TrackPublished;
    public event EventHandler<TrackPublishedEventArgs>? TrackUnpublished;
    public event EventHandler<LocalTrackPublishedEventArgs>? LocalTrackPublished;
    public event EventHandler<LocalTrackPublishedEventArgs>? LocalTrackUnpublished;
    public event EventHandler<LocalTrackRepublishedEventArgs>? LocalTrackRepublished;
    public event EventHandler<TrackSubscribedEventArgs>? TrackSubscribed;
    public event EventHandler<TrackSubscribedEventArgs>? TrackUnsubscribed;
    public event EventHandler<TrackMutedEventArgs>? TrackMuted;
    public event EventHandler<TrackMutedEventArgs>? TrackUnmuted;

    public string? Sid { get; private set; }
    public string? Metadata { get; private set; }
    public LocalParticipant? LocalParticipant { get; private set; }
    public IReadOnlyDictionary<string, RemoteParticipant> RemoteParticipants => Volatile.Read(ref _remotes);

    internal RoomOptions Options { get; private set; } = new();

    public Task ConnectAsync(string url, string token, RoomOptions? options = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Only a blank URL is refused, and the URL is not used otherwise: the room joined is the
        // in-process one that the token names, whereas the LiveKit SDK connects to the server at
        // that URL.
        if (string.IsNullOrWhiteSpace(url))
            throw new ArgumentException("No server URL.", nameof(url));
        var grant = Server.LiveKitServer.Read(token) ?? throw new InvalidOperationException("The access token is not valid.");
        ConnectCallback connected;
        using (Gate.EnterScope())
        {
            if (_session is not null)
                throw new InvalidOperationException("The room is already connected.");
            Options = options ?? new RoomOptions();
            Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnConnected));
            connected = Join(this, grant);
        }
        FfiClient.Instance.Raise(new FfiEvent { Connect = connected });
        return Task.CompletedTask;
    }

    /// <summary>Leaves the room: the others see this participant and its tracks go.</summary>
    public Task DisconnectAsync()
    {
        using (Gate.EnterScope())
            if (_session is { } session)
                Leave(session, DisconnectReason.ClientInitiated);
        return Task.CompletedTask;
    }

    /// <summary>A full reconnect drops the connection and joins again: the others see this participant leave
    /// and come back, and each local track is published again under a new SID.</summary>
    public Task SimulateScenarioAsync(SimulateScenarioKind kind)
    {
        // Only a full reconnect is simulated in this stub, and any other kind throws
        // NotSupportedException; LiveKit also simulates other scenarios.
        if (kind != SimulateScenarioKind.FullReconnect)
            throw new NotSupportedException($"{kind} is not simulated.");
        ConnectCallback connected;
        using (Gate.EnterScope())
        {
            var session = _session ?? throw NotConnected();
            Post(() => Reconnecting?.Invoke(this, EventArgs.Empty));
            Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnReconnecting));
            var published = session.Publications.ToList();
            Leave(session, null);
            connected = Join(this, session.Grant);
            foreach (var former in published)
            {
                var publication = Publish(_session!, former.Track, former.Options);
                Post(() => LocalTrackRepublished?.Invoke(this, new LocalTrackRepublishedEventArgs(former.Local.Sid, publication)));
            }
            Post(() => Reconnected?.Invoke(this, EventArgs.Empty));
            Post(() => ConnectionStateChanged?.Invoke(this, ConnectionState.ConnConnected));
        }
        FfiClient.Instance.Raise(new FfiEvent { Connect = connected });
        return Task.CompletedTask;
    }

    /// <summary>Counters of what this connection sent and received.</summary>
    public Task<RtcStats> GetRtcStatsAsync()
    {
        // The counters come from frames handed over inside this process, not from a WebRTC peer
        // connection as in LiveKit.
        using (Gate.EnterScope())
            return Task.FromResult(Stats(this));
    }

    public void Dispose()
    {
        using (Gate.EnterScope())
            if (_session is { } session)
                Leave(session, null);
        using (_queueLock.EnterScope())
            _closed = true;
    }

    internal static InvalidOperationException NotConnected() => new("The room is not connected.");

    /// <summary>Raises an event after those posted before it, on no lock.</summary>
    private void Post(Action raise)
    {
        using (_queueLock.EnterScope())
        {
            if (_closed)
                return;
            _queue = _queue.ContinueWith(_ =>
            {
                try { raise(); }
                catch (Exception failure) { Console.Error.WriteLine($"LiveKit stand-in: an event handler failed: {failure}"); }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    private void SetRemote(RemoteParticipant participant) =>
        Volatile.Write(ref _remotes, new Dictionary<string, RemoteParticipant>(_remotes) { [participant.Identity] = participant });

    private void RemoveRemote(string identity)
    {
        var remotes = new Dictionary<string, RemoteParticipant>(_remotes);
        if (remotes.Remove(identity))
            Volatile.Write(ref _remotes, remotes);
    }
}
