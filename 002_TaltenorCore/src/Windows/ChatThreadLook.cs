using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// One message and what the renderer needs alongside it: whether it continues a group, the day
/// divider above it, which name to draw, and whether its image ended up failing.
///
/// Equality compares what is drawn and deliberately ignores <see cref="ChatThreadRow.IsBottom"/>:
/// that flag tracks the scroll position, and putting it in equality would re-render every message
/// when the reader scrolls even one pixel.
/// </summary>
/// <param name="Row">The message.</param>
/// <param name="IsGrouped">Whether it continues the same-author group of the message before it.</param>
/// <param name="DayHeading">The day divider above, if this is the first of its day.</param>
/// <param name="AuthorName">The name to draw.</param>
/// <param name="ImageFailed">Whether the message's attachment failed to load.</param>
public sealed record ChatThreadLook(
    ChatThreadRow Row,
    bool IsGrouped,
    string? DayHeading,
    string AuthorName,
    bool ImageFailed)
{
    /// <summary>Which message this is - the identity the diff applies by.</summary>
    public string Id => Row.Id;

    /// <inheritdoc/>
    public bool Equals(ChatThreadLook? other) =>
        other is not null
        && IsGrouped == other.IsGrouped
        && DayHeading == other.DayHeading
        && AuthorName == other.AuthorName
        && ImageFailed == other.ImageFailed
        && SameRow(Row, other.Row);

    /// <inheritdoc/>
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(Row.Id);

    /// <summary>
    /// The row part of equality. <see cref="ChatThreadRow.IsBottom"/> is skipped - it follows the
    /// scroll position and including it would change every message when the reader scrolls.
    /// </summary>
    public static bool SameRow(ChatThreadRow a, ChatThreadRow b)
    {
        // The gallery is compared element by element rather than by its own equality. Two null
        // galleries count as the same, and a null gallery never matches a non-null one.
        if (a.Message != b.Message || a.Upload != b.Upload)
        {
            return false;
        }

        return a.PendingGallery is { } gallery
            ? b.PendingGallery is not null && gallery.SequenceEqual(b.PendingGallery)
            : b.PendingGallery is null;
    }

    /// <summary>
    /// Turn rows into renderer data - grouping, day dividers and names resolved in one pass.
    /// </summary>
    public static IReadOnlyList<ChatThreadLook> Of(
        IReadOnlyList<ChatThreadRow> rows,
        Func<ChatMessage, string> authorName,
        Func<string, bool> imageFailed,
        Localization l,
        DateTimeOffset now,
        TimeZoneInfo? zone = null)
    {
        // One look per row, in the same order as the rows, so a look's index matches its row's
        // index.
        var result = new List<ChatThreadLook>(rows.Count);
        for (var index = 0; index < rows.Count; index++)
        {
            var row = rows[index];
            // The first row has no previous message. It therefore never continues a group and
            // always gets a day heading.
            var previous = index > 0 ? rows[index - 1].Message : null;
            // Only the single Attachment is checked. A message without one is never marked failed,
            // and imageFailed is not called for it.
            var failed = row.Message.Attachment is { } attachment && imageFailed(attachment.Id);
            result.Add(new ChatThreadLook(
                row,
                ChatThreadText.IsGrouped(row.Message, previous, zone),
                ChatThreadText.DayHeading(row.Message, previous, l, now, zone),
                authorName(row.Message),
                failed));
        }

        return result;
    }
}
