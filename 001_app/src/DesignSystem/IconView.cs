using Microsoft.UI;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using System.Collections.Generic;
using System.Linq;
using TaltenorColor = Taltenor.Core.DesignSystem.TaltenorColor;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.DesignSystem;

/// The platform pixels of one icon. Browser icons are SVG. A XAML <c>Viewbox</c> around a
/// <c>Path</c> does not keep a stroke's own width when the viewbox scales, so a 20-pixel
/// chevron drawn for a 24-unit viewbox comes out two pixels wide. The icon is therefore
/// built as pure geometry at its real size and drawn with <c>Canvas</c>.
[WinRT.WinRTRuntimeClassName("Microsoft.UI.Xaml.IUIElementOverrides")]
public sealed class IconView : Canvas
{
    private IconDrawing _drawing;
    private double _size;
    /// <summary>
    /// The default brush is solid white until a colour, brush or token is set.
    /// </summary>
    private Brush _brush = new SolidColorBrush(Colors.White);
    private ShadowSpec? _glyphShadow;
    private TaltenorColor? _token;
    private bool _followsTheme;

    public IconView(TaltenorIcon icon, double size)
    {
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        _drawing = IconGeometry.Drawing(icon);
        _size = size;
        // The view is always square, at the icon's size.
        Width = Height = size;
        Rebuild();
    }

    public static IconView Create(TaltenorIcon icon, double size, global::Windows.UI.Color color) =>
        new(icon, size) { Color = color };

    /// A glyph holding its own token, so a theme change carries it along.
    public static IconView Create(TaltenorIcon icon, double size, TaltenorColor color) =>
        new(icon, size) { Token = color };

    /// A shadow put behind the icon, at the icon's size and taking its alpha rather than
    /// its rectangle.
    public ShadowSpec? GlyphShadow
    {
        get => _glyphShadow;
        set
        {
            _glyphShadow = value;
            Rebuild();
        }
    }

    public TaltenorIcon Icon
    {
        get => _drawing.Icon;
        set
        {
            // Setting the same icon or size again returns early and skips the rebuild.
            if (value == _drawing.Icon) return;
            _drawing = IconGeometry.Drawing(value);
            Rebuild();
        }
    }

    /// The icon's name, from its drawing record.
    public string IconName => TaltenorIcons.Name(_drawing.Icon);

    public IconDrawing Drawing => _drawing;

    public double Size
    {
        get => _size;
        set
        {
            if (value == _size) return;
            _size = value;
            Width = Height = value;
            Rebuild();
        }
    }

    public global::Windows.UI.Color Color
    {
        // A brush that is not solid reports transparent here.
        get => (_brush as SolidColorBrush)?.Color ?? Colors.Transparent;
        set
        {
            // A fixed colour drops the token, so later theme changes leave this colour alone.
            _token = null;
            Solid().Color = value;
        }
    }

    /// Any brush. Repaints the existing paths without rebuilding them.
    public Brush Brush
    {
        get => _brush;
        set
        {
            _token = null;
            _brush = value;
            foreach (var path in Children.OfType<Path>()) Paint(path);
        }
    }

    /// Puts a token on the icon at once; it follows a light or dark theme.
    public TaltenorColor Token
    {
        // Setting a token applies it instantly, with a zero-second animation.
        set => AnimateColor(value, 0);
    }

    /// The fixed-colour form; drops any token.
    public void AnimateColor(global::Windows.UI.Color to, double seconds)
    {
        _token = null;
        WebPaint.AnimateColor(Solid(), to, seconds);
    }

    public void AnimateColor(TaltenorColor to, double seconds)
    {
        _token = to;
        // Theme following is subscribed at most once per view. Later, the callback recolours only
        // while a token is held, so a fixed colour set afterwards is not overwritten.
        if (to.FollowsTheme && !_followsTheme)
        {
            _followsTheme = true;
            AppTheme.Follow(this, () =>
            {
                if (_token is { } t && _brush is SolidColorBrush s) s.Color = WebPaint.Color(t);
            });
        }
        WebPaint.AnimateColor(Solid(), WebPaint.Color(to), seconds);
    }

    private SolidColorBrush Solid()
    {
        // A non-solid brush is replaced by solid white, and the existing paths are repainted with
        // it.
        if (_brush is SolidColorBrush s) return s;
        s = new SolidColorBrush(Colors.White);
        _brush = s;
        foreach (var path in Children.OfType<Path>()) Paint(path);
        return s;
    }

    private void Paint(Path path)
    {
        // A Tag of true marks a filled path, and any other Tag a stroked one.
        if (path.Tag is true) path.Fill = _brush;
        else path.Stroke = _brush;
    }

    private void Rebuild()
    {
        Children.Clear();
        // A zero or negative size leaves the view empty.
        if (_size <= 0) return;
        // Drawings are authored on a 24-unit grid: a 20 px icon scales its points by 20/24, about
        // 0.833.
        var scale = _size / 24;
        if (_drawing.Stroke.Count > 0)
        {
            var path = new Path
            {
                Data = Geometry(_drawing.Stroke, scale, FillRule.Nonzero, false),
                StrokeThickness = IconGeometry.StrokeThickness(_size),
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                StrokeDashCap = PenLineCap.Round,
                StrokeLineJoin = PenLineJoin.Round,
                IsHitTestVisible = false,
                Tag = false,
            };
            Paint(path);
            Children.Add(path);
        }
        if (_drawing.Fill.Count > 0)
        {
            var path = new Path
            {
                Data = Geometry(_drawing.Fill, scale, _drawing.EvenOdd ? FillRule.EvenOdd : FillRule.Nonzero, true),
                IsHitTestVisible = false,
                Tag = true,
            };
            Paint(path);
            Children.Add(path);
        }
        // Below the paint, so the figure always covers its own shadow: an outside shadow
        // can only be seen where no pixel of the glyph lies.
        if (_glyphShadow is { } glyph)
        {
            var paths = Children.OfType<Path>().ToList();
            // Each path gets the icon's size so its shadow covers the same area.
            foreach (var path in paths) path.Width = path.Height = _size;
            // Inserting at i keeps the shadows ahead of every path in order: two paths give shadow
            // 0, shadow 1, stroke, fill.
            for (var i = 0; i < paths.Count; i++) Children.Insert(i, new AlphaMaskShadow(paths[i], glyph));
        }
    }

    private static PathGeometry Geometry(IReadOnlyList<IconFigure> figures, double scale, FillRule rule, bool filled)
    {
        global::Windows.Foundation.Point At(IconPoint p) => new(p.X * scale, p.Y * scale);

        var geometry = new PathGeometry { FillRule = rule };
        foreach (var record in figures)
        {
            // The stroke geometry is built unfilled, so only its outline is drawn.
            var figure = new PathFigure { StartPoint = At(record.Start), IsClosed = record.IsClosed, IsFilled = filled };
            foreach (var step in record.Segments)
            {
                PathSegment segment = step.IsCurve
                    ? new BezierSegment { Point1 = At(step.Control1), Point2 = At(step.Control2), Point3 = At(step.To) }
                    : new LineSegment { Point = At(step.To) };
                figure.Segments.Add(segment);
            }
            geometry.Figures.Add(figure);
        }
        return geometry;
    }
}
