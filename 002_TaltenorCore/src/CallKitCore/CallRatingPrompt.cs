using System;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The rating prompt state machine. A call is held from the moment it connects. When it ends, the ending decides whether the
/// member is asked to rate it.
///
/// A ring nobody answers is not a call the member had, so nothing is held for it and no screen opens.
///
/// The held call is dropped at every teardown, so a stray event cannot open the screen a second time.
/// </summary>
public sealed class CallRatingPrompt : ObservableObject
{
    private readonly Func<string> _makeKey;
    private readonly TimeProvider _time;
    private PendingCallRating?    _pending;

    public CallRatingPrompt(Func<string>? makeKey = null, TimeProvider? time = null)
    {
        // Each offering CallEnded calls this once, so every pending rating gets a fresh key. The
        // default is a lowercase GUID string; tests can pass a fixed generator.
        _makeKey = makeKey ?? (() => Guid.NewGuid().ToString().ToLowerInvariant());
        // Only consulted when CallConnected is given no explicit time.
        _time    = time    ?? TimeProvider.System;
    }

    /// <summary>The pending rating presented, or null when none is. Setting this is how the app asks the screen to show itself; it is cleared when the screen is dismissed.</summary>
    public PendingCallRating? Pending
    {
        get => _pending;
        private set => SetProperty(ref _pending, value);
    }

    /// <summary>The call being held while it is open, or null. Exposed mainly so the cohort rules are testable without racing the event loop.</summary>
    public HeldCall? Held { get; private set; }

    /// <summary>
    /// Whether a teardown opens the screen. A member who left is asked, and so is one whose call failed for any reason other
    /// than <see cref="CallEndReason.JoinedElsewhere"/>: the member was on the call, so a lost connection still offers.
    ///
    /// A call the member took up somewhere else leaves the rating prompt to that other host, and an abandoned call never offers.
    /// </summary>
    public static bool Offers(Ending ending) =>
        ending is Ending.Left
        or Ending.Failed { Reason: not CallEndReason.JoinedElsewhere };

    /// <summary>
    /// The call connected: hold it and keep just the room's identifiers.
    ///
    /// <paramref name="livekitRoomSid"/> may be null when the room's sid is not yet known; <see cref="RoomSidArrived"/> fills it in
    /// later while it is still missing.
    /// </summary>
    public void CallConnected(string roomId, string roomName, string? memberWorkspaceId, string? livekitRoomSid, DateTimeOffset? at = null)
    {
        // A call connecting while one for the same room is still held keeps the held call, only taking the sid if it had none.
        // A genuinely new call replaces it.
        Pending = null;
        // A reconnect to the same room keeps the first ConnectedAt and room name. Pending was
        // already cleared above, so any open screen closes on every connect.
        if (Held is { } held && held.RoomId == roomId)
        {
            // A null sid here leaves the held sid missing, so RoomSidArrived can still fill it
            // later.
            if (held.LivekitRoomSid is null) Held = held with { LivekitRoomSid = livekitRoomSid };
            return;
        }
        Held = new HeldCall
        {
            RoomId            = roomId,
            RoomName          = roomName,
            MemberWorkspaceId = memberWorkspaceId,
            LivekitRoomSid    = livekitRoomSid,
            ConnectedAt       = at ?? _time.GetUtcNow()
        };
    }

    /// <summary>
    /// The room's SID arrived for the held call: record it, so the rating is scoped to the right room.
    /// Ignored for a different room-id (a connect that resolved after the member had moved on) and when a sid is already held.
    /// </summary>
    public void RoomSidArrived(string? sid, string roomId)
    {
        // A null sid is accepted, which leaves the sid missing and open to a later arrival.
        if (Held is not { } held || held.RoomId != roomId || held.LivekitRoomSid is not null) return;
        Held = held with { LivekitRoomSid = sid };
    }

    /// <summary>
    /// The call ended: decide now, while the session's identity is still there.
    /// The held call is dropped unconditionally, so the gate cannot fire a second time.
    /// </summary>
    public void CallEnded(Ending ending)
    {
        // Read the held call before clearing it, so every path below, including the early return,
        // leaves nothing held and a repeat CallEnded finds null.
        var held = Held;
        Held = null;
        // A held call without a member workspace id never offers, whatever the ending, because the
        // pending rating needs one.
        if (held is null || held.MemberWorkspaceId is not { } workspaceId || !Offers(ending)) return;
        Pending = new PendingCallRating
        {
            ClientKey         = _makeKey(),
            WorkspaceId       = workspaceId,
            RoomId            = held.RoomId,
            RoomName          = held.RoomName,
            LivekitRoomSid    = held.LivekitRoomSid,
            ConnectedAt       = held.ConnectedAt
        };
    }

    /// <summary>Dismiss the screen.</summary>
    public void Dismiss() => Pending = null;

    /// <summary>
    /// How a call came to end, reduced to what the cohort rule needs. An abstract record with the sealed cases nested
    /// beneath it; no other case can be declared.
    /// </summary>
    public abstract record Ending
    {
        private Ending() { }

        /// <summary>The member left the call.</summary>
        public sealed record Left() : Ending;

        /// <summary>Torn down under a reason that is not a departure: the connection failed, or the member was on the call somewhere else.</summary>
        public sealed record Failed(CallEndReason Reason) : Ending;

        /// <summary>The call was abandoned; it never offers a rating.</summary>
        public sealed record Abandoned() : Ending;
    }

    /// <summary>A call the prompt may yet ask about: just enough of the session to gate the teardown and build the pending call.</summary>
    public sealed record HeldCall
    {
        /// <summary>Always set.</summary>
        public required string          RoomId            { get; init; }
        public required string          RoomName          { get; init; }
        public          string?         MemberWorkspaceId { get; init; }
        /// <summary>The room's SID, absent until it is known.</summary>
        public          string?         LivekitRoomSid    { get; init; }
        /// <summary>
        /// Set by the first connect for the room. A reconnect to the same room does not move it.
        /// </summary>
        public required DateTimeOffset  ConnectedAt       { get; init; }
    }
}
