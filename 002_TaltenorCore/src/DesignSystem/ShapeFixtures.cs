/*
 * Builds a catalogue of named shape test sheets and renders any one of them through an
 * IShapePainter. The private builders lay swatches out on fixed grids of cells. All passes every
 * sheet through Snapped, so each swatch edge lands on a half-point, and caches the list after its
 * first read. Draw clears the canvas to the sheet's background, then paints the swatches in list
 * order, so later swatches overlap earlier ones.
 */
namespace Taltenor.Core.DesignSystem;

public static class ShapeFixtures
{
    public const double PictureScale = 2.0;

    /// <summary>
    /// Holds the snapped catalogue once All has built it. Later reads return this same list instead
    /// of rebuilding the sheets.
    /// </summary>
    private static IReadOnlyList<ShapeFixture>? s_all;

    public static void Draw(ShapeFixture fixture, IShapePainter painter)
    {
        ArgumentNullException.ThrowIfNull(fixture);
        ArgumentNullException.ThrowIfNull(painter);
        // Clearing comes first so every swatch paints over the sheet's background at the sheet's
        // size.
        painter.Clear(fixture.Size, fixture.Background);
        foreach (var swatch in fixture.Swatches)
        {
            // A swatch is filled only when it has a fill. Its shadow is cast from that fill, so a
            // shadow on a swatch without a fill is never drawn.
            if (swatch.Fill is { } fill)
            {
                var cast = swatch.Shadow is { } shadow ? shadow.CastBy(fill, fixture.Rendering) : (ShadowSpec?)null;
                painter.Fill(swatch.Shape.Outline(swatch.Origin, fixture.Rendering), fill, cast, fixture.Rendering);
            }
            // The border is stroked after the fill, so it always sits on top of the swatch's own
            // fill and shadow.
            if (swatch.Border is { } border)
            {
                // The outline is inset by half the line width, so a stroke centred on it reaches
                // exactly the shape's edge. For a 2-point border the inset is 1, and the stroke
                // covers the innermost 2 points.
                painter.Stroke(
                    swatch.Shape.InsetOutline(swatch.Origin, border.LineWidth / 2, fixture.Rendering),
                    border.Color,
                    border.LineWidth);
            }
        }
    }

    /// <summary>
    /// Has eight sheets. The two screen variants get their Rendering replaced before Snapped runs,
    /// so snapping applies to them as well.
    /// </summary>
    public static IReadOnlyList<ShapeFixture> All => s_all ??= [.. new[]
    {
        Radii(),
        Capsules(),
        Bubbles(),
        Borders(),
        Shadows("shapes-shadows", Tokens.Colors.Bg),
        Shadows("shapes-shadows-light", Tokens.Colors.Ivory),
        Shadows("shapes-shadows-screen", Tokens.Colors.Bg) with { Rendering = MacRendering.Screen },
        Shadows("shapes-shadows-light-screen", Tokens.Colors.Ivory) with { Rendering = MacRendering.Screen },
    }
    .Select(Snapped)];

    /// <summary>x.5 everywhere (see the MacDrawing ledger): the ruling
    /// grid. The .5 rule holds for rects AND closed outlines (hairline
    /// borders, focus rings), so every origin and size snaps
    /// independently — an outline offset by a whole point is off-grid
    /// exactly like a half-point misalignment would be. Idempotent, so
    /// the goldens are `Draw(Snapped(fixture))`; the committed PNGs are
    /// manifest artifacts of the snap, asserted by [FixtureGoldenTests]
    /// and [ManifestTests].</summary>
    public static ShapeFixture Snapped(ShapeFixture fixture) => fixture with
    {
        Swatches = fixture.Swatches.Select(swatch =>
        {
            // Each edge is snapped on its own rather than snapping the origin and the size. This
            // keeps both the left and the right edge on the half-point grid.
            var frame = swatch.Frame;
            var left = Snap(frame.X);
            var top = Snap(frame.Y);
            // The size is then derived from the snapped edges. For X 12.3 and Width 96.4, left
            // becomes 12.5 and right (108.7) becomes 108.5, giving a width of 96.
            var right = Snap(frame.X + frame.Width);
            var bottom = Snap(frame.Y + frame.Height);
            return swatch with
            {
                Origin = new CGPoint(left, top),
                Shape = swatch.Shape with { Size = new CGSize(right - left, bottom - top) },
            };
        }).ToList(),
    };

    /// <summary>
    /// Rounds to the nearest half point, with ties moving away from zero. For example, 10.25
    /// doubles to 20.5, rounds to 21 and halves to 10.5, while -0.25 becomes -0.5. Values already
    /// on a half point come back unchanged, which is why snapping twice changes nothing.
    /// </summary>
    private static double Snap(double points) => Math.Round(points * 2, MidpointRounding.AwayFromZero) / 2;

    /// <summary>
    /// Used as the fill for every radius and capsule swatch and as the border colour for every
    /// border swatch.
    /// </summary>
    private static readonly TaltenorColor White = Tokens.Colors.Text.Primary;

    /// <summary>
    /// Each entry becomes one cell of three rounded rectangles in the radii sheet. The 32 entries
    /// exactly fill its eight fixed rows of four.
    /// </summary>
    public static IReadOnlyList<(string Name, double Radius, RoundedCornerStyle Style)> RadiusEntries { get; } =
    [
        ("bubble", 999, RoundedCornerStyle.Continuous),
        ("pill", 15_984, RoundedCornerStyle.Continuous),
        ("panel", 24, RoundedCornerStyle.Continuous),
        ("card", 20, RoundedCornerStyle.Continuous),
        ("button", 16, RoundedCornerStyle.Continuous),
        ("button-sm", 11, RoundedCornerStyle.Continuous),
        ("button-md", 13, RoundedCornerStyle.Continuous),
        ("input", 14, RoundedCornerStyle.Continuous),
        ("wash", 22, RoundedCornerStyle.Continuous),
        ("wash-sm", 18, RoundedCornerStyle.Continuous),
        ("chip", 10, RoundedCornerStyle.Continuous),
        ("tile", 9, RoundedCornerStyle.Continuous),
        ("check", 6, RoundedCornerStyle.Continuous),
        ("chat-gallery-tile", 4, RoundedCornerStyle.Continuous),
        ("link-field", 12, RoundedCornerStyle.Continuous),
        ("chip-button", 7, RoundedCornerStyle.Continuous),
        ("island-open", 30, RoundedCornerStyle.Continuous),
        ("tray", 26, RoundedCornerStyle.Continuous),
        ("panel-lg", 26, RoundedCornerStyle.Continuous),
        ("web-card", 18, RoundedCornerStyle.Continuous),
        ("web-btn-sm", 11, RoundedCornerStyle.Continuous),
        ("web-btn-md", 13, RoundedCornerStyle.Continuous),
        ("web-btn", 16, RoundedCornerStyle.Continuous),
        ("web-lg", 8, RoundedCornerStyle.Continuous),
        ("figma-thumb", 3, RoundedCornerStyle.Continuous),
        ("focus-ring-11", 15, RoundedCornerStyle.Continuous),
        ("focus-ring-13", 17, RoundedCornerStyle.Continuous),
        ("focus-ring-24", 28, RoundedCornerStyle.Continuous),
        ("circular-tile", 9, RoundedCornerStyle.Circular),
        ("circular-badge", 6, RoundedCornerStyle.Circular),
        ("circular-icon-rect", 2, RoundedCornerStyle.Circular),
        ("circular-capsule", 999, RoundedCornerStyle.Circular),
    ];

    /// <summary>
    /// Each entry becomes one capsule, centred in a 320 by 100 cell. The sheet's four rows of four
    /// hold up to 16 entries.
    /// </summary>
    public static IReadOnlyList<(string Name, double Width, double Height)> CapsuleEntries { get; } =
    [
        ("switch-track", 44, 24),
        ("badge-minimum", 14, 14),
        ("menu-pill", 60, 20),
        ("dock-pill", 216, 52),
        ("message-pill", 168, 24),
        ("segmented-track", 200, 32),
        ("count-badge", 72, 40),
        ("status-chip", 40, 22),
        ("thin", 120, 4),
        ("tall", 24, 80),
        ("island", 300, 36),
        ("recording", 240, 44),
        ("round", 48, 48),
    ];

    /// <summary>
    /// Each radius entry gets its own 272 by 72 cell in four columns. The canvas is 1088 by 576, so
    /// a 33rd entry would fall below it.
    /// </summary>
    private static ShapeFixture Radii()
    {
        var swatches = new List<ShapeSwatch>();
        for (var index = 0; index < RadiusEntries.Count; index++)
        {
            var (name, radius, style) = RadiusEntries[index];
            // For example, index 5 sits at column 1 and row 1, so its cell starts at (272, 72).
            var column = index % 4;
            var row = index / 4;
            var cellLeft = column * 272.0;
            var cellTop = row * 72.0;
            // The three swatches put the same radius on a wide, a square and a thin box. The
            // square starts at offset 12 and the thin box at offset 28, which centres both
            // vertically in the 72-point cell.
            swatches.Add(new ShapeSwatch(name + " wide", new CGPoint(cellLeft + 8, cellTop + 8),
                new SwatchShape(SwatchShapeKind.RoundedRectangle, new CGSize(96, 56), radius, style), White));
            swatches.Add(new ShapeSwatch(name + " square", new CGPoint(cellLeft + 112, cellTop + 12),
                new SwatchShape(SwatchShapeKind.RoundedRectangle, new CGSize(48, 48), radius, style), White));
            swatches.Add(new ShapeSwatch(name + " thin", new CGPoint(cellLeft + 168, cellTop + 28),
                new SwatchShape(SwatchShapeKind.RoundedRectangle, new CGSize(96, 16), radius, style), White));
        }
        return new ShapeFixture("shapes-radii", new CGSize(4 * 272, 8 * 72), Tokens.Colors.Bg, swatches, MacRendering.SnapshotCapture);
    }

    private static ShapeFixture Capsules()
    {
        var swatches = new List<ShapeSwatch>();
        for (var index = 0; index < CapsuleEntries.Count; index++)
        {
            var (name, width, height) = CapsuleEntries[index];
            var column = index % 4;
            var row = index / 4;
            var cellLeft = column * 320.0;
            var cellTop = row * 100.0;
            // The offsets centre the capsule in its cell. For switch-track, 44 by 24, the offsets
            // are (138, 38).
            swatches.Add(new ShapeSwatch(name,
                new CGPoint(cellLeft + (320 - width) / 2, cellTop + (100 - height) / 2),
                new SwatchShape(SwatchShapeKind.Capsule, new CGSize(width, height), 0, RoundedCornerStyle.Continuous), White));
        }
        return new ShapeFixture("shapes-capsules", new CGSize(4 * 320, 4 * 100), Tokens.Colors.Bg, swatches, MacRendering.SnapshotCapture);
    }

    /// <summary>
    /// Lays ten swatch positions out in five columns of 240 by 240, giving a 1200 by 480 canvas.
    /// Each bubble takes one position.
    /// </summary>
    private static ShapeFixture Bubbles()
    {
        var swatches = new List<ShapeSwatch>();
        var ring = Web.Accent200;
        var face = Tokens.Colors.Elevated;

        void Bubble(string name, double size, int index, bool isHighlighted, bool isSpeaking)
        {
            // The highlighted and speaking flags feed the geometry, which supplies the ring width,
            // shadow radius and offset, and shadow colour used below.
            var geometry = new BubbleGeometry(size, 290) { IsHighlighted = isHighlighted, IsSpeaking = isSpeaking };
            var shadow = new ShadowSpec(
                geometry.ShadowColourFor(Tokens.BubbleGradients.DeepIndigoLilac),
                geometry.ShadowRadius, 0, geometry.ShadowOffset);
            // The outer circle is filled with the ring colour and carries the shadow. It is added
            // first so the face drawn next covers all but a ring of RingWidth.
            var origin = Centred(index, 5, 240, 240, size, size);
            swatches.Add(new ShapeSwatch(name, origin, Circle(size), ring, Shadow: shadow));
            var ringWidth = geometry.RingWidth;
            // The face is inset by the ring width on every side and shrunk by twice that width, so
            // it stays concentric with the outer circle.
            swatches.Add(new ShapeSwatch(name + " face", new CGPoint(origin.X + ringWidth, origin.Y + ringWidth),
                Circle(size - 2 * ringWidth), face));
        }

        Bubble("bubble-56", 56, 0, false, false);
        Bubble("bubble-72", 72, 1, false, false);
        Bubble("bubble-88", 88, 2, false, false);
        Bubble("bubble-160", 160, 3, false, false);
        Bubble("bubble-169", 169, 4, false, false);
        Bubble("bubble-169-own", 169, 5, true, false);
        Bubble("bubble-169-speaking", 169, 6, false, true);

        var badge = Centred(7, 5, 240, 240, 16, 16);
        var hairline = Web.MessagePill;
        // The 20-point ring starts 2 points up and left of the 16-point badge, so the two are
        // concentric. It is added before the badge so the badge paints over its centre.
        swatches.Add(new ShapeSwatch("mute-badge ring", new CGPoint(badge.X - 2, badge.Y - 2), Circle(20),
            hairline, Shadow: new ShadowSpec(Black.Opacity(0.4), 3, 0, 2)));
        swatches.Add(new ShapeSwatch("mute-badge", badge, Circle(16), OKLCH.Color(0.65, 0.2, 28)));

        var picker = Centred(8, 5, 240, 240, 22, 22);
        swatches.Add(new ShapeSwatch("quick-picker", picker, Circle(22), Web.RoomCard,
            Shadow: new ShadowSpec(Black.Opacity(0.45), 4, 0, 2)));

        var screen = Centred(9, 5, 240, 240, 28, 28);
        swatches.Add(new ShapeSwatch("screen-badge", screen, Circle(28), Tokens.Colors.Accent));

        return new ShapeFixture("shapes-bubbles", new CGSize(5 * 240, 2 * 240), Tokens.Colors.Bg, swatches, MacRendering.SnapshotCapture);
    }

    /// <remarks>Borders draw their full width INSIDE the shape rect
    /// (MacDrawing.Border strokes the inset rect with inward-clamped
    /// corner radii); stroke the matching SwatchShape.InsetOutline.</remarks>
    public static IReadOnlyList<(string Name, SwatchShape Shape, double LineWidth)> BorderEntries { get; } =
    [
        ("hairline-card", new SwatchShape(SwatchShapeKind.RoundedRectangle, new CGSize(200, 120), 20, RoundedCornerStyle.Continuous), 0.5),
        ("edge-wash-sm", new SwatchShape(SwatchShapeKind.RoundedRectangle, new CGSize(200, 64), 18, RoundedCornerStyle.Continuous), 1),
        ("check-circle", new SwatchShape(SwatchShapeKind.Circle, new CGSize(24, 24), 0, RoundedCornerStyle.Continuous), 1.5),
        ("focus-ring-input", new SwatchShape(SwatchShapeKind.RoundedRectangle, new CGSize(208, 48), 18, RoundedCornerStyle.Continuous), 2),
        ("focus-ring-switch", new SwatchShape(SwatchShapeKind.Capsule, new CGSize(52, 32), 0, RoundedCornerStyle.Continuous), 2),
        ("badge-ring", new SwatchShape(SwatchShapeKind.Circle, new CGSize(20, 20), 0, RoundedCornerStyle.Continuous), 2),
        ("hairline-pill", new SwatchShape(SwatchShapeKind.Capsule, new CGSize(216, 52), 0, RoundedCornerStyle.Continuous), 0.5),
        ("checked-radio", new SwatchShape(SwatchShapeKind.Circle, new CGSize(20, 20), 0, RoundedCornerStyle.Continuous), 5),
    ];

    /// <summary>
    /// Eight border-only swatches, with no fill, each centred in a 280 by 160 cell, four per row,
    /// giving a 1120 by 320 canvas.
    /// </summary>
    private static ShapeFixture Borders()
    {
        var swatches = new List<ShapeSwatch>();
        for (var index = 0; index < BorderEntries.Count; index++)
        {
            var (name, shape, width) = BorderEntries[index];
            var origin = Centred(index, 4, 280, 160, shape.Size.Width, shape.Size.Height);
            swatches.Add(new ShapeSwatch(name, origin, shape, Border: new SwatchBorder(White, width)));
        }
        return new ShapeFixture("shapes-borders", new CGSize(4 * 280, 2 * 160), Tokens.Colors.Bg, swatches, MacRendering.SnapshotCapture);
    }

    /// <summary>One shadow algorithm (MacDrawing — BorderRingView's
    /// scaffold too) and every shape the system casts a glow on: all
    /// <see cref="MacShadows.All"/> variants, a tinted skin, the
    /// glass-pill cast against a stage behind it, and the warm-light
    /// skins where the same shadow reads warm tan against white.</summary>
    private static ShapeFixture Shadows(string name, TaltenorColor background)
    {
        // Used for four sheets, which differ in background and rendering mode.
        var swatches = new List<ShapeSwatch>();
        var surface = Tokens.Colors.Surface;
        // Every MacShadows entry is drawn on the surface colour. Two extra entries then reuse the
        // shape and shadow of entry 1 with a half-transparent surface fill and a translucent
        // room-card fill, so MacShadows.All must hold at least two entries.
        var entries = MacShadows.All
            .Select(shadow => (shadow.Name, shadow.Shape, surface, shadow.Shadow))
            .Append(("translucent-fill", MacShadows.All[1].Shape, surface.Opacity(0.5), MacShadows.All[1].Shadow))
            .Append(("glass-pill-fill", MacShadows.All[1].Shape, Web.RoomCard.Opacity(0.78), MacShadows.All[1].Shadow))
            .ToList();
        for (var index = 0; index < entries.Count; index++)
        {
            var (swatchName, shape, fill, shadow) = entries[index];
            swatches.Add(new ShapeSwatch(swatchName, Centred(index, 5, 300, 300, shape.Size.Width, shape.Size.Height),
                shape, fill, shadow));
        }
        // The 5 by 5 grid of 300-point cells holds up to 25 entries. Any entry past that would be
        // placed below the canvas.
        return new ShapeFixture(name, new CGSize(5 * 300, 5 * 300), background, swatches, MacRendering.SnapshotCapture);
    }

    /// <summary>
    /// Builds a circle of the given diameter. The radius argument is 0 because the Circle kind does
    /// not use it in the shown shapes.
    /// </summary>
    private static SwatchShape Circle(double size) => new(SwatchShapeKind.Circle, new CGSize(size, size), 0, RoundedCornerStyle.Continuous);

    /// <summary>
    /// Returns the top-left corner that centres a width by height box in cell index of a grid with
    /// the given number of columns. For index 7, five columns, 240-point cells and a 16-point box,
    /// the result is (592, 352).
    /// </summary>
    private static CGPoint Centred(int index, int columns, double cellWidth, double cellHeight, double width, double height) =>
        new((index % columns) * cellWidth + (cellWidth - width) / 2, (index / columns) * cellHeight + (cellHeight - height) / 2);

    /// <summary>
    /// Opaque black, used only for the badge and picker shadows, which scale its opacity down to
    /// 0.4 and 0.45.
    /// </summary>
    private static readonly TaltenorColor Black = new(0, 0, 0, "000000");
}
