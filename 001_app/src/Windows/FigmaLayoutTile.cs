using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

/// <summary>
/// A tile of the link-layout picker: a glyph that shows the camera arrangement with a
/// selection ring, above the tile's title. A checked tile takes the elevated fill, the accent
/// stroke and a thick accent ring; an unchecked one only the tile edge and a dim ring.
/// </summary>
public sealed class FigmaLayoutTile : PlainButton
{
    public FigmaLayoutTile(LinkLayout layout, string title, bool isChecked)
    {
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        var grid = new Grid();
        // The checked outline is 1.5 thick against 1, matching the thicker selection ring below.
        grid.Children.Add(new ContinuousRectangle
        {
            Radius = 14,
            Fill = isChecked ? WebPaint.Brush(Colors.Elevated) : null,
            Stroke = WebPaint.Brush(isChecked ? Colors.Accent : Web.TileEdge),
            StrokeThickness = isChecked ? 1.5 : 1,
        });

        var content = new StackPanel { Spacing = 10, Margin = new Thickness(12) };
        var check = new Grid();
        check.Children.Add(Drawing(layout, isChecked));
        // The selection ring sits in the top right corner of the glyph row.
        check.Children.Add(new CircleShape
        {
            Width = 18, Height = 18,
            HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top,
            Stroke = WebPaint.Brush(isChecked ? Colors.Accent : Colors.Text.Disabled),
            StrokeThickness = isChecked ? 5 : 1.5,
        });
        content.Children.Add(check);
        // The label starts at the tile's left edge, under the glyph.
        var label = WebSurfaces.Text(title, MacFace.Ui, 14, Web.Ink, 500);
        label.HorizontalAlignment = HorizontalAlignment.Left;
        // The label is hidden from the accessibility tree because the tile's name already carries
        // the title; otherwise screen readers would read it twice.
        AutomationProperties.SetAccessibilityView(label, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        content.Children.Add(label);
        grid.Children.Add(content);

        // The empty rectangle is added last so the focus ring draws over the fill and the content.
        // Its radius 14 matches the tile outline.
        var ring = new ContinuousRectangle();
        grid.Children.Add(ring);
        _ = new FocusRing(this, ring, 14, Colors.Accent);
        Content = grid;
        // The tile's accessible name is its visible label.
        AutomationProperties.SetName(this, title);
    }

    /// <summary>
    /// The camera arrangement the tile names: two side-by-side rounded rectangles split by a
    /// dashed line, or a two-by-two grid of them.
    /// </summary>
    private static FrameworkElement Drawing(LinkLayout layout, bool isChecked)
    {
        // With hit testing off, pointer input over the glyph still reaches the tile.
        var canvas = new Canvas { Width = 44, Height = 30, HorizontalAlignment = HorizontalAlignment.Left, IsHitTestVisible = false };
        // The glyph is decorative and stays out of the accessibility tree.
        AutomationProperties.SetAccessibilityView(canvas, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        var brush = WebPaint.Brush(isChecked ? Web.Accent300.OnLight(Light.Accent) : Colors.Text.Disabled);
        // Every rectangle is offset by 0.5 and fits the 44 by 30 canvas. Compare has two 20 by 29
        // panels spanning x 0.5 to 20.5 and 23.5 to 43.5. The grid has four 21 by 14 cells with
        // 1-point gaps: x 0.5 to 21.5 and 22.5 to 43.5, y 0.5 to 14.5 and 15.5 to 29.5.
        var rects = layout == LinkLayout.Compare
            ? new[] { new CGRect(0.5, 0.5, 20, 29), new CGRect(23.5, 0.5, 20, 29) }
            : new[] { new CGRect(0.5, 0.5, 21, 14), new CGRect(22.5, 0.5, 21, 14),
                      new CGRect(0.5, 15.5, 21, 14), new CGRect(22.5, 15.5, 21, 14) };
        foreach (var rect in rects)
        {
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
            {
                Data = XamlPathSink.From(ShapeGeometry.RoundedRectangle(rect, 3)),
                Fill = brush,
            });
        }
        if (layout == LinkLayout.Compare)
        {
            // x 22 is the middle of the 20.5 to 23.5 gap between the two compare panels.
            canvas.Children.Add(new Microsoft.UI.Xaml.Shapes.Line
            {
                X1 = 22, Y1 = 2, X2 = 22, Y2 = 28,
                Stroke = WebPaint.Brush(Web.InkSubtle), StrokeThickness = 1,
                StrokeDashArray = new DoubleCollection { 2, 2 },
            });
        }
        return canvas;
    }
}
