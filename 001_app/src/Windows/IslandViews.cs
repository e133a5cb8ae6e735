using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;
using Microsoft.UI.Xaml.Controls.Primitives;
using Taltenor.App.DesignSystem;
using Taltenor.Core.Windows;
using Windows.Foundation;

namespace Taltenor.App.Windows;

/// <summary>
/// The island's essential text: ONE TextBlock in place that fits a width cap —
/// <c>MaxLines 1</c> with a character ellipsis at the element's
/// <c>MaxWidth</c>. The natural width is measured once; the cap is the smaller
/// of the given limit and the window's
/// <see cref="IslandLayerEnvironment.LabelMax"/>.
/// </summary>
internal sealed class IslandLabel : Grid
{
    private readonly TextBlock text;
    private readonly double? limit;

    /// <param name="environment">The show's layer environment;
    /// <paramref name="reports"/> registers this label as its label.</param>
    public IslandLabel(string text, IslandLayerEnvironment environment, double? limit = null, bool reports = false)
    {
        this.limit = limit;
        // Assigned to the field, not the property, so Apply runs once, after NaturalWidth is
        // measured; fitting earlier would compare against zero.
        windowCap = environment.LabelMax;

        this.text = IslandStyle.Silent(IslandStyle.Text(text, 13, IslandStyle.Title, 600));
        this.text.TextTrimming = TextTrimming.CharacterEllipsis;
        Children.Add(this.text);

        // The one measurement of the natural width.
        var probe = IslandStyle.Text(text, 13, IslandStyle.Title, 600);
        // A separate probe measured without limits, so the live block's MaxWidth never shortens
        // the natural width.
        probe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        NaturalWidth = probe.DesiredSize.Width;

        if (reports) environment.Label = this;
        Apply();
    }

    /// <summary>The untruncated width, the allocation floor.</summary>
    public double NaturalWidth { get; }

    /// <summary>
    /// The horizontal room from the label's own origin to the window edge.
    /// Setting it re-fits; the label can never widen past its natural width.
    /// </summary>
    public double? WindowCap
    {
        get => windowCap;
        set
        {
            // An unchanged cap, null to null included, skips the re-fit and the re-measure.
            if (windowCap == value) return;
            windowCap = value;
            Apply();
        }
    }

    private double? windowCap;

    private void Apply()
    {
        // The smaller of the two when both are set, else whichever is set, null when neither is.
        // Example: limit 200 and window room 150 give 150.
        var cap = limit is { } l && windowCap is { } w ? Math.Min(l, w) : limit ?? windowCap;
        // Capped only when the text would overflow; natural 120 under a cap of 150 stays uncapped,
        // so no ellipsis appears.
        text.MaxWidth = cap is { } c && NaturalWidth > c ? c : double.PositiveInfinity;
        // A new cap must recompute the ancestors' desired size.
        InvalidateMeasure();
    }
}

/// <summary>
/// The island's utility glyph: the Web 24 px <c>.taltenor-icon-24</c> node with
/// its glyph at the node's desired size, the event-progress ring over it when
/// asked, plus the poll receipt <c>scaleX/Y 1.14→1</c> bounce. The timer spends
/// that node on a spinning glyph instead (<see cref="IslandDisc"/>).
/// </summary>
internal sealed class IslandIcon : Grid
{
    private readonly IconView? glyph;
    private readonly EventRingView? ring;
    private readonly ScaleTransform scale;
    private Storyboard? bump;

    public IslandIcon(TaltenorIcon glyph, double size = 24, double glyphSize = 14,
                      TaltenorColor? colour = null, double? ring = null, EventRingView.RingMotion ringMotion = EventRingView.RingMotion.Poll,
                      bool isWarning = false, bool turns = false, bool isSuccess = false)
    {
        scale = new ScaleTransform { ScaleX = 1, ScaleY = 1 };
        Width = Height = size;
        IsHitTestVisible = false;
        // Decorative only: kept out of hit testing and out of the accessibility tree.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        RenderTransform = scale;
        // Scales about the centre, so the bump grows evenly in every direction.
        RenderTransformOrigin = new Point(0.5, 0.5);

        TaltenorColor color = colour ?? IslandStyle.Icon;
        // A turning icon leaves the glyph field null, so Update recolours only a non-turning
        // glyph.
        if (turns)
        {
            IslandDisc disc = new IslandDisc(glyphSize)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            disc.Glyph.Token = color;
            Children.Add(disc);
        }
        else
        {
            this.glyph = new IconView(glyph, glyphSize)
            {
                Token = color,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Children.Add(this.glyph);
        }

        // Without a progress value no ring exists, and Update and SetRing leave it alone.
        if (ring is { } progress)
        {
            // The ring's canvas is 6 px wider than the node, centred on it by
            // a -3 px margin.
            this.ring = new EventRingView(size + 6, progress, ringMotion, isWarning, isSuccess)
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(-3)
            };
            Children.Add(this.ring);
        }

        // Unloading stops any bump and leaves the transform at identity.
        Unloaded += (_, _) => StopBump();
    }

    public void Update(double progress, bool isWarning, TaltenorColor colour)
    {
        if (glyph is not null) glyph.Token = colour;
        ring?.Update(progress, isWarning);
    }

    /// <summary>
    /// Always clears the warning colour.
    /// </summary>
    public void SetRing(double progress) => ring?.Update(progress, false);

    /// <summary>
    /// The poll receipt: at 34% of the duration, up to +14%, then home.
    /// One Storyboard over the PERSISTENT ScaleTransform — the icon has no
    /// scale keyframe of its own, so the animation's removal can only ever
    /// return it to identity, the state it resets to.
    /// </summary>
    public void Bump()
    {
        // Ending the previous bump first keeps two storyboards from driving the same transform.
        StopBump();
        var story = new Storyboard();
        // The peak time; a 0.5 s duration would peak at 0.17 s.
        var half = TimeSpan.FromSeconds(PollBump.Duration * 0.34);
        foreach (var property in new[] { "ScaleX", "ScaleY" })
        {
            var animation = new DoubleAnimationUsingKeyFrames();
            // Every bump starts from 1, whatever scale it interrupts.
            animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = 1 });
            animation.KeyFrames.Add(new SplineDoubleKeyFrame { KeyTime = half, Value = 1.14, KeySpline = IslandFade.Spline(PollBump.Half) });
            animation.KeyFrames.Add(new SplineDoubleKeyFrame { KeyTime = TimeSpan.FromSeconds(PollBump.Duration), Value = 1, KeySpline = IslandFade.Spline(PollBump.Half) });
            Storyboard.SetTarget(animation, scale);
            Storyboard.SetTargetProperty(animation, property);
            story.Children.Add(animation);
        }
        story.Completed += (_, _) =>
        {
            // A storyboard still completing after a newer Bump or a teardown
            // stop must not reset an animation that isn't its own.
            if (!ReferenceEquals(bump, story)) return;
            bump = null;
            scale.ScaleX = 1;
            scale.ScaleY = 1;
        };
        // Recorded before Begin so the Completed identity check sees this storyboard.
        bump = story;
        story.Begin();
    }

    private void StopBump()
    {
        bump?.Stop();
        bump = null;
        scale.ScaleX = 1;
        scale.ScaleY = 1;
    }
}

/// <summary>
/// The spinning glyph the timer spends its <c>.taltenor-icon-24</c> node on:
/// the <c>dashboard</c> glyph turning clockwise once per 2400 ms, forever,
/// while loaded.
/// </summary>
internal sealed class IslandDisc : Grid
{
    public IconView Glyph { get; }

    public IslandDisc(double glyphSize)
    {
        Glyph = new IconView(TaltenorIcon.TimerDashboard, glyphSize);
        // A 0→360 rotation about the glyph's centre.
        RotateTransform turn = new RotateTransform();
        Glyph.RenderTransform = turn;
        Glyph.RenderTransformOrigin = new Point(0.5, 0.5);
        Children.Add(Glyph);
        DoubleAnimation spin = new DoubleAnimation
        {
            From = 0, To = 360,
            Duration = TimeSpan.FromSeconds(2.4),
            RepeatBehavior = RepeatBehavior.Forever,
        };
        // Animates the transform's Angle rather than the glyph, so layout is untouched.
        Storyboard.SetTarget(spin, turn);
        Storyboard.SetTargetProperty(spin, "Angle");
        Storyboard story = new Storyboard();
        story.Children.Add(spin);
        // Spins only while loaded; a disc that is never loaded never starts its storyboard.
        Loaded += (_, _) => story.Begin();
        Unloaded += (_, _) => story.Stop();
    }
}

/// <summary>
/// The event-progress ring: a hairline track plus a stroke whose
/// <see cref="CompositionGeometry.TrimEnd"/> eases between samples as a
/// <c>KeyFrameAnimation</c> (expression start, then the eased target) — from
/// where it stands when interrupted, never snapping. While unloaded the arc
/// shows at the new share with no motion.
/// </summary>
internal sealed class EventRingView : Canvas
{
    public enum RingMotion { Timer, Poll }

    private readonly RingMotion motion;
    private readonly ShapeVisual visual;
    private readonly CompositionPathGeometry geometry;
    private readonly CompositionColorBrush stroke;
    private readonly bool isSuccess;
    private double share;
    /// <summary>
    /// Null until the first SetWarning, so that first call never matches and always paints the arc.
    /// </summary>
    private bool? isWarning;
    // A superseded in-flight batch's Completed must not hide a newer arc.
    private int serial;

    public EventRingView(double box, double progress, RingMotion motion, bool isWarning, bool isSuccess = false)
    {
        this.motion = motion;
        this.isSuccess = isSuccess;
        Width = Height = box;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        // The stroke is 2.5 px per 48 px of box, for both the track and the
        // arc, so the arc sits centred on the track.
        double scale = box / 48;
        double width = 2.5 * scale;
        double radius = box / 2 - scale;

        Ellipse track = new Ellipse { Width = radius * 2, Height = radius * 2 };
        track.Stroke = Taltenor.App.DesignSystem.WebPaint.Brush(Web.Hairline(0.08));
        track.StrokeThickness = width;
        // An Ellipse draws its stroke inside its bounds; growing it by one stroke width puts the
        // stroke's centre line on the radius, under the arc.
        track.Width += width;
        track.Height += width;
        Canvas.SetLeft(track, box / 2 - track.Width / 2);
        Canvas.SetTop(track, box / 2 - track.Height / 2);
        Children.Add(track);

        Compositor compositor = ElementCompositionPreview.GetElementVisual(this).Compositor;
        geometry = ShapeVisuals.Geometry(compositor, Circle(box / 2, box / 2, radius));
        // The arc always starts where the path starts, at the top.
        geometry.TrimStart = 0;

        stroke = compositor.CreateColorBrush();
        CompositionSpriteShape shape = compositor.CreateSpriteShape(geometry);
        shape.StrokeBrush = stroke;
        shape.StrokeThickness = (float)width;
        shape.StrokeStartCap = CompositionStrokeCap.Round;
        shape.StrokeEndCap = CompositionStrokeCap.Round;

        visual = compositor.CreateShapeVisual();
        visual.Size = new System.Numerics.Vector2((float)box, (float)box);
        visual.Shapes.Add(shape);
        ElementCompositionPreview.SetElementChildVisual(this, visual);

        this.share = EventRingMotion.Share(progress);
        Show(this.share);
        SetWarning(isWarning);
        // The ring's stroke is the one colour captured outside paint, so the
        // window's theme repaint renews it in place.
        AppTheme.Follow(this, PaintArc);
    }

    /// <summary>
    /// A circle as four cubic quadrants, starting at the top.
    /// </summary>
    private static IReadOnlyList<PathCommand> Circle(double x, double y, double r)
    {
        // 4/3·(√2−1), the standard control-point distance for drawing a quarter circle as a cubic
        // Bézier.
        double arc = 0.5522847498307936 * r;
        // Top, right, bottom, left: with y pointing down this runs clockwise, so TrimEnd grows
        // clockwise from twelve o'clock.
        return new[]
        {
            PathCommand.Move(new CGPoint(x, y - r)),
            PathCommand.Curve(new(x + arc, y - r), new(x + r, y - arc), new(x + r, y)),
            PathCommand.Curve(new(x + r, y + arc), new(x + arc, y + r), new(x, y + r)),
            PathCommand.Curve(new(x - arc, y + r), new(x - r, y + arc), new(x - r, y)),
            PathCommand.Curve(new(x - r, y - arc), new(x - arc, y - r), new(x, y - r)),
        };
    }

    public void Update(double progress, bool isWarning)
    {
        // The colour follows the warning flag even when the share is unchanged.
        SetWarning(isWarning);
        double next = EventRingMotion.Share(progress);
        // Exact comparison: any change at all starts a new animation.
        if (next == share)
        {
            return;
        }

        share = next;
        // Bumped on every change, loaded or not, so no older batch can later overwrite this share.
        serial++;
        if (!IsLoaded)
        {
            // No motion while unloaded: Show sets the final trim state itself.
            Show(next);
            return;
        }

        Compositor compositor = geometry.Compositor;
        (double seconds, CubicCurve curve) easing = EventRingMotion.For(motion == RingMotion.Timer);
        var drain = compositor.CreateScalarKeyFrameAnimation();
        // Starts from the current TrimEnd, a mid-animation value included, so an interruption
        // continues rather than jumps.
        drain.InsertExpressionKeyFrame(0f, "this.StartingValue");
        drain.InsertKeyFrame(1f, (float)next,
            compositor.CreateCubicBezierEasingFunction(
                new System.Numerics.Vector2((float)easing.curve.X1, (float)easing.curve.Y1),
                new System.Numerics.Vector2((float)easing.curve.X2, (float)easing.curve.Y2)));
        drain.Duration = TimeSpan.FromSeconds(easing.seconds);

        // Shown before the animation so an arc growing from zero is visible while it grows.
        visual.IsVisible = true;
        int finishing = serial;
        // The batch opens before StartAnimation and closes right after, so its Completed tracks
        // only this animation.
        CompositionScopedBatch batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        geometry.StartAnimation("TrimEnd", drain);
        batch.End();
        // A fully drained arc hides only if no newer batch has started, or it
        // would blink out under a just-arrived increase.
        batch.Completed += (_, _) =>
        {
            if (finishing == serial)
            {
                // Show stops the animation, commits the final trim and hides the visual at zero.
                Show(next);
            }
        };
    }

    private void Show(double share)
    {
        // Stopping first keeps a running animation from overriding the value set next.
        geometry.StopAnimation("TrimEnd");
        geometry.TrimEnd = (float)share;
        // At zero share the whole visual is hidden rather than left with an empty trim.
        visual.IsVisible = share > 0;
    }

    private void SetWarning(bool isWarning)
    {
        if (this.isWarning == isWarning)
        {
            return;
        }

        this.isWarning = isWarning;
        PaintArc();
    }

    private void PaintArc()
    {
        // Success takes precedence over warning; a null warning flag paints the normal arc.
        stroke.Color = Taltenor.App.DesignSystem.WebPaint.Color(isSuccess ? IslandStyle.Success : isWarning == true ? IslandStyle.Warning : IslandStyle.Arc);
    }
}

/// <summary>
/// The island's confirmation label: a TextBlock that, when its text actually
/// changes, crossfades to a new block — the outgoing one fades out and is
/// removed while the incoming one fades in, both on the same curve and
/// duration.
/// </summary>
internal sealed class IslandFadeText : Grid
{
    private readonly Func<string, TextBlock> make;

    public IslandFadeText(string text, Func<string, TextBlock> make)
    {
        this.make = make;
        Text = make(text);
        Children.Add(Text);
    }

    /// <summary>
    /// The live block; during a switch, the incoming one.
    /// </summary>
    public TextBlock Text
    {
        get;
        private set;
    }

    /// <summary>
    /// Switches the text. <paramref name="animate"/> false (or an unloaded
    /// window) assigns in place.
    /// </summary>
    public void Set(string text, bool animate)
    {
        if (Text.Text == text) return;
        if (!animate || !IsLoaded)
        {
            Text.Text = text;
            return;
        }

        TextBlock old = Text;
        // Only the incoming block stays visible to assistive technology during the crossfade.
        AutomationProperties.SetAccessibilityView(old, AccessibilityView.Raw);
        TextBlock fresh = make(text);
        fresh.HorizontalAlignment = old.HorizontalAlignment;
        fresh.VerticalAlignment = old.VerticalAlignment;
        // Starts transparent so it never shows at full opacity before its fade.
        fresh.Opacity = 0;
        Children.Add(fresh);
        // The incoming block becomes Text at once, so the next Set compares against the new text
        // and a second switch fades this block out from its current opacity.
        Text = fresh;

        (double seconds, CubicCurve curve) count = PollResultsMotion.Count;
        double seconds = count.seconds;
        CubicCurve curve = count.curve;
        // The outgoing block leaves the grid only when its fade completes.
        IslandFade.Run(old, 0, seconds, curve, () => Children.Remove(old));
        IslandFade.Run(fresh, 1, seconds, curve, null);
    }
}
