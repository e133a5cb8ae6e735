using System.Text.Json;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Presence;

/// <summary>
/// Strongly-typed payloads for the realtime room event protocol.
/// </summary>
public static class PresenceEvents
{
    /// <summary>Sent when a visitor asks to be let into the room.</summary>
    public sealed record Knock
    {
        /// <summary>Room id.</summary>
        public required string RoomId { get; init; }
        /// <summary>User's id.</summary>
        public required string UserId { get; init; }
        /// <summary>Display name at time of knocking (optional).</summary>
        public string? Name { get; init; }

        /// <summary>Key: <c>{roomId}:{userId}</c></summary>
        public string Key => $"{RoomId}:{UserId}";
    }

    /// <summary>Host's answer to a visitor's knock (approved or denied).</summary>
    public sealed record KnockAnswered
    {
        /// <summary>Room id.</summary>
        public required string RoomId { get; init; }
        /// <summary>User's id.</summary>
        public required string UserId { get; init; }
        /// <summary>Whether the knock was approved.</summary>
        public required bool Approved { get; init; }

        /// <summary>Key: <c>{roomId}:{userId}</c></summary>
        public string Key => $"{RoomId}:{UserId}";
    }

    /// <summary>
    /// An in-room chat message.
    /// </summary>
    public sealed record NewMessage
    {
        /// <summary>Room id.</summary>
        public required string RoomId { get; init; }
        /// <summary>Chat message payload in wire format.</summary>
        public required ChatMessage.Wire Message { get; init; }
    }

    /// <summary>
    /// A meeting card requested or updated for the room.
    /// </summary>
    public sealed record MeetingUpdated
    {
        /// <summary>Meeting card (request or result).</summary>
        public required MeetingCard Meeting { get; init; }
    }

    /// <summary>Someone is typing in the room.</summary>
    public sealed record Typing
    {
        /// <summary>Room id.</summary>
        public required string RoomId { get; init; }
        /// <summary>User's id.</summary>
        public required string UserId { get; init; }
        /// <summary>Display name at time of typing.</summary>
        public required string Name { get; init; }
    }

    /// <summary>
    /// A session summary or transcript export.
    /// </summary>
    public sealed record SummaryExported
    {
        /// <summary>Session id of the export.</summary>
        public required string SessionId { get; init; }
        /// <summary>Service that produced the export (e.g. <c>meet</c>).</summary>
        public required string Service { get; init; }
        /// <summary>Meeting or room name.</summary>
        public string? RoomName { get; init; }
        /// <summary>Export title/session title.</summary>
        public string? Title { get; init; }
        /// <summary>Meeting URL.</summary>
        public string? Url { get; init; }
        /// <summary>Provider display name.</summary>
        public string? ServiceName { get; init; }

        /// <summary>
        /// Real provider name when supplied, otherwise a capitalised
        /// <see cref="Service"/>.
        /// </summary>
        public string DisplayName =>
            ServiceName is { Length: > 0 } name ? name : Taltenor.Core.APIClient.SwiftText.Capitalized(Service);

        /// <summary>
        /// Dedupe key: <c>{sessionId}:{service}</c>.
        /// </summary>
        public string DeduplicationKey => $"{SessionId}:{Service}";
    }
}
