namespace Taltenor.App.Windows;

using System;
using Taltenor.App.DesignSystem;
using Taltenor.Core.Windows;
using DesignTokens = Taltenor.Core.DesignSystem.Tokens.Colors;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;

/// <summary>
/// The ordered page rows — the desktop surface's and the Windows child popover's; both place
/// it after their own header (account card, or back row).
/// </summary>
internal sealed class SidebarPageList : StackPanel
{
    public SidebarPageList(string workspaceName, WorkspacePlan? plan, Localization l, Action<SidebarPage> onOpen,
        int waitingCount = 0, bool compact = false)
    {
        // The hover pill sits 2 px off its neighbours on web (stack, gap-0.5); the compact
        // surface's section list sits 10 px off (popover-page-sections, gap-2.5).
        Spacing = compact ? 10 : 2;
        Padding = compact ? new Thickness(6, 10, 6, 8) : new Thickness(8, 0, 8, 8);
        foreach (SidebarPage page in AppSidebar.Pages(plan))
        {
            SidebarPageRow row = new SidebarPageRow(page, plan, l, () => onOpen(page),
                page == SidebarPage.InvitePeople ? waitingCount : 0, compact);
            // A numeric count floats onto the icon's top-right corner as its own layer:
            // outside the row's clip and outside its hit testing.
            FrameworkElement corner = row.CornerCount;
            if (corner is null) { Children.Add(row); continue; }
            Grid layer = new Grid();
            layer.Children.Add(row);
            Canvas over = new Canvas { IsHitTestVisible = false };
            Canvas.SetLeft(corner, 19); Canvas.SetTop(corner, -7);
            over.Children.Add(corner);
            layer.Children.Add(over);
            Children.Add(layer);
        }
        AutomationProperties.SetName(this, workspaceName);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SidebarShell.GroupPeer(this);
}

/// <summary>
/// One page row (h 42 desktop, h 32 on the compact surface): icon and sans label, a hover
/// fill, the accent ink on the current page and a lift on hovered compact rows. The page's
/// badge (beta, or the required plan) sits after the title on the desktop row; without one,
/// the waiting-participants count takes its place as a champagne pill. On the compact
/// popover's centred row the count is a number lifted onto the icon's top-right edge.
/// </summary>
internal sealed class SidebarPageRow : PlainButton
{
    internal static readonly TaltenorColor RingColour = DesignTokens.Ivory.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Accent);

    private readonly CapsuleShape _ground = new();
    private readonly CapsuleShape _edge = new() { IsHitTestVisible = false, StrokeThickness = 1 };
    private readonly IconView _icon;
    private readonly TextBlock _title;
    private readonly bool _isCurrent;
    private readonly bool _compact;
    private readonly TranslateTransform _lift = new();

    /// <summary>
    /// The count capsule floated onto the waiting-participants icon's corner on the compact
    /// popover (**outside** the row); null on the desktop row, whose count is an in-flow pill
    /// or nothing.
    /// </summary>
    internal FrameworkElement CornerCount { get; }

    public SidebarPageRow(SidebarPage page, WorkspacePlan? plan, Localization l, Action onOpen, int waiting = 0,
        bool compact = false)
    {
        _isCurrent = page == SidebarPage.Home;
        _compact = compact;
        Height = compact ? 32 : 42; // popover-page-row h-8 / collapsed-nav-row h-10.5
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        RenderTransform = _lift;

        Grid content = new();
        content.Children.Add(_ground);
        content.Children.Add(_edge);

        Taltenor.Core.DesignSystem.TaltenorMenuBadge? badge = AppSidebar.Badge(page, plan) switch
        {
            SidebarPageBadge.Beta => Taltenor.Core.DesignSystem.TaltenorMenuBadge.Pill(l["workspace.menu.beta"]),
            SidebarPageBadge.Ultra => Taltenor.Core.DesignSystem.TaltenorMenuBadge.Ultra(l.Format("workspace.settings.requiresPlan", "Ultra")),
            _ => null,
        };
        string? count = AppSidebar.WaitingCountText(waiting);

        if (compact)
        {
            // popover-page-row: justify-center, the icon over the 16 px stack.
            _icon = IconView.Create(AppSidebar.Icon(page), size: 16, Ink());
            _icon.HorizontalAlignment = HorizontalAlignment.Center;
            _icon.VerticalAlignment = VerticalAlignment.Center;
            content.Children.Add(_icon);
            if (count is not null)
            {
                // top-right-waiting-count: 18 pt, surface-coloured ring 2 px around the fill.
                CornerCount = CountBadge(count, small: true, onCurrentPill: false);
            }
            // The compact row has no title: the title and badge show in an ivory tip after 100 ms.
            TaltenorTooltip.AttachIvory(this, AppSidebar.Title(page, l), badge is null ? null : MenuRow.Badge(badge), 0.1);
        }
        else
        {
            Grid bar = new() { Padding = new Thickness(12, 0, 12, 0), ColumnSpacing = 12 };
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bar.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            _icon = IconView.Create(AppSidebar.Icon(page), size: 20, Ink());
            _icon.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(_icon);

            _title = WebSurfaces.Text(AppSidebar.Title(page, l), MacFace.Ui, size: 16, Ink(), _isCurrent ? 600 : 500);
            _title.VerticalAlignment = VerticalAlignment.Center;
            AutomationProperties.SetAccessibilityView(_title, AccessibilityView.Raw); // labelled by the row
            Grid.SetColumn(_title, 1);
            bar.Children.Add(_title);

            if (badge is not null)
            {
                Border texture = MenuRow.Badge(badge);
                Grid.SetColumn(texture, 2);
                bar.Children.Add(texture);
            }
            else if (count is not null)
            {
                FrameworkElement pill = CountBadge(count, small: false, onCurrentPill: _isCurrent);
                Grid.SetColumn(pill, 2);
                bar.Children.Add(pill);
            }
            content.Children.Add(bar);
        }

        // The focus ring drawn over the row.
        CapsuleShape ringBox = new() { IsHitTestVisible = false };
        content.Children.Add(ringBox);
        new FocusRing(this, ringBox, compact ? 16 : 21, RingColour);

        Content = content;
        string spoken = AppSidebar.AccessibleName(page, l, waiting);
        AutomationProperties.SetName(this, badge is null ? spoken : $"{spoken}, {badge.AccessibilityLabel}");
        AutomationProperties.SetAutomationId(this, $"sidebar-page-{page}");
        Click += (_, _) => onOpen();
        OnStateChanged(animate: false);
    }

    private TaltenorColor Ink() => _isCurrent
        ? DesignTokens.Bg.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Bg) // accent ink on the current pill
        : IsHovered ? Web.Ink : Web.IvoryText;

    // compact-open-session-count / desktop-open-session-count / desktop-waiting-participants-count.
    private static FrameworkElement CountBadge(string count, bool small, bool onCurrentPill)
    {
        // compact: 18 tall, 9 px capsule; desktop: 22 tall, 11 px capsule. Bold text on a
        // champagne pill; the compact pill carries a surface-coloured ring.
        double h = small ? 18 : 22;
        Grid pill = new Grid { MinWidth = h, MinHeight = h, Height = h, VerticalAlignment = VerticalAlignment.Center, IsHitTestVisible = false };
        if (small)
            pill.Children.Add(new CapsuleShape { Margin = new Thickness(-2), Fill = WebPaint.Brush(DesignTokens.Bg.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Surface)) });
        pill.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(onCurrentPill
            ? DesignTokens.Bg.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Bg) : DesignTokens.Champagne.Base) });
        TextBlock label = WebSurfaces.Text(count, MacFace.Ui, small ? 12 : 14,
            onCurrentPill ? DesignTokens.Cream.Base.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Text.Primary) : DesignTokens.Bg.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Text.Primary), 700);
        label.TextTrimming = TextTrimming.None;
        label.HorizontalAlignment = HorizontalAlignment.Center;
        label.VerticalAlignment = VerticalAlignment.Center;
        label.Margin = small ? new Thickness(5, 0, 5, 0) : new Thickness(6, 0, 6, 0);
        pill.Children.Add(label);
        AutomationProperties.SetAccessibilityView(pill, AccessibilityView.Raw); // named by the page
        return pill;
    }

    protected override void OnStateChanged(bool animate)
    {
        double duration = animate ? 0.1 : 0;
        // Hover: cream/8 (compact: cream/16 over a resting cream/8); the current page's
        // pill is constant and has no lift.
        TaltenorColor currentPill = (_compact ? DesignTokens.Ivory : DesignTokens.Cream.Base)
            .OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Text.Primary);
        TaltenorColor hoverFill = _compact ? Web.Hairline(IsHovered ? 0.16 : 0.08) : Web.Hairline(IsHovered ? 0.08 : 0);
        _ground.SetFillColor(_isCurrent ? currentPill : hoverFill, duration);
        _edge.SetStrokeColor(_compact && !_isCurrent ? Web.Hairline(0.12) : Web.Hairline(0), duration);
        _lift.Y = (_compact && IsHovered && !_isCurrent) ? -1 : 0; // -translate-y-px on the toolbar's rows
        TaltenorColor ink = Ink();
        if (_title is not null) _title.Foreground = WebPaint.Brush(ink);
        _icon.Token = ink;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new RowPeer(this);

    // Reports the current page as the selected item; selecting a row invokes it.
    private sealed class RowPeer : ButtonAutomationPeer, ISelectionItemProvider
    {
        private readonly SidebarPageRow _row;

        public RowPeer(SidebarPageRow row) : base(row)
        {
            _row = row;
        }

        protected override object GetPatternCore(PatternInterface patternInterface)
        {
            if (patternInterface != PatternInterface.SelectionItem) return base.GetPatternCore(patternInterface);
            return this;
        }

        public bool IsSelected => _row._isCurrent;

        public IRawElementProviderSimple SelectionContainer => null;

        public void AddToSelection() { }

        public void RemoveFromSelection() { }

        public void Select() => ((IInvokeProvider)this).Invoke();
    }
}
