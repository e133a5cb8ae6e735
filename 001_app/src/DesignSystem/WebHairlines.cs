using Taltenor.Core;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The macOS hairlines drawn inside a surface rather than on its edge: a light
/// hairline along the top, a low-ink hairline along the bottom. They are strokes on an
/// inset rectangle, because a border drawn on the element edge would read as a card
/// border rather than the web's boundary — and a web card borders nothing.
/// <para>Round as well, deliberately. A straight inset rectangle's four corners poke out
/// past a rounded surface's outline and show the element's corners through, so the
/// hairline reads as a square wrapped around a rounded shape. Following the corners
/// keeps it parallel to the outline the whole way — which is what the macOS highlight is,
/// a thin shape rather than a wash, at every radius the sidebar draws.</para>
/// </summary>
public static class WebHairlines
{
    /// <summary>
    /// The 0.5px light hairline along the top edge of the dives column and the bubble
    /// well. Pass a light opacity in light mode; white only reads on a dark surface.
    /// </summary>
    public static ContinuousRectangle InsetHairline(double opacity, double radius) => new()
    {
        Radius = radius,
        Stroke = WebPaint.Brush(Web.Hairline(opacity)),
        StrokeThickness = 0.5,
    };

    /// <summary>The 0.5px ink hairline along the bottom edge of the same, on either theme.</summary>
    public static ContinuousRectangle InsetEdge(TaltenorColor colour, double radius) =>
        new()
        {
            Radius = radius,
            Stroke = WebPaint.Brush(colour),
            StrokeThickness = 0.5,
        };
}
