using System.Text.Json;
using System.Text.Json.Serialization;
namespace Taltenor.Core.APIClient;

/// <summary>
/// Wire-edge decode of LiveKit's free-form room metadata string into typed
/// recording fields.
/// </summary>
public sealed record RoomRecordingMetadata
{
    public bool? Recording { get; init; }
    public bool? RecordingAuto { get; init; }
    public DateTimeOffset? StartedAt { get; init; }

    /// <summary>
    /// Returns (isRecording, isAutoRecording, startedAt). isAutoRecording
    /// is only true when isRecording is also true. Tolerates missing or
    /// malformed input — returns three false / null values.
    /// </summary>
    public static (bool IsRecording, bool IsAutoRecording, DateTimeOffset? StartedAt)
        Parse(string? metadata)
    {
        // A missing metadata string is treated as "not recording" rather than as an error.
        if (metadata is null) return (false, false, null);

        RoomRecordingMetadata decoded;
        try
        {
            var reader = new Utf8JsonReader(System.Text.Encoding.UTF8.GetBytes(metadata));
            // Input with no JSON token to read gets the same defaults as missing metadata.
            if (!reader.Read()) return (false, false, null);
            var container = KeyedContainer.Read(ref reader, WireJson.Plain);
            decoded = new RoomRecordingMetadata
            {
                Recording = container.TryDecodeValueIfPresent<bool>("recording"),
                RecordingAuto = container.TryDecodeValueIfPresent<bool>("recordingAuto"),
                StartedAt = container.TryDecodeIfPresent<string>("recordingStartedAt") is { } startedAt
                    ? IsoDate.Parse(startedAt)
                    : null,
            };
        }
        catch (JsonException)
        {
            // Only JSON decode failures are swallowed here. Malformed metadata reads as "not
            // recording" instead of throwing to the caller.
            return (false, false, null);
        }

        // Comparing with true makes an absent or null "recording" key count as false.
        var isRecording = decoded.Recording == true;
        // Auto and start time are reported only while recording is true. A leftover
        // recordingAuto=true next to recording=false yields (false, false, null).
        var isAuto = isRecording && decoded.RecordingAuto == true;
        var startedAt2 = isRecording ? decoded.StartedAt : null;
        return (isRecording, isAuto, startedAt2);
    }
}

/// <summary>POST /api/v1/workspaces body.</summary>
public sealed record CreateWorkspaceRequest(string Name, string Slug);

/// <summary>POST /api/v1/rooms/instant/{slug}/join body.</summary>
public sealed record JoinInstantRoomRequest(string DisplayName);

/// <summary>Identity prefixes + suffixes used by livekit clients.</summary>
public static class LiveKitIdentity
{
    public const string Transcriber = "__transcriber__";

    /// <summary>
    /// Ordinal matching is case-sensitive, so "-Viewer" is not a companion.
    /// </summary>
    public static bool IsCompanion(string identity) =>
        identity.EndsWith("-viewer", StringComparison.Ordinal) ||
        identity.EndsWith("-settings", StringComparison.Ordinal);

    public static bool IsGuest(string identity) =>
        identity.StartsWith("guest_", StringComparison.Ordinal);

    /// <summary>
    /// Guests stay visible. Only the transcriber and companion identities are hidden.
    /// </summary>
    public static bool IsVisibleParticipant(string identity) =>
        identity != Transcriber && !IsCompanion(identity);
}

/// <summary>Server-provided user representation, nested inside <see cref="AuthResponse"/>.</summary>
public sealed record User
{
    public required string Id { get; init; }
    public required string Email { get; init; }
    public string? Name { get; init; }
    public string? AvatarUrl { get; init; }
    public DateTimeOffset? VerifiedAt { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }

    /// <summary>
    /// Best-effort display string: <see cref="Name"/> if present, else the
    /// portion of the email before the first "@", else the raw email.
    /// </summary>
    [JsonIgnore]
    public string DisplayName
    {
        get
        {
            // A whitespace-only name falls through to the email. A non-blank name is returned
            // untrimmed.
            if (Name is not null && SwiftText.TrimmingWhitespaces(Name).Length > 0)
            {
                return Name;
            }
            var at = Email.IndexOf('@');
            return at < 0 ? Email : Email[..at];
        }
    }
}

/// <summary>Access + refresh token pair, see <see cref="AuthResponse.Tokens"/>.</summary>
public sealed record TokenPair
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
}

/// <summary>
/// Authentication response carrying the access + refresh tokens and the
/// signed-in <see cref="User"/>. <see cref="Tokens"/> bundles the two
/// tokens into a <see cref="TokenPair"/>.
/// </summary>
public sealed record AuthResponse
{
    public required string AccessToken { get; init; }
    public required string RefreshToken { get; init; }
    public required User User { get; init; }

    /// <summary>
    /// Kept out of JSON. Each read builds a new TokenPair from the two flat token properties.
    /// </summary>
    [JsonIgnore]
    public TokenPair Tokens => new() { AccessToken = AccessToken, RefreshToken = RefreshToken };
}

/// <summary>POST /api/v1/auth/login body.</summary>
public sealed record LoginRequest(string Email, string Password);

/// <summary>POST /api/v1/auth/refresh body.</summary>
public sealed record RefreshRequest(string RefreshToken);

/// <summary>POST /api/v1/auth/redeem-handoff body.</summary>
public sealed record RedeemHandoffRequest(string Ticket);
