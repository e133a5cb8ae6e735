using System.Buffers;
using System.Text.Json;
using System.Text.RegularExpressions;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Drawing;

/// <summary>
/// A screenshot request/response, carried as an <c>EncryptedPayload</c> over the generic Room
/// socket's <c>message-encrypted</c> event.
///
/// A mobile client that hasn't opened the annotation layer can't see a desktop peer's ink. It
/// asks for one picture of the current Share page instead, on demand, and receives it through
/// the same encrypted channel as everything else, so the relay sees neither the request nor
/// the response.
///
/// The value is always one of four cases: an ask, an acknowledgement, the picture itself, or
/// a failure.
///
/// The JSON this writes and reads is a wire format the Android app decodes independently.
/// </summary>
public abstract partial record ScreenshotPayload(string RequestId)
{
    public const string Topic = "screenshot";

    public sealed record Request(string RequestId, string ShareId) : ScreenshotPayload(RequestId);

    public sealed record Accepted(string RequestId) : ScreenshotPayload(RequestId);

    public sealed record Ready(string RequestId, string FileId) : ScreenshotPayload(RequestId);

    public sealed record Failed(string RequestId) : ScreenshotPayload(RequestId);

    public byte[] Encoded()
    {
        var writer = new AppleJsonSerialization.Writer().BeginObject();

        // There is no default case, so a subtype not listed here would encode as an empty object.
        switch (this)
        {
            case Request request:
                // These type strings and key names are the wire format shared with Decode and the
                // Android app, so they must change everywhere together.
                writer.Key("type").String("shot-request")
                      .Key("requestId").String(RequestId)
                      .Key("shareId").String(request.ShareId);
                break;
            case Accepted:
                writer.Key("type").String("shot-accepted")
                      .Key("requestId").String(RequestId);
                break;
            case Ready ready:
                writer.Key("type").String("shot-ready")
                      .Key("requestId").String(RequestId)
                      .Key("fileId").String(ready.FileId);
                break;
            case Failed:
                writer.Key("type").String("shot-failed")
                      .Key("requestId").String(RequestId);
                break;
        }

        return writer.EndObject().ToBytes();
    }

    public static ScreenshotPayload? Decode(ReadOnlySpan<byte> data)
    {
        JsonElement? maybeObject = AppleJsonSerialization.Parse(data);
        if (maybeObject is not { } obj) return null;

        string? requestId = AppleJsonSerialization.String(obj, "requestId");
        // The request id is checked before the type, so all four cases are only ever built with a
        // well-formed id.
        if (requestId is null || !IsId(requestId)) return null;

        switch (AppleJsonSerialization.String(obj, "type"))
        {
            case "shot-request":
                string? shareId = AppleJsonSerialization.String(obj, "shareId");
                return shareId is not null && IsId(shareId) ? new Request(requestId, shareId) : null;

            case "shot-accepted":
                return new Accepted(requestId);

            case "shot-ready":
                string? fileId = AppleJsonSerialization.String(obj, "fileId");
                // The file id must be a full UUID, stricter than IsId. Any other shape drops the
                // whole payload rather than building a Ready.
                return fileId is not null && IsUuid(fileId) ? new Ready(requestId, fileId) : null;

            case "shot-failed":
                return new Failed(requestId);

            // An unknown type yields null, so a kind of message this side doesn't know is ignored
            // rather than thrown on.
            default:
                return null;
        }
    }

    /// <summary>True when the value is ≤ 64 characters of [A-Za-z0-9_-] and non-empty.</summary>
    public static bool IsId(string value) => IdPattern().IsMatch(value);

    /// <summary>True when the value is a canonical 8-4-4-4-12 UUID (either case).</summary>
    public static bool IsUuid(string value) => UuidPattern().IsMatch(value);

    /// <summary>
    /// \A and \z anchor the whole string, where $ would also match before a trailing newline and
    /// let "abc\n" through. The length must be 1 to 64, so an empty or 65-character id fails.
    /// </summary>
    [GeneratedRegex(@"\A[0-9A-Za-z_-]{1,64}\z", RegexOptions.CultureInvariant)]
    private static partial Regex IdPattern();

    [GeneratedRegex(@"\A[0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex UuidPattern();
}
