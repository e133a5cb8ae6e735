using System.Text.Json;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// A file or image sent in a room.
/// </summary>
[JsonConverter(typeof(ChatAttachmentConverter))]
public sealed record ChatAttachment
{
    /// <summary>
    /// Upper bound for a gallery. Eleven images are not a gallery, and Gallery returns null for
    /// them.
    /// </summary>
    public const int MaximumPicturesPerMessage = 10;

    /// <summary>
    /// The attachments to render as one gallery post, or <c>null</c> if the list is not one: two to
    /// <see cref="MaximumPicturesPerMessage"/> attachments with distinct ids, of which every one is an image.
    /// </summary>
    public static ValueList<ChatAttachment>? Gallery(IReadOnlyList<ChatAttachment>? list) =>
        list is not null
        && list.Count is >= 2 and <= MaximumPicturesPerMessage
        && list.All(item => item.Image is not null)
        && list.Select(item => item.Id).Distinct(StringComparer.Ordinal).Count() == list.Count
            ? ValueList.ToValueList(list)
            : null;

    public required string Id { get; init; }

    public required string Name { get; init; }

    public required string MimeType { get; init; }

    public required long SizeBytes { get; init; }

    public ChatImageSize? Image { get; init; }
}

internal sealed class ChatAttachmentConverter : JsonConverter<ChatAttachment>
{
    public override ChatAttachment Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        => Decode(KeyedContainer.Read(ref reader, options));

    public static ChatAttachment Decode(KeyedContainer container)
    {
        // A missing image leaves Image null. The required fields below are decoded either way.
        var image = container.TryDecodeIfPresent<ChatImageSize>("image");
        return new ChatAttachment
        {
            Id = container.Decode<string>("id"),
            Name = container.Decode<string>("name"),
            MimeType = container.Decode<string>("mimeType"),
            SizeBytes = container.Decode<long>("sizeBytes"),
            // A geometry without a positive width and height is dropped.
            Image = image is { Width: > 0, Height: > 0 }
                ? image
                : null,
        };
    }

    public override void Write(Utf8JsonWriter writer, ChatAttachment value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteString("id", value.Id);
        writer.WriteString("name", value.Name);
        writer.WriteString("mimeType", value.MimeType);
        writer.WriteNumber("sizeBytes", value.SizeBytes);

        // A null image writes no key, which Decode reads back as null. An image with zero width is
        // still written here, but Decode drops it again.
        if (value.Image is { } image)
        {
            writer.WritePropertyName("image");
            JsonSerializer.Serialize(writer, image, options);
        }

        writer.WriteEndObject();
    }
}
