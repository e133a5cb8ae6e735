using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

// Layout arithmetic of the call view: the chat sheet column, pointer hit-testing and the gallery cells.

public static class CallViewLayout
{
    // The chat sheet breakpoint and the chat column split
    public const double ChatBesideMinimumWidth = 740; // below this width the chat sheet covers the whole call
    /// <summary>
    /// At 1000 wide the chat sheet is round(458.33) = 458; at 740, 339.17 is raised to this minimum
    /// of 340. Below 740 the sheet takes the whole width.
    /// </summary>
    public const double ChatSheetMinimumWidth = 340;  // narrowest chat sheet column
    // Inset of the top slot: the chat sheet's width while the chat is open beside the call, else nothing.
    public static double TopSlotChatInset(bool isChatOpen, double width)
        => isChatOpen && width >= ChatBesideMinimumWidth ? ChatSheetWidth(width) : 0;

    // The chat is shown behind the call only while nothing is screen-shared.
    public static bool ShowsChatBehind(bool isChatMounted, int screenShares) => isChatMounted && screenShares is 0;
    // Width of the chat sheet column for a call view of the given width.
    public static double ChatSheetWidth(double window) =>
        window < ChatBesideMinimumWidth ? window : Math.Max(ChatSheetMinimumWidth, Math.Round(window * (5.5 / 12.0), MidpointRounding.AwayFromZero));

    // A click puts the chat to sleep when it lands inside the call, left of the chat sheet,
    // and not on the chat toggle.
    public static bool ClickSleepsChat(CGPoint point, CGSize call, CGRect chatToggle)
    {
        // Bounds are half-open, so a point on the right or bottom edge counts as outside the call.
        if (point.X < 0 || point.Y < 0 || point.X >= call.Width || point.Y >= call.Height) return false; // not in the widget
        // Below the breakpoint the sheet spans the whole width, so every click inside the call
        // lands here and never sleeps the chat.
        if (point.X >= call.Width - ChatSheetWidth(call.Width)) return false;                             // in the chat sheet
        return !Contains(chatToggle, point);                                                               // the toggle handles its own click
    }

    // Where the pointer is: over the chat sheet, and in the sheet but not over a camera bubble.
    public static ChatPointer Pointer(CGPoint point, CGSize call, IReadOnlyList<CGRect> bubbles)
    {
        // This does not check the call bounds. Below the breakpoint every point counts as in the
        // sheet.
        var sheet = point.X >= call.Width - ChatSheetWidth(call.Width);
        // Bubbles are treated as circles whose diameter is the frame width, centred on the frame.
        // The frame height is ignored, and a point on the rim counts as taken.
        var taken = bubbles.Any(frame => Math.Sqrt(Math.Pow(point.X - frame.MidX, 2) + Math.Pow(point.Y - frame.MidY, 2)) <= frame.Width / 2);
        return new(sheet, sheet && !taken);
    }

    // Frames of the gallery cells: square cells with 24-point gaps, each row centred horizontally,
    // the block centred vertically between the top reserve and the bottom band.
    public static IReadOnlyList<CGRect> CellFrames(CGSize stage, CallView.Field field, int itemsOnPage)
    {
        // An empty page or zero columns gives no cells, which also keeps the row count from
        // dividing by zero.
        if (itemsOnPage <= 0 || field.Shape.Columns <= 0) return Array.Empty<CGRect>();
        const double gap = 24;
        int columns = field.Shape.Columns;
        // This is ceiling division: 7 items in 3 columns make 3 rows.
        int rows = (itemsOnPage + columns - 1) / columns;
        double block = rows * field.Cell + (rows - 1) * gap;
        // 120 points are kept free for the bottom band. When the block is taller than the free
        // space, the top moves above the top reserve.
        double free = stage.Height - field.TopReserve - 120;
        double top = field.TopReserve + (free - block) / 2;
        var cells = new List<CGRect>(itemsOnPage);
        for (int r = 0; r < rows; r++)
        {
            // Only the last row can be short. 7 items in 3 columns give rows of 3, 3 and 1, and
            // each row is centred on its own width.
            int inRow = Math.Min(columns, itemsOnPage - r * columns);
            double width = inRow * field.Cell + (inRow - 1) * gap;
            double left = (stage.Width - width) / 2;
            for (int c = 0; c < inRow; c++)
                cells.Add(new CGRect(left + c * (field.Cell + gap), top + r * (field.Cell + gap), field.Cell, field.Cell));
        }
        return cells;
    }

    /// <summary>
    /// An empty rect contains no point, and its right and bottom edges are excluded.
    /// </summary>
    private static bool Contains(CGRect rect, CGPoint point)
        => rect.Width > 0 && rect.Height > 0
           && point.X >= rect.MinX && point.X < rect.MaxX
           && point.Y >= rect.MinY && point.Y < rect.MaxY;

    // Result of Pointer: over the chat sheet, and in the sheet clear of camera bubbles
    public readonly record struct ChatPointer(
        bool InSheet,
        bool InZone);
}
