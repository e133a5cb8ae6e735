/*
 * Moves chat messages between three forms: the in-app ChatMessage record, a compact JSON object
 * sent over a channel, and history rows from the server. EncodedForChannel writes the channel
 * form, and Decode reads it back, taking the sender from its identity argument. Wire describes a
 * history row, Message maps it to a ChatMessage, and DecodeHistory reads a whole array of rows.
 * The computed properties feed PreviewText, which picks one short label for a message.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

public sealed record ChatMessage
{
    public required string Id { get; init; }
    public required string AuthorIdentity { get; init; }
    public required string Body { get; init; }
    public required DateTimeOffset CreatedAt { get; init; }
    public string? AuthorName { get; init; }
    public string? AvatarKey { get; init; }
    public ChatAttachment? Attachment { get; init; }
    public ValueList<ChatAttachment>? Attachments { get; init; }
    public MeetingCard? Meeting { get; init; }
    public ChatMeetingRef? MeetingRef { get; init; }
    public LinkLayout? LinkLayout { get; init; }
    public ValueList<LinkPreview>? LinkPreviews { get; init; }

    /// <summary>
    /// A null list gives false. Otherwise at least one preview must be in the Ready state; previews
    /// that are still Pending do not count.
    /// </summary>
    public bool HasReadyLinkPreview =>
        LinkPreviews?.Any(preview => preview.State == LinkPreview.PreviewState.Ready) == true;
    public bool IsFigmaAttachment
    {
        get
        {
            // A link layout alone is enough, even with no ready preview. Because PreviewText tests
            // this first, it outranks any picture count or shared name.
            return LinkLayout != null || HasReadyLinkPreview;
        }
    }

    /// <summary>
    /// Takes the first non-null name, checking the single attachment, then the meeting card, then
    /// the meeting reference.
    /// </summary>
    public string? SharedName => Attachment?.Name ?? Meeting?.Name ?? MeetingRef?.Name;

    public int? PictureCount => Attachments?.Count;

    /// <summary>
    /// Checks run in priority order. With a link layout and three attachments, the link label wins.
    /// With no links and three attachments, the label is counted with n = 3. With neither, the
    /// shared name is formatted. It returns null only when there is no shared name either.
    /// </summary>
    public string? PreviewText(Localization l)
    {
        if (IsFigmaAttachment) return l["chat.attachment.figmaPill"];
        if (PictureCount is int n)
            return l.FormatCount("chat.attachment.pillPictures", n);
        var name = SharedName;
        return name == null ? null : l.Format("chat.attachment.pill", name);
    }

    // The on-channel form (`data` of a channel-data message). It omits the
    // sender, which the receiver supplies when decoding.
    public byte[] EncodedForChannel()
    {
        // Author name, avatar and preview states are never written. Decode rebuilds links as
        // Pending previews.
        var json = new AppleJsonSerialization.Writer().BeginObject()
            .Key("type").String("chat")
            .Key("id").String(Id)
            .Key("body").String(Body)
            .Key("createdAt").String(IsoDate.Format(CreatedAt));
        if (Attachment is { } one) WriteChannelObject(json.Key("attachment"), one);
        if (Attachments is { } several)
        {
            json.Key("attachments").BeginArray();
            foreach (var item in several) WriteChannelObject(json, item);
            json.EndArray();
        }
        // A full meeting card is cut down to its id and name. MeetingRef is used only when Meeting
        // is null.
        var reference = Meeting is { } card
            ? new ChatMeetingRef(card.Id, card.Name) : MeetingRef;
        if (reference is { } link)
            json.Key("meeting").BeginObject()
                .Key("id").String(link.Id).Key("name").String(link.Name)
                .EndObject();
        // Links are written only when both a layout and at least one preview exist. A layout with
        // an empty list is dropped.
        if (LinkLayout is { } layout &&
            LinkPreviews is { } frames && frames.Count > 0)
        {
            json.Key("links").BeginObject()
                .Key("layout").String(WireEnum.RawValue(layout))
                .Key("frames").BeginArray();
            foreach (var frame in frames)
            {
                json.BeginObject().Key("url").String(frame.Url).Key("title");
                // A missing title is written as an explicit JSON null, so the key is always
                // present.
                if (frame.Title is { } title) json.String(title); else json.Null();
                json.EndObject();
            }
            json.EndArray().EndObject();
        }
        return json.EndObject().ToBytes();
    }

    /// <summary>
    /// Writes one attachment object at the writer's current position. This works both after a
    /// "attachment" key and as an array element.
    /// </summary>
    private static void WriteChannelObject(
        AppleJsonSerialization.Writer json,
        ChatAttachment attachment)
    {
        json.BeginObject()
            .Key("id").String(attachment.Id)
            .Key("name").String(attachment.Name)
            .Key("mimeType").String(attachment.MimeType)
            .Key("sizeBytes").Integer(attachment.SizeBytes);
        // Image dimensions are written only when the attachment has an image.
        if (attachment.Image is { } image)
            json.Key("image").BeginObject()
                .Key("width").Integer(image.Width)
                .Key("height").Integer(image.Height)
                .EndObject();
        json.EndObject();
    }

    // A channel-data message (`data` of a chat event).
    [JsonConverter(typeof(ChatMessagePayloadConverter))]
    public sealed record Payload
    {
        public required string Type { get; init; }
        public required string Id { get; init; }
        public required string Body { get; init; }
        public required DateTimeOffset CreatedAt { get; init; }
        public ChatAttachment? Attachment { get; init; }
        public ValueList<ChatAttachment>? Attachments { get; init; }
        public ChatMeetingRef? Meeting { get; init; }
        public ChatLinks? Links { get; init; }
    }

    // Returns null for JSON that is not a chat message or carries no content.
    public static ChatMessage? Decode(ReadOnlySpan<byte> data, string identity)
    {
        Payload? payload;
        try
        {
            // Malformed JSON becomes null instead of an exception, so callers only need to handle
            // a null result.
            payload = WireJson.Decode<Payload>(data, WireJson.ApiDecoder);
        }
        catch (JsonException)
        {
            return null;
        }
        // Rejects a null payload and any payload whose type is not exactly "chat".
        if (payload is not { Type: "chat" }) return null;
        // A message with links but an empty body and no attachments or meeting is still rejected.
        if (payload.Body.Length == 0 &&
            payload.Attachment is null && payload.Meeting is null &&
            payload.Attachments is null) return null;
        // The channel meeting goes to MeetingRef, so Meeting is always null on a decoded message.
        // For message id "m1" with two frames, the previews get ids "frame-m1-0" and "frame-m1-1",
        // positions 0 and 1, and the Pending state.
        var message = new ChatMessage
        {
            Id = payload.Id,
            AuthorIdentity = identity,
            Body = payload.Body,
            CreatedAt = payload.CreatedAt,
            Attachment = payload.Attachment,
            Attachments = payload.Attachments,
            MeetingRef = payload.Meeting,
            LinkLayout = payload.Links?.Layout,
            LinkPreviews = payload.Links is { } links
                ? ValueList.ToValueList(links.Frames.Select((frame, position) => new LinkPreview
                {
                    Id = $"frame-{payload.Id}-{position}",
                    Position = position,
                    Url = frame.Url,
                    Title = frame.Title,
                    FileName = null,
                    State = LinkPreview.PreviewState.Pending,
                }))
                : null,
        };
        return message;
    }

    /// <summary>
    /// Forwards to the span overload, so both overloads follow the same rules.
    /// </summary>
    public static ChatMessage? Decode(byte[] data, string identity)
        => Decode(data.AsSpan(), identity);

    // A chat history row as the server delivers it.
    [JsonConverter(typeof(ChatMessageWireConverter))]
    public sealed record Wire
    {
        public sealed record Author
        {
            public required string Id { get; init; }
            public string? Name { get; init; }
            public string? AvatarUrl { get; init; }
        }

        public required string Id { get; init; }
        public required string RoomId { get; init; }
        public string? UserId { get; init; }
        public required string AuthorIdentity { get; init; }
        public required string Body { get; init; }
        public required DateTimeOffset CreatedAt { get; init; }
        public Author? AuthorInfo { get; init; }
        public string? GuestName { get; init; }
        public ChatAttachment? Attachment { get; init; }
        public ValueList<ChatAttachment>? Attachments { get; init; }
        public MeetingCard? Meeting { get; init; }
        public LinkLayout? LinkLayout { get; init; }
        public ValueList<LinkPreview>? LinkPreviews { get; init; }

        /// <summary>
        /// AuthorName prefers the profile name and falls back to GuestName. RoomId and UserId are
        /// not carried over. LinkLayout is kept only when LinkPreviews is present, so a bare layout
        /// cannot turn on the link label.
        /// </summary>
        public ChatMessage? Message => new()
        {
            Id = Id,
            AuthorIdentity = AuthorIdentity,
            Body = Body,
            CreatedAt = CreatedAt,
            AuthorName = AuthorInfo?.Name ?? GuestName,
            AvatarKey = AuthorInfo?.AvatarUrl,
            Attachment = Attachment,
            Attachments = Attachments,
            Meeting = Meeting,
            LinkLayout = LinkPreviews is null ? null : LinkLayout,
            LinkPreviews = LinkPreviews,
        };
    }

    /// <summary>
    /// Any exception from WireJson.Decode reaches the caller, unlike Decode.
    /// </summary>
    public static ValueList<Wire>? DecodeHistory(byte[] data)
        => WireJson.Decode<ValueList<Wire>>(data, WireJson.ApiDecoder);
}
