using System.Text.Json;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Recognises the hosted-chat refresh event published on the chat-update topic.
/// The payload is one JSON object naming the changed message by its UUID.
/// </summary>
public static class ChatUpdateFrame
{
    public const string Topic = "chat-update";

    /// <summary>
    /// The id of the message a payload names, or null when it is not a valid
    /// hosted-chat update notification.
    /// </summary>
    public static string? MessageId(ReadOnlySpan<byte> data)
    {
        // Null covers unparsable JSON, any other type, a missing id, or an id not in hyphenated
        // 36-character form. The length check rejects braced or unhyphenated forms before parsing.
        if (AppleJsonSerialization.Parse(data) is not { } value
            || AppleJsonSerialization.String(value, "type") != "message-updated"
            || AppleJsonSerialization.String(value, "id") is not { Length: 36 } id
            || !Guid.TryParseExact(id, "D", out _))
            return null;
        // The id is returned as sent, so its letter case is kept.
        return id;
    }

    public static string? MessageId(byte[] data) => MessageId(data.AsSpan());
}
