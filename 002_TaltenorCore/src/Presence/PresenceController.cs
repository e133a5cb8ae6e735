using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Presence;

/// The app-lifetime presence connection and its live state: one per process
/// rather than one per window because the socket outlives any room page.
/// Connects once a session exists and the workspace is known, and applies
/// the server's presence snapshots and room events.
public sealed class PresenceController : ObservableObject, IDisposable
{
    /// Every room id the server has reported locked and not yet unlocked.
    public IReadOnlySet<string> LockedRooms
    {
        get => _lockedRooms;
        private set => SetProperty(ref _lockedRooms, value);
    }

    /// The room positions, updated on every snapshot.
    public PresenceStore Store { get; }

    /// The connection's sticky status, for the app's status line.
    public PresenceSocket.Status Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    /// Bumps on every room list change.
    public int RoomsRevision
    {
        get => _roomsRevision;
        private set => SetProperty(ref _roomsRevision, value);
    }

    /// Bumps when the open connection needs fresher room state: reopened after
    /// a drop, or the server's join-requests:changed push, which is how a
    /// new pending request reaches a room that is already open.
    public int JoinRequestsRevision
    {
        get => _joinRequestsRevision;
        private set => SetProperty(ref _joinRequestsRevision, value);
    }

    /// <summary>
    /// Raised for room events and for a reopened connection, each time right after RoomsRevision
    /// bumps.
    /// </summary>
    public Action? OnRoomsChanged { get; set; }
    public Action? OnNoAccess { get; set; }

    /// Fires with every incoming `message:new`.
    public Action<PresenceEvents.NewMessage>? OnMessage { get; set; }

    /// Fires when a meeting's timing changes — the card's new times, carried
    /// over the wire (not fetched).
    public Action<MeetingCard>? OnMeetingUpdated { get; set; }

    /// Fires with a message that changed after it arrived, such as one whose
    /// link preview finished.
    public Action<PresenceEvents.NewMessage>? OnMessageUpdated { get; set; }

    /// Fires with this user's Figma connection state after a successful attach,
    /// revoke, or external-access loss.
    public Action<Settings.FigmaStatus>? OnFigmaConnection { get; set; }

    /// Fires with each `chat:typing` heartbeat — the model screens the
    /// sender itself.
    public Action<PresenceEvents.Typing>? OnTyping { get; set; }

    /// Fires with the room id of each `chat:cleared` frame the open connection receives.
    public Action<string>? OnChatCleared { get; set; }

    /// Fires with `room:knock` events — the host app makes the
    /// notification sound and banner.
    public Action<PresenceEvents.Knock>? OnKnock { get; set; }

    /// Fires with `room:knock:answered` events — another window of the
    /// signed-in account answered this device's open ask.
    public Action<PresenceEvents.KnockAnswered>? OnKnockAnswered { get; set; }

    /// Fires once per summary export notice, however often a reconnect
    /// re-delivers it.
    public Action<PresenceEvents.SummaryExported>? OnSummaryExported { get; set; }

    private int _roomsRevision;
    private int _joinRequestsRevision;
    private PresenceSocket.Status _status = new PresenceSocket.Status.Idle();
    /// <summary>
    /// Starts empty, and Connect and Disconnect reset it to empty. It is replaced on change, never
    /// edited in place.
    /// </summary>
    private IReadOnlySet<string> _lockedRooms = new HashSet<string>();
    /// A reconnect re-delivers the ready notices, so the same notice must be handled once.
    private readonly SeenOnce<string> _seenExports = new(200);

    public PresenceController(
        Func<bool, Task<string?>> accessToken,
        Func<Action, IDisposable>? observeWake = null,
        Uri? baseUrl = null,
        Func<IPresenceWebSocket>? makeSocket = null,
        TimeProvider? timeProvider = null,
        Localization? localization = null)
    {
        Store = new(timeProvider);
        _socket = new(accessToken, baseUrl, makeSocket, timeProvider, localization);
        // The callbacks are wired before any Connect, so no frame or status arrives without a
        // handler.
        _socket.OnFrame = Handle;
        _socket.OnStatusChange = status => Status = status;
        _socket.OnReconnected = () =>
        {
            // A reopened connection may have missed room events and join-request pushes while it
            // was down. Both revisions bump, as if one of each had arrived.
            RoomsRevision += 1;
            OnRoomsChanged?.Invoke();
            JoinRequestsRevision += 1;
        };
        _socket.OnNoAccess = () => OnNoAccess?.Invoke();
        // A platform wake reconnects at once. With no observeWake there is no subscription and
        // Dispose has nothing to release.
        _wakeObserver = observeWake?.Invoke(() => _socket.ReconnectNow());
    }

    /// The platform wake subscription, released with the controller.
    private readonly IDisposable? _wakeObserver;

    private readonly PresenceSocket _socket;

    /// <summary>
    /// Only the wake subscription is released; the socket stays as it is. Call Disconnect to close
    /// it.
    /// </summary>
    public void Dispose() => _wakeObserver?.Dispose();

    public void Connect(string workspaceId)
    {
        // Positions and locks are dropped before connecting, so a new workspace never shows the
        // previous one's rooms.
        Store.Clear();
        LockedRooms = new HashSet<string>();
        _socket.Connect(workspaceId);
    }

    public void Disconnect()
    {
        _socket.Disconnect();
        Store.Clear();
        LockedRooms = new HashSet<string>();
        // Set directly, so the status line reads Idle whatever the socket last reported.
        Status = new PresenceSocket.Status.Idle();
    }

    /// Enter a room over the connection that already exists — already
    /// open, or one the next reconnect opens. Never creates one: a room
    /// must not hold the whole app's connection open.
    public void Enter(string roomId) => _socket.Enter(roomId);

    /// Leave a room.
    public void Leave(string roomId) => _socket.Leave(roomId);

    /// Send the `chat:typing` heartbeat. The host owns when: while using the
    /// compose field, about once an interval.
    public void Typing(string roomId) => _socket.Typing(roomId);

    /// <summary>
    /// Frames with an unknown event name, or that fail to decode, are dropped without any callback
    /// or revision bump. Message and meeting payloads use ApiDecoder; the rest use Plain.
    /// </summary>
    internal void Handle(string eventName, byte[] data)
    {
        switch (eventName)
        {
            case "presence":
                if (WireJson.TryDecode<PresenceStore.Snapshot>(data, WireJson.Plain) is { } snapshot)
                    Store.Apply(snapshot);
                return;

            case "room:lock":
                if (WireJson.TryDecode<RoomLock>(data, WireJson.Plain) is not { } roomLock) return;
                // A copy is edited and swapped in rather than the exposed set being mutated. A
                // reader never sees it change, and the setter gets a new reference to notify with.
                var locked = new HashSet<string>(LockedRooms);
                // Locking an already-locked room, or unlocking one not in the set, leaves the
                // contents unchanged.
                if (roomLock.Locked) locked.Add(roomLock.RoomId);
                else locked.Remove(roomLock.RoomId);
                LockedRooms = locked;
                return;

            case "room:created":
            case "room:updated":
            case "room:deleted":
                // The payload is not read: observers watch the revision and fetch the room list
                // again.
                RoomsRevision += 1;
                OnRoomsChanged?.Invoke();
                return;

            case "message:new":
                if (WireJson.TryDecode<PresenceEvents.NewMessage>(data, WireJson.ApiDecoder) is not { } message) return;
                OnMessage?.Invoke(message);
                return;

            case "message:updated":
            case "link-preview:status":
                if (WireJson.TryDecode<PresenceEvents.NewMessage>(data, WireJson.ApiDecoder) is { } updated)
                    OnMessageUpdated?.Invoke(updated);
                return;

            case "figma:connection":
                if (WireJson.TryDecode<Settings.FigmaStatus>(data, WireJson.Plain) is { } connection)
                    OnFigmaConnection?.Invoke(connection);
                return;

            case "scheduled-meeting:updated":
                if (WireJson.TryDecode<PresenceEvents.MeetingUpdated>(data, WireJson.ApiDecoder) is not { } updatedMeeting) return;
                OnMeetingUpdated?.Invoke(updatedMeeting.Meeting);
                // The revision bumps only when the frame decoded, and after the meeting callback.
                RoomsRevision += 1;
                OnRoomsChanged?.Invoke();  // the times live on the club's meeting list too
                return;

            case "chat:typing":
                if (WireJson.TryDecode<PresenceEvents.Typing>(data, WireJson.Plain) is { } typing)
                    OnTyping?.Invoke(typing);
                return;

            case "chat:cleared":
                if (WireJson.TryDecode<ChatCleared>(data, WireJson.Plain) is { } cleared)
                    OnChatCleared?.Invoke(cleared.RoomId);
                return;

            case "room:knock":
                if (WireJson.TryDecode<PresenceEvents.Knock>(data, WireJson.Plain) is not { } knock) return;
                OnKnock?.Invoke(knock);
                return;

            case "room:knock:answered":
                if (WireJson.TryDecode<PresenceEvents.KnockAnswered>(data, WireJson.Plain) is not { } answered) return;
                OnKnockAnswered?.Invoke(answered);
                return;

            // A replayed ready notice is recognized by its summary and delivered once.
            case "summary:exported":
                // The key is admitted only after a successful decode, so a malformed frame never
                // uses up a summary's one delivery.
                if (WireJson.TryDecode<PresenceEvents.SummaryExported>(data, WireJson.Plain) is not { } export
                    || !_seenExports.Admit(export.DeduplicationKey))
                    return;
                OnSummaryExported?.Invoke(export);
                return;

            // A new pending join request on the open connection: refresh its
            // room list rather than waiting for the next foreground.
            case "join-requests:changed":
                // The payload is not read. Observers refetch when the revision changes.
                JoinRequestsRevision += 1;
                return;
        }
    }

    private sealed record RoomLock(string RoomId, bool Locked);
    private sealed record ChatCleared(string RoomId);
}
