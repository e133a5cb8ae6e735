using System.Runtime.InteropServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;
using Taltenor.Media.Rendering.Effects;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.Windows;

/// A panel that draws its layers and pictures inside one rounded outline, which
/// can be cut by another element's rectangle and, when asked, is laid onto the
/// screen's pixel grid.
public sealed class PictureSurface : Grid
{
    /// <summary>
    /// The one-pixel room on each side. It matches the -1 margin a pixel-aligned layer starts with.
    /// </summary>
    const double AlignedSlack = 1;

    readonly Grid _paths = new() { IsHitTestVisible = false };

    public PictureSurface(double radius)
    {
        Radius = radius;
        Children.Add(_paths);

        // The paths are duplicates of the shape already announced, so they stay
        // out of the automation tree.
        AutomationProperties.SetAccessibilityView(_paths, AccessibilityView.Raw);

        // A resize changes the outline, so it is redrawn. The key below makes repeat calls cheap.
        SizeChanged += (_, _) => Redraw();

        // A size change only happens when this grid is resized, and these are
        // placed by their neighbours as a list fills — so the position has to
        // be followed on every layout pass rather than once.
        LayoutUpdated += (_, _) => Redraw();
    }

    public double Radius { get; }

    /// Whether the outline is laid onto the screen's pixel grid before it is drawn.
    public bool PixelAligned { get; init; }

    /// Where the shape was last drawn, in this panel's own coordinates. Null until
    /// it has been drawn.
    public CGRect? Placed { get; private set; }

    /// One layer filled with the given brush inside the outline, drawn under
    /// everything added after it.
    public Path AddLayer(Brush fill)
    {
        var path = new Path
        {
            Fill = fill,
            IsHitTestVisible = false,

            // When pixel aligned the outline is already placed on the grid, so
            // layout rounding would only add its own rounding on top.
            UseLayoutRounding = !PixelAligned,

            // Room for the outline's shift onto the pixel grid.
            Margin = PixelAligned ? new Thickness(-1) : default,
        };
        // Layers draw in the order they are added, so a later layer lies above an earlier one.
        _layers.Add(path);
        _paths.Children.Add(path);
        _drawnFor = null;   // the next redraw has to draw into this one
        return path;
    }

    /// An image, scaled to cover the whole layer, centred or anchored at the
    /// top left.
    public Path AddPicture(ImageSource source, PictureAnchor anchor)
    {
        // UniformToFill covers the whole layer and crops what overflows. The alignment picks which
        // part stays.
        var brush = new ImageBrush { ImageSource = source, Stretch = Stretch.UniformToFill };

        brush.AlignmentX = anchor == PictureAnchor.Centre
            ? AlignmentX.Center : AlignmentX.Left;
        brush.AlignmentY = anchor == PictureAnchor.Centre
            ? AlignmentY.Center : AlignmentY.Top;

        return AddLayer(brush);
    }

    /// One picture, shown the way it arrived.
    ///
    /// A still goes through the brush layer above. An animation is shown as an
    /// image instead, because a brush does not play frames, and it is clipped to
    /// the outline on its own.
    public FrameworkElement AddPicture(ChatPicture picture)
    {
        if (!picture.IsAnimated)
            return AddPicture(picture.Source, PictureAnchor.Centre);

        var image = new Image
        {
            Source = picture.Source,
            Stretch = Stretch.Fill,

            // The picture passes input through to what lies underneath.
            IsHitTestVisible = false,
        };
        _animated.Add(image);
        _paths.Children.Add(image);
        _drawnFor = null;   // the next redraw has to clip this one too
        return image;
    }

    readonly List<Path> _layers = [];   // shapes
    readonly List<Image> _animated = [];   // pictures
    FrameworkElement? _clipOwner;
    double _clipRadius;
    Thickness _clipInset;

    /// Cuts another element's rectangle, pushed inward by the inset and rounded
    /// by the radius, out of these shapes and pictures.
    public void ClipTo(FrameworkElement owner, double radius,
        Thickness inset = default)
    {
        _clipOwner = owner;
        _clipRadius = radius;
        _clipInset = inset;
        // Cleared so the next pass draws even if size and position are unchanged.
        _drawnFor = null;
    }

    /// What the last drawing was made for. Redraw runs on every layout pass, and
    /// mostly with the same figures, so this keeps it from redrawing each time.
    (double, double, double, double)? _drawnFor;

    void Redraw()
    {
        var size = new CGSize(ActualWidth, ActualHeight);
        // Nothing can be drawn before layout gives a size. The key is left alone, so the first
        // real pass still draws.
        if (size.Width <= 0 || size.Height <= 0)
            return;

        CGRect? clip = null;
        // An owner not laid out yet has no width. The shapes are then drawn uncut rather than cut
        // to nothing.
        if (_clipOwner is { ActualWidth: > 0 } owner)
        {
            try
            {
                var origin = owner.TransformToVisual(this)
                    .TransformPoint(default);

                // The owner's rectangle, pushed inward by its inset.
                clip = new(
                    origin.X + _clipInset.Left,
                    origin.Y + _clipInset.Top,
                    owner.ActualWidth - _clipInset.Left - _clipInset.Right,
                    owner.ActualHeight - _clipInset.Top - _clipInset.Bottom);
            }
            catch (ArgumentException)
            {
                // Leaving here keeps the last drawing and key untouched, so a later pass tries
                // again.
                return;   // no common ancestor this pass
            }
        }

        double horizontalAxis = 0;
        double verticalAxis = 0;
        var visualOffsetX = AlignedSlack;
        var visualOffsetY = AlignedSlack;

        if (PixelAligned && XamlRoot is { RasterizationScale: > 0 } root)
        {
            try
            {
                // A null target gives the position relative to the window's content root.
                var screen = TransformToVisual(null).TransformPoint(default);
                var scale = root.RasterizationScale;

                // How far past a device pixel boundary the panel sits, so the
                // layers can start their drawing on a whole pixel.
                visualOffsetX = AlignedSlack + Below(screen.X - AlignedSlack, scale);
                visualOffsetY = AlignedSlack + Below(screen.Y - AlignedSlack, scale);

                (horizontalAxis, var width) = PictureClip.PixelEdges(screen.X, size.Width, scale);
                (verticalAxis, var height) = PictureClip.PixelEdges(screen.Y, size.Height, scale);
                size = new CGSize(width, height);

                // The outline is built from the origin and moved by the axis afterwards. The clip
                // is moved the other way first so both stay in the same space.
                if (clip is { } cut)
                    clip = new CGRect(cut.X - horizontalAxis, cut.Y - verticalAxis, cut.Width, cut.Height);
            }
            catch (ArgumentException)
            {
                return;
            }
        }

        // The clip's place, then each side's size with the clip's size and the
        // pixel phase folded in at scales far enough apart not to mix.
        var key = (clip?.X ?? 0, clip?.Y ?? 0,
            size.Width + (clip?.Width ?? 0) * 0.001 + horizontalAxis * 1e-6 + visualOffsetX * 1e-9,
            size.Height + (clip?.Height ?? 0) * 0.001 + verticalAxis * 1e-6 + visualOffsetY * 1e-9);
        // Same figures as last time: the drawing, Placed and the clips stay as they are.
        if (_drawnFor == key)
            return;
        _drawnFor = key;
        Placed = new CGRect(horizontalAxis, verticalAxis, size.Width, size.Height);

        IReadOnlyList<CGPoint> outline = PictureClip.Outline(size, Radius, clip, _clipRadius);
        // Copied only when there is a shift to apply.
        if (horizontalAxis != 0 || verticalAxis != 0)
            outline = outline.Select(p => new CGPoint(p.X + horizontalAxis, p.Y + verticalAxis)).ToList();

        // Each layer's margin moves it left and up by the offset, and the points move right and
        // down by the same amount. The shape stays where the outline is, while the layer itself
        // starts on a whole device pixel.
        IReadOnlyList<CGPoint> cornered = PixelAligned
            ? outline.Select(p => new CGPoint(p.X + visualOffsetX, p.Y + visualOffsetY)).ToList()
            : outline;

        // For example, with screen.X 10.3 and scale 1.5, value is 9.3. 9.3 × 1.5 = 13.95 floors to
        // 13, and 13 / 1.5 ≈ 8.667, so Below is ≈ 0.633 and the offset ≈ 1.633. Then 10.3 − 1.633
        // ≈ 8.667 DIPs, which is exactly device pixel 13. The 1e-9 keeps a value already on a
        // boundary from flooring one pixel low.
        static double Below(double value, double pixel)
            => value - Math.Floor(value * pixel + 1e-9) / pixel;

        var path = cornered;

        foreach (var layer in _layers)
        {
            if (PixelAligned)
                layer.Margin = new Thickness(-visualOffsetX, -visualOffsetY, -AlignedSlack, -AlignedSlack);
            layer.Data = Polygon(path);
        }

        // A still rides the brush layers above. An animation is an image, not a
        // brush, so it is clipped to the outline on its own.
        foreach (var animated in _animated)
            ClipVisual(animated, outline);
    }

    /// Clips an element's own visual to a polygon, in its own coordinates.
    static void ClipVisual(UIElement element, IReadOnlyList<CGPoint> outline)
    {
        var visual = ElementCompositionPreview.GetElementVisual(element);

        // Without an outline the clip is replaced with one that covers everything.
        if (outline.Count < 3)
        {
            // Fewer than three points enclose no area. This clip covers everything, so a previous
            // outline is not left behind.
            visual.Clip = visual.Compositor.CreateInsetClip(0, 0, float.MaxValue, float.MaxValue);
            return;
        }

        var builder = new CompositionPathBuilder();
        builder.BeginFigure(outline[0]);
        for (var i = 1; i < outline.Count; i++)
            builder.AddLine(outline[i]);
        builder.EndFigure(closed: true);

        visual.Clip = visual.Compositor.CreateGeometricClip(builder.ToGeometry(visual.Compositor));
    }

    static PathGeometry Polygon(IReadOnlyList<CGPoint> points)
    {
        var geometry = new PathGeometry();
        // An empty geometry fills nothing, so the layer draws nothing until a real outline exists.
        if (points.Count < 3)
            return geometry;

        var figure = new PathFigure { StartPoint = new(points[0].X, points[0].Y), IsClosed = true, IsFilled = true };
        var segment = new PolyLineSegment();
        for (var i = 1; i < points.Count; i++)
        {
            segment.Points.Add(new(points[i].X, points[i].Y));
        }
        figure.Segments.Add(segment);
        geometry.Figures.Add(figure);
        return geometry;
    }
}
