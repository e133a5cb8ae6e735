namespace Taltenor.Core.DesignSystem;

/// <summary>
/// The closed set of path commands: move, line, cubic curve, and close.
/// </summary>
public enum PathCommandKind
{
    Move,
    Line,
    Curve,
    Close,
    /// <summary>
    /// Cubic is an alias with the same value as Curve, not a fifth command. A switch that lists
    /// both gets a duplicate case label.
    /// </summary>
    Cubic = Curve,
}

/// <summary>
/// One emitted path command. <paramref name="To"/> is the endpoint of
/// move/line/curve; for curves <paramref name="Control1"/> and
/// <paramref name="Control2"/> are the two control points.
/// </summary>
public readonly record struct PathCommand(
    PathCommandKind Kind,
    CGPoint To,
    CGPoint Control1,
    CGPoint Control2)
{
    /// <summary>
    /// Points a command does not use are left at default (0, 0). Only Curve fills the two control
    /// points.
    /// </summary>
    public static PathCommand Move(CGPoint to) => new(PathCommandKind.Move, to, default, default);
    public static PathCommand Line(CGPoint to) => new(PathCommandKind.Line, to, default, default);
    public static PathCommand Curve(CGPoint control1, CGPoint control2, CGPoint to)
        => new(PathCommandKind.Curve, to, control1, control2);

    /// <summary>
    /// Close carries no point: its To and both controls are default.
    /// </summary>
    public static readonly PathCommand Close = new(PathCommandKind.Close, default, default, default);
}
