/*
 * Draws a fixed-size spinner that ignores hit testing and is hidden from assistive technology. It
 * is a faint two-pixel ring under an ink-coloured quarter arc. While loaded, the arc turns a full
 * circle every 0.8 seconds and repeats forever; on unload the animation stops.
 */
using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.Windows;

/// <summary>An arc turning over a faint ring, for waiting.</summary>
public sealed class RingSpinner : Grid
{
    static double? Pinned => null;
    public RingSpinner(double size)
    {
        Width = size;
        Height = size;
        IsHitTestVisible = false;
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        var ring = new Grid { Margin = new Thickness(1) };
        // The ellipse draws its stroke inside its bounds. The −1 margin widens it so the stroke's
        // centre line lies on the same circle as the arc's.
        ring.Children.Add(new Ellipse
        {
            Stroke = WebPaint.Brush(Tokens.Colors.SpinnerTrack.OnLight(Web.InkAlpha(0.28))),
            StrokeThickness = 2,
            Margin = new Thickness(-1),
        });
        // For size 14: diameter 12, radius 6, centre (6,6). The arc runs clockwise from (12,6) to
        // (6,12), a quarter circle.
        double diameter = size - 2, radius = diameter / 2, mid = diameter / 2;
        var arc = new Path
        {
            Stroke = WebPaint.Brush(Web.Ink),
            StrokeThickness = 2,
            Data = new PathGeometry
            {
                Figures =
                {
                    new PathFigure
                    {
                        StartPoint = new global::Windows.Foundation.Point(mid + radius, mid),
                        Segments = { new ArcSegment { Point = new global::Windows.Foundation.Point(mid, mid + radius), Size = new global::Windows.Foundation.Size(radius, radius), SweepDirection = SweepDirection.Clockwise } },
                    },
                },
            },
        };
        // The rotation turns about the same centre as the arc, so the arc spins in place over the
        // ring.
        var turn = new RotateTransform { CenterX = mid, CenterY = mid, Angle = Pinned ?? 0 };
        arc.RenderTransform = turn;
        ring.Children.Add(arc);
        Children.Add(ring);
        if (Pinned != null) return;
        Storyboard? storyboard = null;
        Loaded += (_, _) =>
        {
            // Guards against a second Loaded without an Unloaded starting another storyboard.
            if (storyboard != null) return;
            var animation = new DoubleAnimation { From = 0, To = 360, Duration = TimeSpan.FromSeconds(0.8), RepeatBehavior = RepeatBehavior.Forever };
            Storyboard.SetTarget(animation, turn);
            Storyboard.SetTargetProperty(animation, "Angle");
            storyboard = new Storyboard();
            storyboard.Children.Add(animation);
            storyboard.Begin();
        };
        // Dropping the storyboard lets the next Loaded build and start a fresh one.
        Unloaded += (_, _) => { storyboard?.Stop(); storyboard = null; };
    }
}
