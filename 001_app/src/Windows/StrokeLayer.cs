/*
 * Renders strokes each frame. `Paint` filters strokes by opacity and the optional predicate,
 * reuses or creates one `StrokeVisual` per id, and removes the visuals of ids it did not see in
 * this pass. Each visual caches a key so the shape from `DrawingCanvas.Shape` is rebuilt only when
 * that key changes, while opacity and colour are applied on every call. The canvas ignores hit
 * testing and is in the raw accessibility view.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Core.DesignSystem;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.Windows;

/// <summary>
/// Draws strokes on a canvas, keeping one visual per stroke id and updating it in
/// place: a halo and an ink ellipse for a dot, a halo and an ink path for a line.
/// </summary>
sealed class StrokeLayer : Canvas
{
  /// <summary>
  /// Ids are compared exactly, with ordinal comparison.
  /// </summary>
  readonly Dictionary<string, StrokeVisual> _visuals = new(StringComparer.Ordinal);

  public StrokeLayer()
  {
    IsHitTestVisible = false;
    AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
  }

  /// <summary>
  /// Draws the strokes visible at `now`, skipping those `isPainted` rejects, and
  /// removes the visuals of strokes no longer drawn. Returns whether any is drawn.
  /// </summary>
  public bool Paint(IEnumerable<Stroke> strokes, CGRect content, DateTimeOffset now,
    Func<Stroke, TaltenorColor> colour, Func<Stroke, bool>? isPainted = null)
  {
    // `seen` drops later strokes that repeat an id, so the first one wins, and it also records
    // which visuals survive this pass.
    var seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (var stroke in strokes)
    {
      var opacity = stroke.Opacity(now);
      // Fully faded strokes are skipped, so their visuals are removed by the sweep below in the
      // same call.
      if (opacity <= 0) continue;
      if (isPainted is not null && !isPainted(stroke)) continue;
      if (!seen.Add(stroke.Id)) continue;
      if (!_visuals.TryGetValue(stroke.Id, out var visual))
      {
        visual = new StrokeVisual();
        _visuals[stroke.Id] = visual;
        Children.Add(visual.Root);
      }
      visual.Update(stroke, content, colour(stroke), opacity);
    }
    // `ToList` takes a copy of the stale keys first, because the dictionary cannot be changed
    // while it is being enumerated.
    foreach (var gone in _visuals.Keys.Where(id => !seen.Contains(id)).ToList())
    {
      Children.Remove(_visuals[gone].Root);
      _visuals.Remove(gone);
    }
    // After the sweep, the count equals the number of strokes drawn in this pass, so false means
    // nothing is left on the canvas.
    return _visuals.Count > 0;
  }

  public void Reset()
  {
    // Clears everything whatever was drawn before; the next `Paint` creates fresh visuals.
    foreach (var visual in _visuals.Values) Children.Remove(visual.Root);
    _visuals.Clear();
  }

  public int Count => _visuals.Count;

  /// <summary>
  /// Strokes are decoration and expose no automation peer.
  /// </summary>
  protected override AutomationPeer? OnCreateAutomationPeer() => null;

  sealed class StrokeVisual
  {
    /// <summary>
    /// An alpha of 102 out of 255 gives a halo of 40% black.
    /// </summary>
    static readonly global::Windows.UI.Color HaloColour = global::Windows.UI.Color.FromArgb(102, 0, 0, 0);
    readonly SolidColorBrush _ink = new(Microsoft.UI.Colors.Transparent);
    readonly SolidColorBrush _halo = new(HaloColour);
    (int Points, CGRect Content, bool Dot) _drawn = (-1, default, false);

    public Canvas Root { get; } = new() { IsHitTestVisible = false };

    /// <summary>
    /// Updates opacity and colour on every call; rebuilds the geometry only when the
    /// point count or the content rect changed.
    /// </summary>
    public void Update(Stroke stroke, CGRect content, TaltenorColor colour, double opacity)
    {
      // Opacity is set on the root, so the halo and the ink fade together.
      Root.Opacity = opacity;
      var color = WebPaint.Color(colour);
      if (_ink.Color != color) _ink.Color = color;
      // `_drawn` starts with a point count of -1, so the first call always builds the shape. After
      // that, added points or a new content rect trigger a rebuild, but a colour change does not;
      // going from 1 point to 2 changes both the count and the dot flag.
      var key = (stroke.Points.Count, content, stroke.Points.Count <= 1);
      if (key == _drawn) return;
      var shape = DrawingCanvas.Shape(stroke, content);
      switch (shape)
      {
        case StrokeShape.Dot dot:
          // The existing ellipses are kept when the previous draw was also a dot.
          if (!_drawn.Dot || _haloShape is not Ellipse)
          {
            Replace(new Ellipse { Fill = _halo }, new Ellipse { Fill = _ink });
          }
          Place(_haloShape!, dot.Halo);
          Place(_inkShape!, dot.Fill);
          break;
        case StrokeShape.Path path:
          // The two paths are reused only when both current shapes are paths; otherwise a fresh
          // pair is created.
          if (_haloShape is not Path halo || _inkShape is not Path ink) { halo = Line(_halo); ink = Line(_ink); Replace(halo, ink); }
          // Each path is sized from the far edges of the content rect plus the halo width, and the
          // result is clamped at 0. For example, a MaxX of 300 and a halo width of 6 give a width
          // of 306.
          var pathSize = (Width: content.MaxX + path.HaloWidth, Height: content.MaxY + path.HaloWidth);
          halo.Width = ink.Width = Math.Max(0, pathSize.Width);
          halo.Height = ink.Height = Math.Max(0, pathSize.Height);
          halo.Data = Geometry(path); halo.StrokeThickness = path.HaloWidth;
          ink.Data = Geometry(path); ink.StrokeThickness = path.Width;
          break;
        // For any other shape kind both elements are removed, leaving the root empty.
        default: Replace(null, null); break;
      }
      // The key is stored only after drawing, so an early return always means the current geometry
      // is still valid.
      _drawn = key;
    }

    void Replace(FrameworkElement? halo, FrameworkElement? ink)
    {
      if (_haloShape is not null) Root.Children.Remove(_haloShape);
      if (_inkShape is not null) Root.Children.Remove(_inkShape);
      _haloShape = halo; _inkShape = ink;
      // The halo is added before the ink, so the thicker halo is drawn underneath and shows as an
      // outline.
      if (halo is not null) Root.Children.Add(halo);
      if (ink is not null) Root.Children.Add(ink);
    }

    static void Place(FrameworkElement shape, CGRect frame)
    {
      // Negative frame sizes become 0.
      shape.Width = Math.Max(0, frame.Width);
      shape.Height = Math.Max(0, frame.Height);
      Canvas.SetLeft(shape, frame.MinX); Canvas.SetTop(shape, frame.MinY);
    }

    static Path Line(Brush brush) => new()
    {
      Stroke = brush,
      StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
      StrokeLineJoin = PenLineJoin.Round,
      IsHitTestVisible = false,
    };

    /// <summary>
    /// Builds one open, unfilled figure: the start point, one quadratic curve per knot, then a
    /// straight segment to the end point.
    /// </summary>
    static PathGeometry Geometry(StrokeShape.Path path)
    {
      var figure = new PathFigure { StartPoint = At(path.Start), IsClosed = false, IsFilled = false };
      foreach (var knot in path.Curves)
        figure.Segments.Add(new QuadraticBezierSegment { Point1 = At(knot.Control), Point2 = At(knot.To) });
      figure.Segments.Add(new LineSegment { Point = At(path.End) });
      var geometry = new PathGeometry();
      geometry.Figures.Add(figure);
      return geometry;
    }

    static global::Windows.Foundation.Point At(CGPoint point) => new(point.X, point.Y);

    /// <summary>
    /// Both stay null until the first shape is drawn, and `Replace` is the only place that assigns
    /// them.
    /// </summary>
    FrameworkElement? _haloShape, _inkShape;
  }
}
