/*
 * Lays out picture tiles for a chat gallery as rectangles inside a given width. Layout picks a
 * fixed arrangement by picture count and scales each preset height from a 464-wide design by width
 * / DrawnWidth. It builds rows with Row and Threes, and the result's height is the lowest tile
 * edge. Past six pictures, the folded layout shows six tiles and reports the rest in More.
 */
namespace Taltenor.Core.CallKitCore;
using CGPoint = DesignSystem.CGPoint;
using CGRect = DesignSystem.CGRect;
using ChatImageView = Windows.ChatImageView;
public static class GalleryLayout
{
    public sealed record Result(
        double Width,
        double Height,
        IReadOnlyList<CGRect> Tiles,
        int More)
    {
        /// Value equality over the tile rectangles (every doubles
        /// straight off the aspect maths) -- a reflowed list that
        /// lays out identically is one already laid out.
        public bool Equals(Result? other) => other is not null
            && Width == other.Width && Height == other.Height
            && More == other.More && Tiles.SequenceEqual(other.Tiles);

        /// <summary>
        /// Only the tile count goes into the hash, not the rectangles; this still agrees with
        /// Equals, because equal results have equal counts.
        /// </summary>
        public override int GetHashCode() => HashCode.Combine(
            Width, Height, More, Tiles.Count);
    }

    public const double DrawnWidth = 464;
    public const double Gap = 4;
    public const int FoldedTiles = 6;

    /// A pure function of the pictures and the width, so the reflow
    /// after each one arrives never jumps back up.
    public static Result Layout(
        IReadOnlyList<ChatImageSize> pictures,
        double width,
        bool opened = false)
    {
        int count = pictures.Count;
        // Preset heights are for DrawnWidth: at width 232 the scale is 0.5, so the 300-high
        // two-across row becomes 150 high.
        double scale = width / DrawnWidth;
        List<CGRect> tiles;
        int more = 0;

        if (count == 0) tiles = [];
        else if (count == 1) tiles = [Single(pictures[0], width)];
        else if (count == 2)
        {
            // Two wide pictures stack full width. Otherwise they share one row: at width 464 that
            // gives two 230-wide cells, at x 0 and x 234.
            if (IsWide(pictures[0]) && IsWide(pictures[1]))
            {
                double height = 180 * scale;
                tiles =
                [
                    new(0, 0, width, height),
                    new(0, height + Gap, width, height),
                ];
            }
            else tiles = Row(width, 2, 0, 300 * scale);
        }
        else if (count == 3)
        {
            // An upright first picture takes a tall left column 268/464 of the width, and the
            // other two split that column's height on the right, with a Gap between them.
            if (IsUpright(pictures[0]))
            {
                double height = 320 * scale;
                double first = width * (268d / 464);
                double rest = width - first - Gap;
                double half = (height - Gap) / 2;
                tiles =
                [
                    new(0, 0, first, height),
                    new(first + Gap, 0, rest, half),
                    new(first + Gap, half + Gap, rest, half),
                ];
            }
            else
            {
                double height = 200 * scale;
                tiles =
                [
                    new(0, 0, width, height),
                    .. Row(width, 2, height + Gap, 150 * scale),
                ];
            }
        }
        else if (count == 4)
        {
            double height = 170 * scale;
            tiles =
            [
                .. Row(width, 2, 0, height),
                .. Row(width, 2, height + Gap, height),
            ];
        }
        else if (count == 5)
        {
            double height = 190 * scale;
            tiles =
            [
                .. Row(width, 2, 0, height),
                .. Row(width, 3, height + Gap, 140 * scale),
            ];
        }
        else
        {
            // Exactly six pictures, or more while folded, gives two full rows of three, and More
            // is count minus six: six gives 0, nine gives 3.
            if (count != 6 && opened)
            {
                tiles = Threes(width, count, scale);
            }
            else
            {
                tiles = Threes(width, 6, scale);
                more = count - FoldedTiles;
            }
        }

        // Height is the lowest bottom edge of any tile, or 0 when there are no pictures.
        double height2 = tiles.Count == 0 ? 0 : tiles.Max(tile => tile.MaxY);
        return new(width, SmartRoomAudio.SwiftMath.Max(0, height2), tiles, more);
    }

    private static bool IsUpright(ChatImageSize p) =>
        p.Height >= p.Width;

    /// <summary>
    /// A zero height is never wide, which also keeps the division away from zero.
    /// </summary>
    private static bool IsWide(ChatImageSize p) =>
        p.Height > 0 && (double)p.Width / p.Height > 4.0 / 3;

    private static List<CGRect> Row(
        double width,
        int count,
        double y,
        double height)
    {
        // The cells share what is left after count - 1 gaps.
        double cell = (width - Gap * (count - 1)) / count;
        List<CGRect> tiles = new(count);
        for (int column = 0; column < count; column++)
        {
            tiles.Add(new(column * (cell + Gap), y, cell, height));
        }
        return tiles;
    }

    private static List<CGRect> Threes(
        double width, int count, double scale)
    {
        double height = 150 * scale;
        List<CGRect> tiles = [];
        for (int start = 0; start < count; start += 3)
        {
            // Each row's y steps by one row height plus Gap, and Take trims the last row. Seven
            // opened pictures at scale 1 leave one tile at y 308, for a total height of 458.
            tiles.AddRange(Row(width, 3, start / 3 * (height + Gap), height)
                .Take(count - start));
        }
        return tiles;
    }

    private static CGRect Single(ChatImageSize picture, double width) =>
        new(CGPoint.Zero, ChatImageView.Frame(picture, width));
}
