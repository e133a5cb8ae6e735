using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Windows.Foundation;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A panel that draws one vector shape: a fill path, a stroke path over it and an
/// optional cast shadow beneath both, recomputed whenever the size or the shape
/// properties change.
/// </summary>
public class ShapeView : Panel
{
    // The shadow that hugs the shape's own outline rather than its layout rect.
    private ShadowElement _shadowElement;
    /// <summary>
    /// Cleared by Redraw, so a property change rebuilds even when the size is unchanged.
    /// </summary>
    private Size? _drawn;               // last laid-out size
    private ShadowSpec? _shadow;
    // The token behind each helper-set color, kept so a theme change repaints
    // rather than freezing on the build-time colors.
    private TaltenorColor? _fillToken, _strokeToken;
    /// <summary>
    /// Set once the theme subscription exists, so it is never registered twice.
    /// </summary>
    private bool _followsTheme;

    // The two Path shapes behind Fill and Stroke.
    private readonly Path _fill = new() { IsHitTestVisible = false };
    private readonly Path _stroke = new() { IsHitTestVisible = false };

    // The shape's own brushes; the token paint path (SetFillColor) animates these
    // instead of wrapping them in ColorAnimation Storyboards.
    private readonly SolidColorBrush _ownFill = new(Microsoft.UI.Colors.Transparent);
    private readonly SolidColorBrush _ownStroke = new(Microsoft.UI.Colors.Transparent);

    /// <summary>
    /// Kind, Radius, CornerStyle and StrokeThickness change the geometry and redraw. Fill and
    /// Stroke only hand their brush to the inner path.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(SwatchShapeKind), typeof(ShapeView),
            new PropertyMetadata(SwatchShapeKind.RoundedRectangle, OnShapeChanged));

    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(ShapeView),
            new PropertyMetadata(0d, OnShapeChanged));

    public static readonly DependencyProperty CornerStyleProperty =
        DependencyProperty.Register(nameof(CornerStyle), typeof(RoundedCornerStyle), typeof(ShapeView),
            new PropertyMetadata(RoundedCornerStyle.RoundedRect, OnShapeChanged));

    public static readonly DependencyProperty FillProperty =
        DependencyProperty.Register(nameof(Fill), typeof(Brush), typeof(ShapeView),
            new PropertyMetadata(null, (d, e) => ((ShapeView)d)._fill.Fill = (Brush)e.NewValue));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(ShapeView),
            new PropertyMetadata(null, (d, e) => ((ShapeView)d)._stroke.Stroke = (Brush)e.NewValue));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(ShapeView),
            new PropertyMetadata(0d, OnShapeChanged));

    public ShapeView()
    {
        // Purely decorative: it never takes pointer input. It can therefore lie over controls, as
        // the field border and ring do, without blocking clicks.
        IsHitTestVisible = false;
        Children.Add(_fill);     // the fill first, the stroke over it
        Children.Add(_stroke);
        SizeChanged += (_, args) => DrawAt(args.NewSize);
    }

    public SwatchShapeKind Kind { get => (SwatchShapeKind)GetValue(KindProperty); set => SetValue(KindProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public RoundedCornerStyle CornerStyle { get => (RoundedCornerStyle)GetValue(CornerStyleProperty); set => SetValue(CornerStyleProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }

    /// <summary>The cast shadow on the shape's own geometry (hugging the shape,
    /// not its layout rect).</summary>
    public ShadowSpec? ShapeShadow
    {
        get => _shadow;
        set
        {
            _shadow = value;
            // Only a theme-following shadow color needs the subscription; a fixed one is built
            // once.
            if (value?.Color.FollowsTheme == true) FollowTheme();
            Redraw();
        }
    }

    /// <summary>Paint the fill with a raw color, animated over the given time
    /// (0 = instant).</summary>
    public void SetFillColor(global::Windows.UI.Color color, double seconds = 0.0)
    {
        _fillToken = null;                 // a raw color stays put on theme changes
        PaintFill(color, seconds);
    }

    /// <summary>Paint the fill with a design-system token, held so a theme change
    /// repaints it.</summary>
    public void SetFillColor(TaltenorColor token, double seconds = 0.0)
    {
        _fillToken = token;
        if (token.FollowsTheme) FollowTheme();
        PaintFill(WebPaint.Color(token), seconds);
    }

    public void SetStrokeColor(global::Windows.UI.Color color, double seconds = 0.0)
    {
        _strokeToken = null;
        PaintStroke(color, seconds);
    }

    /// <summary>Token variant; see <see cref="SetFillColor(TaltenorColor,double)"/>.</summary>
    public void SetStrokeColor(TaltenorColor token, double seconds = 0.0)
    {
        _strokeToken = token;
        if (token.FollowsTheme) FollowTheme();
        PaintStroke(WebPaint.Color(token), seconds);
    }

    // Paint into the shape's OWN brush (swapped in once when another brush was
    // set), animating its color in place with no storyboard.
    private void PaintFill(global::Windows.UI.Color color, double seconds)
    {
        // Replaces whatever brush was set through Fill. After that the same brush is recolored in
        // place, so a running animation carries on in one object.
        if (!ReferenceEquals(Fill, _ownFill)) Fill = _ownFill;
        WebPaint.AnimateColor(_ownFill, color, seconds);
    }

    private void PaintStroke(global::Windows.UI.Color color, double seconds)
    {
        if (!ReferenceEquals(Stroke, _ownStroke)) Stroke = _ownStroke;
        WebPaint.AnimateColor(_ownStroke, color, seconds);
    }

    // Returns a shape painted with a theme-dependent fill/stroke/shadow to the
    // current appearance on a theme change.
    private void FollowTheme()
    {
        if (_followsTheme) return;
        _followsTheme = true;
        AppTheme.Follow(this, () =>
        {
            if (_fillToken is { } t1) PaintFill(WebPaint.Color(t1), 0);
            if (_strokeToken is { } t2) PaintStroke(WebPaint.Color(t2), 0);
            // The shadow element is rebuilt rather than repainted. It is removed here, and Redraw
            // creates one in the new color; fill and stroke are just repainted at zero duration.
            if (_shadow?.Color.FollowsTheme == true && _shadowElement is not null)
            {
                Children.Remove(_shadowElement);
                _shadowElement = null;
                Redraw();       // rebuilds the shadow in the new theme's color
            }
        });
    }

    private static void OnShapeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        => ((ShapeView)sender).Redraw();

    /// <summary>Redraw at the current size (recompute geometry from Kind/Radius/
    /// CornerStyle, render it into the Data props and size the shadow element).</summary>
    private void Redraw()
    {
        _drawn = null;
        DrawAt(new Size(ActualWidth, ActualHeight));
    }

    // Draw at a size; geometry updates only when the size actually changes.
    private void DrawAt(Size size)
    {
        // A null _drawn never matches, and equal width and height count as unchanged.
        if (_drawn == size) return;
        _drawn = size;
        Draw(size);
    }

    // The shape's outline path in layout pixels (origin 0,0), optionally inset on
    // every side; subclasses override it to draw a different outline.
    protected virtual IReadOnlyList<PathCommand> Outline(Size size, double inset)
    {
        var shape = new SwatchShape(Kind, new CGSize(size.Width, size.Height), Radius, CornerStyle);
        // Inset 0 takes the plain outline; any other value asks the shape for an inset copy.
        return inset == 0
            ? shape.Outline(new CGPoint(0, 0), MacRendering.RetinaEdges)
            : shape.InsetOutline(new CGPoint(0, 0), inset, MacRendering.RetinaEdges);
    }

    protected override Size MeasureOverride(Size availableSize)
    {
        // The panel itself asks for no space; the children are measured to the
        // available size.
        foreach (var child in Children) child.Measure(availableSize);
        // Returning zero lets the panel take whatever its parent arranges. It can then fill a Grid
        // cell as a background layer without pushing the layout.
        return new Size(0, 0);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var rect = new Rect(0, 0, finalSize.Width, finalSize.Height);
        // Every child, shadow included, gets the full rect, the same 0,0 space the outlines are
        // drawn in.
        foreach (var child in Children) child.Arrange(rect);
        return finalSize;
    }

    private void Draw(Size size)
    {
        // The shadow is dropped when the size is empty, when no shadow is set, or when the set
        // spec differs from the built one. A matching one survives and is only retargeted below.
        if (size.Width <= 0 || size.Height <= 0
            || _shadow is not { } s || _shadowElement?.Spec != s)
        {
            if (_shadowElement is not null) Children.Remove(_shadowElement);
            _shadowElement = null;
        }
        // An empty size clears both paths, so nothing stale stays drawn.
        if (size.Width <= 0 || size.Height <= 0)
        {
            _fill.Data = _stroke.Data = null;
            return;
        }

        var outline = Outline(size, 0);
        if (_shadowElement is not null)
        {
            // The existing shadow retargets its outline; nothing is remade.
            _shadowElement.SetOutline(outline);
        }
        else if (_shadow is { } spec)
        {
            _shadowElement = new ShadowElement(outline, spec, MacRendering.RetinaEdges);
            Children.Insert(0, _shadowElement);      // beneath the fill and stroke
        }

        _fill.Data = XamlPathSink.From(outline);

        var stroke = StrokeThickness;
        if (stroke > 0)
        {
            // The stroke path is inset by half the width, so the border draws
            // inside the edge instead of spilling past the visual bounds. The
            // inset path is split at its corners before stroking.
            _stroke.Data = XamlPathSink.From(StrokeJoins.BevelSplit(
                Outline(size, stroke / 2), 10.0));
            // Example: thickness 2 insets the path by 1, so the stroke covers 0 to 2 inside the
            // edge. The miter limit of 10 matches the one used for the split.
            _stroke.StrokeThickness = stroke;
            _stroke.StrokeStartLineCap = _stroke.StrokeEndLineCap = PenLineCap.Flat;
            _stroke.StrokeLineJoin = PenLineJoin.Miter;
            _stroke.StrokeMiterLimit = 10.0;
        }
        else
        {
            // Zero or negative thickness draws no stroke at all.
            _stroke.Data = null;
        }
    }
}

/// <summary>A rounded rectangle with the default shape settings; Radius and
/// CornerStyle choose its corners.</summary>
public sealed class ContinuousRectangle : ShapeView
{
}

/// <summary>A capsule: a rectangle with fully rounded ends.</summary>
public sealed class CapsuleShape : ShapeView
{
    public CapsuleShape() => Kind = SwatchShapeKind.Capsule;
}

/// <summary>The end-open capsule: a rectangle flat at its left edge and rounded
/// at its right at half its height.</summary>
public sealed class TrailingCapsuleShape : ShapeView
{
    /// <summary>
    /// The usual control-point factor for drawing a quarter circle as one cubic Bézier.
    /// </summary>
    private const double Kappa = 0.5522847498;

    protected override IReadOnlyList<PathCommand> Outline(Size size, double inset)
    {
        // The rect at the view size minus `inset` on every side (inset 0 = the
        // view-frame path).
        double l = inset, t = inset, r = size.Width - inset, b = size.Height - inset;
        // An inset that consumes the whole width or height leaves no outline.
        if (r <= l || b <= t) return [];
        // The right-hand corners at height/2, clamped to the rect width.
        double radius = Math.Min((b - t) / 2, r - l);
        // Example: 100 by 40 at inset 0 gives radius min(20, 100) = 20, k ≈ 11.05 and cy = 20. The
        // right end then runs from (80,0) through (100,20) to (80,40).
        double k = radius * Kappa;
        double cy = t + radius;
        return
        [
            PathCommand.Move(new CGPoint(l, t)),
            PathCommand.Line(new CGPoint(r - radius, t)),
            PathCommand.Curve(new CGPoint(r - radius + k, t), new CGPoint(r, cy - k), new CGPoint(r, cy)),
            PathCommand.Curve(new CGPoint(r, cy + k), new CGPoint(r - radius + k, b), new CGPoint(r - radius, b)),
            PathCommand.Line(new CGPoint(l, b)),
            PathCommand.Close,
        ];
    }
}

/// <summary>A circle.</summary>
public sealed class CircleShape : ShapeView
{
    public CircleShape() => Kind = SwatchShapeKind.Circle;
}

/// <summary>The field chrome wrapper: one rounded background behind the field's
/// content, a 1-pt hairline border, and a 2-pt ring outset by 2 that shows the
/// accent color while the field has focus and the danger color while it is
/// invalid.</summary>
public sealed class FieldControlSurface : Grid
{
    private bool _isFocused;
    private bool _isInvalid;
    /// <summary>
    /// Radius 16 is the border's 14 plus the 2 outset, which keeps the ring concentric with the
    /// 14-radius border.
    /// </summary>
    private readonly ContinuousRectangle _ring = new()
    {
        Radius = 16,
        Margin = new Thickness(-2),         // outset by the stroke width
        StrokeThickness = 2,
    };

    public FieldControlSurface(FrameworkElement field)
    {
        Children.Add(new ContinuousRectangle       // the wrapper background
        {
            Radius = 14,
            Fill = WebPaint.Brush(Tokens.Colors.Bg),
        });
        // Order matters: the background goes under the field, the border and ring over it.
        // ShapeView ignores hit tests, so the overlays never block the field.
        Children.Add(field);
        Children.Add(new ContinuousRectangle       // the 1-pt border
        {
            Radius = 14,
            Stroke = WebPaint.Brush(Web.Hairline(0.08)),
            StrokeThickness = 1,
        });
        Children.Add(_ring);

        if (field is Control control)               // real focus via the field
        {
            control.GotFocus += (_, _) => IsFocused = true;
            control.LostFocus += (_, _) => IsFocused = false;
        }
        Paint();
    }

    public bool IsFocused
    {
        get => _isFocused;
        set { _isFocused = value; Paint(); }
    }

    public bool IsInvalid
    {
        get => _isInvalid;
        set { _isInvalid = value; Paint(); }
    }

    private void Paint()
    {
        // Invalid wins over focus: a focused invalid field shows the danger color.
        TaltenorColor? color = _isInvalid ? Tokens.Colors.Danger
            : _isFocused ? Tokens.Colors.Accent
            : null;
        _ring.Visibility = color is null
            ? Visibility.Collapsed            // at rest = hidden
            : Visibility.Visible;
        // The stroke is only repainted while shown; a hidden ring keeps its last color.
        if (color is { } c) _ring.SetStrokeColor(c);
    }
}

/// <summary>The five-color design-tool logo: each color is one path built from
/// its rectangle and circle parts, laid out on a 38x57 grid and scaled to the
/// requested height.</summary>
public sealed class FigmaMark : Canvas
{
    /// <summary>
    /// Example: height 57 gives scale 1 and width 38; height 30 gives width 20.
    /// </summary>
    public const double Aspect = 0.6666666666666666;     // 38:57

    public FigmaMark(double height)
    {
        Height = height;
        Width = height * Aspect;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        foreach (var path in Parts(height / 57d))
            Children.Add(path);
    }

    public static IEnumerable<Path> Parts(double scale)
    {
        CGRect R(double x, double y, double w, double h)
            => new(x * scale, y * scale, w * scale, h * scale);
        // D is the box of a 19-wide circle centered on (x, y), in grid units.
        CGRect D(double x, double y)
            => R(x - 9.5, y - 9.5, 19, 19);
        // Each color's rectangle and circle go into a single Path with one brush.
        static Path Path(uint hex, params IReadOnlyList<PathCommand>[] parts) => new()
        {
            Data = XamlPathSink.From(parts.SelectMany((part) => part).ToList()),
            Fill = WebPaint.Brush(TaltenorColor.FromHex(hex.ToString("X6", CultureInfo.InvariantCulture))),
        };

        yield return Path(0xf24e1e, ShapeGeometry.Rectangle(R(9.5, 0, 9.5, 19)), ShapeGeometry.Ellipse(D(9.5, 9.5)));
        yield return Path(0xff7262, ShapeGeometry.Rectangle(R(19, 0, 9.5, 19)), ShapeGeometry.Ellipse(D(28.5, 9.5)));
        yield return Path(0xa259ff, ShapeGeometry.Rectangle(R(9.5, 19, 9.5, 19)), ShapeGeometry.Ellipse(D(9.5, 28.5)));
        yield return Path(0x1abcfe, ShapeGeometry.Ellipse(D(28.5, 28.5)));
        yield return Path(0x0acf83, ShapeGeometry.Rectangle(R(9.5, 38, 9.5, 9.5)), ShapeGeometry.Ellipse(D(9.5, 47.5)));
    }
}
