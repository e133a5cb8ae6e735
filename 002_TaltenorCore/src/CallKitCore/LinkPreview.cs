/*
 * Models a rendered preview of a Figma link and picks which of two preview lists to keep. A JSON
 * read goes through LinkPreviewConverter.Read, which passes what KeyedContainer.Read returns to
 * Decode. Decode rejects a URL that FigmaLinks.Parse cannot parse. It also sets missing flags to
 * false, drops sizes with a non-positive side and demotes a Ready state with no image to None.
 * ShouldReplace then weighs a stored list against an incoming one by Ready count and latest
 * RenderedAt, and writing is not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore
{
    /// <summary>
    /// A Figma link rendered into a still.
    /// </summary>
    [JsonConverter(typeof(LinkPreviewConverter))]
    public sealed record LinkPreview
    {
        public const int MaximumPerMessage = 10;
        public const int MaximumCompare = 4;

        public required string Id { get; init; }
        public required int Position { get; init; }
        public required string Url { get; init; }
        public string? Title { get; init; }
        public string? FileName { get; init; }
        public required PreviewState State { get; init; }
        public ChatImageSize? Image { get; init; }
        public ChatImageSize? Frame { get; init; }
        public bool Cut { get; init; }
        public DateTimeOffset? RenderedAt { get; init; }
        public bool Refreshing { get; init; }
        public bool RefreshRefused { get; init; }

        public DateTimeOffset? SeatLimitUntil { get; init; }

        public string DisplayName => (Title ?? FileName)!;

        /// <summary>Renders reported as `frame-{i}`.</summary>
        public bool IsFromFrame => Id.StartsWith("frame-", StringComparison.Ordinal);

        /// <summary>
        /// Incoming previews never replace when empty or when any of them comes from a frame; stored
        /// previews are always replaced when empty or framed. Otherwise the list with more ready
        /// renders wins, and on a tie the incoming list wins unless its latest render is older.
        /// </summary>
        public static bool ShouldReplace(IReadOnlyList<LinkPreview> stored, IReadOnlyList<LinkPreview> incoming)
        {
            // Frame renders rank lowest: an incoming list with even one frame render is refused
            // before stored is examined, so an empty or framed stored list gives way only to a
            // non-empty, frame-free incoming list.
            if (incoming == null || incoming.Count == 0 || incoming.Any(preview => preview.IsFromFrame))
                return false;
            if (stored == null || stored.Count == 0 || stored.Any(preview => preview.IsFromFrame))
                return true;
            // Example: incoming has 3 Ready and stored has 2, giving true; incoming 1 and stored 2
            // gives false, whatever the render times.
            if (Ready(incoming) != Ready(stored))
                return Ready(incoming) > Ready(stored);
            // On a tie, >= lets equal latest times favour incoming; a list with no RenderedAt
            // counts as MinValue, so it wins only against another list with none.
            return LastActivity(incoming) >= LastActivity(stored);
        }

        /// <summary>
        /// Idle shares Ready's numeric value, so it is counted here too.
        /// </summary>
        internal static int Ready(IReadOnlyList<LinkPreview> list) => list.Count(preview => preview.State == PreviewState.Ready);

        /// <summary>
        /// OfType drops null times, and DefaultIfEmpty makes an empty or all-null list yield
        /// MinValue instead of Max throwing on an empty sequence.
        /// </summary>
        internal static DateTimeOffset LastActivity(IReadOnlyList<LinkPreview> list) =>
            list.Select(preview => preview.RenderedAt).OfType<DateTimeOffset>().DefaultIfEmpty(DateTimeOffset.MinValue).Max();

        /// <summary>Wire names are explicit, so renaming a member does not change the JSON.</summary>
        [JsonConverter(typeof(WireEnumConverter<PreviewState>))]
        public enum PreviewState
        {
            /// <summary>
            /// These strings are the raw values matched against the state field.
            /// </summary>
            [JsonStringEnumMemberName("pending")] Pending,
            [JsonStringEnumMemberName("ready")] Ready,
            [JsonStringEnumMemberName("none")] None,
            [JsonStringEnumMemberName("notConnected")] NotConnected,
            [JsonStringEnumMemberName("noAccess")] NoAccess,
            [JsonStringEnumMemberName("seatLimit")] SeatLimit,

            /// <summary>The app's name for <see cref="Ready"/>: nothing left to wait for, the image shows.</summary>
            Idle = Ready,
        }
    }

    /// <summary>
    /// The JsonConverter attribute on LinkPreview routes every System.Text.Json read of the record
    /// here.
    /// </summary>
    internal sealed class LinkPreviewConverter : JsonConverter<LinkPreview>
    {
        public override LinkPreview Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            Decode(KeyedContainer.Read(ref reader, options));

        public static LinkPreview Decode(KeyedContainer container)
        {
            // Only these three keys use Decode with no fallback; every other key uses a TryDecode
            // call that yields null or a default.
            var id = container.Decode<string>("id");
            var position = container.Decode<int>("position");
            var url = container.Decode<string>("url");
            // A URL that FigmaLinks.Parse returns null for fails the whole preview with a
            // JsonException.
            if (FigmaLinks.Parse(url) == null)
                throw new JsonException("dataCorrupted: url: Not a Figma link");

            // When FromRawValue yields null, the state falls back to None.
            var state = WireEnum.FromRawValue<LinkPreview.PreviewState>(container.TryDecodeIfPresent<string>("state")) ?? LinkPreview.PreviewState.None;
            static ChatImageSize? Size(KeyedContainer container, string key)
            {
                // A zero or negative side counts as absent, so 800x0 becomes null.
                if (container.TryDecodeIfPresent<ChatImageSize>(key) is not ChatImageSize size || size.Width <= 0 || size.Height <= 0)
                    return null;
                return size;
            }

            // A render with no dimensions has nothing to draw.
            var image = Size(container, "image");
            // Example: state ready with image 0x600 gives a null image and then state None, so
            // Ready never counts it in ShouldReplace.
            if (state == LinkPreview.PreviewState.Ready && image == null)
                state = LinkPreview.PreviewState.None;

            // Frame passes through the same Size filter, but only image can change the state.
            return new LinkPreview
            {
                Id = id,
                Position = position,
                Url = url,
                Title = container.TryDecodeIfPresent<string>("title"),
                FileName = container.TryDecodeIfPresent<string>("fileName"),
                State = state,
                Image = image,
                Frame = Size(container, "frame"),
                Cut = container.TryDecodeValueIfPresent<bool>("cut") ?? false,
                RenderedAt = container.TryDecodeValueIfPresent<DateTimeOffset>("renderedAt"),
                Refreshing = container.TryDecodeValueIfPresent<bool>("refreshing") ?? false,
                RefreshRefused = container.TryDecodeValueIfPresent<bool>("refreshRefused") ?? false,
                SeatLimitUntil = container.TryDecodeValueIfPresent<DateTimeOffset>("seatLimitUntil"),
            };
        }

        /// <summary>
        /// Serialising a LinkPreview always throws NotSupportedException.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, LinkPreview value, JsonSerializerOptions options) =>
            throw new System.NotSupportedException("LinkPreview is Decodable only, as on the Mac.");
    }
}
