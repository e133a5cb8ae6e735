/*
 * Builds the call-control visuals. GlassControlSurface draws a fill, an edge, a centred icon and
 * an optional count badge. It repaints from its active, danger, blocked and hover flags: state
 * setters repaint at once, while hover changes animate over 0.14 s. GlassControlButton wraps a
 * surface with a focus ring and feeds it hover and enabled state. Its automation peer reports the
 * active state as selection. GlassCountBadge shows a number beside an icon and presents itself to
 * assistive technology as one labelled element.
 */
using System.Globalization;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;
/// <summary>
/// A call-control button's surface, reused wherever the control row appears: microphone, camera,
/// sharing, settings, leave. A faint fill at rest, a stronger one when active, red when dangerous,
/// with the icon centred on it and an optional count badge in the top corner.
/// </summary>
public sealed class GlassControlSurface : Grid
{
    private static readonly TaltenorColor Danger = global::Taltenor.Core.DesignSystem.OKLCH.Color(0.58, 0.22, 28);
    private static readonly TaltenorColor DangerHover = global::Taltenor.Core.DesignSystem.OKLCH.Color(0.62, 0.22, 28);
    private static readonly TaltenorColor BadgeFill = global::Taltenor.Core.DesignSystem.OKLCH.Color(0.65, 0.2, 28);

    /// <summary>
    /// Added to Children in fill, edge, glyph, badge order, so each later child paints over the
    /// earlier ones.
    /// </summary>
    private readonly ContinuousRectangle _fill = new();
    private readonly ContinuousRectangle _edge = new() { StrokeThickness = .5 };
    /// <summary>
    /// Installed as the RenderTransform around the centre, so a hover scale grows the control
    /// evenly in every direction.
    /// </summary>
    private readonly ScaleTransform _scale = new();
    private readonly Grid _glyphBox = new();
    private readonly Grid _badge = new()
    {
        HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
        MinWidth = 14, MinHeight = 14,
    };
    /// <summary>
    /// Created on the first Paint and reused afterwards, so later repaints only change its icon,
    /// size and colour.
    /// </summary>
    private IconView? _glyph;
    private readonly TextBlock _badgeText;
    private TaltenorIcon _icon;
    /// <summary>
    /// Read by the Fill, Ink and Edge properties on every Paint.
    /// </summary>
    private bool _active, _danger, _blocked, _hovered;

    public GlassControlSurface(TaltenorIcon icon, double size = 40, bool isSquare = false)
    {
        _icon = icon;
        ControlSize = size;
        IsSquare = isSquare;
        Width = size;
        Height = size;
        RenderTransformOrigin = new global::Windows.Foundation.Point(.5, .5);
        RenderTransform = _scale;
        // The surface takes no pointer input itself; GlassControlButton supplies hover through
        // SetHovered.
        IsHitTestVisible = false;
        _fill.Radius = Radius;
        _edge.Radius = Radius;

        Children.Add(_fill);
        Children.Add(_edge);
        Children.Add(_glyphBox);

        // The badge is built before the final Paint(false), which applies the starting colours,
        // icon and scale without animation.
        _badgeText = WebSurfaces.Text("", MacFace.Mono, 9, Colors.White, 600);
        _badgeText.HorizontalAlignment = HorizontalAlignment.Center;
        _badgeText.VerticalAlignment = VerticalAlignment.Center;
        _badgeText.Margin = new Thickness(4, 0, 4, 0);
        _badge.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(BadgeFill) });
        _badge.Children.Add(_badgeText);
        // Shifts the badge 2 right and 2 up so it overhangs the top-right corner.
        _badge.RenderTransform = new TranslateTransform { X = 2, Y = -2 };
        _badge.Visibility = Visibility.Collapsed;
        // Keeps the badge out of the accessibility tree, so only the owning button's name is
        // announced.
        AutomationProperties.SetAccessibilityView(_badge, AccessibilityView.Raw);
        Children.Add(_badge);
        Paint(false);
    }

    public double ControlSize { get; }
    public bool IsSquare { get; }
    /// <summary>
    /// Square shapes round 28% of the size, so 40 gives Round(11.2) = 11. Round shapes use half the
    /// size, so 40 gives 20, a full circle.
    /// </summary>
    public double Radius => IsSquare ? System.Math.Round(ControlSize * .28, MidpointRounding.AwayFromZero) : ControlSize / 2;

    public TaltenorIcon Icon
    {
        get => _icon;
        // State setters repaint without animation; only hover changes animate.
        set { _icon = value; Paint(false); }
    }

    public bool IsActive
    {
        get => _active;
        set { _active = value; Paint(false); }
    }

    public bool IsDanger
    {
        get => _danger;
        set { _danger = value; Paint(false); }
    }

    public bool IsBlocked
    {
        get => _blocked;
        set { _blocked = value; Paint(false); }
    }

    /// <summary>
    /// Write-only; null or an empty string collapses the badge, and any other text shows it.
    /// </summary>
    public string Badge
    {
        set
        {
            _badgeText.Text = value ?? "";
            _badge.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    public void SetHovered(bool hovered)
    {
        // Returns early when hover has not changed, so a repeated call does not restart the scale
        // and colour animations.
        if (hovered is var h && _hovered == h)
        {
            return;
        }

        _hovered = h;
        Paint(true);
    }

    /// <summary>
    /// Danger takes priority over active, and active over resting; hovering strengthens whichever
    /// fill applies.
    /// </summary>
    private TaltenorColor Fill => _danger
        ? _hovered ? DangerHover : Danger
        : _active ? Web.InkAlpha(_hovered ? .22 : .18).OnLight(Light.Hover)
        : Web.InkAlpha(_hovered ? .1 : .04).OnLight(_hovered ? Light.Elevated : Light.SurfaceCardEmpty);

    /// <summary>
    /// Blocked wins even over danger, so a blocked danger control shows muted ink rather than
    /// white.
    /// </summary>
    private TaltenorColor Ink => _blocked ? Web.InkMuted : _danger ? Colors.White : (_active ? Colors.White : Web.InkOnCard).OnLight(Light.Text.Primary);

    private TaltenorColor Edge => _danger ? Web.Hairline(.25) : Web.InkAlpha(.04).OnLight(Web.Clear);

    private void Paint(bool animate)
    {
        // Only the fill animates; the edge stroke always changes instantly.
        var t = animate ? .14 : 0;
        _fill.SetFillColor(Fill, t);
        _edge.SetStrokeColor(Edge, 0);

        // Blocked controls swap in the raised-hand icon. A 40 square control gets a 22 glyph (0.55
        // × 40), while a blocked or round one gets 20 (0.5 × 40).
        var icon = _blocked ? TaltenorIcon.HandRaised : _icon;
        var size = ControlSize * (_blocked || !IsSquare ? .5 : .55);
        if (_glyph is null)
        {
            _glyph = new IconView(icon, size) { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            _glyphBox.Children.Add(_glyph);
        }
        else
        {
            _glyph.Icon = icon;
            _glyph.Size = size;
        }

        _glyph.Token = Ink;
        // Hover enlarges the surface to 104%, animated over 0.14 s or set directly when not
        // animating.
        var scale = _hovered ? 1.04 : 1.0;
        if (animate)
        {
            WebPaint.AnimateScale(_scale, scale, .14);
        }
        else
        {
            _scale.ScaleX = _scale.ScaleY = scale;
        }
    }
}

/// <summary>
/// A button wearing the glass surface, with a focus ring that follows the surface's radius.
/// </summary>
public sealed class GlassControlButton : PlainButton
{
    public static readonly WindowsWords OpenWord = new("windowsApp.controls.open", "Open");

    private bool? _expanded;

    public GlassControlButton(TaltenorIcon icon, string label, double size = 40, bool isSquare = false, Localization? localization = null)
    {
        // The button and its surface share one size, so the surface fills the button exactly.
        Surface = new GlassControlSurface(icon, size, isSquare);
        Label = label;
        Localization = localization;
        Width = size;
        Height = size;

        var content = new Grid();
        content.Children.Add(Surface);
        var ring = new ContinuousRectangle();
        content.Children.Add(ring);
        // Given the surface's radius, so the focus ring follows the same rounded or circular
        // outline.
        _ = new FocusRing(this, ring, Surface.Radius, Colors.Accent);
        Content = content;
        AutomationProperties.SetName(this, label);
        ToolTipService.SetToolTip(this, label);
        // Syncs hover and opacity once the button is in the tree, since state may have been set
        // before loading.
        Loaded += (_, _) => OnStateChanged(false);
    }

    public GlassControlSurface Surface { get; }
    public string Label { get; }

    /// <summary>
    /// The localization the button's words are read from, if any.
    /// </summary>
    public Localization? Localization { get; set; }

    public bool IsActive
    {
        get => Surface.IsActive;
        set => Surface.IsActive = value;
    }

    public bool? IsExpanded { get => _expanded; set => _expanded = value; }

    protected override void OnStateChanged(bool animate)
    {
        // Hover is suppressed while disabled or blocked, so those controls never scale up or
        // brighten.
        Surface.SetHovered(IsHovered && IsEnabled && !Surface.IsBlocked);
        // Disabled buttons fade to 40% opacity instead of changing colour.
        Opacity = IsEnabled ? 1 : .4;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new GlassPeer(this);

    /// <summary>
    /// A button peer that also reports a selection item, selected while the button is active.
    /// </summary>
    private sealed class GlassPeer : ButtonAutomationPeer, ISelectionItemProvider
    {
        private readonly GlassControlButton _owner;

        public GlassPeer(GlassControlButton owner) : base(owner)
        {
            _owner = owner;
        }

        /// <summary>
        /// Mirrors the surface's active flag, so an active control such as a muted microphone reads
        /// as selected.
        /// </summary>
        public bool IsSelected => _owner.IsActive;
        public IRawElementProviderSimple? SelectionContainer => null;
        public void AddToSelection()
        {
        }

        public void RemoveFromSelection()
        {
        }

        public void Select()
        {
        }

        /// <summary>
        /// Answers the SelectionItem pattern with this peer and defers every other pattern to the
        /// button peer.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.SelectionItem ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// When the owner has an accessible frame, the bounds are narrowed through
        /// AccessibleBounds.Within. Otherwise the button peer's own rectangle is used.
        /// </summary>
        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore() =>
            _owner.AccessibleFrame is { } liveFrame
                ? AccessibleBounds.Within(AutomationFrames.Whole(_owner) ?? base.GetBoundingRectangleCore(), _owner, liveFrame)
                : base.GetBoundingRectangleCore();
    }
}

/// <summary>
/// A count beside an icon in a 40-tall capsule, with a faint fill and a hairline edge and no
/// fixed width, read by assistive technology as one element carrying its label.
/// </summary>
public sealed class GlassCountBadge : Grid
{
    public GlassCountBadge(TaltenorIcon icon, int count, string label)
    {
        Height = 40;
        // A faint fill and a separate 0.5-thick hairline capsule make up the badge's edge.
        Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Web.InkAlpha(.04).OnLight(Light.SurfaceCardEmpty)) });
        Children.Add(new CapsuleShape { Stroke = WebPaint.Brush(Web.InkAlpha(.04).OnLight(Web.Clear)), StrokeThickness = .5 });

        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Padding = new Thickness(12, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };
        content.Children.Add(new IconView(icon, 16) { Token = Web.InkOnCard, VerticalAlignment = VerticalAlignment.Center });
        // Formatted with the invariant culture, so the digits do not depend on the current
        // culture.
        var number = WebSurfaces.Text(count.ToString(CultureInfo.InvariantCulture), MacFace.Display, 13, Web.InkOnCard, 500);
        number.VerticalAlignment = VerticalAlignment.Center;
        // Hidden so the number is not read apart from the badge's label.
        AutomationProperties.SetAccessibilityView(number, AccessibilityView.Raw);
        content.Children.Add(number);
        Children.Add(content);
        AutomationProperties.SetName(this, label);
        ToolTipService.SetToolTip(this, label);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new LabelPeer(this);

    /// <summary>
    /// Makes the badge one accessible control element without children, so only its label is read.
    /// </summary>
    private sealed class LabelPeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
    {
        /// <summary>
        /// A custom control element with no children, so screen readers announce only the name set
        /// from the label.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

        protected override bool IsControlElementCore() => true;

        protected override global::System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() => [];
    }
}
