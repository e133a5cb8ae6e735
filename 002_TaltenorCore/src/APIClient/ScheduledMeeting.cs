using System;
using System.Linq;
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// Invitee chip. `Email` is the stable identity key (overlay rows + add-invitee
/// response carry only the email). Mirrors TaltenorTypes/MeetingDetail.swift.
public sealed record ScheduledMeetingInvitee
{
    /// <summary>
    /// Required, so an invitee with no email fails to deserialize rather than arriving without its
    /// identity key.
    /// </summary>
    public required string Email { get; init; }
    public string? UserId { get; init; }
    public string? Name { get; init; }
    public string? AvatarUrl { get; init; }
    /// <summary>
    /// Required rather than defaulted, so a missing flag is a deserialization error instead of
    /// silently counting the organizer as a guest in InvitedCount.
    /// </summary>
    public required bool IsOrganizer { get; init; }
}

/// `GET /api/kiosk/meetings/{id}` body. The server omits optional fields for the
/// signup placeholder: `RoomId` nil means the header reads the live
/// `Room.currentMeetingId` instead of the detail-document location.
public sealed record ScheduledMeeting
{
    public required string Id { get; init; }
    public required string WorkspaceId { get; init; }
    public string? RoomId { get; init; }
    public required string Name { get; init; }
    public required DateTimeOffset StartsAt { get; init; }
    public required int DurationMinutes { get; init; }
    public required string TimeZone { get; init; }
    public required bool MembersOnly { get; init; }
    public string? OrganizerId { get; init; }
    /// Organizer chip first; anonymous invitees with no email are dropped server side.
    public required ValueList<ScheduledMeetingInvitee> Invitees { get; init; }
    /// Per-viewer gate (members may edit, guests may not); the server keeps the PUT guard.
    public required bool CanEdit { get; init; }

    /// Mirrors MeetingDetail.invitedCount (guests only, organizer excluded).
    [JsonIgnore]
    public int InvitedCount => Invitees.Count(invitee => !invitee.IsOrganizer);
}
