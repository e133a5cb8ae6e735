namespace Taltenor.Core.DesignSystem;

/// <summary>
/// A shape of a given size: a rounded rectangle with its corner radius and style, a capsule, or a
/// circle (an ellipse when the size is not square). Its outlines are the paths the painters fill
/// and stroke; they are the same in every rendering, which only changes how shadows fall.
/// </summary>
public sealed record SwatchShape(
    SwatchShapeKind Kind,
    CGSize Size,
    double CornerRadius = 0,
    RoundedCornerStyle Style = RoundedCornerStyle.Continuous)
{
    /// <summary>The shape's outline with its top-left corner at <paramref name="origin"/>.</summary>
    public IReadOnlyList<PathCommand> Outline(CGPoint origin, MacRendering rendering = MacRendering.Screen) =>
        InsetOutline(origin, 0, rendering);

    /// <summary>
    /// The outline moved inwards by <paramref name="inset"/> on every side, the path a border of
    /// twice that width is stroked along so it lies wholly inside the shape.
    /// </summary>
    public IReadOnlyList<PathCommand> InsetOutline(CGPoint origin, double inset, MacRendering rendering = MacRendering.Screen)
    {
        var rect = new CGRect(origin.X, origin.Y, Size.Width, Size.Height);
        // Alias values land in these cases. Every kind other than Capsule and Circle, including a
        // value cast from an undeclared number, goes to the rounded rectangle.
        switch (Kind)
        {
            case SwatchShapeKind.Capsule:
                // An inset of exactly 0 uses the plain outline, so Outline never goes through the
                // inset geometry.
                return inset == 0 ? ShapeGeometry.Capsule(rect, Style) : ShapeGeometry.InsetCapsule(rect, inset, Style);
            case SwatchShapeKind.Circle:
                // Insetting shrinks each axis by twice the inset. A 20-point circle with a 5-point
                // border is insetted by 2.5 and gives a 15 by 15 ellipse at origin + 2.5.
                var width = Size.Width - 2 * inset;
                var height = Size.Height - 2 * inset;
                // An inset larger than half a side gives an empty outline rather than a
                // negative-sized ellipse: a 20-point circle inset by 11 has width -2 and returns
                // no commands.
                return width < 0 || height < 0
                    ? []
                    : ShapeGeometry.Ellipse(new CGRect(origin.X + inset, origin.Y + inset, width, height));
            default:
                return inset == 0
                    ? ShapeGeometry.RoundedRectangle(rect, CornerRadius, Style)
                    : ShapeGeometry.InsetRoundedRectangle(rect, CornerRadius, inset, Style);
        }
    }
}
