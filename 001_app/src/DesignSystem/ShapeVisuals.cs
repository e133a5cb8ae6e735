using System;
using System.Numerics;
using System.Linq;
using Microsoft.UI.Composition;
using Taltenor.Core.DesignSystem;
using Taltenor.Media.Rendering.Effects;

namespace Taltenor.App.DesignSystem;

/// Composition visuals from DCS paths: one place that rebuilds a DCS curve track
/// into a CompositionPathGeometry, so no drawing keeps its own copy.
public static class ShapeVisuals
{
    /// <summary>A DCS color as the Composition API's own type.</summary>
    public static global::Windows.UI.Color Color(TaltenorColor color) => WebPaint.Color(color);

    /// <summary>The DCS curve track as a Composition path geometry.</summary>
    public static CompositionPathGeometry Geometry(Compositor compositor, global::System.Collections.Generic.IReadOnlyList<PathCommand> outline) =>
        CompositionPathBuilder.From(outline).ToGeometry(compositor);

    /// <summary>A self-sized shape visual carrying one filled sprite.</summary>
    public static ShapeVisual Filled(Compositor compositor, global::System.Collections.Generic.IReadOnlyList<PathCommand> outline, CompositionBrush fill, Vector2 size)
    {
        var sprite = compositor.CreateSpriteShape(Geometry(compositor, outline));
        sprite.FillBrush = fill;
        return Visual(compositor, sprite, size);
    }

    /// <summary>A self-sized shape visual carrying one stroked sprite, flat-capped and miter-or-bevel-joined.</summary>
    public static ShapeVisual Stroked(Compositor compositor, global::System.Collections.Generic.IReadOnlyList<PathCommand> outline, CompositionBrush stroke, double lineWidth, Vector2 size)
    {
        var sprite = compositor.CreateSpriteShape(Geometry(compositor, outline));
        sprite.StrokeBrush = stroke;
        sprite.StrokeThickness = (float)lineWidth;
        sprite.StrokeStartCap = CompositionStrokeCap.Flat;
        sprite.StrokeEndCap = CompositionStrokeCap.Flat;
        sprite.StrokeDashCap = CompositionStrokeCap.Flat;
        sprite.StrokeLineJoin = CompositionStrokeLineJoin.MiterOrBevel;
        sprite.StrokeMiterLimit = 10;
        return Visual(compositor, sprite, size);
    }

    static ShapeVisual Visual(Compositor compositor, CompositionSpriteShape shape, Vector2 size)
    {
        var visual = compositor.CreateShapeVisual();
        visual.Size = size;
        visual.Shapes.Add(shape);
        return visual;
    }

    /// <summary>
    /// The whole shadow of the outline: one layer holding the filled outline in the
    /// shadow's color, blurred by the shadow's sigma times <paramref name="scale"/>.
    /// </summary>
    public static LayerVisual Shadow(Compositor compositor, global::System.Collections.Generic.IReadOnlyList<PathCommand> outline, ShadowSpec shadow, MacRendering rendering, double scale)
    {
        var layer = compositor.CreateLayerVisual();
        var carrier = compositor.CreateShapeVisual();
        // The sprite has no geometry yet; Reshape supplies it.
        carrier.Shapes.Add(compositor.CreateSpriteShape());
        ((CompositionSpriteShape)carrier.Shapes[0]).FillBrush = compositor.CreateColorBrush(Color(shadow.Color));

        ((ContainerVisual)layer).Children.InsertAtTop(carrier);
        var sigma = shadow.GaussianSigma(rendering);
        // A sigma of zero or less attaches no effect, so the shadow stays sharp-edged.
        if (sigma > 0)
        {
            // The deviation scales with Scale. For example, sigma 4 at scale 2 gives about 8.05.
            layer.Effect = BlurBrushes.Still(compositor, (float)(sigma * scale * 1.0060362173038229));
        }
        // Reshape is public so a layer can be refitted to a new outline without rebuilding it.
        Reshape(layer, outline, shadow, rendering);
        return layer;
    }

    /// <summary>Fits a layer built by Shadow to the outline: the layer's bounds grow
    /// by a margin wide enough for the blur, and it is moved by the shadow's offset.</summary>
    public static void Reshape(LayerVisual layer, global::System.Collections.Generic.IReadOnlyList<PathCommand> outline, ShadowSpec shadow, MacRendering rendering)
    {
        var box = Bounds(outline);
        var sigma = shadow.GaussianSigma(rendering);
        // The margin leaves room for the blur's spread. For example, sigma 5 with reach 10 gives
        // max(16, 10) + 2 = 18.
        var margin = (float)Math.Ceiling(Math.Max(3.2 * sigma, shadow.Reach(rendering)) + 2);
        var offset = shadow.Offset(rendering);
        // The layer starts a margin above and left of the box, then moves by the shadow's offset.
        var stampOffset = new Vector2((float)box.X - margin, (float)box.Y - margin);
        layer.Offset = new Vector3(stampOffset.X + (float)offset.X, stampOffset.Y + (float)offset.Y, 0);
        layer.Size = new Vector2((float)box.Width + 2 * margin, (float)box.Height + 2 * margin);
        var carrier = (ShapeVisual)((ContainerVisual)layer).Children.First();
        // The carrier is shifted back by stampOffset, so the outline draws in its own coordinates
        // at the right place inside the layer. Its size is extended by the same amount so it
        // reaches the layer's far edge.
        carrier.Size = layer.Size + stampOffset;
        carrier.Offset = new Vector3(-stampOffset, 0);
        ((CompositionSpriteShape)carrier.Shapes[0]).Geometry = Geometry(((CompositionObject)layer).Compositor, outline);
    }

    /// <summary>The x-y bounds of the outline's own points.</summary>
    public static CGRect Bounds(global::System.Collections.Generic.IReadOnlyList<PathCommand> outline)
    {
        // Infinite seeds mean the first point always replaces them.
        double minX = double.PositiveInfinity, minY = double.PositiveInfinity, maxX = double.NegativeInfinity, maxY = double.NegativeInfinity;
        void Add(CGPoint p) { minX = Math.Min(minX, p.X); minY = Math.Min(minY, p.Y); maxX = Math.Max(maxX, p.X); maxY = Math.Max(maxY, p.Y); }
        foreach (var c in outline)
        {
            switch (c.Kind)
            {
                case PathCommandKind.Move:
                case PathCommandKind.Line: Add(c.To); break;
                // Control points are included, so the box can be larger than the curve but never
                // smaller.
                case PathCommandKind.Cubic: Add(c.Control1); Add(c.Control2); Add(c.To); break;
            }
        }
        // An outline with no points gives an empty rectangle at the origin instead of infinities.
        return double.IsInfinity(minX) ? new CGRect(0, 0, 0, 0) : new CGRect(minX, minY, maxX - minX, maxY - minY);
    }
}
