using System;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore
{
    /// <summary>
    /// A meeting as shown before deciding whether to join: the title, whether it was cancelled,
    /// when, and who is invited.
    /// </summary>
    public sealed record MeetingCard
    {
        public required string Id { get; init; }
        public required string Name { get; init; }

        /// <summary>Absolute time with an offset, as the API sent it.</summary>
        public required DateTimeOffset StartsAt { get; init; }
        public required int DurationMinutes { get; init; }

        public required bool Cancelled { get; init; }

        /// <summary>
        /// Stored separately from Invitees; nothing here keeps it equal to that list's length.
        /// </summary>
        public required int InvitedCount { get; init; }
        public required ValueList<Invitee> Invitees { get; init; }

        public sealed record Invitee
        {
            /// <summary>
            /// Name, AvatarUrl and Initial may each be null, so code that displays an invitee must
            /// handle each one missing.
            /// </summary>
            public string? Name { get; init; }

            public string? AvatarUrl { get; init; }

            public string? Initial { get; init; }
        }
    }
}
