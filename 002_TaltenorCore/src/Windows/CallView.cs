using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows;

/// <summary>The one-call screen geometry (BlueprintRevisionC.md): the bubble field with its
/// floating tokens, the stacked centre notices that share the space above it, the co-located
/// evening tag, and the small paged cast switcher. Every measurement here is the one the
/// hand-drawn screen uses, so the Windows build sizes bubbles from the same rule as iOS.</summary>
public static class CallView
{
    public const string Space = "call-view";

    /// <summary>The notices' shared rhythm (AllNoticesShare) — each token keeps its own height,
    /// only the spacing between them is common.</summary>
    public const double TopSlotSpacing = 8;

    /// <summary>The co-located evening tag sits fixed at the bottom; the switcher and the notice
    /// stack end this far above it so nothing reaches past the strip (BlueprintRevisionC).</summary>
    public const double DockBottom = 24;

    public static readonly CGPoint UploadChipPadding = new(24, 96);

    /// <summary>The height model's default footprint — one capsule line and the dock's
    /// (BlueprintRevisionC).</summary>
    public const double CapsuleNoticeHeight = 28;

    public const double RecordingPromptHeight = 44;

    /// <summary>The co-location notice's height at `messageLines` lines (BlueprintRevisionC).</summary>
    public static double SameRoomNoticeHeight(int messageLines) => 33 + 16 * messageLines + 8 + 32 + 12;

    /// <summary>The full-size co-location notice's height — the height model's 3-line default.</summary>
    public static readonly double FullSameRoomNoticeHeight = SameRoomNoticeHeight(3);

    /// <summary>The knock card's height for `count` friends — a fixed card with one friend
    /// (taller when compact), otherwise one row each plus the title, spacing and padding
    /// around them.</summary>
    public static double KnockCardHeight(int count, bool compact = false) => count <= 0 ? 0 : count == 1 ? compact ? 102 : 52 : 38 + count * 48 + 10 + 32 + 14;

    /// <summary>One token above the field — the stacking order the live screen obeys
    /// (BlueprintRevisionC). Island leads it; the recording prompt never shares with the
    /// reconnecting banner.</summary>
    public enum TopNotice { Island, Reconnecting, RecordingPrompt, Device, ShareError, Events, SameRoom, Knock }

    /// <summary>The centre banners the one-call screen may show, in stacking order (top to
    /// bottom), each holding its own height so the field sits under whatever is showing
    /// (BlueprintRevisionC). Reconnecting and the recording prompt are mutually exclusive, as
    /// on iOS.</summary>
    public readonly record struct TopNotices(
        bool IsReconnecting = false,
        bool HasRecordingPrompt = false,
        bool HasDeviceNotice = false,
        bool HasShareError = false,
        bool HasEventsNotice = false,
        bool ShowsSameRoomNotice = false,
        double? MeasuredSameRoomNoticeHeight = null,
        bool ShowsIsland = false,
        int Knocks = 0,
        double? MeasuredKnockHeight = null)
    {
        /// <summary>
        /// All flags are false, Knocks is 0 and both measured heights are null, so the stack is
        /// empty and TopReserve returns the pill alone.
        /// </summary>
        public static readonly TopNotices None = default;

        public IReadOnlyList<TopNotice> Stack
        {
            get
            {
                var notices = new List<TopNotice>();
                if (ShowsIsland) notices.Add(TopNotice.Island);
                // The else-if means reconnecting always wins. A pending recording prompt stays
                // hidden while reconnecting, as ShowsRecordingPrompt also says.
                if (IsReconnecting) notices.Add(TopNotice.Reconnecting);
                else if (HasRecordingPrompt) notices.Add(TopNotice.RecordingPrompt);
                if (HasDeviceNotice) notices.Add(TopNotice.Device);
                if (HasShareError) notices.Add(TopNotice.ShareError);
                if (HasEventsNotice) notices.Add(TopNotice.Events);
                if (ShowsSameRoomNotice) notices.Add(TopNotice.SameRoom);
                if (Knocks > 0) notices.Add(TopNotice.Knock);
                return notices;
            }
        }

        /// <summary>One token's height (BlueprintRevisionC): the island is the dark deck, a plain
        /// notice a single capsule line, the knock card its row-sized height.</summary>
        public double Height(TopNotice notice) => notice switch
        {
            TopNotice.Island => 36,
            TopNotice.RecordingPrompt => RecordingPromptHeight,
            TopNotice.SameRoom => MeasuredSameRoomNoticeHeight ?? FullSameRoomNoticeHeight,
            TopNotice.Knock => MeasuredKnockHeight ?? KnockCardHeight(Knocks),
            _ => CapsuleNoticeHeight,
        };

        /// <summary>
        /// ShowsIsland is left out, so an island-only set reports no top notice.
        /// </summary>
        public bool HasTopNotice => IsReconnecting || HasRecordingPrompt || HasDeviceNotice || HasShareError || HasEventsNotice || ShowsSameRoomNotice || Knocks > 0;
        public bool ShowsRecordingPrompt => !IsReconnecting && HasRecordingPrompt;
    }

    /// <summary>The field height under a set of centre banners: the stack they show. Each
    /// token holds its own height; the common spacing separates them
    /// (BlueprintRevisionC). With no notice, or only the island, the reserve is the lifted
    /// pill alone.</summary>
    public static double TopReserve(double cell, TopNotices notices)
    {
        // The pill reserve never drops below 30, even when the cell's pill footprint is smaller.
        double pill = Math.Max(30.0, BubbleMessagePillLayout.FootprintHeight(cell));
        var stack = notices.Stack;
        // An island on its own reserves nothing beyond the pill, which matches HasTopNotice
        // ignoring ShowsIsland.
        if (stack.Count == 0 || stack.Count == 1 && stack[0] == TopNotice.Island) return pill;
        var first = stack[0];
        // The first token replaces the stack's 52-point base rather than adding to it. A recording
        // prompt is pinned at 60; anything else adds only what it exceeds a capsule by. Island
        // first gives 52 + (36 − 28) = 60, and Device first gives 52.
        double stackedHeight = first == TopNotice.RecordingPrompt ? 60 : 52 + (notices.Height(first) - CapsuleNoticeHeight);
        // Each later token adds the common spacing plus its own height, so Island then Device
        // gives 60 + 8 + 28 = 96 above the pill.
        foreach (var notice in stack.Skip(1)) stackedHeight += TopSlotSpacing + notices.Height(notice);
        return pill + stackedHeight;
    }

    /// <summary>The field's shape for a page: the best fit at the minimal reserve first
    /// (BubbleClusterView), then the top reserve measured from that first cell and the
    /// cell sized again under it for the settled shape, so the field never overlaps the
    /// tokens above it.</summary>
    public readonly record struct Field(Range Range, BubbleFieldLayout.Shape Shape, double FirstPass, double TopReserve, double Cell);

    public static Field FieldFor(CGSize stage, int count, int page, TopNotices notices)
    {
        var range = BubbleFieldLayout.RangeOf(page, count);
        int layoutCount = BubbleFieldLayout.LayoutCount(count);
        // The fit is chosen at a fixed 30-point reserve. The shape is kept for the second pass and
        // only the cell is resized.
        var shape = BubbleFieldLayout.BestFit(stage, layoutCount, 30);
        double firstPass = BubbleFieldLayout.CellSize(stage, layoutCount, shape, 30);
        // The reserve depends on the cell, because the pill footprint scales with it. The
        // first-pass cell is measured, then the cell is sized again under that reserve.
        double reserve = TopReserve(firstPass, notices);
        return new Field(range, shape, firstPass, reserve, BubbleFieldLayout.CellSize(stage, layoutCount, shape, reserve));
    }

    public static IReadOnlyList<IReadOnlyList<T>> Rows<T>(IReadOnlyList<T> items, int columns)
    {
        // Non-positive columns or no items give an empty list, never null.
        if (columns <= 0 || items.Count == 0) return Array.Empty<IReadOnlyList<T>>();
        var rows = new List<IReadOnlyList<T>>();
        for (int start = 0; start < items.Count; start += columns)
            rows.Add(items.Skip(start).Take(Math.Min(columns, items.Count - start)).ToList());
        return rows;
    }

    /// <summary>Flattens cards stored in steady columns into the reading order a paged switcher
    /// shows — row by row, left to right, each row ordered by its own tiles' position rather
    /// than index arithmetic, so no wrapped row is attributed the wrong card (CallView.readingRows).</summary>
    public static List<T> ReadingRows<T>(IReadOnlyList<T> items, Func<T, CGRect> frameOf)
    {
        // Sorting top-down, then left-right, lets each row be gathered greedily from the topmost
        // remaining tile.
        var framed = items.Select(item => (item, frameOf(item)))
            .OrderBy(e => e.Item2.Y).ThenBy(e => e.Item2.X).ToList();
        var result = new List<T>(items.Count);
        var row = new List<(T item, CGRect frame)>();
        void Flush()
        {
            // Within a row, order is by X alone, whatever the Y sort put first.
            result.AddRange(row.OrderBy(e => e.frame.X).Select(e => e.item));
        }
        foreach (var current in framed)
        {
            if (row.Count > 0)
            {
                var rowFrame = row[0].frame;
                // Tiles share a row when either one's vertical centre falls inside the other's
                // span. Tiles of different heights still group together. The comparison is always
                // against the row's first tile, not the last one added.
                bool sameRow = IsY(current.Item2.Y + current.Item2.Height / 2, rowFrame) || IsY(rowFrame.Y + rowFrame.Height / 2, current.Item2);
                if (!sameRow)
                {
                    Flush();
                    row.Clear();
                }
            }
            row.Add(current);
        }
        // The last row is flushed here, since no row change follows it. With no items, nothing is
        // added.
        Flush();
        return result;
    }

    /// <summary>
    /// Both edges are inclusive, so a centre exactly on a border counts as inside.
    /// </summary>
    static bool IsY(double y, CGRect frame) => y >= frame.Y && y <= frame.Y + frame.Height;

    /// <summary>The pill spends its height above each bubble: while its lifted footprint still
    /// fits beside the label the live screen keeps it, and once the column starves the pill
    /// drops rather than overlapping the one above (AppState.showsMessageCapsules).</summary>
    public static bool ShowsPill(double cell) => cell >= 88;

    /// <summary>How far above its column's centre the pill top should sit, in cell points —
    /// the height the pill occupies above the centre, matching the live
    /// .aspectRatio(contentMode: .fit) pill (AppState.bubbleCell).</summary>
    public static double PillOffsetY(double cell) => -BubbleMessagePillLayout.FootprintHeight(cell);

    /// <summary>The close rule (AppState.bubblePage.didSet): when friends leave and the shrunken
    /// list has fewer pages, the page shown must move with them.</summary>
    public static int PageAfterCountChange(int page, int count) => Math.Min(page, BubbleFieldLayout.PageCount(count) - 1);

    /// <summary>The shared syndicate field pager (the syndicate-pager addendum) —
    /// one language with the syndicates tab and its detail.</summary>
    public static class FieldPager
    {
        public static int MaximumPage(int items) => BubbleFieldLayout.PageCount(items) - 1;
        public static bool IsShown(int items) => BubbleClusterView.Pager.IsShown(MaximumPage(items));
        public static int Back(int page) => BubbleClusterView.Pager.Back(page);
        public static int Forward(int page, int items) => BubbleClusterView.Pager.Forward(page, MaximumPage(items));
        public static bool CanGoBack(int page) => BubbleClusterView.Pager.CanGoBack(page);
        public static bool CanGoForward(int page, int items) => BubbleClusterView.Pager.CanGoForward(page, MaximumPage(items));
        public static int Clamped(int page, int items) => BubbleClusterView.Pager.Clamped(page, MaximumPage(items));
    }
}
