using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// The Figma card's footer line, as a pure model so every host can format it the same way.
/// </summary>
public static class FigmaLinkSetLine
{
    /// <summary>What the line says or shows, ready to render.</summary>
    /// <param name="Title">The file names, joined - or the first preview's title for a link set
    /// that names none.</param>
    /// <param name="RenderedAt">When the newest rendering shown was made - <c>null</c> without
    /// one.</param>
    /// <param name="PendingCount">How many of the links are still rendering.</param>
    /// <param name="SeatLimitUntil">Until when the first link with a seat limit is held by it -
    /// <c>null</c> without one.</param>
    public sealed record Line(
        string Title,
        DateTimeOffset? RenderedAt,
        int PendingCount,
        DateTimeOffset? SeatLimitUntil = null);

    /// <summary>
    /// The footer line for a message's links: file names joined, or the fallback for a set that
    /// names none, plus the time of the newest rendering shown.
    /// </summary>
    /// <param name="previews">The message's link previews.</param>
    /// <param name="l">The catalog to phrase it in.</param>
    /// <remarks>
    /// The file names skip any blank or repeated entry before joining, so an empty name cannot
    /// leave a dangling comma in the line.
    /// </remarks>
    public static Line Of(IReadOnlyList<LinkPreview> previews, Localization l)
    {
        var names = new List<string>();
        // Null names are dropped by OfType. The Contains check is case-sensitive and keeps the
        // first occurrence's position.
        foreach (var fileName in previews.Select(preview => preview.FileName).OfType<string>())
        {
            if (fileName.Length > 0 && !names.Contains(fileName))
            {
                names.Add(fileName);
            }
        }

        // With no usable names, the first preview's title stands in. An empty preview list gives
        // an empty title.
        var title = names.Count switch
        {
            0 => previews.FirstOrDefault()?.Title ?? "",
            1 => names[0],
            2 => l.Format("chat.figma.twoFiles", names[0], names[1]),
            var many => l.FormatCount("chat.figma.manyFiles", many)
        };

        // Previews without a render time are skipped. When none remain, RenderedAt stays null,
        // because Max would throw on an empty list.
        var dates = previews.Select(preview => preview.RenderedAt).OfType<DateTimeOffset>().ToList();
        return new Line(
            title,
            dates.Count == 0 ? null : dates.Max(),
            previews.Count(preview => preview.State == LinkPreview.PreviewState.Pending),
            previews.Select(preview => preview.SeatLimitUntil).OfType<DateTimeOffset?>().FirstOrDefault());
    }
}
