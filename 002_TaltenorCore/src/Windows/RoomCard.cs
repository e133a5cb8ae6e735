using Taltenor.Core.App;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// The Windows counterpart of iOS <c>RoomCardView+Shared.swift</c>. Room cards in Windows show
/// room names only, with no occupant rows, peek rows or profile images. The occupant TOTAL is
/// still carried (it drives the "N inside" label) even though no avatars render.
///
/// The context menu duplicates the iOS <c>RoomCardContextMenu</c>, which reuses the same set of
/// actions for the ellipsis button inside the card and the long-press menu on the cell.
/// </summary>
public static class RoomCard
{
    public static readonly WindowsWords PinnedWord = new WindowsWords("windowsApp.roomCard.pinned", "pinned");
    public static readonly WindowsWords QuickRoomWord = new WindowsWords("windowsApp.roomCard.quickRoom", "quick room");
    public static readonly WindowsWords EmptyWord = new WindowsWords("windowsApp.roomCard.empty", "empty");

    public const double AspectRatio = 1.2666666666666666;
    public const double CornerRadius = 18;
    /// <summary>
    /// Inside compares the lookup against this key itself to detect an unresolved string.
    /// </summary>
    public const string InsideKey = "windowsApp.roomCard.inside";

    /// <summary>
    /// The label shown in place of the occupant count on a locked card. Mirrors the iOS
    /// <c>knockLabel</c>.
    /// </summary>
    public static string LabelKey(this RoomKnockState state) => state switch
    {
        RoomKnockState.Sending or RoomKnockState.Waiting => "workspace.roomCard.knockWaiting",
        RoomKnockState.Unanswered => "workspace.roomCard.knockUnanswered",
        RoomKnockState.Admitted => "workspace.roomCard.knockAdmitted",
        RoomKnockState.Denied => "workspace.roomCard.knockDenied",
        _ => "workspace.roomCard.knockFailed"
    };

    /// <summary>
    /// With no knock the card shows the plain locked label; any knock state replaces it.
    /// </summary>
    public static string LockText(RoomKnockState? knock, Localization l)
    {
        if (knock is not { } value)
            return l["workspace.roomCard.locked"];
        return l[value.LabelKey()];
    }

    /// <summary>
    /// iOS <c>accessibilityLabel</c>. `{title}, pinned, quick room, Locked, 3 inside`.
    /// </summary>
    public static string AccessibilityLabel(Room room, bool isLocked, RoomKnockState? knock, int occupantCount, Localization l)
    {
        // The order is fixed: name, pinned, quick room, lock state, then the count. Zero occupants
        // reads "empty" instead of a count.
        var parts = new List<string> { room.Name };
        if (room.IsPinned) parts.Add(PinnedWord.Text(l));
        if (room.IsInstant) parts.Add(QuickRoomWord.Text(l));
        if (isLocked) parts.Add(LockText(knock, l));
        parts.Add(occupantCount == 0 ? EmptyWord.Text(l) : Inside(occupantCount, l));
        return string.Join(", ", parts);
    }

    /// <summary>
    /// The "N inside" string, falling back to the literal phrase when the catalogue cannot
    /// resolve the key. Unresolved keys leave the catalogue on another shell's page, so a
    /// language that does not yet carry this shell's strings would otherwise surface the raw
    /// key as product text.
    /// </summary>
    public static string Inside(int count, Localization l)
    {
        // l may be null; then text is null and the literal phrase is used. A lookup that returns
        // the key itself counts as unresolved.
        var text = l?[InsideKey];
        return text is { Length: > 0 } && text != InsideKey
            ? l!.FormatCount(InsideKey, count)
            : $"{count} inside";
    }

    /// <summary>
    /// A room with no creator never counts as one's own, even when currentUserId is also null.
    /// </summary>
    public static bool IsOwnInstantRoom(Room room, string? currentUserId)
        => room.IsInstant && room.CreatedById is not null && room.CreatedById == currentUserId;

    /// <summary>
    /// The actions of the ellipsis menu. The iOS version offers "Open", "Edit meeting", the two
    /// delete actions, "Pin/Unpin", "Copy link" and "Room settings"; Windows reuses the same set.
    /// </summary>
    public static IReadOnlyList<TaltenorMenuItem> MenuItems(
        Room room,
        bool isLocked,
        bool canManage,
        bool isOwnInstantRoom,
        bool hasShareLink,
        MenuActions actions,
        Localization l)
    {
        // The first entry is always Join or Knock, whichever the lock state calls for, followed by
        // a separator.
        var items = new List<TaltenorMenuItem>
        {
            TaltenorMenuItem.Command(
                isLocked ? l["workspace.roomCard.knock"] : l["workspace.roomCard.join"],
                action: actions.Open),
            new TaltenorMenuItem.Separator()
        };
        if (hasShareLink)
            items.Add(TaltenorMenuItem.Command(l["workspace.roomCard.copyLink"], action: actions.CopyLink));

        // A scheduled room takes this branch even when it is also instant, so it never offers
        // delete.
        if (room.Scheduled is not null)
        {
            // Edit needs both the rights and a supplied action; a null EditMeeting hides it.
            if (actions.EditMeeting is not null && (canManage || isOwnInstantRoom))
            {
                items.Add(new TaltenorMenuItem.Separator());
                items.Add(TaltenorMenuItem.Command(l["workspace.roomCard.editMeeting"], action: actions.EditMeeting));
            }
        }
        else if (room.IsInstant)
        {
            if (canManage || isOwnInstantRoom)
            {
                items.Add(new TaltenorMenuItem.Separator());
                items.Add(TaltenorMenuItem.Destructive(l["workspace.roomCard.deleteInstantRoom"], action: actions.DeleteRoom));
            }
        }
        else if (canManage)
        {
            // Pin and settings appear only for managed rooms that are neither scheduled nor
            // instant.
            items.Add(TaltenorMenuItem.Command(
                l[room.IsPinned ? "workspace.roomCard.unpin" : "workspace.roomCard.pinToTop"],
                action: actions.TogglePin));
            items.Add(new TaltenorMenuItem.Separator());
            items.Add(TaltenorMenuItem.Command(l["workspace.roomCard.roomSettings"], action: actions.OpenSettings));
        }

        return items;
    }

    /// <summary>
    /// EditMeeting defaults to null, which keeps the edit entry out of the menu.
    /// </summary>
    public sealed record MenuActions(
        Action Open,
        Action CopyLink,
        Action TogglePin,
        Action OpenSettings,
        Action DeleteRoom,
        Action? EditMeeting = null);
}
