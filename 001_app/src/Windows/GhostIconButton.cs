/*
 * Defines two small PlainButton subclasses that draw their own visuals and restyle themselves from
 * hover and enabled state in OnStateChanged. GhostIconButton stacks a circle fill, an icon glyph
 * and a focus-ring circle in a square grid. Hovering an enabled ghost button lights the fill and
 * darkens the glyph. SetSymbol replaces the glyph at index 1, so it stays between the fill and the
 * focus ring. RetryButton is a pill with a tinted fill, a faint outline and a text label; hovering
 * only raises the fill's opacity.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>A compact ghost icon button built from PlainButton.</summary>
public sealed class GhostIconButton : PlainButton
{
    private IconView _glyph;
    private readonly Grid _box;
    private readonly double _size;
    private readonly CircleShape _fill = new();

    public GhostIconButton(string label, TaltenorIcon icon, double size = 28)
    {
        _size = size;
        Width = size;
        Height = size;
        _box = new Grid { Width = size, Height = size };
        _box.Children.Add(_fill);
        _glyph = Glyph(icon);
        _box.Children.Add(_glyph);
        var focus = new CircleShape();
        _box.Children.Add(focus);
        new FocusRing(this, focus, size / 2, Tokens.Colors.Accent);
        Content = _box;
        Label = label;
        // Applies the resting colours with zero duration, so the first appearance is not animated.
        OnStateChanged(false);
    }

    /// <summary>
    /// The label is write-only and feeds both the accessible name and the tooltip, so the two never
    /// diverge.
    /// </summary>
    public string Label
    {
        set { Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, value); ToolTipService.SetToolTip(this, value); }
    }

    public void SetSymbol(TaltenorIcon icon)
    {
        _box.Children.Remove(_glyph);
        _glyph = Glyph(icon);
        // Index 1 puts the new glyph above the fill and below the focus circle, matching the
        // constructor's order.
        _box.Children.Insert(1, _glyph);
        OnStateChanged(false);
    }

    private IconView Glyph(TaltenorIcon icon)
    {
        // The glyph takes 46% of the button. At size 28, inner is 12.88 and the accessible frame
        // is inset by (28 − 12.88) / 2 = 7.56 on each side.
        double inner = _size * 0.46;
        AccessibleFrame = new global::Windows.Foundation.Rect((_size - inner) / 2, (_size - inner) / 2, inner, inner);
        var glyph = IconView.Create(icon, inner, Web.InkSubtle);
        glyph.HorizontalAlignment = HorizontalAlignment.Center;
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // The automation id follows the icon, so SetSymbol updates it too.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(icon));
        return glyph;
    }

    protected override void OnStateChanged(bool animate)
    {
        // Calls made before the constructor assigns the glyph do nothing.
        if (_glyph is null) return;
        bool lit = IsHovered && IsEnabled;
        double duration = animate ? 0.12 : 0;
        // At rest the fill is fully transparent; transitions last 0.12 seconds only when animate
        // is true.
        _fill.SetFillColor(lit ? Web.BgHover : new TaltenorColor(0, 0, 0, "#000000", 0), duration);
        _glyph.AnimateColor(lit ? Web.Ink : Web.InkSubtle, duration);
    }
}

/// <summary>A small ghost recovery button.</summary>
public sealed class RetryButton : PlainButton
{
    private readonly ContinuousRectangle _fill = new() { Radius = 11 };

    public RetryButton(string title)
    {
        Height = 28;
        var panel = new Grid { Height = 28 };
        panel.Children.Add(_fill);
        panel.Children.Add(new ContinuousRectangle
        {
            Radius = 11, Stroke = WebPaint.Brush(Web.Ink.Opacity(0.14)), StrokeThickness = 1,
        });
        var label = WebSurfaces.Text(title, MacFace.Ui, 12, Web.Ink, 600, false, 0);
        label.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
        label.Margin = new Thickness(10, 0, 10, 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        // Hiding the label from the raw accessibility tree means screen readers hear the title
        // once, through the button's own name.
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(label,
            Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        panel.Children.Add(label);
        var focus = new ContinuousRectangle();
        panel.Children.Add(focus);
        new FocusRing(this, focus, 11, Tokens.Colors.Accent);
        Content = panel;
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(this, title);
        OnStateChanged(false);
    }

    protected override void OnStateChanged(bool animate)
    {
        // The fill opacity is 0.1 at rest and 0.16 when hovered. Unlike the ghost button, this
        // ignores IsEnabled.
        _fill?.SetFillColor(Web.Ink.Opacity(IsHovered ? 0.16 : 0.1), animate ? 0.12 : 0);
    }
}
