/*
 * Defines a closed set of reasons a call ended and turns each into display text. Most reasons map
 * to a localization key, while ServerMessage carries text supplied by the server. Two factories
 * build a reason: one from a LiveKit disconnect and one from a server refusal code.
 */
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

public abstract record CallEndReason {
    public sealed record JoinedElsewhere : CallEndReason;
    public sealed record RemovedFromRoom : CallEndReason;
    public sealed record RoomClosed : CallEndReason;
    public sealed record NotPermitted : CallEndReason;

    public sealed record RoomLocked : CallEndReason;
    public sealed record RoomLockedNoRetry : CallEndReason;
    public sealed record RoomEmpty : CallEndReason;
    public sealed record NotInRoom : CallEndReason;
    public sealed record RoomNotLocked : CallEndReason;
    public sealed record KnockDeclined : CallEndReason;
    public sealed record CouldNotJoin : CallEndReason;
    public sealed record ServerMessage(string Text) : CallEndReason;

    /// <summary>
    /// The private constructor means only the nested records can derive, so the switch in Key sees
    /// a closed set of cases.
    /// </summary>
    private CallEndReason() {}

    /// <summary>
    /// ServerMessage falls to null here because its text comes from the server rather than from
    /// localization.
    /// </summary>
    private string? Key => this switch {
        JoinedElsewhere => "room.ended.joinedElsewhere",
        RemovedFromRoom => "room.ended.removedFromRoom",
        RoomClosed => "room.ended.roomClosed",
        NotPermitted => "room.ended.notPermitted",
        RoomLocked => "room.ended.roomLocked",
        RoomLockedNoRetry => "room.ended.roomLockedNoRetry",
        RoomEmpty => "room.ended.roomEmpty",
        NotInRoom => "room.ended.notInRoom",
        RoomNotLocked => "room.ended.roomNotLocked",
        KnockDeclined => "room.ended.knockDeclined",
        CouldNotJoin => "room.ended.couldNotJoin",
        _ => null
    };

    /// <summary>
    /// Keyed reasons are resolved through the localization indexer; otherwise the ServerMessage
    /// text is returned, or an empty string.
    /// </summary>
    public string Message(Localization localization) {
        if (Key is { } key) {
            return localization[key];
        }
        var s = this as ServerMessage;
        return s != null ? s.Text : "";
    }

    /// <summary>
    /// A null error, or any disconnect kind other than the four listed, yields null, meaning no
    /// specific reason applies.
    /// </summary>
    public static CallEndReason? FromDisconnect(LiveKitDisconnect? error) {
        if (error is { } e) {
            switch (e) {
                case LiveKitDisconnect.DuplicateIdentity:
                    return new JoinedElsewhere();
                case LiveKitDisconnect.ParticipantRemoved:
                    return new RemovedFromRoom();
                case LiveKitDisconnect.RoomDeleted:
                    return new RoomClosed();
                case LiveKitDisconnect.InsufficientPermissions:
                    return new NotPermitted();
            }
        }
        return null;
    }

    /// <summary>
    /// Matching is exact and case-sensitive: "roomLocked" gives RoomLocked, but "RoomLocked" or any
    /// unknown code wraps fallback in a ServerMessage, which Message then returns verbatim.
    /// </summary>
    public static CallEndReason FromRefusal(string refusalCode, string fallback) =>
        refusalCode switch {
            "roomLocked" => new RoomLocked(),
            "roomEmpty" => new RoomEmpty(),
            "notInRoom" => new NotInRoom(),
            "roomNotLocked" => new RoomNotLocked(),
            _ => new ServerMessage(fallback)
        };
}
