// VisualAttentionModels.swift + RoomEvents.swift — the shared room-event
// kinds the action layer consumes.

using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The kind of a shared room event: a timer or a poll.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<SharedEventKind>))]
public enum SharedEventKind
{
    /// <summary>
    /// Only timers and polls exist; these strings are the wire values the action layer reads.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("timer")]
    Timer,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("poll")]
    Poll,
}
