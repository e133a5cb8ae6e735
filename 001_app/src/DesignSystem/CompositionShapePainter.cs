using System.Collections.Generic;
using System.Numerics;
using Windows.UI;
using Microsoft.UI.Composition;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The DCS path layers, painted as Composition visuals on top of the children of
/// <see cref="Target"/>: a background sprite, filled outlines with their optional
/// shadows, and stroked outlines.
/// </summary>
public sealed class CompositionShapePainter : global::Taltenor.Core.DesignSystem.IShapePainter
{
    readonly global::Microsoft.UI.Composition.Compositor _compositor;
    /// <summary>
    /// Zero until Clear runs. Fill and Stroke size their shape visuals with it, so Clear must come
    /// first.
    /// </summary>
    Vector2 _size;

    /// <summary>
    /// The scale the shadows' blur is multiplied by.
    /// </summary>
    public double Scale { get; }

    public ContainerVisual Target { get; }

    public CompositionShapePainter(Compositor compositor, ContainerVisual target, double scale)
    {
        _compositor = compositor;
        Scale = scale;
        Target = target;
    }

    /// <summary>
    /// Every call inserts at the top, so the paint order is the call order and the backdrop sits
    /// under later fills and strokes. Earlier children are not removed.
    /// </summary>
    public void Clear(CGSize size, TaltenorColor background)
    {
        _size = new Vector2((float)size.Width, (float)size.Height);
        var backdrop = _compositor.CreateSpriteVisual();
        backdrop.Size = _size;
        backdrop.Brush = _compositor.CreateColorBrush(ShapeVisuals.Color(background));
        Target.Children.InsertAtTop(backdrop);
    }

    public void Fill(global::System.Collections.Generic.IReadOnlyList<PathCommand> outline, TaltenorColor fill, System.Nullable<global::Taltenor.Core.DesignSystem.ShadowSpec> shadow, global::Taltenor.Core.DesignSystem.MacRendering rendering)
    {
        // The shadow goes in before its fill, so the fill covers it.
        if (shadow is { } s)
        {
            Target.Children.InsertAtTop(ShapeVisuals.Shadow(_compositor, outline, s, rendering, Scale));
        }
        Target.Children.InsertAtTop(ShapeVisuals.Filled(_compositor, outline, _compositor.CreateColorBrush(ShapeVisuals.Color(fill)), _size));
    }

    public void Stroke(IReadOnlyList<PathCommand> insetOutline, TaltenorColor color, double lineWidth)
    {
        Target.Children.InsertAtTop(ShapeVisuals.Stroked(_compositor, insetOutline, _compositor.CreateColorBrush(ShapeVisuals.Color(color)), lineWidth, _size));
    }
}
