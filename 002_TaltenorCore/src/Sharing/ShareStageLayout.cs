using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Sharing;

// The stage's grid shape and thumbnail strip — a pure function of the container
// and the frames, so a forced balanced shape and the automatic one can never
// disagree about a tile's rectangle.
public static class ShareStageLayout
{
    public const double GridGap = 12;
    public const double GridPadding = 16;
    public const double ThumbnailWidth = 112;
    public const double ThumbnailHeight = 64;
    public const double ThumbnailGap = 8;
    public const double ThumbnailMargin = 16;
    public const double ReservedRailWidth = 260;

    // What a frame is drawn into when the decoder has not reported one: 16:9.
    public static readonly CGSize FallbackAspect = new(16, 9);

    // Rows in order, first row first. The remainder goes to the earlier rows, so on
    // an uneven split the longer rows sit above the shorter ones.
    public static IReadOnlyList<int> BalancedRows(int count, int rowCount)
    {
        // A zero or negative row count yields no rows.
        if (rowCount <= 0) return [];
        // Five frames in two rows give [3, 2]; seven in three give [3, 2, 2].
        int baseCount = count / rowCount;
        int remainder = count % rowCount;
        int[] rows = new int[rowCount];
        for (int row = 0; row < rowCount; row++)
        {
            rows[row] = row < remainder ? baseCount + 1 : baseCount;
        }
        return rows;
    }

    // A frame at its own shape, as large as it can be inside a box and centred in
    // it. An unknown shape fills the box — there is no ratio to hold.
    public static CGRect ContainedRect(CGSize container, CGSize content)
    {
        if (!(container.Width > 0) || !(container.Height > 0)
            || !(content.Width > 0) || !(content.Height > 0))
        {
            // Negative container sides are clamped to zero.
            return new CGRect(0, 0, SwiftMath.Max(0, container.Width), SwiftMath.Max(0, container.Height));
        }
        double containerRatio = container.Width / container.Height;
        double contentRatio = content.Width / content.Height;
        // Content wider than the box spans its width and is centred vertically. In a 1600x900 box,
        // 4:3 content is 1200 wide at x 200.
        if (contentRatio > containerRatio)
        {
            double height = container.Width / contentRatio;
            return new CGRect(0, (container.Height - height) / 2, container.Width, height);
        }
        double width = container.Height * contentRatio;
        return new CGRect((container.Width - width) / 2, 0, width, container.Height);
    }

    public static IReadOnlyList<int> GridRows(
        CGSize container,
        IReadOnlyList<CGSize?> shares,
        double reservedRight = ReservedRailWidth)
    {
        int frameCount = shares.Count;
        if (frameCount <= 0) return [];
        List<CGSize> shapes = shares
            .Select(size => size is { Width: > 0, Height: > 0 } known ? known : FallbackAspect)
            .ToList();
        // Padding is taken once horizontally, at the left; the right side is the reserved rail.
        double availableWidth = container.Width - GridPadding - reservedRight;
        double availableHeight = container.Height - 2 * GridPadding;
        if (!(availableWidth > 0) || !(availableHeight > 0))
        {
            // With no room left, everything goes in one row.
            return [frameCount];
        }
        // Each candidate is measured by how much of the container its frames cover
        // once every one fits inside its cell.
        IReadOnlyList<int>? best = null;
        double bestArea = 0;
        // Every row count from 1 to the frame count is tried. Since only a strictly larger area
        // replaces the best, a tie keeps the fewer rows.
        for (int rowCount = 1; rowCount <= frameCount; rowCount++)
        {
            IReadOnlyList<int> rows = BalancedRows(frameCount, rowCount);
            IReadOnlyList<CGRect> cellRects = CellRects(rows, container, reservedRight);
            double area = 0;
            for (int i = 0; i < cellRects.Count; i++)
            {
                // Each cell is paired with the frame of the same index.
                CGSize shape = i < shapes.Count ? shapes[i] : FallbackAspect;
                CGRect frame = ContainedRect(cellRects[i].Size, shape);
                area += frame.Width * frame.Height;
            }
            if (best is null || area > bestArea)
            {
                best = rows;
                bestArea = area;
            }
        }
        return best ?? [frameCount];
    }

    public static IReadOnlyList<CGRect> CellRects(
        IReadOnlyList<int> rows,
        CGSize container,
        double reservedRight = ReservedRailWidth)
    {
        // Unlike GridRows, a container too small for the padding is clamped to zero here rather
        // than switched to one row.
        double availableWidth = SwiftMath.Max(0, container.Width - GridPadding - reservedRight);
        double availableHeight = SwiftMath.Max(0, container.Height - 2 * GridPadding);
        if (rows.Count == 0) return [];
        double rowHeight = SwiftMath.Max(0, (availableHeight - (rows.Count - 1) * GridGap) / rows.Count);
        List<CGRect> rects = [];
        for (int rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            int rowCount = rows[rowIndex];
            // A zero-length row adds no cells but still takes its share of the height.
            if (rowCount <= 0) continue;
            double cellWidth = SwiftMath.Max(0, (availableWidth - (rowCount - 1) * GridGap) / rowCount);
            for (int column = 0; column < rowCount; column++)
            {
                rects.Add(new CGRect(
                    X: GridPadding + column * (cellWidth + GridGap),
                    Y: GridPadding + rowIndex * (rowHeight + GridGap),
                    Width: cellWidth,
                    Height: rowHeight));
            }
        }
        return rects;
    }

    // Every frame's rectangle over one container, in participant order. With no
    // pin this is the grid; with one, that frame's rectangle fills the region and
    // the rest run along its lower edge.
    public static IReadOnlyList<CGRect> StageRects(
        CGSize container,
        IReadOnlyList<CGSize?> shares,
        int? pinnedIndex,
        double reservedRight = ReservedRailWidth)
    {
        int frameCount = shares.Count;
        if (frameCount <= 0) return [];
        // An out-of-range pin has nothing to fill the region, so the grid is what
        // the user sees.
        if (pinnedIndex is not int pin || pin < 0 || pin >= frameCount)
        {
            return CellRects(GridRows(container, shares, reservedRight), container, reservedRight);
        }
        int others = frameCount - 1;
        double availableWidth = container.Width - reservedRight - GridPadding - ThumbnailWidth;
        // Spacing is capped at 120 and shrinks so the last thumbnail starts within the free width.
        // A 1600-wide container leaves 1212: with 4 others the spacing is 120, while with 20
        // others it is about 63.8, so the 112-wide thumbnails overlap.
        double spacing = others > 1
            ? SwiftMath.Max(0, SwiftMath.Min(ThumbnailGap * 15, availableWidth / (others - 1)))
            : ThumbnailGap * 15;
        double thumbnailTop = SwiftMath.Max(0, container.Height - ThumbnailMargin - ThumbnailHeight);
        List<CGRect> rects = new(frameCount);
        // Counts only unpinned frames, so the pin leaves no gap in the strip.
        int thumbnail = 0;
        for (int index = 0; index < frameCount; index++)
        {
            if (index == pin)
            {
                // The pinned frame takes the whole container, padding and rail included, and the
                // thumbnails sit over its lower edge.
                rects.Add(new CGRect(0, 0, SwiftMath.Max(0, container.Width), SwiftMath.Max(0, container.Height)));
                continue;
            }
            rects.Add(new CGRect(
                X: ThumbnailMargin + thumbnail * spacing,
                Y: thumbnailTop,
                Width: ThumbnailWidth,
                Height: ThumbnailHeight));
            thumbnail++;
        }
        return rects;
    }
}
