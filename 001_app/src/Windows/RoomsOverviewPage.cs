using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using System;
using System.Collections.Generic;
using Windows.Foundation;
using Windows.System;

namespace Taltenor.App.Windows;

// The overview header: a Nunito title on a 41pt line, with the room actions
// trailing. They read as text buttons while they fit and collapse to icons only
// once they would crowd the title.
internal sealed class RoomsHeader : Panel
{
    /// <summary>
    /// The title's line height; the header's height and the title's vertical placement use it.
    /// </summary>
    private const double TitleLine = 41;

    private readonly TextBlock _title;
    private readonly StackPanel _labelled, _icons;
    // The scheduled-meetings button in whichever row is shown, for the panel to
    // anchor to. Null when the room list is read-only.
    private readonly FrameworkElement _scheduledLabelled, _scheduledIcon;
    private double _labelledWidth;
    private bool _usesLabels = true;

    public RoomsHeader(RoomsOverviewInputs inputs, Localization l)
    {
        Margin = new Thickness(0, 0, 0, 24);

        _title = WebSurfaces.Text(l["workspace.overview.title"], MacFace.Nunito, 30.4,
            Web.IvoryText, 600);
        // Never trimmed: when space runs short the actions collapse to icons instead.
        _title.TextTrimming = TextTrimming.None;
        AutomationProperties.SetHeadingLevel(_title, AutomationHeadingLevel.Level1);
        Children.Add(_title);

        (_labelled, _scheduledLabelled) = Actions(inputs, l, labelled: true);
        (_icons, _scheduledIcon) = Actions(inputs, l, labelled: false);
        // Both rows stay in the tree; only their visibility swaps, starting with the labelled one.
        Children.Add(_labelled);
        _icons.Visibility = Visibility.Collapsed;
        Children.Add(_icons);
    }

    /// <summary>
    /// Null when no scheduled-meetings button was built.
    /// </summary>
    public FrameworkElement? ScheduledMeetingsButton =>
        _usesLabels ? _scheduledLabelled : _scheduledIcon;

    private static (StackPanel Row, FrameworkElement? Scheduled) Actions(
        RoomsOverviewInputs inputs, Localization l, bool labelled)
    {
        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
        };
        FrameworkElement? scheduled = null;

        // The scheduled-meetings button exists only when a toggle action is given.
        if (inputs.OnToggleScheduledMeetings is { } showScheduled)
        {
            scheduled = HeaderButton(labelled, l["scheduledMeetings.list.title"],
                TaltenorIcon.Calendar, isLoading: false, showScheduled,
                inputs.IsScheduledMeetingsOpen);
            row.Children.Add(scheduled);
        }

        // "Join by link" is always available.
        row.Children.Add(HeaderButton(labelled, l["workspace.overview.linkJoin"],
            TaltenorIcon.Link, isLoading: false, inputs.OnJoinByLink));

        if (inputs.OnStartInstantRoom is { } instant)
        {
            var title = inputs.IsStartingInstantRoom
                ? l["workspace.overview.instantRoomStarting"]
                : l["workspace.overview.instantRoom"];
            row.Children.Add(HeaderButton(labelled, title, TaltenorIcon.Flash,
                inputs.IsStartingInstantRoom, instant));
        }

        // The add button in the header appears only when ShowsAddButton says so for this room
        // count.
        if (Taltenor.Core.Windows.RoomsOverview.ShowsAddButton(inputs.Rooms.Count, inputs.CanCreate))
        {
            row.Children.Add(HeaderButton(labelled, l["workspace.overview.addRoom"],
                TaltenorIcon.Plus, isLoading: false, inputs.OnCreate));
        }

        return (row, scheduled);
    }

    // The same action as either a text button or a compact icon.
    private static FrameworkElement HeaderButton(bool labelled, string title, TaltenorIcon icon,
        bool isLoading, Action action, bool? expanded = null)
    {
        if (labelled)
        {
            var button = new WebButton
            {
                Title = title,
                Icon = icon,
                Variant = WebButtonVariant.Secondary,
                Size = WebControlSize.Sm,
                IsLoading = isLoading,
                SpinsWhileLoading = true,
                IsExpanded = expanded,
            };
            button.Pressed += action;
            return button;
        }

        // The icon variant has no loading look of its own; it is disabled while loading instead.
        var compact = new WebIconButton(title, icon, WebControlSize.Sm,
            WebIconButton.IconShape.Square, WebIconButton.Tone.Neutral)
        {
            IsEnabled = !isLoading,
            IsExpanded = expanded,
        };
        compact.Click += (_, _) => action();
        return compact;
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        var infinite = new Size(double.PositiveInfinity, double.PositiveInfinity);
        _title.Measure(infinite);

        // The labelled row's width is only known while it is shown; the last
        // measured one is kept for deciding when to switch back.
        if (_labelled.Visibility == Visibility.Visible)
        {
            _labelled.Measure(infinite);
            _labelledWidth = _labelled.DesiredSize.Width;
        }

        const double gap = 8, padding = 16;
        // Space left for the actions after the title, two 8px gaps and 16px padding, e.g. 700 −
        // 200 − 8 − 16 − 8 = 468.
        var room = availableSize.Width - _title.DesiredSize.Width - gap - padding - gap;
        // If the text buttons would not fit, show the icon-only row instead.
        var usesLabels = _labelledWidth <= room + 0.01;
        // Visibility changes only when the decision flips, so a steady width triggers no further
        // layout.
        if (usesLabels != _usesLabels)
        {
            _usesLabels = usesLabels;
            _labelled.Visibility = usesLabels ? Visibility.Visible : Visibility.Collapsed;
            _icons.Visibility = usesLabels ? Visibility.Collapsed : Visibility.Visible;
        }

        // Both rows are measured so each has a current DesiredSize for arrange; the collapsed one
        // measures to zero.
        _labelled.Measure(infinite);
        _icons.Measure(infinite);

        // With unbounded width it asks for its natural width, title plus 32 plus the labelled row;
        // height is max(41, 32) = 41.
        return new Size(double.IsInfinity(availableSize.Width)
                ? _title.DesiredSize.Width + padding * 2 + _labelledWidth
                : availableSize.Width,
            Math.Max(TitleLine, 32));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var height = finalSize.Height;

        // The title sits in its 41px line, centred in whatever height the header gets.
        _title.Arrange(new Rect(0, (height - TitleLine) / 2,
            _title.DesiredSize.Width, TitleLine));

        // Both rows are right-aligned and centred vertically; the collapsed one has zero size.
        foreach (var row in new[] { _labelled, _icons })
        {
            var size = row.DesiredSize;
            row.Arrange(new Rect(finalSize.Width - size.Width, (height - size.Height) / 2,
                size.Width, size.Height));
        }

        return finalSize;
    }
}

// The grid of room cards, at most 900 wide, laid out by the shared column
// arithmetic.
internal sealed class RoomGridPanel : Panel
{
    public RoomGridPanel()
    {
        HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>
    /// Never wider than 900; unbounded width also gives 900.
    /// </summary>
    private static double GridWidth(double available) =>
        Math.Min(900, double.IsInfinity(available) ? 900 : available);

    protected override Size MeasureOverride(Size availableSize)
    {
        var width = GridWidth(availableSize.Width);
        // CellFrames returns one frame per child, in child order.
        var frames = Taltenor.Core.Windows.RoomsOverview.CellFrames(Children.Count, width);
        for (var index = 0; index < Children.Count; index++)
        {
            Children[index].Measure(new Size(frames[index].Width, frames[index].Height));
        }
        return new Size(width, Taltenor.Core.Windows.RoomsOverview.GridHeight(Children.Count, width));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Frames are recomputed for the arranged width, which can differ from the one measured.
        var frames = Taltenor.Core.Windows.RoomsOverview.CellFrames(Children.Count, finalSize.Width);
        for (var index = 0; index < Children.Count; index++)
        {
            var frame = frames[index];
            Children[index].Arrange(new Rect(frame.X, frame.Y, frame.Width, frame.Height));
        }
        return finalSize;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GridPeer(this);

    private sealed class GridPeer : FrameworkElementAutomationPeer
    {
        public GridPeer(RoomGridPanel owner) : base(owner) { }

        protected override AutomationControlType GetAutomationControlTypeCore() =>
            AutomationControlType.Group;

        protected override string GetClassNameCore() => "MacOpaqueProviderGroup";

        protected override bool IsControlElementCore() => true;
    }
}

// The card that creates a room: the same family as RoomCard, but nothing yet to
// show, so it reads as the empty alternative rather than a room with no content.
internal sealed class CreateRoomCard : LeafButton
{
    private readonly ContinuousRectangle _fill = new() { Radius = 18 };
    private readonly ContinuousRectangle _hairline;
    private readonly CircleShape _plusGround = new();
    private readonly TextBlock _title;
    private readonly ScaleTransform _plusScale = new();
    private readonly bool _overBackground;

    public CreateRoomCard(Action action, bool overBackground, Localization l)
    {
        _overBackground = overBackground;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        VerticalAlignment = VerticalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;

        var content = new Grid();
        content.Children.Add(_fill);
        _hairline = WebSurfaces.Hairline(0.04, radius: 18);
        content.Children.Add(_hairline);

        var stack = new Grid { Padding = new Thickness(20, 18, 20, 18) };
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The star row with MinHeight 8 pushes the plus to the bottom, with at least 8px above it.
        stack.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star), MinHeight = 8 });
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Resolved once, when the card is built; the title may hold a hard line
        // break, which the accessible name reads as a space.
        var title = l["workspace.overview.createNewRoom"];
        _title = RoomCard.CardTitle(title, Web.CreateCardTitle);
        stack.Children.Add(_title);

        var plus = new Grid
        {
            Width = 36, Height = 36,
            HorizontalAlignment = HorizontalAlignment.Left,
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _plusScale,
        };
        plus.Children.Add(_plusGround);
        plus.Children.Add(WebSurfaces.Hairline(0.10, radius: 18));
        var plusIcon = IconView.Create(TaltenorIcon.Plus, 18, Web.Ink);
        plusIcon.HorizontalAlignment = HorizontalAlignment.Center;
        plusIcon.VerticalAlignment = VerticalAlignment.Center;
        plus.Children.Add(plusIcon);
        Grid.SetRow(plus, 2);
        stack.Children.Add(plus);

        content.Children.Add(stack);

        var focus = new ContinuousRectangle();
        content.Children.Add(focus);
        new FocusRing(this, focus, 18, Tokens.Colors.Accent);

        Content = content;
        Click += (_, _) => action();

        AutomationProperties.SetName(this, title.Replace("\n", " "));
        // Painted once without animation; a theme change repaints the same way.
        OnStateChanged(animate: false);
        AppTheme.Follow(this, () => OnStateChanged(animate: false));
    }

    protected override void OnStateChanged(bool animate)
    {
        // Skips any call made before _title is assigned; the parts below are not built until then.
        if (_title is null) return;
        var duration = animate ? 0.12 : 0;

        var hover = IsHovered;
        _fill.SetFillColor(_overBackground
            ? (hover ? Web.CardOverImageHoverFill : Web.CreateCardOverImage)
            : (hover ? Web.CreateCardHover : Web.CreateCard), duration);
        _hairline.SetStrokeColor(Web.Hairline(hover ? 0.08 : 0.04), duration);
        // The existing brush is reused so its colour can animate; one is created if the foreground
        // is not a solid brush.
        var titleBrush = _title.Foreground as SolidColorBrush;
        if (titleBrush is null)
        {
            _title.Foreground = titleBrush = new SolidColorBrush();
        }
        titleBrush.AnimateColor(
            (hover ? Web.CreateCardTitleHover : Web.CreateCardTitle).Color(), duration);
        _plusGround.SetFillColor(hover ? Web.CreateCardPlusHover : Web.CreateCardPlus, duration);
        // Scale changes only when animated; non-animated repaints leave it as it is.
        if (animate)
        {
            _plusScale.AnimateScale(hover ? 1.06 : 1, duration: duration);
        }
    }
}

// The overlay for the scheduled-meetings panel: a transparent scrim covers the
// whole area and dismisses on a tap, and the panel sits top-right, anchored
// below its button.
internal sealed class ScheduledMeetingsPanelHost : Grid
{
    private readonly FrameworkElement _panel;
    private readonly Func<FrameworkElement?> _button;

    public ScheduledMeetingsPanelHost(FrameworkElement panel,
        Func<FrameworkElement?> button, Action onDismiss)
    {
        _panel = panel;
        _button = button;

        // A transparent brush rather than none, so the scrim still takes pointers.
        var scrim = new Grid
        {
            Background = new SolidColorBrush(global::Windows.UI.Color.FromArgb(0, 0, 0, 0)),
        };
        scrim.Tapped += (_, _) => onDismiss();
        AutomationProperties.SetAccessibilityView(scrim, AccessibilityView.Raw);
        Children.Add(scrim);

        panel.HorizontalAlignment = HorizontalAlignment.Right;
        panel.VerticalAlignment = VerticalAlignment.Top;
        Children.Add(panel);

        // Escape dismisses. The handler sits on the panel, so it only sees the
        // key once focus is inside it.
        panel.KeyDown += (_, args) =>
        {
            if (args.Key != VirtualKey.Escape) return;
            // Handled, so Escape goes no further once it has dismissed the panel.
            args.Handled = true;
            onDismiss();
        };

        // The anchor's position is not known at Loaded; follow every layout pass.
        LayoutUpdated += (_, _) => Place();
    }

    // Below the scheduled-meetings button with an 8pt gap, flush with its right
    // edge; until the button has a layout, a fixed estimate.
    private void Place()
    {
        // Nothing to place until the host has a width.
        if (ActualWidth <= 0) return;

        var margin = new Thickness(0, 72, 32, 0);
        var anchor = _button();
        if (anchor is { ActualWidth: > 0, XamlRoot: not null })
        {
            var bounds = anchor.TransformToVisual(this)
                .TransformBounds(new Rect(0, 0, anchor.ActualWidth, anchor.ActualHeight));
            // The right margin lines up right edges, e.g. host 1200 wide and button right at 1150
            // gives 50.
            margin = new Thickness(0, bounds.Bottom + 8, ActualWidth - bounds.Right, 0);
        }

        // Only on a change: setting it runs layout again, and with it this handler.
        if (_panel.Margin != margin)
        {
            _panel.Margin = margin;
        }
    }
}

// Captures which control of a view has keyboard focus as a path of child indices
// from the view, and puts it back once the tree has been rebuilt. The path is
// re-walked on every restore, so it lands on whatever now sits at those indices.
internal sealed class KeptFocus
{
    private readonly IReadOnlyList<int> _path;
    private readonly FocusState _state;

    private KeptFocus(IReadOnlyList<int> path, FocusState state)
    {
        _path = path;
        _state = state;
    }

    /// The focus under <paramref name="view"/>, or null when nothing has focus
    /// or the focused element is not inside the view.
    public static KeptFocus? Capture(FrameworkElement view)
    {
        if (view.XamlRoot is null) return null;
        if (FocusManager.GetFocusedElement(view.XamlRoot) is not DependencyObject focused)
            return null;

        // Non-controls have no focus state of their own and are recorded as programmatic.
        var state = focused is Control control ? control.FocusState : FocusState.Programmatic;
        var path = new List<int>();
        // Walks up from the focused element to the view, recording each node's index in its
        // parent; the path is reversed to run from the view down.
        for (var node = focused; !ReferenceEquals(node, view);
             node = VisualTreeHelper.GetParent(node))
        {
            var parent = VisualTreeHelper.GetParent(node);
            // Not under this view.
            if (parent is null) return null;

            var index = 0;
            while (index < VisualTreeHelper.GetChildrenCount(parent) &&
                   !ReferenceEquals(VisualTreeHelper.GetChild(parent, index), node))
            {
                index++;
            }
            path.Add(index);
        }
        path.Reverse();
        // Unfocused cannot be passed to Focus; restore as programmatic focus.
        return new KeptFocus(path, state == FocusState.Unfocused
            ? FocusState.Programmatic : state);
    }

    public void Restore(FrameworkElement view)
    {
        if (view.XamlRoot is null) return;
        // The new tree's layout must exist before its focus can move.
        view.UpdateLayout();

        DependencyObject node = view;
        Control? deepest = null;
        foreach (var index in _path)
        {
            // A path longer than the new tree stops here, keeping the deepest focusable control
            // reached so far.
            if (index >= VisualTreeHelper.GetChildrenCount(node)) break;
            node = VisualTreeHelper.GetChild(node, index);
            // Only visible, enabled tab stops count; the deepest one along the path wins.
            if (node is Control { IsTabStop: true, IsEnabled: true,
                    Visibility: Visibility.Visible } candidate)
            {
                deepest = candidate;
            }
        }

        // When the path no longer leads to a focusable control, fall back to the
        // view's first one.
        var target = deepest
            ?? FocusManager.FindFirstFocusableElement(view) as Control;
        target?.Focus(_state);
    }
}
