namespace Taltenor.Core.DesignSystem;

/// <summary>
/// A vertex of an <see cref="TaltenorIcon"/>, on its canvas.
/// </summary>
public readonly record struct IconPoint(double X, double Y);

/// <summary>
/// One edge of an <see cref="IconFigure"/>, drawn out from the figure's previous anchor.
/// </summary>
public readonly record struct IconSegment(
    bool IsCurve,
    IconPoint Control1,
    IconPoint Control2,
    IconPoint To)
{
    /// <summary>
    /// A line leaves both control points default; only To is read when IsCurve is false.
    /// </summary>
    public static IconSegment Line(IconPoint to) => new(false, default, default, to);

    public static IconSegment Curve(IconPoint control1, IconPoint control2, IconPoint to)
        => new(true, control1, control2, to);
}

/// <summary>
/// One continuous subpath, open or closed.
/// </summary>
public sealed record IconFigure(
    IconPoint Start,
    IReadOnlyList<IconSegment> Segments,
    bool IsClosed);

/// <summary>
/// An icon's figures, with the stroked and filled halves kept apart so a renderer can paint
/// them under different rules.
/// </summary>
public sealed class IconDrawing
{
    /// <summary>
    /// Internal, so drawings are built only inside this assembly.
    /// </summary>
    internal IconDrawing(
        TaltenorIcon icon,
        IReadOnlyList<IconFigure> stroke,
        IReadOnlyList<IconFigure> fill,
        bool evenOdd)
    {
        Icon = icon;
        Stroke = stroke;
        Fill = fill;
        EvenOdd = evenOdd;
    }

    public TaltenorIcon Icon { get; }
    public IReadOnlyList<IconFigure> Stroke { get; }
    public IReadOnlyList<IconFigure> Fill { get; }
    public bool EvenOdd { get; }

    /// <summary>Paints the renderer has to make: one per non-empty half, never more than two.</summary>
    public int PaintCount => (Stroke.Count > 0 ? 1 : 0) + (Fill.Count > 0 ? 1 : 0);

    /// <summary>The union of every figure on the canvas.</summary>
    public CGRect InkBounds
    {
        get
        {
            var bounds = Bounds.Empty;
            // A stroke reaches past its own points; inflate stroked figures so a size is
            // never measured short.
            foreach (var figure in Stroke)
            {
                bounds = bounds.Union(IconGeometry.Bounds(figure).Inflate(1));
            }

            foreach (var figure in Fill)
            {
                bounds = bounds.Union(IconGeometry.Bounds(figure));
            }

            // With no figures at all, this returns a zero rect rather than one made of infinities.
            return bounds.IsEmpty
                ? default
                : new CGRect(bounds.MinX, bounds.MinY, bounds.MaxX - bounds.MinX, bounds.MaxY - bounds.MinY);
        }
    }

    /// <summary>An axis-aligned extent accumulator that an empty set can be unioned into.</summary>
    internal readonly record struct Bounds(double MinX, double MinY, double MaxX, double MaxY)
    {
        /// <summary>
        /// The extremes are inverted, so the first Union or Add takes the other side's values. Min
        /// infinity against 3 gives 3.
        /// </summary>
        public static Bounds Empty => new(
            double.PositiveInfinity, double.PositiveInfinity,
            double.NegativeInfinity, double.NegativeInfinity);

        /// <summary>
        /// Only X is checked. Add and Union widen both axes together, so Y is empty exactly when X
        /// is.
        /// </summary>
        public bool IsEmpty => MinX > MaxX;

        public Bounds Union(Bounds other) => new(
            Math.Min(MinX, other.MinX), Math.Min(MinY, other.MinY),
            Math.Max(MaxX, other.MaxX), Math.Max(MaxY, other.MaxY));

        /// <summary>
        /// An empty extent stays empty, so inflating it cannot produce a finite box.
        /// </summary>
        public Bounds Inflate(double by) => IsEmpty
            ? this
            : new(MinX - by, MinY - by, MaxX + by, MaxY + by);

        public Bounds Add(IconPoint p) => new(
            Math.Min(MinX, p.X), Math.Min(MinY, p.Y),
            Math.Max(MaxX, p.X), Math.Max(MaxY, p.Y));

    }
}
