using System.Numerics;
using System.Runtime.CompilerServices;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;

namespace Taltenor.App.Windows;

// Eased fades and slides, run as compositor key-frame animations on the
// element's visual.
internal static class ChatMotion
{
    // Running animations per element, keyed by the animated property.
    private static readonly ConditionalWeakTable<UIElement, Dictionary<string, CompositionAnimation>> Running = new();

    public static CubicCurve EaseOut => Taltenor.Core.DesignSystem.Tokens.MotionCurves.EaseOut;
    public static CubicCurve EaseIn => Taltenor.Core.DesignSystem.Tokens.MotionCurves.EaseIn;
    public static CubicCurve EaseInOut => Taltenor.Core.DesignSystem.Tokens.MotionCurves.EaseInOut;

    // A cubic-bezier easing built from the curve's control points.
    internal static CubicBezierEasingFunction Easing(Compositor compositor, CubicCurve curve) =>
        compositor.CreateCubicBezierEasingFunction(
            new Vector2((float)curve.X1, (float)curve.Y1),
            new Vector2((float)curve.X2, (float)curve.Y2));

    // property is "Opacity", or "X"/"Y" for the Translation axes.
    public static void Run(UIElement target, string property, double to,
        double seconds, double delay, CubicCurve curve)
    {
        // With no duration and no delay the value is written at once, and any animation still
        // running on it is stopped.
        if (seconds <= 0 && delay <= 0) { Set(target, property, to); return; }

        var compositor = CompositionTarget.GetCompositorForCurrentThread();
        // Round-trip format with the invariant culture keeps the number parseable inside the
        // expression under locales that use a comma decimal separator.
        var toValue = ((float)to).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        KeyFrameAnimation animation;
        if (property == "Opacity")
        {
            var fade = compositor.CreateScalarKeyFrameAnimation();
            // Starting from the current value lets a replacing run continue from where the stopped
            // one left off instead of jumping.
            fade.InsertExpressionKeyFrame(0f, "this.StartingValue");
            fade.InsertKeyFrame(1f, (float)to, Easing(compositor, curve));
            fade.Target = "Opacity";
            animation = fade;
        }
        else
        {
            var typed = compositor.CreateVector3KeyFrameAnimation();
            typed.InsertExpressionKeyFrame(0f, "this.StartingValue");
            // Only the named axis moves; any property other than "Opacity" or "X" animates Y here.
            var pose = property == "X"
                ? $"Vector3({toValue}, this.StartingValue.Y, this.StartingValue.Z)"
                : $"Vector3(this.StartingValue.X, {toValue}, this.StartingValue.Z)";
            typed.InsertExpressionKeyFrame(1f, pose, Easing(compositor, curve));
            typed.Target = "Translation";
            animation = typed;
        }
        // A zero duration with a delay still animates: seconds 0 and delay 0.2 give a 1 ms
        // animation after 0.2 s.
        animation.Duration = TimeSpan.FromSeconds(Math.Max(0.001, seconds));
        animation.DelayTime = TimeSpan.FromSeconds(Math.Max(0, delay));
        animation.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;

        // A second run mid-flight replaces the first; the previous animation
        // on the same property is stopped before the new one starts.
        var key = property == "Opacity" ? "Opacity" : "Translation";
        // X and Y share the Translation key, so an X run also stops a Y run in flight. The weak
        // table does not keep elements alive.
        var running = Running.GetOrCreateValue(target);
        if (running.TryGetValue(key, out var prior))
            target.StopAnimation(prior);
        running[key] = animation;

        // The batch wraps only this StartAnimation, so Completed reports this animation. It also
        // fires when the animation is stopped.
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        target.StartAnimation(animation);
        batch.End();
        batch.Completed += (_, _) =>
        {
            // A newer run or a Set has replaced this entry, so this completion must not write its
            // now stale value.
            if (!running.TryGetValue(key, out var active) || !ReferenceEquals(active, animation)) return;
            running.Remove(key);
            Put(target, property, to);  // the animation yields; model = to
        };
    }

    // Applies the value at once, stopping any running animation on it.
    public static void Set(UIElement target, string property, double to)
    {
        var key = property == "Opacity" ? "Opacity" : "Translation";
        // Removing the entry makes the stopped animation's pending Completed find no match and
        // skip its write.
        if (Running.TryGetValue(target, out var running) && running.Remove(key, out var animation))
            target.StopAnimation(animation);
        Put(target, property, to);
    }

    // Writes the final value to the element's property.
    private static void Put(UIElement target, string property, double to)
    {
        switch (property)
        {
            case "Opacity": target.Opacity = to; break;
            case "X": target.Translation = new Vector3((float)to, target.Translation.Y, target.Translation.Z); break;
            case "Y": target.Translation = new Vector3(target.Translation.X, (float)to, target.Translation.Z); break;
        }
    }
}
