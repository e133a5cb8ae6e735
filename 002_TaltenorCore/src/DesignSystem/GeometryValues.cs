/*
 * Value types for points, sizes and rectangles. CGRect derives its edges and centre from origin
 * and size, and can union with another rectangle.
 */
namespace Taltenor.Core.DesignSystem;

public readonly record struct CGPoint(double X, double Y)
{
    public static readonly CGPoint Zero = new(0, 0);
}

public readonly record struct CGSize(double Width, double Height)
{
    public static readonly CGSize Zero = new(0, 0);
}

public readonly record struct CGRect(double X, double Y, double Width, double Height)
{
    public CGRect(CGPoint origin, CGSize size) : this(origin.X, origin.Y, size.Width, size.Height) { }

    public double MinX => X;
    public double MinY => Y;
    public double MaxX => X + Width;
    public double MaxY => Y + Height;
    public double MidX => X + Width / 2;
    public double MidY => Y + Height / 2;
    public CGPoint Origin => new(X, Y);
    public CGSize Size => new(Width, Height);

    /// <summary>
    /// Returns the smallest rectangle covering both: (0,0,10,10) with (5,5,10,10) gives
    /// (0,0,15,15).
    /// </summary>
    public CGRect Union(CGRect other)
    {
        var x = Math.Min(MinX, other.MinX);
        var y = Math.Min(MinY, other.MinY);
        return new(x, y, Math.Max(MaxX, other.MaxX) - x, Math.Max(MaxY, other.MaxY) - y);
    }
}
