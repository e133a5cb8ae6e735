/*
 * Lays out rooms as a three-column grid split into pages of six cells. When creating is allowed, a
 * create cell follows the rooms. PageCount and Cells count that extra cell the same way.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

public abstract record RoomsOverviewCell
{
    private RoomsOverviewCell() { }

    public sealed record RoomCell(Room Room) : RoomsOverviewCell;
    public sealed record Create : RoomsOverviewCell;

    /// <summary>
    /// The create cell has a fixed identifier, so it can sit beside room ids.
    /// </summary>
    public string Id => this switch
    {
        RoomCell(var room) => room.Id,
        _ => "create-room",
    };
}

public static class RoomsOverview
{
    public const int Columns = 3;
    public const double Gap = 16;
    public const double MaxWidth = 900;
    public const int PageSize = 6;
    public const int AddButtonThreshold = 5;

    /// <summary>
    /// The create cell counts toward paging. 5 rooms plus it fill one page, and 6 rooms need two.
    /// The result is never below 1.
    /// </summary>
    public static int PageCount(int roomCount, bool canCreate = true) =>
        Math.Max(1, (int)Math.Ceiling((roomCount + (canCreate ? 1 : 0)) / (double)PageSize));

    /// <summary>
    /// Clamps the page into the range 0 to pageCount − 1.
    /// </summary>
    public static int CurrentPage(int page, int pageCount) => Math.Max(0, Math.Min(page, pageCount - 1));

    public static bool ShowsAddButton(int roomCount, bool canCreate = true) =>
        canCreate && roomCount > AddButtonThreshold;

    public static IReadOnlyList<RoomsOverviewCell> Cells(
        IReadOnlyList<Room> rooms,
        int page,
        bool canCreate = true)
    {
        var cells = rooms.Select(room => (RoomsOverviewCell)new RoomsOverviewCell.RoomCell(room)).ToList();
        if (canCreate) cells.Add(new RoomsOverviewCell.Create());

        var start = page * PageSize;
        // A page past the end returns an empty list.
        if (start >= cells.Count) return [];
        return cells.GetRange(start, Math.Min(PageSize, cells.Count - start));
    }

    public static IReadOnlyList<CGRect> CellFrames(int count, double width)
    {
        // 32 equals the two 16-point gaps between three columns. A width of 332 gives 100-point
        // cells, and the second column starts at x 116.
        var cellWidth = (width - 32) / Columns;
        var cellHeight = cellWidth / 1.2666666666666666;
        var frames = new List<CGRect>(count);
        for (var index = 0; index < count; index++)
        {
            var x = (index % Columns) * (cellWidth + Gap);
            var y = (index / Columns) * (cellHeight + Gap);
            var left = Half(x);
            var top = Half(y);
            // Both edges are snapped with Half, and width and height come from the snapped edges.
            frames.Add(new CGRect(left, top, Half(x + cellWidth) - left, Half(y + cellHeight) - top));
        }
        return frames;
    }

    public static double GridHeight(int count, double width)
    {
        if (count == 0) return 0;
        // The height is the bottom edge of the last frame.
        var last = CellFrames(count, width)[^1];
        return last.Y + last.Height;
    }

    /// <summary>
    /// Rounds to the nearest half point, with ties going away from zero. For example, 10.25 doubles
    /// to 20.5, rounds to 21 and gives 10.5.
    /// </summary>
    public static double Half(double value) => Math.Round(value * 2, MidpointRounding.AwayFromZero) / 2;
}
