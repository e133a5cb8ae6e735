using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;

namespace Taltenor.App.Windows;

/// <summary>
/// The upload bar of a live upload card: an indigo fill over a hairline track. One instance per
/// card, updated in place as each progress report lands.
/// </summary>
/// <remarks>
/// A determinate bar fills by the share of bytes sent. An indeterminate one sweeps a band across
/// the track instead.
/// </remarks>
public sealed class UploadProgressBar : Grid
{
    private readonly bool indeterminate;
    private readonly CapsuleShape fill = new() { HorizontalAlignment = HorizontalAlignment.Left };
    private readonly TranslateTransform slide = new();
    private Storyboard? sweep;
    private double ratio;

    public UploadProgressBar(long sent, long total, string label, bool indeterminate = false)
    {
        this.indeterminate = indeterminate;
        Height = 3;
        Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Web.Hairline(0.08)) });
        fill.Fill = WebPaint.Brush(Colors.DeepIndigo.Base);
        fill.RenderTransform = slide;
        Children.Add(fill);
        // The clip hides the band while it is outside the track, and its Rect follows every size
        // change.
        Clip = new RectangleGeometry();
        AutomationProperties.SetName(this, label);
        Update(sent, total);
        SizeChanged += (_, a) =>
        {
            Clip.Rect = new global::Windows.Foundation.Rect(0, 0, a.NewSize.Width, a.NewSize.Height);
            Place();
            // The band's width and end point come from ActualWidth, so a resize restarts the
            // sweep.
            Sweep();
        };
        Loaded += (_, _) => Sweep();
        Unloaded += (_, _) => { sweep?.Stop(); sweep = null; };
    }

    /// <summary>
    /// The band an indeterminate bar sweeps across its track, over and over, while the upload runs.
    /// </summary>
    private void Sweep()
    {
        // Before loading or layout there is no width to sweep across, so Loaded and SizeChanged
        // try again.
        if (!indeterminate || !IsLoaded || ActualWidth <= 0)
            return;
        sweep?.Stop();
        var band = ActualWidth / 3;
        var animation = new DoubleAnimationUsingKeyFrames
        {
            RepeatBehavior = RepeatBehavior.Forever,
            EnableDependentAnimation = false,
        };
        // The band starts fully left of the track and ends fully past its right edge. At 300 wide
        // it is 100 wide and slides from −100 to 300 every 1.2 s.
        animation.KeyFrames.Add(new DiscreteDoubleKeyFrame { KeyTime = TimeSpan.Zero, Value = -band });
        animation.KeyFrames.Add(new SplineDoubleKeyFrame
        {
            KeyTime = TimeSpan.FromSeconds(1.2),
            Value = ActualWidth,
            KeySpline = new KeySpline { ControlPoint1 = new(0.42, 0), ControlPoint2 = new(0.58, 1) },
        });
        Storyboard.SetTarget(animation, slide);
        Storyboard.SetTargetProperty(animation, "X");
        sweep = new Storyboard();
        sweep.Children.Add(animation);
        sweep.Begin();
    }

    public void Update(long sent, long total)
    {
        // Clamped to 0…1, and 0 when total is zero or negative. Sending 3 of 4 bytes gives 0.75,
        // reported as "75 %".
        ratio = total > 0 ? Math.Min(1, Math.Max(0, (double)sent / total)) : 0;
        Place();
    }

    private void Place()
    {
        // An indeterminate fill is a third of the track wide and only moves; the share sent never
        // widens it.
        fill.Width = Math.Max(0, ActualWidth * (indeterminate ? 1.0 / 3.0 : ratio));
    }

    /// <summary>The item status the peer reports: a percentage when determinate, nothing otherwise.</summary>
    private string Value => indeterminate ? "" : $"{(int)(ratio * 100)} %";

    protected override AutomationPeer OnCreateAutomationPeer() => new BarPeer(this);

    private sealed class BarPeer(UploadProgressBar owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;

        protected override bool IsControlElementCore() => true;

        protected override string GetItemStatusCore() => owner.Value;
    }
}
