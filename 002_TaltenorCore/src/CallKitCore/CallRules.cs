using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>The microphone and camera a join or rejoin starts with.</summary>
public readonly record struct LocalInputs(bool Microphone, bool Camera)
{
    /// <summary>No inputs noted: a join starts with both on, as the join screen does.</summary>
    public static implicit operator (bool Microphone, bool Camera)(LocalInputs? inputs) =>
        inputs is { } known ? (known.Microphone, known.Camera) : (true, true);
}

/// <summary>The rules a knocking candidate's wait follows.</summary>
public static class ConnectionRules
{
    /// <summary>
    /// True once a knock has gone unanswered: the schedule's time before <paramref name="beforeAttempt"/>,
    /// or the time really spent waiting (slow requests, a sleeping machine), has reached
    /// <see cref="KnockSchedule.UnansweredAfter"/>.
    /// </summary>
    public static bool IsSaidUnanswered(int beforeAttempt, TimeSpan waited) =>
        KnockSchedule.Elapsed(beforeAttempt) >= KnockSchedule.UnansweredAfter
        || waited.TotalSeconds >= KnockSchedule.UnansweredAfter;
}

/// <summary>The member's recording-consent answer, as the server stamps it on their participant attributes.</summary>
public static class RecordingConsentAnswers
{
    /// <summary>
    /// The attribute key FromAttributes reads. Any value other than "agreed" or "declined" reads as
    /// no answer (null), as does a missing key.
    /// </summary>
    public const string Attribute = "recordingConsent";

    /// <summary>The answer the attributes carry; null when there is none or it is not one we know.</summary>
    public static RecordingConsentAnswer? FromAttributes(IReadOnlyDictionary<string, string> attributes) =>
        attributes.TryGetValue(Attribute, out var value) ? value switch
        {
            "agreed" => RecordingConsentAnswer.Agreed,
            "declined" => RecordingConsentAnswer.Declined,
            _ => null,
        } : null;
}

/// <summary>A finished call the member is asked to rate.</summary>
public sealed record PendingCallRating
{
    /// <summary>The key the rating is saved under, so sending it twice saves it once.</summary>
    public required string ClientKey { get; init; }
    /// <summary>
    /// These identifiers are copied into the rating body exactly as they are stored here.
    /// </summary>
    public required string WorkspaceId { get; init; }
    public required string RoomId { get; init; }
    public required string RoomName { get; init; }
    public string? LivekitRoomSid { get; init; }
    /// <summary>
    /// This is sent through CallRatingBody.IsoTimestamp, so the body carries a timestamp string
    /// rather than the offset itself.
    /// </summary>
    public required DateTimeOffset ConnectedAt { get; init; }

    /// <summary>The request body that saves <paramref name="stars"/> for this call.</summary>
    public CallRatingBody Body(int stars) => new()
    {
        WorkspaceId = WorkspaceId,
        RoomId = RoomId,
        RoomName = RoomName,
        LivekitRoomSid = LivekitRoomSid!,
        ConnectedAt = CallRatingBody.IsoTimestamp(ConnectedAt),
        Stars = stars,
    };
}
