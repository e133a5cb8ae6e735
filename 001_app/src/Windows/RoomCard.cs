using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using SharedRoomCard = Taltenor.Core.Windows.RoomCard;
using Taltenor.Core.CallKitCore;

namespace Taltenor.App.Windows;

/// <summary>
/// The card for one room — rounded, hairline-edged, changing its fill on hover, with a
/// different tone ramp over a background image than over the plain app field. The whole
/// card is one button. Lock, pinned, scheduled and instant badges sit above the room's
/// name, the occupants along the bottom, and a "..." button in the top-right corner opens
/// the room's options.
/// </summary>
sealed class RoomCard : Grid
{
    /// <summary>
    /// Four tones: hovered or at rest, each over a background image or over the plain app field.
    /// </summary>
    public static TaltenorColor Fill(bool hovered, bool overBackground) =>
        overBackground
            ? (hovered ? Web.CardOverImageHoverFill : Web.CardOverImage)
            : (hovered ? Web.RoomCardHover : Web.RoomCard);

    private readonly bool _overBackground;
    private readonly IconView _dots;
    private readonly ContinuousRectangle _fill = new() { Radius = 18 };
    private readonly ContinuousRectangle _menuGround = new() { Radius = 6 };
    private bool _isHovered;

    public RoomCard(Room room, bool isLocked, IReadOnlyList<RoomOccupant> occupants,
        RoomKnockState? knockState, bool canManage, string? workspaceSlug,
        Action action, Action onTogglePin, Action onOpenSettings, Action onDeleteRoom,
        bool isOwnInstantRoom, Action onEditMeeting,
        bool overBackground, Localization l)
    {
        _overBackground = overBackground;

        var button = new LeafButton
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };

        var surface = new Grid();
        surface.Children.Add(_fill);
        surface.Children.Add(WebHairlines.InsetEdge(Web.InkAlpha(0.06).OnLight(Tokens.Light.HairlineSoft), 18));

        var content = new Grid { Padding = new Thickness(20, 18, 20, 18) };
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row takes the leftover height, pushing the occupant row to the bottom with at
        // least 8 between it and the title.
        content.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 8 });
        content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The 32 right margin keeps badges and title clear of the options button, which is 24 wide
        // and set 12 in from the corner.
        var badges = new StackPanel { Margin = new Thickness(0, 0, 32, 0) };
        if (isLocked)
            badges.Children.Add(Badge(SharedRoomCard.LockText(knockState, l), TaltenorIcon.Lock, Web.WarningText));
        if (room.IsPinned)
            badges.Children.Add(Badge(l["workspace.roomCard.pinned"], TaltenorIcon.Pin, Web.InkMuted));
        // A scheduled room shows only the scheduled badge, even when it is also instant.
        if (room.Scheduled is { } schedule)
        {
            // The full date/time travels with the badge as a tooltip, not as
            // the badge's own text — the badge itself stays one short "Scheduled".
            var badge = Badge(l["workspace.roomCard.scheduled"], TaltenorIcon.Clock, Web.InkMuted);
            ToolTipService.SetToolTip(badge, l.Format("workspace.roomCard.scheduledTitle", MeetingTime.Card(schedule.StartsAt, l.FormattingCulture)));
            badges.Children.Add(badge);
        }
        else if (room.IsInstant)
            badges.Children.Add(Badge(l["workspace.roomCard.instant"], TaltenorIcon.Link, Web.InkMuted));
        // The title is the stack's last child, so any badges always sit above it.
        badges.Children.Add(CardTitle(room.Name, Web.InkOnCard));
        content.Children.Add(badges);

        var row = new RoomOccupantRow(occupants, l);
        Grid.SetRow(row, 2);
        content.Children.Add(row);

        surface.Children.Add(content);
        var focusGround = new ContinuousRectangle();
        // Added after the content so the focus ring draws over it. The 18 radius matches the
        // card's corners.
        surface.Children.Add(focusGround);
        new FocusRing(button, focusGround, 18, Tokens.Colors.Accent);

        button.Content = surface;
        button.Click += (_, _) => action();
        // Badges, title and occupants are hidden from accessibility, so this name has to carry the
        // lock state and occupant count itself.
        AutomationProperties.SetName(button, SharedRoomCard.AccessibilityLabel(room, isLocked, knockState, occupants.Count, l));
        // The card button goes in first so the options button, added later, lies above it and
        // takes its own clicks.
        Children.Add(button);

        // The room's invite link, when there's a workspace to build it from.
        var shareLink = workspaceSlug is null ? null : ShareLinks.Room(workspaceSlug, room.Slug)?.AbsoluteUri;

        // The options button, floated over the card's top-right corner.
        var dots = new Grid
        {
            Width = 24, Height = 24,
            Children = { _menuGround },
        };
        _dots = IconView.Create(TaltenorIcon.More, 16, Web.CreateCardTitle);
        _dots.HorizontalAlignment = HorizontalAlignment.Center;
        _dots.VerticalAlignment = VerticalAlignment.Center;
        dots.Children.Add(_dots);
        var actions = new SharedRoomCard.MenuActions(action,
            () => { if (shareLink is not null) TextClipboard.TrySet(shareLink); },
            onTogglePin, onOpenSettings, onDeleteRoom, onEditMeeting);
        var menuButton = new TaltenorMenuButton(dots, () => SharedRoomCard.MenuItems(room, isLocked, canManage,
                isOwnInstantRoom, shareLink is not null, actions, l),
            TaltenorMenuEdge.Below, 6)
        {
            Width = 24, Height = 24, Margin = new Thickness(12),
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        };
        AutomationProperties.SetName(menuButton, l["workspace.roomCard.optionsAria"]);
        AutomationProperties.SetAutomationId(menuButton, TaltenorIcons.Name(TaltenorIcon.More));
        Children.Add(menuButton);

        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        // A cancelled pointer clears hover too, so the card can't stay lit when the pointer is
        // lost without an exit.
        PointerCanceled += (_, _) => SetHovered(false);

        // The first paint is instant, so the card appears in its resting colours with no fade-in.
        Paint(animate: false);
    }

    /// <summary>
    /// A hover change eases the card's colours over 120ms; repeating the current state does nothing.
    /// </summary>
    private void SetHovered(bool hovering)
    {
        if (_isHovered == hovering)
            return;
        _isHovered = hovering;
        Paint(animate: true);
    }

    private void Paint(bool animate)
    {
        // Durations are in seconds, so 0.12 is the 120ms hover ease.
        var duration = animate ? 0.12 : 0;
        _fill.SetFillColor(Fill(_isHovered, _overBackground), duration);
        // The options button's ground has zero alpha at rest and shows only on hover.
        _menuGround.SetFillColor(Web.Hairline(_isHovered ? 0.06 : 0), duration);
        _dots.AnimateColor(_isHovered ? Web.Ink : Web.CreateCardTitle, duration);
    }

    /// <summary>State badge above the title — an 11px icon and 11px caption with a 4pt gap.</summary>
    private static StackPanel Badge(string text, TaltenorIcon symbol, TaltenorColor tint)
    {
        var stack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4, Margin = new Thickness(0, 0, 0, 6) };
        var icon = IconView.Create(symbol, 11, tint);
        icon.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(icon);
        var caption = WebSurfaces.Text(text, MacFace.Ui, 11, tint, 500, false, 0);
        caption.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(caption);
        // The card's own accessible name already carries the badge's meaning.
        AutomationProperties.SetAccessibilityView(stack, AccessibilityView.Raw);
        AutomationProperties.SetAccessibilityView(caption, AccessibilityView.Raw);
        return stack;
    }

    internal static TextBlock CardTitle(string text, TaltenorColor colour)
    {
        var title = WebSurfaces.Text(text, MacFace.Ui, 22, colour, 600, true);
        // Pins the title's line box and baseline to where the Mac card draws it.
        var (lineHeight, ascent) = TaltenorFont.MacLine(MacFace.Ui, 22);
        title.LineHeight = lineHeight + 3.3;
        // Puts the first baseline at that fixed share of the line height. For example, with
        // LineHeight 30 and ascent 21 the shift is 21 - 22.24, about -1.24, lifting the text.
        var shift = ascent - 0.7412023460410557 * title.LineHeight;
        title.RenderTransform = new TranslateTransform { Y = shift };
        AutomationProperties.SetAccessibilityView(title, AccessibilityView.Raw);
        return title;
    }

}

/// <summary>
/// A PlainButton whose automation peer lists no children, so the room card reads as a
/// single button named by its own AutomationProperties.Name.
/// </summary>
class LeafButton : PlainButton
{
    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new LeafPeer(this);

    private sealed class LeafPeer : Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer
    {
        /// <summary>
        /// With no child peers, assistive tech announces only the button's own name, not the title,
        /// badges or occupants drawn inside it.
        /// </summary>
        protected override IList<Microsoft.UI.Xaml.Automation.Peers.AutomationPeer> GetChildrenCore() => [];

        public LeafPeer(LeafButton owner) : base(owner) { }
    }
}
