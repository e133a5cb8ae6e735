/*
 * Builds the decorative tiles shown for attach-sheet sources. Create draws a rounded 28pt tile
 * from one geometry, filled and then edged, and centres on it the 16pt glyph that Mark returns.
 * Mark switches on Source. Some cases reuse IconView glyphs or FigmaMark, and the others build
 * paths on their own grids and scale them down, using Corner, Filled, Scaled and Times. Hex, Solid
 * and Ramp turn 24-bit hex literals into WebPaint colours and brushes.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Windows.Foundation;
using Windows.UI;
using CoreColor = Taltenor.Core.DesignSystem.TaltenorColor;
using CoreShapes = Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The web's attach-sheet source tiles: a 28pt rounded tile wrapping a 16pt glyph,
/// painted from the web tokens.
/// </summary>
public static class AttachSourceTile
{
    /// <summary>
    /// Selects the glyph Mark draws, and each member has its own case in Mark's switch. A value
    /// outside these members matches no case and yields an empty 16pt canvas.
    /// </summary>
    public enum Source
    {
        UploadFromComputer,
        Image,
        WorkspaceFiles,
        GoogleDocs,
        GoogleDrive,
        Figma,
        ScheduledMeeting,
    }

    /// <summary>The tile's side.</summary>
    public const double Side = 28;

    /// <summary>The glyph (--icon-size).</summary>
    public const double MarkSide = 16;

    /// <summary>One tile with the glyph for <paramref name="source"/> centred on it.</summary>
    public static FrameworkElement Create(Source source)
    {
        // Hit testing is off so pointer input passes through the decoration to whatever hosts it.
        // The Raw accessibility view keeps the tile out of the control and content automation
        // views.
        var surface = new Canvas { Width = Side, Height = Side, IsHitTestVisible = false };
        AutomationProperties.SetAccessibilityView(surface, AccessibilityView.Raw);

        // The slot IS the tile: the tile fill plus a 1pt edge.
        var tile = CoreShapes.ShapeGeometry.RoundedRectangle(
            new CoreShapes.CGRect(0.5, 0.5, Side - 1, Side - 1),
            9, CoreShapes.RoundedCornerStyle.Continuous, true);
        // The fill is added before the edge so the 1pt stroke paints over it. The rectangle runs
        // from 0.5 to 27.5, so a 1pt stroke centred on it spans exactly 0 to 28 and stays inside
        // the canvas.
        surface.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = XamlPathSink.From(tile),
            Fill = WebPaint.Brush(CoreShapes.Web.TileFill),
        });
        surface.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
        {
            Data = XamlPathSink.From(tile),
            Stroke = WebPaint.Brush(CoreShapes.Web.TileEdge),
            StrokeThickness = 1,
        });

        // Example: inset = (28 - 16) / 2 = 6, so the glyph occupies 6..22 on both axes.
        var mark = Mark(source);
        var inset = (Side - MarkSide) / 2; // .attach-source-logo {padding:calc((--attach-tile-size - --icon-size) / 2)}
        Canvas.SetLeft(mark, inset);
        Canvas.SetTop(mark, inset);
        surface.Children.Add(mark);
        return surface;
    }

    /// <summary>
    /// X6 formats the literal as at least six uppercase hex digits, padding with leading zeros; for
    /// example 0x00CDDA becomes "00CDDA". The invariant culture keeps the text independent of the
    /// user's locale.
    /// </summary>
    private static CoreColor Hex(uint hex) => CoreColor.FromHex(hex.ToString("X6", System.Globalization.CultureInfo.InvariantCulture));

    /// <summary>
    /// Whether WebPaint registers the brush for theme repaint depends on the FollowsTheme flag of
    /// the colour that FromHex returns.
    /// </summary>
    private static SolidColorBrush Solid(uint hex) => WebPaint.Brush(Hex(hex));

    /// <summary>A horizontal gradient in absolute coordinates: the stops are given on
    /// the glyph's own grid and scaled onto the tile with it.</summary>
    private static LinearGradientBrush Ramp((double Offset, uint Hex)[] stops, Point start, Point end, double scale)
    {
        // The stop colours are resolved once through WebPaint.Color and are not registered, so
        // WebPaint.Repaint never updates a gradient.
        var collection = new GradientStopCollection();
        foreach (var (offset, hex) in stops)
        {
            collection.Add(new GradientStop { Offset = offset, Color = WebPaint.Color(Hex(hex)) });
        }
        // With Absolute mapping, the points are in the glyph canvas's own coordinates rather than
        // fractions of the shape's bounds. That is why they are multiplied by the same scale as
        // the geometry.
        return new LinearGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            StartPoint = new Point(start.X * scale, start.Y * scale),
            EndPoint = new Point(end.X * scale, end.Y * scale),
            GradientStops = collection,
        };
    }

    private static FrameworkElement Mark(Source source)
    {
        // The drawn glyphs are laid out on a 24-unit grid and scaled by MarkSide/24.
        var surface = new Canvas { Width = MarkSide, Height = MarkSide };
        // unit = 16 / 24 ≈ 0.667, so a grid coordinate of 12 lands at 8, the glyph's centre.
        var unit = MarkSide / 24.0;

        switch (source)
        {
            case Source.UploadFromComputer:
                // The upload glyph in ivory.
                surface.Children.Add(IconView.Create(CoreShapes.TaltenorIcon.UploadFromComputer, MarkSide, Taltenor.Core.DesignSystem.Web.IvoryText));
                break;
            case Source.Image:
                // The image glyph in ivory.
                surface.Children.Add(IconView.Create(CoreShapes.TaltenorIcon.ImageSource, MarkSide, Taltenor.Core.DesignSystem.Web.IvoryText));
                break;
            case Source.WorkspaceFiles:
                {
                    // A gradient ring with seven stroked dots, drawn on a 203.94 grid
                    // scaled onto the glyph. EvenOdd punches the inner circle from the outer.
                    var s = MarkSide / 203.94;
                    // Example: s = 16 / 203.94 ≈ 0.0785, so the outer radius is about 8.0 and the
                    // inner about 5.75. EvenOdd leaves a band about 2.25 wide.
                    var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
                    ring.Children.Add(new EllipseGeometry { Center = new Point(101.97 * s, 101.97 * s), RadiusX = 101.94 * s, RadiusY = 101.94 * s });
                    ring.Children.Add(new EllipseGeometry { Center = new Point(101.97 * s, 101.97 * s), RadiusX = 73.32 * s, RadiusY = 73.32 * s });
                    surface.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                    {
                        Data = ring,
                        Fill = Ramp(
                        [
                            (0.00, 0x00CDDA),
                            (0.40, 0x6E7CFF),
                            (0.72, 0xAE96FF),
                            (1.00, 0xF67BD1),
                        ],
                        new Point(0, 0), new Point(203.94, 0), s),
                    });
                    // Each dot is a stroked, unfilled circle of radius 17.7 × s ≈ 1.39 with a
                    // stroke of about 0.45. The dots are centred on their grid points.
                    foreach (var (x, y, stroke) in new (double X, double Y, uint Stroke)[]
                    {
                        (55.01, 101.97, 0x00CDDA),
                        (78.49, 61.3, 0x2EABE9),
                        (78.49, 142.64, 0x5C8AF9),
                        (101.97, 101.97, 0x8284FF),
                        (125.45, 61.3, 0xA392FF),
                        (125.45, 142.64, 0xCB8BEC),
                        (148.93, 101.97, 0xF67BD1),
                    })
                    {
                        surface.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                        {
                            Data = new EllipseGeometry { Center = new Point(x * s, y * s), RadiusX = 17.7 * s, RadiusY = 17.7 * s },
                            Stroke = Solid(stroke),
                            StrokeThickness = 5.78 * s,
                        });
                    }
                    break;
                }
            case Source.GoogleDocs:
                // A blue page with a folded corner and three white text lines.
                var page = new PathFigure { StartPoint = new Point(6.5 * unit, 2 * unit), IsClosed = true };
                page.Segments.Add(new LineSegment { Point = new Point(14 * unit, 2 * unit) });
                page.Segments.Add(new LineSegment { Point = new Point(19.5 * unit, 7.5 * unit) });
                page.Segments.Add(new LineSegment { Point = new Point(19.5 * unit, 20 * unit) });
                // Each Corner call ends its arc at the point where the next straight edge begins.
                // For example, (19.5,20) to (17.5,22) rounds the bottom-right corner with radius
                // 2.
                page.Segments.Add(Corner(17.5, 22, 2, unit));
                page.Segments.Add(new LineSegment { Point = new Point(6.5 * unit, 22 * unit) });
                page.Segments.Add(Corner(4.5, 20, 2, unit));
                page.Segments.Add(new LineSegment { Point = new Point(4.5 * unit, 4 * unit) });
                page.Segments.Add(Corner(6.5, 2, 2, unit));
                surface.Children.Add(Filled(page, 0x4285F4));
                // The fold triangle is added after the page so it paints over the cut corner. Its
                // counterclockwise arc of radius 1.5 rounds the inside of the fold from (14,6) to
                // (15.5,7.5).
                var flap = new PathFigure { StartPoint = new Point(14 * unit, 2 * unit), IsClosed = true };
                flap.Segments.Add(new LineSegment { Point = new Point(14 * unit, 6 * unit) });
                flap.Segments.Add(new ArcSegment { Point = new Point(15.5 * unit, 7.5 * unit), Size = new Size(1.5 * unit, 1.5 * unit), SweepDirection = SweepDirection.Counterclockwise });
                flap.Segments.Add(new LineSegment { Point = new Point(19.5 * unit, 7.5 * unit) });
                surface.Children.Add(Filled(flap, 0xA1C2FA));
                // Each entry is a line's top y and its width on the grid. All lines start at x 7.5
                // and are 1.5 tall, and the last line is shorter.
                foreach (var (y, width) in new (double Y, double Width)[]
                {
                    (11, 9), (14, 9), (17, 6),
                })
                {
                    // The rounded rectangle is built in grid units and then passed through Scaled,
                    // so its corner radius of 0.75 shrinks with it to about 0.5.
                    surface.Children.Add(new Microsoft.UI.Xaml.Shapes.Path
                    {
                        Data = XamlPathSink.From(Scaled(CoreShapes.ShapeGeometry.RoundedRectangle(new CoreShapes.CGRect(7.5, y, width, 1.5), 0.75, CoreShapes.RoundedCornerStyle.Continuous, true), unit)),
                        Fill = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.White),
                    });
                }
                break;
            case Source.GoogleDrive:
                // Three parallelogram faces, yellow, green and blue.
                var bases = new (double, double)[][]
                {
                    [(8.2, 3), (15.8, 3), (22, 13.8), (14.4, 13.8)],   // #FFBA00
                    [(8.2, 3), (2, 13.8), (5.8, 20.4), (12, 9.6)],     // #0F9D58
                    [(5.8, 20.4), (18.2, 20.4), (22, 13.8), (9.6, 13.8)], // #4285F4
                };
                // The fills are index-aligned with bases: face i is filled with fills[i].
                uint[] fills = [0xFFBA00, 0x0F9D58, 0x4285F4];
                for (var face = 0; face < bases.Length; face++)
                {
                    // The first vertex becomes StartPoint and the rest become straight segments.
                    // IsClosed adds the fourth edge back to the start.
                    var figure = new PathFigure { StartPoint = new Point(bases[face][0].Item1 * unit, bases[face][0].Item2 * unit), IsClosed = true };
                    foreach (var (x, y) in bases[face].Skip(1))
                    {
                        figure.Segments.Add(new LineSegment { Point = new Point(x * unit, y * unit) });
                    }
                    surface.Children.Add(Filled(figure, fills[face]));
                }
                break;
            case Source.Figma:
                {
                    // The four-circle Figma logo.
                    var figma = new FigmaMark(MarkSide);
                    // This shifts FigmaMark right within the 16pt glyph. Its top stays at 0.
                    Canvas.SetLeft(figma, 2.666666666666667);
                    surface.Children.Add(figma);
                    break;
                }
            case Source.ScheduledMeeting:
                {
                    // A calendar glyph in ivory, inset 1.5 on a 13pt side.
                    var calendar = IconView.Create(CoreShapes.TaltenorIcon.Calendar, MarkSide - 3, Taltenor.Core.DesignSystem.Web.IvoryText);
                    // The calendar is 16 - 3 = 13 wide and sits 1.5 in from each side, so it
                    // remains centred in the glyph.
                    Canvas.SetLeft(calendar, 1.5);
                    Canvas.SetTop(calendar, 1.5);
                    surface.Children.Add(calendar);
                    break;
                }
        }

        return surface;
    }

    /// <summary>A convex corner of the docs page: a clockwise arc,
    /// scaled onto the 16pt tile.</summary>
    private static ArcSegment Corner(double x, double y, double radius, double unit)
        => new()
        {
            Point = new Point(x * unit, y * unit),
            Size = new Size(radius * unit, radius * unit),
            SweepDirection = SweepDirection.Clockwise,
        };

    /// <summary>One solid-filled figure as a path.</summary>
    private static Microsoft.UI.Xaml.Shapes.Path Filled(PathFigure figure, uint hex)
    {
        // Each figure gets its own PathGeometry and Path, so every face or page part can carry its
        // own solid fill.
        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        return new Microsoft.UI.Xaml.Shapes.Path { Data = geometry, Fill = Solid(hex) };
    }

    /// <summary>Scale ONE path's coordinates onto the 24-unit grid the docs page is drawn on.</summary>
    private static IReadOnlyList<CoreShapes.PathCommand> Scaled(IReadOnlyList<CoreShapes.PathCommand> commands, double scale)
        => commands.Select(c => new CoreShapes.PathCommand(
            c.Kind,
            Times(c.To, scale),
            Times(c.Control1, scale),
            Times(c.Control2, scale))).ToList();

    /// <summary>
    /// Only the coordinates are multiplied; the command kind passes through Scaled unchanged.
    /// </summary>
    private static CoreShapes.CGPoint Times(CoreShapes.CGPoint point, double scale)
        => new(point.X * scale, point.Y * scale);
}
