using System.Text.Json;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Reads a chat message as a peer sends it over the call (<see cref="ChatMessage.EncodedForChannel"/>).
/// A links block that is not a valid Figma post is dropped, not the message.
/// </summary>
internal sealed class ChatMessagePayloadConverter : JsonConverter<ChatMessage.Payload>
{
    public override ChatMessage.Payload Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var container = KeyedContainer.Read(ref reader, options);
        return new ChatMessage.Payload
        {
            Type = container.Decode<string>("type"),
            Id = container.Decode<string>("id"),
            Body = container.Decode<string>("body"),
            CreatedAt = Date(container, "createdAt"),
            Attachment = container.DecodeIfPresent<ChatAttachment>("attachment"),
            Attachments = container.DecodeIfPresent<ValueList<ChatAttachment>>("attachments"),
            Meeting = container.DecodeIfPresent<ChatMeetingRef>("meeting"),
            Links = container.TryDecodeIfPresent<ChatLinks>("links"),
        };
    }

    public override void Write(Utf8JsonWriter writer, ChatMessage.Payload value, JsonSerializerOptions options) =>
        throw new NotSupportedException("A chat payload is written by ChatMessage.EncodedForChannel.");

    /// <summary>An ISO 8601 date under <paramref name="key"/>; throws where it is absent or not a date.</summary>
    internal static DateTimeOffset Date(KeyedContainer container, string key) =>
        IsoDate.Parse(container.Decode<string>(key))
        ?? throw new JsonException($"dataCorrupted: {key}: Expected date string to be ISO8601-formatted.");
}

/// <summary>Reads a chat message as the server returns it: history, sends and socket events.</summary>
internal sealed class ChatMessageWireConverter : JsonConverter<ChatMessage.Wire>
{
    public override ChatMessage.Wire Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var container = KeyedContainer.Read(ref reader, options);
        return new ChatMessage.Wire
        {
            Id = container.Decode<string>("id"),
            RoomId = container.Decode<string>("roomId"),
            UserId = container.DecodeIfPresent<string>("userId"),
            AuthorIdentity = container.Decode<string>("authorIdentity"),
            Body = container.Decode<string>("body"),
            CreatedAt = ChatMessagePayloadConverter.Date(container, "createdAt"),
            AuthorInfo = container.DecodeIfPresent<ChatMessage.Wire.Author>("author"),
            GuestName = container.DecodeIfPresent<string>("guestName"),
            Attachment = container.DecodeIfPresent<ChatAttachment>("attachment"),
            Attachments = container.DecodeIfPresent<ValueList<ChatAttachment>>("attachments"),
            Meeting = container.DecodeIfPresent<MeetingCard>("meeting"),
            LinkLayout = container.DecodeIfPresent<LinkLayout?>("linkLayout"),
            LinkPreviews = container.DecodeIfPresent<ValueList<LinkPreview>>("linkPreviews"),
        };
    }

    public override void Write(Utf8JsonWriter writer, ChatMessage.Wire value, JsonSerializerOptions options) =>
        throw new NotSupportedException("ChatMessage.Wire is Decodable only, as on the Mac.");
}
