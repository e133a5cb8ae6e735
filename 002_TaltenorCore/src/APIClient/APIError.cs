using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.APIClient;

/// <summary>
/// A request the server refused, or (status 0) one that never got an answer.
/// The server's error body is `{"message"|"error": text, "code": refusal,
/// …details}`; the message is shown to people as it is.
/// </summary>
public sealed class APIError : Exception
{
    public APIError(int status, string message) : base(message)
    {
        Status = status;
    }

    /// <summary>
    /// Keeps the failure a transport error wraps as the inner exception.
    /// </summary>
    private APIError(int status, string message, Exception inner) : base(message, inner)
    {
        Status = status;
    }

    /// <summary>The HTTP status; 0 for a request that did not reach the server.</summary>
    public int Status { get; }

    /// <summary>The machine-readable reason, e.g. `roomLocked`, `eventBusy`.</summary>
    public string? Code { get; init; }

    /// <summary>The code a refused join, recording or removal carries.</summary>
    public string? RefusalCode => Code;

    public StorageQuota? Quota { get; init; }

    public RecordingWindow? RecordingLimit { get; init; }

    /// <summary>How many instant rooms the workspace may hold (`instantRoomLimit`).</summary>
    public int? InstantRoomLimit { get; init; }

    /// <summary>The room's events as the server holds them, sent with `eventBusy`.</summary>
    public LenientJSON? EventsSnapshot { get; init; }

    public sealed record StorageQuota(long? UsedBytes, long? LimitBytes);

    public sealed record RecordingWindow(string? RequiredPlan, DateTimeOffset? WindowEnd);

    /// <summary>The error a non-2xx answer stands for, read from its body where it has one.</summary>
    public static APIError Decode(int status, byte[] body)
    {
        // A body that doesn't parse as JSON still yields an error, with the generic message.
        if (AppleJsonSerialization.Parse(body) is not { } root)
            return new APIError(status, DefaultMessage(status));

        // "message" wins over "error", and an empty string in either falls through to the next
        // choice.
        var message = AppleJsonSerialization.String(root, "message") is { Length: > 0 } text ? text
            : AppleJsonSerialization.String(root, "error") is { Length: > 0 } error ? error
            : DefaultMessage(status);
        // Byte counts come as JSON numbers and are cast to long, which drops any fraction.
        var quota = AppleJsonSerialization.Object(root, "quota") is { } q
            ? new StorageQuota((long?)AppleJsonSerialization.Double(q, "usedBytes"), (long?)AppleJsonSerialization.Double(q, "limitBytes"))
            : null;
        var plan = AppleJsonSerialization.String(root, "requiredPlan");
        var windowEnd = IsoDate.Parse(AppleJsonSerialization.String(root, "windowEnd"));
        // RecordingLimit exists when either field came back, and "limit" is cast to int, dropping
        // any fraction.
        return new APIError(status, message)
        {
            Code = AppleJsonSerialization.String(root, "code"),
            Quota = quota,
            RecordingLimit = plan is not null || windowEnd is not null ? new RecordingWindow(plan, windowEnd) : null,
            InstantRoomLimit = AppleJsonSerialization.Double(root, "limit") is { } rooms ? (int)rooms : null,
            EventsSnapshot = root.TryGetProperty("events", out var events) && events.ValueKind == JsonValueKind.Object
                ? LenientJSON.From(events)
                : null,
        };
    }

    /// <summary>
    /// For example, a 503 with no usable body reads "The server answered 503."
    /// </summary>
    private static string DefaultMessage(int status) => $"The server answered {status}.";

    /// <summary>A failure on the way to the server as an error with status 0; an APIError stays as it is.</summary>
    public static APIError Transport(Exception error, Uri baseUrl) => error switch
    {
        APIError api => api,
        _ => new APIError(0, $"Could not reach {baseUrl.Host}: {error.Message}", error),
    };

    /// <summary>Whether the request failed before any answer came back.</summary>
    public static bool IsTransportFailure(Exception error) => error is
        APIError { Status: 0 } or HttpRequestException or TaskCanceledException or TimeoutException
        or IOException or SocketException;
}
