using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Windows.UI;

namespace Taltenor.App.Updates;

/// <summary>A rectangular ring drawn just outside the layout box — the borders the web can draw past its own box but
/// XAML's Border cannot. A negative margin grows the element's measured and rendered bounds together.</summary>
internal sealed class OutlineRing : ShapeView
{
    public OutlineRing(double radius, double offset, double width, Color colour)
    {
        // The ring sits offset plus width outside the box, and the radius grows by the same amount
        // so its corners stay concentric: radius 8, offset 2 and width 1 give 11.
        var grow = offset + width;
        Margin = new Microsoft.UI.Xaml.Thickness(-grow);
        Radius = radius + grow;
        CornerStyle = RoundedCornerStyle.Circular;
        StrokeThickness = width;
        Stroke = new SolidColorBrush(colour);
        IsHitTestVisible = false;
        Visibility = Visibility.Collapsed;
    }
}
