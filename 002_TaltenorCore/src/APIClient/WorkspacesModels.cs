using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.APIClient;

/// <summary>One workspace as GET /workspaces lists it.</summary>
public sealed record Workspace
{
    /// <summary>
    /// Plan and Branding are optional, so readers of a workspace must handle either being null.
    /// </summary>
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Slug { get; init; }
    public WorkspacePlan? Plan { get; init; }
    public WorkspaceBranding? Branding { get; init; }
}

/// <summary>A workspace's own pictures; keys go through <see cref="AppEnvironment.ResolveAvatarUrl"/>.</summary>
public sealed record WorkspaceBranding
{
    public string? HomeImageUrl { get; init; }
}

/// <summary>One row of GET /workspaces/:id/members.</summary>
public sealed record WorkspaceMemberSummary
{
    public required string UserId { get; init; }
    public required User User { get; init; }
}

/// <summary>POST /workspaces/:id/scheduled-meetings body.</summary>
public sealed record CreateScheduledMeetingRequest
{
    public required string Name { get; init; }
    public required string StartsAt { get; init; }
    public required string TimeZone { get; init; }
    public required bool MembersOnly { get; init; }
    public required ValueList<string> Invitees { get; init; }
    public string? Locale { get; init; }
}

/// <summary>PATCH /scheduled-meetings/:id body: only what changed.</summary>
public sealed record UpdateScheduledMeetingRequest
{
    public string? Name { get; init; }
    public string? StartsAt { get; init; }
    public string? TimeZone { get; init; }
    /// <summary>
    /// Only null leaves this out. False is a change that IsEmpty counts.
    /// </summary>
    public bool? MembersOnly { get; init; }
    /// <summary>
    /// Only null leaves the invitees out. An empty list is not null, so IsEmpty treats it as a
    /// change.
    /// </summary>
    public ValueList<string>? Invitees { get; init; }

    /// <summary>Nothing to change: every field left out.</summary>
    public bool IsEmpty => Name is null && StartsAt is null && TimeZone is null && MembersOnly is null && Invitees is null;
}

/// <summary>An answer whose body is not read.</summary>
public sealed record EmptyResponse;

/// <summary>POST /rooms/:id/messages/meeting body.</summary>
public sealed record PostMeetingCardRequest(string MeetingId);

/// <summary>POST …/recording/consent body.</summary>
public sealed record RecordingConsentRequest(
    RecordingConsentAnswer Answer, RecordingConsentSource Source, string Locale, string CopyVersion);

/// <summary>
/// Answer is nullable, so this response can come back without an answer.
/// </summary>
public sealed record RecordingConsentResponse
{
    public RecordingConsentAnswer? Answer { get; init; }
}

/// <summary>POST …/events/timers body.</summary>
public sealed record StartTimerRequest(int DurationMs);

/// <summary>Which wording of the recording notice a person agreed to.</summary>
public static class RecordingConsentCopy
{
    /// <summary>Guests read their own notice, so their answers name it apart.</summary>
    public static string Version(string identity) =>
        LiveKitIdentity.IsGuest(identity) ? "guest-1" : "member-1";
}
