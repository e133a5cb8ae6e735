using System;
using System.Numerics;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using WinRT;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A small dot that blinks in a loop, fully opaque at the start of each swing.
///
/// It uses the 0.42/0.58 cubic-Bézier easing, a reversing loop and a composition-thread opacity
/// animation, the same rhythm the Figma mark blinks in.
/// </summary>
public sealed class BlinkingDot : Grid
{
    private readonly Visual _visual;
    private readonly CircleShape _dot = new();

    private double _dimOpacity = 0.4;
    private double _duration = 0.8;

    public BlinkingDot()
    {
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        Children.Add(_dot);
        Colour = Colors.White;

        _visual = ElementCompositionPreview.GetElementVisual(this);

        // Setters before load only store their value; the loop first starts here.
        Loaded += (_, _) => Start();

        // The animation lives on the visual, not in the tree - stop it explicitly or it outlives
        // the control and keeps a render thread busy on nothing.
        Unloaded += (_, _) => _visual.StopAnimation("Opacity");
    }

    public TaltenorColor Colour { set => _dot.SetFillColor(value); }

    /// <summary>The lowest opacity the loop swings down to.</summary>
    public double DimOpacity
    {
        get => _dimOpacity;
        set
        {
            _dimOpacity = value;
            // Starting again replaces the running Opacity animation with one built from the new
            // value.
            if (IsLoaded) Start();
        }
    }

    /// <summary>One swing of the loop, in seconds.</summary>
    public double Duration
    {
        get => _duration;
        set
        {
            _duration = value;
            if (IsLoaded) Start();
        }
    }

    private void Start()
    {
        Compositor compositor = _visual.Compositor;
        CubicBezierEasingFunction easing = compositor.CreateCubicBezierEasingFunction(
            new Vector2(0.42f, 0f), new Vector2(0.58f, 1f));

        ScalarKeyFrameAnimation animation = compositor.CreateScalarKeyFrameAnimation();
        // Each iteration starts fully opaque and eases down; Alternate runs every second iteration
        // back up, so one full blink takes two durations, e.g. 1.6 s at 0.8.
        animation.InsertKeyFrame(0f, 1f);
        animation.InsertKeyFrame(1f, (float)_dimOpacity, easing);
        animation.Duration = TimeSpan.FromSeconds(_duration);
        animation.Direction = AnimationDirection.Alternate;
        animation.IterationBehavior = AnimationIterationBehavior.Forever;

        _visual.StartAnimation("Opacity", animation);
    }
}
