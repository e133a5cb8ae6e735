using System.Diagnostics.CodeAnalysis;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Windows.Foundation;
using Windows.UI;
using CoreColor = Taltenor.Core.DesignSystem.TaltenorColor;
using CoreDesign = Taltenor.Core.DesignSystem;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// Paint for the web tokens the shared core leaves as sRGB values.
/// A palette colour resolves through the one theme controller that decides every
/// theme surface, so the web's surfaces and chat change theme together.
/// </summary>
/// <remarks>
/// The brushes this module makes are plain SolidColorBrushes. A brush painted from a
/// token that follows the theme (TaltenorColor.FollowsTheme) is registered in the
/// <see cref="Followed"/> list, so <see cref="Repaint"/> can bring it to the current
/// appearance as long as nothing else has written its colour since.
/// </remarks>
public static class WebPaint
{
    // Every brush painted from a theme-following token, held weakly.
    private static readonly object s_gate = new();
    /// <summary>
    /// References are weak, so being registered never keeps a brush alive.
    /// </summary>
    private static readonly List<WeakReference<Followed>> s_followed = new();

    // Amortised prune (see Follow).
    private static int s_sweepAt = SweepFloor;
    private const int SweepFloor = 2048;

    // Ties each followed entry to its brush, so the entry lives as long as the brush does.
    private static DependencyProperty s_anchor = null!;
    /// <summary>
    /// This is registered on first use. The brush holds its entry strongly through this property,
    /// so an entry lives exactly as long as its brush.
    /// </summary>
    private static DependencyProperty AnchorProperty => s_anchor ??=
        DependencyProperty.RegisterAttached(
            "TaltenorThemeAnchor", typeof(object), typeof(WebPaint), new PropertyMetadata(null));

    private static void Follow(SolidColorBrush brush, CoreColor token, Color painted)
    {
        // The brush holds its entry; the list only holds it weakly.
        var entry = new Followed(
            brush, token, painted, DispatcherQueue.GetForCurrentThread());
        ((DependencyObject)brush).SetValue(AnchorProperty, entry);
        lock (s_gate)
        {
            s_followed.Add(new WeakReference<Followed>(entry));

            // Amortised: dead entries are pruned only once the list has reached the
            // threshold, which is then set to double the survivors.
            if (s_followed.Count < s_sweepAt)
            {
                return;
            }

            s_followed.RemoveAll(weak => !weak.TryGetTarget(out _));
            s_sweepAt = Math.Max(SweepFloor, s_followed.Count * 2);
        }
    }

    /// <summary>How many pinned paints are still registered.</summary>
    public static int FollowedCount
    {
        // The count can include entries whose brush has been collected but not yet pruned.
        get { lock (s_gate) return s_followed.Count; }
    }

    /// <summary>Re-resolve every pinned paint to the CURRENT tokens, replacing each
    /// in place only if nothing else has written it since. Returns how many changed.</summary>
    public static int Repaint()
    {
        Followed[] live;
        // Entries are snapshotted under the lock and repainted outside it, so Follow is not
        // blocked while brushes are written.
        lock (s_gate)
        {
            s_followed.RemoveAll(weak => !weak.TryGetTarget(out _));
            s_sweepAt = Math.Max(SweepFloor, s_followed.Count * 2);
            live = s_followed.Select(weak => weak.TryGetTarget(out var entry) ? entry : null)
                .OfType<Followed>().ToArray();
        }

        var changed = 0;
        foreach (var entry in live)
        {
            // A missing queue means the repaint runs on the calling thread. Enqueued repaints are
            // not counted in the returned number.
            if (entry.Queue is { } queue && !queue.HasThreadAccess)
            {
                // A paint made on another thread is repainted on its own queue.
                queue.TryEnqueue(new DispatcherQueueHandler(() => RepaintOne(entry)));
            }
            else if (RepaintOne(entry))
            {
                changed++;
            }
        }
        return changed;
    }

    private static bool RepaintOne(Followed entry)
    {
        // A brush whose colour was written by anything else since, such as AnimateColor, is left
        // alone and stops following from then on.
        if (entry.Brush.Color != entry.Painted)
        {
            return false;
        }
        var fresh = Color(entry.Token);
        entry.Brush.Color = fresh;
        // Painted is updated so the next Repaint compares against this colour.
        entry.Painted = fresh;
        return true;
    }

    /// <summary>Resolve a palette colour under the appearance this process is
    /// CURRENTLY using.</summary>
    public static Color Color(CoreColor color)
    {
        // The theme picks the light or dark value, which is then taken as fixed channels.
        return Fixed(color.For(CoreDesign.ThemeController.Shared.IsLight));
    }

    /// <summary>Resolve a palette colour to the DARK appearance explicitly.</summary>
    public static Color ColorDark(CoreColor color) => Fixed(color.DarkValue);

    /// <summary>A brush painted under the current appearance. A token that
    /// FollowsTheme is also registered, so <see cref="Repaint"/> can update it.</summary>
    public static SolidColorBrush Brush(CoreColor color)
    {
        var painted = Color(color);
        var brush = new SolidColorBrush(painted);
        if (color.FollowsTheme)
        {
            // Tokens that do not follow the theme are never registered.
            Follow(brush, color, painted);
        }
        return brush;
    }

    /// <summary>A brush painted with the DARK appearance explicitly, in lockstep with
    /// <see cref="ColorDark(CoreColor)"/>; it is not registered for repaint.</summary>
    public static SolidColorBrush BrushDark(CoreColor color) =>
        new(ColorDark(color));

    /// <summary>The token's own channel values as a colour, with no theme resolution.</summary>
    public static Color Fixed(CoreColor color) => global::Windows.UI.Color.FromArgb(
        Byte(color.Alpha), Byte(color.Red), Byte(color.Green), Byte(color.Blue));

    /// <summary>A unit channel to a byte, rounding half away from zero and clamped to 0-255.</summary>
    private static byte Byte(double unit)
        => (byte)Math.Clamp(Math.Round(unit * 255.0, MidpointRounding.AwayFromZero), 0.0, 255.0);

    /// <summary>The ONE easing the mocks name: cubic-bezier(0, 0, .58, 1).</summary>
    public static KeySpline EaseOut() => new()
    {
        ControlPoint1 = new Point(0, 0),
        ControlPoint2 = new Point(0.58, 1),
    };

    /// <summary>Animate a brush to a resolved colour. A zero duration, or a brush
    /// already at the target, is written at once.</summary>
    public static void AnimateColor(SolidColorBrush brush, global::Windows.UI.Color to, double seconds)
    {
        // A zero or negative duration, or a brush already at the target, skips the storyboard.
        if (seconds <= 0.0 || brush.Color == to)
        {
            brush.Color = to;
            return;
        }

        // One eased keyframe; the end value is also written in Completed.
        var storyboard = new Storyboard();
        // Brush colour and Width animations run on the UI thread, and WinUI does not run such
        // dependent animations unless this flag is set.
        var animation = new ColorAnimationUsingKeyFrames { EnableDependentAnimation = true };
        animation.KeyFrames.Add(new SplineColorKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(seconds),
            Value = to,
            KeySpline = EaseOut()
        });
        Storyboard.SetTarget(animation, brush);
        Storyboard.SetTargetProperty(animation, nameof(SolidColorBrush.Color));
        storyboard.Children.Add(animation);
        // Writing the end value keeps it as the brush's own value once the storyboard is gone.
        storyboard.Completed += (_, _) => brush.Color = to;
        storyboard.Begin();
    }

    /// <summary>Animate a translation's X.</summary>
    public static void AnimateTranslate(TranslateTransform transform, double x, double seconds)
    {
        AnimateDouble(transform, nameof(TranslateTransform.X), x, seconds,
            () => transform.X = x);
    }

    /// <summary>Animate an element's width.</summary>
    public static void AnimateWidth(FrameworkElement element, double width, double seconds)
    {
        AnimateDouble(element, nameof(FrameworkElement.Width), width, seconds,
            () => element.Width = width);
    }

    /// <summary>Animate an element's opacity, then invoke <paramref name="completed"/>
    /// once the end value is written.</summary>
    public static void AnimateOpacity(UIElement element, double to, double seconds, System.Action? completed = null)
    {
        AnimateDouble(element, nameof(UIElement.Opacity), to, seconds, () =>
        {
            element.Opacity = to;
            completed?.Invoke();
        });
    }

    private static void AnimateDouble(DependencyObject target, string property, double to, double seconds, System.Action set)
    {
        // With no duration the end value is written at once, and AnimateOpacity's callback runs
        // synchronously.
        if (seconds <= 0.0)
        {
            set();
            return;
        }

        // One eased keyframe; the end value is applied in Completed.
        var storyboard = new Storyboard();
        var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(seconds),
            Value = to,
            KeySpline = EaseOut()
        });
        Storyboard.SetTarget(animation, target);
        Storyboard.SetTargetProperty(animation, property);
        storyboard.Children.Add(animation);
        storyboard.Completed += (_, _) => set();
        storyboard.Begin();
    }

    /// <summary>Animate a ScaleTransform's ScaleX AND ScaleY together.</summary>
    public static void AnimateScale(ScaleTransform transform, double to, double seconds)
    {
        var storyboard = new Storyboard();
        // Both axes share one storyboard so they scale in step.
        foreach (var axis in new[] { nameof(ScaleTransform.ScaleX), nameof(ScaleTransform.ScaleY) })
        {
            var animation = new DoubleAnimationUsingKeyFrames { EnableDependentAnimation = true };
            animation.KeyFrames.Add(new SplineDoubleKeyFrame
            {
                KeyTime = TimeSpan.FromSeconds(seconds),
                Value = to,
                KeySpline = EaseOut()
            });
            Storyboard.SetTarget(animation, transform);
            Storyboard.SetTargetProperty(animation, axis);
            storyboard.Children.Add(animation);
        }
        storyboard.Begin();
    }

    /// <summary>One registered paint: the brush, its token, the colour last painted
    /// and the queue of the thread that made it.</summary>
    private sealed class Followed
    {
        public Followed(SolidColorBrush brush, CoreColor token, Color painted, DispatcherQueue queue)
        {
            Brush = brush;
            Token = token;
            Painted = painted;
            Queue = queue;
        }

        public SolidColorBrush Brush { get; }

        public CoreColor Token { get; }

        public Color Painted { get; set; }

        public DispatcherQueue Queue { get; }
    }
}
