using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Xunit;

namespace Taltenor.Tests.CoreUi;

public class DesignSystemTests
{
    /// <summary>
    /// sRGB reference values. Lightness is accepted both as a percentage and as a fraction.
    /// </summary>
    [Theory]
    [InlineData("oklch(62.796% 0.25768 29.2339)", "FF0000")]
    [InlineData("oklch(0.86644 0.29483 142.4953)", "00FF00")]
    [InlineData("oklch(0.45201 0.31321 264.052)", "0000FF")]
    [InlineData("oklch(1 0 0)", "FFFFFF")]
    [InlineData("oklch(0 0 0)", "000000")]
    [InlineData("oklch(0.59987 0 0)", "808080")]
    public void A_written_oklch_colour_is_painted_as_its_srgb_value(string written, string hex)
    {
        Assert.Equal(hex, DrawingCanvas.ParseColour(written).Hex);
    }

    [Fact]
    public void A_colour_outside_srgb_is_clipped_into_it()
    {
        // Chroma 0.4 at hue 145 lies outside sRGB. Clipping keeps every channel in 0–1, with red
        // at 0.
        var colour = OKLCH.Color(0.7, 0.4, 145);

        foreach (var channel in new[] { colour.Red, colour.Green, colour.Blue })
            Assert.InRange(channel, 0, 1);
        Assert.Equal(0, colour.Red);
    }

    [Fact]
    public void Participant_hues_wrap_around_the_list()
    {
        // Hue indexes wrap modulo the list length, and -1 gives the last entry.
        var count = OKLCH.ParticipantHues.Count;

        Assert.Equal(OKLCH.ParticipantHues[0], OKLCH.Hue(0));
        Assert.Equal(OKLCH.Hue(1), OKLCH.Hue(count + 1));
        Assert.Equal(OKLCH.ParticipantHues[^1], OKLCH.Hue(-1));
    }

    [Fact]
    public void Every_icon_reads_as_drawing_inside_its_canvas()
    {
        // Distinct drops enum aliases, which GetValues returns once per name.
        foreach (var icon in Enum.GetValues<TaltenorIcon>().Distinct())
        {
            var drawing = IconGeometry.Drawing(icon);
            var ink = drawing.InkBounds;

            Assert.True(drawing.PaintCount > 0, $"{icon} draws nothing");
            // Ink may extend to -1 and 25 on each axis but no further.
            Assert.True(ink.X >= -1 && ink.Y >= -1 && ink.X + ink.Width <= 25 && ink.Y + ink.Height <= 25, $"{icon} leaves the canvas: {ink}");
        }
        Assert.Equal("chevron-down", TaltenorIcons.Name(TaltenorIcon.ChevronDown));
        // Names come from a table, not the enum name: Xmark is "close".
        Assert.Equal("close", TaltenorIcons.Name(TaltenorIcon.Xmark));
    }

    [Fact]
    public void Fixture_borders_are_stroked_wholly_inside_their_shapes()
    {
        var borders = ShapeFixtures.All.Single(fixture => fixture.Name == "shapes-borders");
        var painter = new StrokeRecorder();

        ShapeFixtures.Draw(borders, painter);

        Assert.Equal(borders.Swatches.Count, painter.Strokes.Count);
        foreach (var (swatch, (outline, width)) in borders.Swatches.Zip(painter.Strokes))
        {
            var frame = swatch.Frame;
            foreach (var command in outline.Where(command => command.Kind != PathCommandKind.Close))
            {
                // The stroke is centred on the inset outline, so each point must sit half a width
                // inside the frame. 1e-6 absorbs rounding.
                Assert.InRange(command.To.X, frame.X + width / 2 - 1e-6, frame.X + frame.Width - width / 2 + 1e-6);
                Assert.InRange(command.To.Y, frame.Y + width / 2 - 1e-6, frame.Y + frame.Height - width / 2 + 1e-6);
            }
        }
    }

    [Fact]
    public void A_circle_swatch_outlines_an_ellipse_through_its_edges()
    {
        // A 40×20 box at (10,10) has centre (30,20) and radii 20 and 10, so its extreme points are
        // the four below.
        var outline = new SwatchShape(SwatchShapeKind.Circle, new CGSize(40, 20)).Outline(new CGPoint(10, 10));
        var ends = outline.Where(command => command.Kind != PathCommandKind.Close).Select(command => command.To).ToList();

        Assert.Contains(new CGPoint(50, 20), ends);
        Assert.Contains(new CGPoint(30, 30), ends);
        Assert.Contains(new CGPoint(10, 20), ends);
        Assert.Contains(new CGPoint(30, 10), ends);
    }

    private sealed class StrokeRecorder : IShapePainter
    {
        public List<(IReadOnlyList<PathCommand> Outline, double Width)> Strokes { get; } = [];

        public void Clear(CGSize size, TaltenorColor background) { }

        public void Fill(IReadOnlyList<PathCommand> outline, TaltenorColor fill, ShadowSpec? shadow, MacRendering rendering) { }

        public void Stroke(IReadOnlyList<PathCommand> insetOutline, TaltenorColor color, double lineWidth) =>
            Strokes.Add((insetOutline, lineWidth));
    }
}
