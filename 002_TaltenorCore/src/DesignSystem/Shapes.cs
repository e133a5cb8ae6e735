namespace Taltenor.Core.DesignSystem;

/// <summary>Receives the figures of a path.</summary>
public interface IPathSink
{
    /// <summary>
    /// A figure opens with BeginFigure at its start point, takes lines and curves from the current
    /// point, and ends with EndFigure.
    /// </summary>
    void BeginFigure(CGPoint start);

    void AddLine(CGPoint to);

    void AddBezier(CGPoint control1, CGPoint control2, CGPoint to);

    void EndFigure(bool closed);
}

/// <summary>Paints outlines onto a surface.</summary>
public interface IShapePainter
{
    void Clear(CGSize size, TaltenorColor background);

    /// <summary>
    /// A null shadow paints the fill alone. Rendering is passed so the shadow can follow that
    /// rendering's falloff.
    /// </summary>
    void Fill(IReadOnlyList<PathCommand> outline, TaltenorColor fill, ShadowSpec? shadow, MacRendering rendering);

    /// <summary>
    /// Draw passes an outline already inset by half of lineWidth, so a stroke centred on it stays
    /// inside the shape.
    /// </summary>
    void Stroke(IReadOnlyList<PathCommand> insetOutline, TaltenorColor color, double lineWidth);
}

// MacRendering is declared in TaltenorAsABox/DesignSystem/ShapeFixture.cs, PathCommandKind in PathCommand.cs.

public enum TaltenorColorSpace
{
    Srgb,
}

public enum RoundedCornerStyle
{
    Circular,
    Continuous,
    /// <summary>
    /// RoundedRect is the same value as Continuous.
    /// </summary>
    RoundedRect = Continuous,
}

public enum SwatchShapeKind
{
    RoundedRectangle,
    Capsule,
    Circle,

    // The names the app's views use for the same shapes.
    RoundedRect = RoundedRectangle,
    Rectangle = RoundedRectangle,
    /// <summary>
    /// Rectangle and None are not separate kinds. Both take the rounded-rectangle path, using
    /// whatever CornerRadius is set; the default 0 gives square corners.
    /// </summary>
    None = RoundedRectangle,
    Sphere = Circle,
}
