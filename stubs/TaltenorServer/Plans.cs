// Stands in for the Taltenor server: what each workspace plan and member role allows.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Taltenor.StandIn.Server;

public static partial class Plans
{
    public static int Rank(string? role) => role switch { "OWNER" => 3, "ADMIN" => 2, "MEMBER" => 1, _ => 0 };

    public static bool CanManageRooms(string? role) => Rank(role) >= 2;

    /// <summary>Instant rooms a workspace may hold at once; null is no limit.</summary>
    public static int? InstantRoomLimit(string plan) => plan switch { "free" => 1, "pro" => 10, _ => null };

    public static long StorageBytes(string plan) => plan switch
    {
        "free" => 1L << 30, "pro" => 100L << 30, _ => 1L << 40,
    };

    public const long MaxUploadBytes = 25L << 20;
    public const long MaxReportFileBytes = 4L << 20;

    /// <summary>The plan recording needs, or null where the plan records.</summary>
    public static string? RecordingRequires(string plan) => plan == "free" ? "pro" : null;

    /// <summary>Recorded time a plan allows per rolling window; null is no limit.</summary>
    public static TimeSpan? RecordingAllowance(string plan) => plan == "pro" ? TimeSpan.FromHours(10) : null;

    public static readonly TimeSpan RecordingWindow = TimeSpan.FromDays(30);

    [GeneratedRegex("^[a-z0-9](?:[a-z0-9-]{0,46}[a-z0-9])?$")]
    private static partial Regex SlugPattern();

    public static bool IsValidSlug(string slug) => SlugPattern().IsMatch(slug) && !slug.Contains("--");

    public static string SlugFrom(string name)
    {
        var slug = Regex.Replace(name.Trim().ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
        return slug.Length > 48 ? slug[..48].Trim('-') : slug;
    }

    public static JsonObject DefaultPreferences() => new()
    {
        ["productUpdateEmails"] = true,
        ["meetingNotesEmails"] = true,
        ["slackStatusEnabled"] = true,
        ["idleMusic"] = true,
        ["smartRoomAudio"] = new JsonObject
        {
            ["enabled"] = true, ["ultrasonicEnabled"] = true, ["fingerprintEnabled"] = true,
            ["vadThresholdOpen"] = 0.6, ["vadThresholdClose"] = 0.35, ["arbitrationWindowMs"] = 120,
            ["tokenBroadcastIntervalMs"] = 8000, ["fingerprintIntervalMs"] = 2500,
            ["fingerprintCorrelationThreshold"] = 0.75, ["outputDeviceMode"] = "auto", ["forceRoomMode"] = false,
        },
        ["cameraEffects"] = new JsonObject
        {
            ["background"] = new JsonObject { ["kind"] = "none" }, ["filter"] = "natural", ["autoFaceFraming"] = false,
        },
        ["theme"] = "automatic",
    };
}
