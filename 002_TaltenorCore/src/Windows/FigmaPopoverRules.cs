using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;

namespace Taltenor.Core.Windows;

/// <summary>
/// What the Figma popover decides before the window lays out the menu: which state the
/// accessory row is in, what the field line says, and which layout is posted. Pure on
/// purpose: the popover is a window and cannot be instantiated from a test.
/// </summary>
public static class FigmaPopoverRules
{
    public const double AlertIconWidth = 14.5;

    /// <summary>
    /// A null status means nothing is known yet. A connection that has lost access still needs
    /// reconnecting.
    /// </summary>
    public static FigmaPopoverState State(FigmaStatus? status)
        => status is null ? FigmaPopoverState.Unknown : status.Connected && !status.AccessLost
            ? FigmaPopoverState.Connected : FigmaPopoverState.NeedsConnection;

    /// <summary>
    /// Every chip counts here, postable or not.
    /// </summary>
    public static string Title(FigmaChipsModel chips, Localization l)
        => l[chips.Chips.Count >= 2 ? "chat.figma.popup.titleMany" : "chat.figma.popup.titleOne"];

    public static bool TextPending(string text) => text.Trim().Length > 0;

    /// <summary>
    /// Any non-blank text left in the field blocks posting, as do a chip still checking, a chip
    /// without access, and a post already in flight.
    /// </summary>
    public static bool CanPost(FigmaChipsModel chips, string text, bool isPosting)
        => chips.Postable.Count > 0 && !chips.IsChecking && !chips.HasNoAccess && !TextPending(text) && !isPosting;

    /// <summary>The line below the field; the error word always wins.</summary>
    public static (string text, bool tone)? FieldLine(FigmaChipsModel chips, string text, bool invalid, Localization l)
    {
        // The bool marks error tone; only this line and the no-access line set it. A bad link is
        // reported only while non-blank text remains.
        if (invalid && TextPending(text)) return (l["chat.figma.popup.notFigma"], true);
        if (chips.HasNoAccess) return (l["chat.figma.popup.cantOpenLine"], true);
        if (chips.SeatLimitedChip?.BusyUntil is { } until) return (FigmaSeatLimit.Text(until, l), false);
        if (chips.HasUnreachable) return (l["chat.figma.popup.unreachableLine"], false);
        if (chips.HasBusy) return (l["chat.figma.popup.busyLine"], false);
        return null;
    }

    /// <summary>One link is one attachment, so a single chip is always posted as a single
    /// layout. More chips keep whatever the reader chose.</summary>
    public static LinkLayout PostedLayout(int count, LinkLayout chosen) => count == 1 ? LinkLayout.Single : chosen;

    /// <summary>Compare tops out at four chips; a fifth switches to the gallery rather than
    /// refusing to post.</summary>
    public static LinkLayout Layout(LinkLayout chosen, int postableCount)
        => postableCount > 4 && chosen == LinkLayout.Compare ? LinkLayout.Gallery : chosen;

    /// <summary>
    /// A busy chip shows the name from its URL, not its title.
    /// </summary>
    public static string ChipLabel(FigmaChip chip, Localization l) => chip.State switch
    {
        FigmaChip.ChipState.Checking => l["chat.figma.popup.checking"],
        FigmaChip.ChipState.NoAccess => l["chat.figma.popup.cantOpenChip"],
        FigmaChip.ChipState.Busy => chip.FileNameFromUrl ?? l["chat.attachment.menu.figma"],
        _ => chip.Title ?? chip.FileNameFromUrl ?? l["chat.attachment.menu.figma"],
    };

    /// <summary>A link the parser would never take and a link waiting to be added are
    /// different sentences; mixing them is how the field lies about what paste accepted.</summary>
    public static bool TextIsWrong(string value)
    {
        var trimmed = value.Trim();
        // Surrounding whitespace is trimmed before parsing, and blank text is never wrong.
        return trimmed.Length > 0 && FigmaLinks.Parse(trimmed) is null;
    }
}
