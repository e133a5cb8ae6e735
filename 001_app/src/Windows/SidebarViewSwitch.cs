using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
namespace Taltenor.App.Windows;

/// The sidebar's own view control: glyph-only, 32×32 around a 20 glyph. It stays
/// quiet until hover. At rest it has no ground and the icon is ivory. On hover a
/// faint ground washes in and the icon lifts to ink. A click toggles between the
/// two sidebar widths. The focus ring is the one the page rows use. The
/// Expand/Collapse pattern reports the state this instance holds: Expanded when
/// the sidebar is full, Collapsed when it is compact.
internal sealed class SidebarViewSwitch : PlainButton
{
    readonly IconView _icon;
    readonly bool _compact;          // which state this instance HOLDS
    readonly CapsuleShape _ground = new CapsuleShape();

    public SidebarViewSwitch(bool compact, Localization l, Action onToggle)
    {
        _compact = compact;
        Width = 32; Height = 32;
        VerticalAlignment = VerticalAlignment.Center;

        var panel = new Grid();
        panel.Children.Add(_ground);
        _icon = IconView.Create(TaltenorIcon.AlignLeft, 20, Web.IvoryText);
        _icon.HorizontalAlignment = HorizontalAlignment.Center;
        _icon.VerticalAlignment = VerticalAlignment.Center;
        panel.Children.Add(_icon);

        // The ring is added last so it draws over the icon. It is not hit-testable, so clicks on
        // it still reach the button.
        var ring = new CapsuleShape { IsHitTestVisible = false };
        panel.Children.Add(ring);
        new FocusRing(this, ring, 16, SidebarPageRow.RingColour);
        Content = panel;

        // The name describes what a press switches to, not the current state: a compact instance
        // announces the full menu, and a full one the compact menu.
        AutomationProperties.SetName(this, l[compact ? "workspace.sidebar.fullMenu" : "workspace.sidebar.compactMenu"]);
        AutomationProperties.SetAutomationId(this, "sidebar-view-switch");
        Click += (_, _) => onToggle();
        // Paints the rest state at once, with no fade: transparent ground and an ivory icon.
        OnStateChanged(false);
    }

    protected override void OnStateChanged(bool animate = false)
    {
        _ground.SetFillColor(Web.Hairline(IsHovered ? 0.08 : 0), animate ? 0.10 : 0);
        _icon.Token = IsHovered ? Web.Ink : Web.IvoryText;
    }

    // Screen readers get this button's own peer, which carries the expand/collapse pattern.
    protected override AutomationPeer OnCreateAutomationPeer() => new SwitchPeer(this);

    // Reports what the instance HOLDS: held sidebar full → Expanded; held
    // compact → Collapsed. Pressing it is the Invoke the switch exists for.
    sealed class SwitchPeer : ButtonAutomationPeer, IExpandCollapseProvider
    {
        public SwitchPeer(SidebarViewSwitch owner) : base(owner) { }

        /// <summary>
        /// The peer itself answers the ExpandCollapse pattern, so the reported state and Invoke
        /// share one object.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface)
            => patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPatternCore(patternInterface);

        public ExpandCollapseState ExpandCollapseState => ((SidebarViewSwitch)Owner)._compact
            ? ExpandCollapseState.Collapsed : ExpandCollapseState.Expanded;
        /// <summary>
        /// The held state never changes, so asking for the state already held does nothing.
        /// Otherwise the request goes through Invoke, the same path a click takes to reach
        /// onToggle.
        /// </summary>
        public void Collapse() { if (!((SidebarViewSwitch)Owner)._compact) Invoke(); }
        public void Expand() { if (((SidebarViewSwitch)Owner)._compact) Invoke(); }
    }
}
