using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Animation;
using Taltenor.Core.DesignSystem;
using Windows.Foundation;

namespace Taltenor.App.Windows;

/// <summary>
/// The shared island opacity crossfade. The curve's two control points become
/// the keyframe's <c>KeySpline</c>.
/// </summary>
internal static class IslandFade
{
    /// <summary>The WinUI spline equal to a cubic curve.</summary>
    public static KeySpline Spline(CubicCurve curve) => new()
    {
        ControlPoint1 = new Point(curve.X1, curve.Y1),
        ControlPoint2 = new Point(curve.X2, curve.Y2)
    };

    /// <summary>
    /// Animates to <paramref name="opacity"/> in <paramref name="seconds"/> and
    /// commits the endpoint, so the animation's removal cannot snap the element
    /// back to its captured opacity.
    /// </summary>
    public static void Run(UIElement element, double opacity, double seconds, CubicCurve curve, Action? done)
    {
        // One keyframe with no starting frame, so the fade begins from whatever opacity the
        // element shows now, including a value left mid-way by an earlier fade.
        var key = new SplineDoubleKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(seconds),
            Value = opacity,
            KeySpline = Spline(curve)
        };
        var animation = new DoubleAnimationUsingKeyFrames();
        animation.KeyFrames.Add(key);
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var story = new Storyboard();
        story.Children.Add(animation);
        story.Completed += (_, _) =>
        {
            element.Opacity = opacity;
            done?.Invoke();
        };
        story.Begin();
    }

    /// <summary>
    /// The hover reveal and release: one eased DoubleAnimation, never a timer.
    /// </summary>
    public static void To(UIElement element, double opacity, double seconds, double delay = 0)
    {
        // Already at the target (within 0.001): no storyboard starts, so nothing is committed
        // later either.
        if (Math.Abs(element.Opacity - opacity) < 0.001) return;
        // Opacity runs as an independent animation, so it needs no dependent-animation opt-in.
        var animation = new DoubleAnimation
        {
            To = opacity,
            Duration = TimeSpan.FromSeconds(seconds),
            BeginTime = TimeSpan.FromSeconds(delay),
            EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut },
            EnableDependentAnimation = false
        };
        Storyboard.SetTarget(animation, element);
        Storyboard.SetTargetProperty(animation, "Opacity");
        var story = new Storyboard();
        story.Children.Add(animation);
        // Commits the endpoint so removing the finished animation cannot snap the element back.
        story.Completed += (_, _) => element.Opacity = opacity;
        story.Begin();
    }
}
