using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Windows;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A workspace bubble: the 32pt circle on its plan's fill, carrying the workspace's
/// initials. The current workspace adds the 2pt ivory ring outset by 4pt.
/// </summary>
public sealed class WorkspaceBubble : PlainButton
{
    /// <summary>
    /// The diameter `WorkspaceBubbleMark` defaults to, so the two sizes stay matched.
    /// </summary>
    public const double Diameter = 32;
    public TaltenorTooltip Tooltip { get; }

    private readonly TranslateTransform _lift = new();

    public static readonly TaltenorColor FocusColour = Colors.Ivory.OnLight(Taltenor.Core.DesignSystem.Tokens.Light.Accent);

    public WorkspaceBubble(string name, WorkspacePlan? plan, bool isCurrent, string label)
    {
        IsCurrent = isCurrent;
        Width = Diameter;
        Height = Diameter;
        HorizontalAlignment = HorizontalAlignment.Center;
        // The nav row's 1pt web lift, on its own transform.
        RenderTransform = _lift;

        var (fill, text) = AppSidebar.BubblePaint(plan);

        var grid = new Grid();
        grid.Children.Add(new CircleShape { Fill = WebPaint.Brush(fill), Stroke = WebPaint.Brush(Web.Hairline(0.12)), StrokeThickness = 1 });

        var initials = WebSurfaces.Text(
            WorkspaceInitials.Make(name), MacFace.Ui, 13, text, 700, italic: false, tracking: 0.13
        );
        initials.HorizontalAlignment = HorizontalAlignment.Center;
        initials.VerticalAlignment = VerticalAlignment.Center;
        // The glyph is the label's expression on the plan's fill; the label carries it.
        initials.TextTrimming = TextTrimming.None;
        initials.IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(initials, AccessibilityView.Raw);
        grid.Children.Add(initials);

        if (isCurrent)
        {
            // A margin of −4 puts the ring 4pt outside the 32pt bubble, 40pt across.
            grid.Children.Add(
                new CircleShape
                {
                    Margin = new Thickness(-4),
                    Stroke = WebPaint.Brush(Web.IvoryText),
                    StrokeThickness = 2,
                    IsHitTestVisible = false,
                }
            );
        }

        // The focus ring: on the bubble, or wrapped around the current ring when the
        // bubble is current.
        var focus = new CircleShape { IsHitTestVisible = false };
        grid.Children.Add(focus);
        // A radius of 16 is half the 32pt diameter, giving a circular ring.
        new FocusRing(this, focus, 16, FocusColour);
        if (isCurrent)
        {
            // Reaches 6pt out: the 4pt gap plus the 2pt current ring, 44pt across.
            focus.Margin = new Thickness(-6);
            focus.Radius = 22; // 16 + the 4pt ring + the 2pt the ring sits away from the edge
        }

        Content = grid;
        AutomationProperties.SetName(this, label);
        Tooltip = TaltenorTooltip.Attach(this, name, TaltenorTooltip.Side.Right);
    }

    /// <summary>
    /// Fixed at construction. A bubble that becomes current or stops being current has to be
    /// rebuilt.
    /// </summary>
    public bool IsCurrent { get; }

    protected override void OnStateChanged(bool animate)
    {
        // Only Y moves; hovering lifts the bubble 1pt and leaving drops it back.
        _lift.Y = IsHovered ? -1 : 0;
    }

    // A selection item, because in the rail the bubble is a navigation affordance.
    protected override AutomationPeer OnCreateAutomationPeer() => new BubblePeer(this);

    private sealed class BubblePeer : ButtonAutomationPeer, ISelectionItemProvider
    {
        private WorkspaceBubble _bubble;

        public BubblePeer(WorkspaceBubble bubble) : base(bubble)
        {
            _bubble = bubble;
        }

        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);

        public bool IsSelected => _bubble.IsCurrent;
        public IRawElementProviderSimple SelectionContainer => null;

        /// <summary>
        /// Selection follows `IsCurrent`, which the peer cannot change, so adding and removing do
        /// nothing.
        /// </summary>
        public void AddToSelection()
        {
        }

        public void RemoveFromSelection()
        {
        }

        /// <summary>
        /// Selecting acts as the button's invoke, the same as a click.
        /// </summary>
        public void Select() => Invoke();
    }
}
