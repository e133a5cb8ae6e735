/*
 * Animates bubble elements on the composition layer. Move animates a frame change: it places the
 * element back at its old centre and size through Translation and Scale, then eases both back to
 * identity. Arrive pops an element in from near-zero scale, and Leave shrinks it out and then
 * reports completion. Start records each animation in a per-element table, which lets Settle stop
 * those animations and restore identity transforms. Time sets duration and delay for all of them.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Composition;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.DesignSystem;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Taltenor.App.Windows;

internal static class BubbleFieldAnimator
{
    private static readonly Vector3 Hidden = new(0.001f, 0.001f, 1f); // near-zero rather than zero scale
    /// <summary>
    /// The table holds element keys weakly, so tracking never keeps a removed view alive. It holds
    /// the animations that Start recorded so that Settle can stop them.
    /// </summary>
    private static readonly ConditionalWeakTable<UIElement, List<ICompositionAnimationBase>> Running = new();

    /// <summary>Animates the view from the <paramref name="from"/> frame into its laid-out frame <paramref name="to"/>.</summary>
    public static void Move(FrameworkElement view, CGRect from, CGRect to, double delay)
    {
        // A zero or negative target width would make the width ratio below undefined or mirrored,
        // so nothing is animated.
        if (to.Width <= 0) return;
        // This is the offset from the new centre to the old one. For example, going from X=0, W=40
        // to X=100, W=80 gives 20 − 140 = −120.
        var tx = (float)(from.X + from.Width / 2 - (to.X + to.Width / 2));
        var ty = (float)(from.Y + from.Height / 2 - (to.Y + to.Height / 2));
        // Scale comes from width alone and is applied to both axes. With the example above it is
        // 40 / 80 = 0.5.
        var scale = (float)(from.Width / to.Width);
        // Shifts under half a pixel with no visible size change are skipped and leave the view
        // untouched.
        if (MathF.Abs(tx) < 0.5f && MathF.Abs(ty) < 0.5f && MathF.Abs(scale - 1) < 0.001f) return;

        // Drops the earlier record so the list only holds the animations started below.
        Running.Remove(view);
        var compositor = ThreadCompositor();
        var curve = Curve(compositor, Tokens.Easings.Settle);
        // Scaling pivots on the centre of the new frame, which matches the centre-based offsets
        // computed above.
        view.CenterPoint = new Vector3((float)(to.Width / 2), (float)(to.Height / 2), 0);
        // The old position and size are applied at once, so the view is not drawn at its new frame
        // before the animation takes over.
        view.Translation = new Vector3(tx, ty, 0);
        view.Scale = new Vector3(scale, scale, 1);
        var move = compositor.CreateVector3KeyFrameAnimation();
        move.Target = "Translation";
        move.InsertKeyFrame(0, new Vector3(tx, ty, 0));
        move.InsertKeyFrame(1, Vector3.Zero, curve);
        Time(move, 0.42, delay);
        Start(view, move);
        var shrink = compositor.CreateVector3KeyFrameAnimation();
        shrink.Target = "Scale";
        shrink.InsertKeyFrame(0, new Vector3(scale, scale, 1));
        shrink.InsertKeyFrame(1, Vector3.One, curve);
        Time(shrink, 0.42, delay);
        Start(view, shrink);
    }

    /// <summary>arrive — whole view scales in from near zero, centre anchored.</summary>
    public static void Arrive(FrameworkElement view, double size, double delay)
    {
        Running.Remove(view);
        var compositor = ThreadCompositor();
        view.CenterPoint = new Vector3((float)(size / 2), (float)(size / 2), 0);
        var arrive = compositor.CreateVector3KeyFrameAnimation();
        arrive.Target = "Scale";
        arrive.InsertKeyFrame(0, Hidden);
        arrive.InsertKeyFrame(1, Vector3.One, Curve(compositor, Tokens.Easings.Pop));
        Time(arrive, 0.42, delay);
        Start(view, arrive);
    }

    /// <summary>depart — scales down to near zero, then calls <paramref name="done"/>.</summary>
    public static void Leave(FrameworkElement view, double size, Action done)
    {
        // Settle stops the tracked animations and resets Scale to one, so the single end key frame
        // below shrinks from full size.
        Settle(view);
        var compositor = ThreadCompositor();
        view.CenterPoint = new Vector3((float)(size / 2), (float)(size / 2), 0);
        // The departing view stops receiving input while it shrinks.
        view.IsHitTestVisible = false;
        // The batch covers only the animation started before End. Completed fires once that
        // animation finishes, and only then does done run.
        var batch = compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        var depart = compositor.CreateVector3KeyFrameAnimation();
        depart.Target = "Scale";
        depart.InsertKeyFrame(1, Hidden, Curve(compositor, Tokens.MotionCurves.EaseOut));
        Time(depart, 0.12, 0);
        Start(view, depart);
        batch.End();
        batch.Completed += (_, _) => done();
    }

    /// <summary>Stops the running animations and resets translation and scale.</summary>
    public static void Settle(FrameworkElement view)
    {
        if (Running.TryGetValue(view, out var animations))
        {
            foreach (var animation in animations) view.StopAnimation(animation);
            Running.Remove(view);
        }
        view.Translation = Vector3.Zero;
        view.Scale = Vector3.One;
    }

    private static void Start(UIElement view, KeyFrameAnimation animation)
    {
        view.StartAnimation(animation);
        Running.GetOrCreateValue(view).Add(animation);
    }
    private static Compositor ThreadCompositor() => CompositionTarget.GetCompositorForCurrentThread();
    /// <summary>
    /// Converts the design curve's two control points into the compositor's cubic-bezier easing.
    /// </summary>
    private static CubicBezierEasingFunction Curve(Compositor compositor, CubicCurve curve) => compositor.CreateCubicBezierEasingFunction(new((float)curve.X1, (float)curve.Y1), new((float)curve.X2, (float)curve.Y2));

    // the first key frame is applied while the delay runs.
    private static void Time(KeyFrameAnimation animation, double seconds, double delay)
    {
        animation.Duration = TimeSpan.FromSeconds(seconds);
        animation.DelayBehavior = AnimationDelayBehavior.SetInitialValueBeforeDelay;
        // A zero or negative delay leaves DelayTime at its default, so the animation starts right
        // away.
        if (delay > 0) animation.DelayTime = TimeSpan.FromSeconds(delay);
    }
}
