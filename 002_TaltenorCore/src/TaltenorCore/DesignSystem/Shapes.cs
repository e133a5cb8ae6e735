namespace Taltenor.Core.DesignSystem;

/// <summary>Receives the figures of a path.</summary>
public interface IPathSink
{
    void BeginFigure(CGPoint start);

    void AddLine(CGPoint to);

    void AddBezier(CGPoint control1, CGPoint control2, CGPoint to);

    void EndFigure(bool closed);
}

/// <summary>Paints outlines onto a surface.</summary>
public interface IShapePainter
{
    void Clear(CGSize size, TaltenorColor background);

    void Fill(IReadOnlyList<PathCommand> outline, TaltenorColor fill, ShadowSpec? shadow, MacRendering rendering);

    void Stroke(IReadOnlyList<PathCommand> insetOutline, TaltenorColor color, double lineWidth);
}

public enum MacRendering
{
    Screen,
    SnapshotCapture,
}

public enum PathCommandKind
{
    Move,
    Line,
    Curve,
    Close,
}

public enum TaltenorColorSpace
{
    Srgb,
}

public enum RoundedCornerStyle
{
    Circular,
    Continuous,
}

public enum SwatchShapeKind
{
    RoundedRectangle,
    Capsule,
    Circle,
}
