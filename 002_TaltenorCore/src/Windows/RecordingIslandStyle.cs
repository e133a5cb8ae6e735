using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using static Taltenor.Core.DesignSystem.Tokens.Colors;
using static Taltenor.Core.DesignSystem.Web;

namespace Taltenor.Core.Windows;

/// CSS: <c>RUNNING_RECORDING_ISLAND_GAP = 14px</c>, and the 32px floating and
/// 40px dock buttons (recording.css). Geometry stays in frames because a
/// borderless <c>NSWindow</c> island is a frame contract, not tokens.
public static class RecordingIslandStyle
{
    public const double Width = 342.0;

    /// 300ms close window; not themeable, and not in the token tables.
    public static readonly TimeSpan CloseDelay = TimeSpan.FromMilliseconds(300);

    /// <summary>
    /// Origin and Holds both use this, so the placement gap and the hover bridge stay the same
    /// width.
    /// </summary>
    public const double Gap = 14.0;
    public const double DockButtonSize = 40.0;
    public const double FloatingButtonSize = 32.0;

    /// The CSS caps the answered rows at three; more people collapse into
    /// "+N". Mac copies the rule.
    public const int FloatingMaximumPeople = 3;

    // CSS .text / .status / .protection-*: the ink-adaptive foreground chain
    public static TaltenorColor Title => IvoryText;
    public static TaltenorColor Subtle => InkSubtle;
    public static TaltenorColor Warning => WarningText;
    public static TaltenorColor Error => DangerText;

    /// CSS island background: /* Island on dark/Quiet: dark fill, ivory text */
    /// .island-surface { background: var(--color-surface-solid); color:
    /// var(--color-text); } — the floating panel's warm dark ground.
    public static TaltenorColor IslandFill => Tokens.Colors.Island.Fill.OnLight(Light.Bg);

    /// CSS island border: none at any theme (body.recording-island only). The
    /// retired ring is kept as the light-ground page colour for the recording
    /// view, the one surface that still underlays a page.
    public static TaltenorColor Ring(RecordingSummaryVariant variant) =>
        variant == RecordingSummaryVariant.Floating ? IslandFill : BgSurface;

    /// Chip fills (CSS island-dangerFill / island-successFill): a 22% tint over
    /// the island or the dark surface, 14% over the light page.
    public static TaltenorColor ChipFill(RecordingSummaryVariant variant)
    {
        // Only the floating panel tints over the island fill; every other variant uses the dark
        // surface.
        var surface = variant == RecordingSummaryVariant.Floating ? Tokens.Colors.Island.Fill : Surface.DarkValue;
        return new TaltenorColor(Mix(Recording, 0.22, surface), Mix(Recording, 0.14, Light.Bg));
    }

    public static TaltenorColor ChipText => Ivory.OnLight(Crimson);

    /// <summary>
    /// Linear blend per channel: share of a plus the rest of into. With share 0.22, a channel of
    /// 1.0 over 0.2 gives 0.22 + 0.156 = 0.376. The label rounds the share, so 0.22 prints as 22%.
    /// </summary>
    public static TaltenorColor Mix(TaltenorColor a, double share, TaltenorColor into)
    {
        static double Channel(double x, double y, double share) => x * share + y * (1 - share);
        return new TaltenorColor(Channel(a.Red, into.Red, share), Channel(a.Green, into.Green, share),
            Channel(a.Blue, into.Blue, share), $"color-mix({a.Hex} {(int)System.Math.Round(share * 100)}%, {into.Hex})");
    }

    /// The island hangs off its button: above, centred on it with a 14px gap;
    /// below, left edge flush with the gap under it.
    public static CGPoint Origin(RecordingIslandSide side, CGRect anchor, CGSize size) =>
        side == RecordingIslandSide.Above
            ? new CGPoint(anchor.MidX - size.Width / 2, anchor.MinY - Gap - size.Height)
            : new CGPoint(anchor.MinX, anchor.MaxY + Gap);

    /// Hover bridge shared by both panels: a click-through panel only sees the
    /// pointer over its own drawn pixels, so the strip the pointer crosses
    /// between button and island (the gap plus the track between them) counts
    /// as still inside.
    public static bool Holds(RecordingIslandSide side, CGRect button, CGRect island, CGPoint point)
    {
        // The strip is as wide as the island and runs from the island's near edge to the button's.
        // Any side other than Above is treated as below, as Origin does.
        var strip = side == RecordingIslandSide.Above
            ? new CGRect(island.MinX, island.MaxY, island.Width, button.MinY - island.MaxY)
            : new CGRect(island.MinX, button.MaxY, island.Width, island.MinY - button.MaxY);
        return Contains(button, point) || Contains(island, point) || Contains(strip, point);
    }

    /// <summary>
    /// Edges are inclusive, so a pointer exactly on a border shared by button, strip and island
    /// still holds.
    /// </summary>
    private static bool Contains(CGRect rect, CGPoint point) =>
        point.X >= rect.MinX && point.X <= rect.MaxX && point.Y >= rect.MinY && point.Y <= rect.MaxY;
}
