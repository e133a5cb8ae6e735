/*
 * Two small icon-and-shape buttons, one that adds and one that removes. Each constructor builds a
 * Grid with a fill layer at the bottom, its content, and a focus-ring layer added last so it draws
 * on top. It then names the button for assistive technology from the string it was given.
 * OnStateChanged repaints only the hover-dependent parts, and the constructor calls it once so the
 * button starts in its unhovered look.
 */
namespace Taltenor.App.Windows;

using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows.Events;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

// The dashed add button.
internal sealed class AddAnswerButton : PlainButton
{
    /// <summary>
    /// The only layer OnStateChanged repaints, so hover tints the background while the dashed
    /// outline stays fixed.
    /// </summary>
    private readonly ContinuousRectangle _fill = new() { Radius = 12 };

    public AddAnswerButton(string title)
    {
        Height = 40;

        var root = new Grid();
        root.Children.Add(_fill);
        // The outline is inset by 0.5 with a radius of 11.5, so its corners stay concentric with
        // the 12-radius fill (12 − 0.5 = 11.5). Hit testing is off so pointer input falls through
        // to the button.
        root.Children.Add(
            new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                RadiusX = 11.5,
                RadiusY = 11.5,
                Margin = new Thickness(0.5),
                Stroke = WebPaint.Brush(Tokens.Colors.Tray.Dashed.OnLight(Web.InkAlpha(0.14))),
                StrokeThickness = 1,
                StrokeDashArray = [4, 3],
                IsHitTestVisible = false,
            }
        );

        var prompt = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 12, 0),
        };
        prompt.Children.Add(
            new IconView(TaltenorIcon.Plus, 14)
            {
                Token = Web.InkSubtle,
                VerticalAlignment = VerticalAlignment.Center,
            }
        );
        var t = WebSurfaces.Text(title, MacFace.Body, size: 13, color: Web.InkSubtle);
        // The row is not a label by itself; already named.
        t.VerticalAlignment = VerticalAlignment.Center;
        // The Raw view keeps this text out of the automation tree, because the button itself
        // carries the same title as its name below and would otherwise be narrated twice.
        AutomationProperties.SetAccessibilityView(
            t,
            Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw
        );
        prompt.Children.Add(t);
        root.Children.Add(prompt);

        // The ring layer uses radius 12 to match the fill's corners, and it is added after the
        // prompt so it draws above everything else.
        var focus = new ContinuousRectangle();
        root.Children.Add(focus);
        _ = new FocusRing(this, focus, 12, Tokens.Colors.Accent);
        Content = root;
        AutomationProperties.SetName(this, title);

        // Paints the fill for the unhovered state before the button is first shown, so it starts
        // clear.
        OnStateChanged(animate: false);
    }

    /// <summary>
    /// Hovered shows a faint chip tint; otherwise the fill is Clear and only the dashed outline
    /// remains visible.
    /// </summary>
    protected override void OnStateChanged(bool animate) =>
        _fill.SetFillColor(
            IsHovered
                ? Tokens.Colors.Tray.Chip.OnLight(Web.InkAlpha(0.06))
                : Web.Clear,
            0
        );
}

// The remove button.
internal sealed class RemoveAnswerButton : PlainButton
{
    private readonly CircleShape _fill;
    private readonly IconView _glyph;

    public RemoveAnswerButton(string label)
    {
        _fill = new CircleShape();
        _glyph = new IconView(TaltenorIcon.Close, 14)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // The 26 by 26 size pairs with the radius 13 given to the focus ring below, which is half
        // the side.
        Width = Height = 26;

        var root = new Grid();
        root.Children.Add(_fill);
        root.Children.Add(_glyph);

        // Rings flush with the circle so two never stack.
        var focus = new CircleShape();
        root.Children.Add(focus);
        _ = new FocusRing(this, focus, 13, Tokens.Colors.Accent);
        Content = root;

        // The button shows only a glyph, so the same label serves as both the automation name and
        // the tooltip.
        AutomationProperties.SetName(this, label);
        ToolTipService.SetToolTip(this, label);

        OnStateChanged(animate: false);
    }

    /// <summary>
    /// Hover raises the glyph from muted to full ink and shows a translucent fill; unhovered, the
    /// fill is Clear so only the glyph remains.
    /// </summary>
    protected override void OnStateChanged(bool animate)
    {
        _glyph.Token = IsHovered ? Web.Ink : Web.InkMuted;
        _fill.SetFillColor(
            IsHovered
                ? Tokens.Colors.Tray.Line.OnLight(Web.White(0.5))
                : Web.Clear,
            0
        );
    }
}
