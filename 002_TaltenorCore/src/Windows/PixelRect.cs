/*
 * Integer rectangle held by its four edges, with width and height derived from them, so
 * FromSize(10, 20, 30, 40) stores Right 40 and Bottom 60.
 */
namespace Taltenor.Core.Windows;

public readonly record struct PixelRect(int Left, int Top, int Right, int Bottom)
{
    public static PixelRect FromSize(int left, int top, int width, int height) =>
        new(left, top, left + width, top + height);

    public int Width => Right - Left;
    public int Height => Bottom - Top;

    public override string ToString() => $"({Left}, {Top}) {Width}×{Height}";
}
