using System;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Windows;

/// <summary>
/// Pure floating-room sizing contract from Swift <c>ContentView</c>.
/// </summary>
public static class FloatingLayout
{
    /// <summary>Tile size at 100% scale.</summary>
    public const double TileSize = 169;

    /// <summary>Gap at 100% scale.</summary>
    public const double Gap = 18;

    /// <summary>Reference height.</summary>
    public const double ReferenceHeight = 260;

    /// <summary>Supported scale range.</summary>
    public static readonly (double Minimum, double Maximum) ScaleRange = (0.8, 1.3);

    /// <summary>Maximum tiles on one row.</summary>
    public const int MaximumVisible = 4;

    /// <summary>Left and right row padding.</summary>
    public const double SidePadding = 28;

    /// <summary>Pagination column width.</summary>
    public const double PaginationWidth = 70;

    /// <summary>Pagination trailing padding.</summary>
    public const double PaginationRightPadding = 14;

    /// <summary>Gap between rows and pagination.</summary>
    public const double PaginationGap = 14;

    /// <summary>Minimum actual width.</summary>
    public const double MinimumWidth = 320;

    /// <summary>Programmatic width match tolerance.</summary>
    public const double WidthTolerance = 2;

    /// <summary>Fit tolerance.</summary>
    public const double FitTolerance = 1.5;

    /// <summary>Scaled row width.</summary>
    public static double RowWidth(int visible, double scale)
    {
        var tile = TileWidth(scale);
        var count = Math.Max(1, visible);
        // At scale 1, four tiles are 4 × 169 + 3 × 18 = 730. A count below 1 is treated as one
        // tile.
        return count * tile + (count - 1) * Gap * scale;
    }

    /// <summary>Preferred unconstrained width.</summary>
    public static double AutoWidth(
        int visible,
        bool hasPagination,
        double scale)
    {
        var row = RowWidth(visible, scale);
        // With pagination the width is row + 126 (28 + 14 + 70 + 14). Without it, the width is row
        // + 56, but never below 320: one tile at scale 1 gives 225, so it becomes 320.
        return hasPagination
            ? Math.Ceiling(SidePadding + row
                + PaginationGap + PaginationWidth + PaginationRightPadding)
            : SwiftMath.Max(MinimumWidth, Math.Ceiling(56 + row));
    }

    /// <summary>Target width for a tile count.</summary>
    public static double TargetWidth(int tiles, double height)
    {
        // At most four tiles share a row; any more adds the pagination column.
        var scale = Scale(height);
        return AutoWidth(
            Math.Min(Math.Max(1, tiles), MaximumVisible),
            tiles > MaximumVisible,
            scale);
    }

    /// <summary>Height-driven scale clamped to range.</summary>
    public static double Scale(double forHeight) =>
        SwiftMath.Min(
            ScaleRange.Maximum,
            SwiftMath.Max(ScaleRange.Minimum, forHeight / ReferenceHeight));

    /// <summary>Scaled tile width.</summary>
    public static double TileWidth(double scale) =>
        TileSize * scale;

    /// <summary>Tiles that fit, at least one column.</summary>
    public static int Capacity(double width, double scale)
    {
        var tile = TileWidth(scale);
        // n tiles need n·tile + (n−1)·gap, so one extra gap is added to the width before dividing
        // by tile + gap. FitTolerance lets a width up to 1.5 short still fit. At scale 1, 730
        // gives 749.5 / 187 = 4. A width below one tile still reports 1.
        return tile > 0 && width >= tile
            ? Math.Max(1, (int)((width + Gap * scale + FitTolerance)
                / (tile + Gap * scale)))
            : 1;
    }

    /// <summary>Row width after optional pagination participates.</summary>
    public static double RowWidth(double available, bool hasPagination) =>
        hasPagination
            ? available - SidePadding
                - PaginationGap - PaginationWidth - PaginationRightPadding
            : available - 56;

    /// <summary>Measured visible tile count.</summary>
    public static int VisibleCount(
        int tiles,
        double width,
        double height)
    {
        // No tiles means nothing visible and an empty range.
        if (tiles <= 0)
            return 0;
        var scale = Scale(height);
        var limit = SwiftMath.Min(tiles, MaximumVisible);
        var withoutPages = SwiftMath.Min(
            limit,
            Capacity(RowWidth(width, false), scale));
        // Pagination space is reserved only when the tiles do not all fit without it. With more
        // than four tiles it is always reserved.
        return withoutPages >= tiles
            ? withoutPages
            : SwiftMath.Min(limit, Capacity(RowWidth(width, true), scale));
    }

    /// <summary>Largest non-negative offset.</summary>
    public static int MaximumOffset(int tiles, double width, double height) =>
        Math.Max(0, tiles - VisibleCount(tiles, width, height));

    /// <summary>Clamped visible range.</summary>
    public static Range RangeOf(
        int offset,
        int tiles,
        double width,
        double height)
    {
        var count = VisibleCount(tiles, width, height);
        if (count <= 0)
            return 0..0;
        // The offset is clamped to 0…MaximumOffset, so the range never runs past the last tile.
        var start = Math.Min(
            Math.Max(0, offset),
            MaximumOffset(tiles, width, height));
        return start..Math.Min(start + count, tiles);
    }
}
