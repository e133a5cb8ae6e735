/*
 * Reads a layout and a list of titled link frames from JSON into an immutable record. The
 * converter decodes both keys from a keyed container, then rejects the whole payload if any frame
 * fails validation. Writing is not supported.
 */
using System;
using System.Text.Json;
using System.Linq;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

[System.Text.Json.Serialization.JsonConverter(typeof(ChatLinksConverter))]
public sealed record ChatLinks(LinkLayout Layout, ValueList<ChatLinks.Frame> Frames)
{
    public sealed record Frame(string Url, string Title);
}

internal sealed class ChatLinksConverter : System.Text.Json.Serialization.JsonConverter<ChatLinks>
{
    public override ChatLinks Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var keyed = APIClient.KeyedContainer.Read(ref reader, options);
        LinkLayout layout = keyed.Decode<LinkLayout>("layout");
        ValueList<ChatLinks.Frame> frames = keyed.Decode<ValueList<ChatLinks.Frame>>("frames");
        // Between 1 and 10 frames are allowed. Each URL must parse to a non-null link, and a title
        // may be up to 500 characters, with a null title counting as length 0. For example, 11
        // frames or one 501-character title throws.
        if (frames.Count < 1 || frames.Count > 10 ||
            !frames.All(frame => FigmaLinks.Parse(frame.Url) is not null && (frame.Title?.Length ?? 0) <= 500))
        {
            throw new JsonException("dataCorrupted: frames: Not a Figma post");
        }
        return new ChatLinks(layout, frames);
    }

    /// <summary>
    /// Serialization always throws, so this type can only be read from JSON.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, ChatLinks value, JsonSerializerOptions options)
        => throw new NotSupportedException("ChatLinks is Decodable only, as on the Mac.");
}
