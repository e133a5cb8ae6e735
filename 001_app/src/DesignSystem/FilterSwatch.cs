using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using System.Collections.Generic;
using Windows.Foundation;
using GradientStop = Microsoft.UI.Xaml.Media.GradientStop;

namespace Taltenor.App.DesignSystem;

/// The leading color swatch of a sidebar filter row: a 24×10 capsule filled by the filter's own gradient,
/// evenly spaced stops along the row, left to right.
public static class FilterSwatch
{
    public static readonly Size Size = new(24, 10);

    public static FrameworkElement? Create(IReadOnlyList<TaltenorColor> stops)
    {
        // An empty list gives no swatch at all, and the caller receives null.
        if (stops.Count == 0) return null;

        GradientStopCollection collection = [];
        // Stops are spread evenly from 0 to 1: three colours land at 0, 0.5 and 1.
        for (int index = 0; index < stops.Count; index++)
        {
            collection.Add(new GradientStop
            {
                Color = WebPaint.Color(stops[index]),
                // A single stop sits at 0.
                Offset = stops.Count == 1 ? 0 : (double)index / (stops.Count - 1),
            });
        }

        // The gradient runs left to right along the vertical middle.
        ShapeView swatch = new()
        {
            Kind = SwatchShapeKind.Capsule,
            CornerStyle = RoundedCornerStyle.Circular,
            Width = Size.Width,
            Height = Size.Height,
            Fill = new LinearGradientBrush { StartPoint = new(0, 0.5), EndPoint = new(1, 0.5), GradientStops = collection },
        };
        // The swatch is decorative, so it is left out of the accessibility tree.
        AutomationProperties.SetAccessibilityView(swatch, AccessibilityView.Raw);
        return swatch;
    }
}
