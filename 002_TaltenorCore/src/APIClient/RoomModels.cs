using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

public sealed record Room
{
    public required string Id { get; init; }
    public required string WorkspaceId { get; init; }
    public required string Name { get; init; }
    public required string Slug { get; init; }
    public required bool IsPersistent { get; init; }
    public string? InviteCode { get; init; }
    public DateTimeOffset? ExpiresAt { get; init; }
    public DateTimeOffset? PinnedAt { get; init; }
    public string? CreatedById { get; init; }
    public bool? Locked { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public RoomSchedule? Scheduled { get; init; }

    // True for a scheduled room whose start time still lies after the
    // given moment. Rooms without a schedule report false.
    public bool IsBeforeItsStart(DateTimeOffset now) {
        return Scheduled is { } s && s.StartsAt > now;
    }

    [JsonIgnore]
    public Boolean IsInstant => !IsPersistent;

    /// <summary>Pinned to the top of the rooms grid: it has a pin time.</summary>
    [JsonIgnore]
    public bool IsPinned => PinnedAt != null;
}

public sealed record RoomSchedule
{
    public required string MeetingId { get; init; }
    public required DateTimeOffset StartsAt { get; init; }
}
