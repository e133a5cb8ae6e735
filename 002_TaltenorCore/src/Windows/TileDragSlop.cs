/*
 * Compares squared distances, so no square roots are taken. A pointer move counts as a drag only
 * when it goes beyond 3 units, and exactly 3 is not a drag. IsInsideCircle tests a point against
 * the circle that fills a square of the given diameter anchored at the origin.
 */
namespace Taltenor.Core.Windows;

public static class TileDragSlop
{
    public const double Distance = 3.0;

    public static bool IsDrag(double fromX, double fromY, double toX, double toY)
    {
        var dx = toX - fromX;
        var dy = toY - fromY;
        return dx * dx + dy * dy > Distance * Distance;
    }

    public static bool IsInsideCircle(double x, double y, double diameter)
    {
        var radius = diameter / 2;
        var dx = x - radius;
        var dy = y - radius;
        return dx * dx + dy * dy <= radius * radius;
    }
}
