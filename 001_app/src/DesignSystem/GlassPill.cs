using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// A capsule of themed material under a hairline, with a drop shadow; callers place their content in Row.
public sealed class GlassPill : Grid
{
    /// The light-theme opacity of the pill's ivory fill.
    public const double PillLightOpacity = 0.945;

    public GlassPill(double padding = 6, double gap = 4, double lightOpacity = PillLightOpacity, bool nested = false)
    {
        // Top-left alignment keeps the pill sized to its content instead of stretching to the
        // cell.
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        // Later Grid children draw on top: shadow, then material, then hairline, then Row.
        Children.Add(new CapsuleShape { ShapeShadow = new ShadowSpec(nested ? Web.Shadow(0.4, 0) : Web.Shadow(0.4), 12, 0, 8) });
        // In the light theme the body is the ivory fill at lightOpacity; otherwise the shared glass-pill material.
        Children.Add(MaterialSurface.Themed(() => MacMaterials.GlassPill(SystemAppearance.AppsAreDark), Tokens.Colors.Ivory, lightOpacity, SwatchShapeKind.Capsule));
        Children.Add(new CapsuleShape { Stroke = WebPaint.Brush(Web.Hairline(0.08)), StrokeThickness = 0.5 });

        // The same padding applies on all four sides.
        Row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = gap, Padding = new(padding) };
        Children.Add(Row);
    }

    public StackPanel Row { get; }

    internal static TaltenorColor Black(double opacity) => new(0, 0, 0, "#000000", opacity, null);
}
