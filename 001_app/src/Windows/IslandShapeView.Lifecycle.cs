/*
 * Runs the shape's placement, entry and exit: Place lands or slides the horizontal offset,
 * BeginLeaving freezes the outline mid-flight and starts a shrink-and-fade, and ApplyTransition
 * writes the scale and fade tweens to the render transform and Opacity each frame. ResetPlace
 * makes the next Place land at once, and Settle jumps every tween to its target.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

internal sealed partial class IslandShapeView
{
    public double LabelShown => _small?.Environment.Label?.DesiredSize.Width ?? 0;
    public double LabelNatural => _small?.Environment.Label?.NaturalWidth ?? 0;
    public double? LabelMax
    {
        get => _small?.Environment.LabelMax;
        set
        {
            // An unchanged value returns early, so no remeasure is queued; without a small layer
            // the cap is dropped.
            if (_small is null || _small.Environment.LabelMax == value) return;
            _small.Environment.LabelMax = value;
            if (_small.Environment.Label is { } label) label.WindowCap = value;
            InvalidateMeasure();
        }
    }

    public bool IsArriving { get; set; }
    public bool IsFitHidden { get; set; }
    public bool IsLeaving { get; private set; }
    public bool WasFront { get; private set; }

    public bool HasPlace { get; private set; }
    public void Place(double fromCentre, double now, bool animates,
        double duration, CubicCurve curve)
    {
        if (IsLeaving) return;
        // A first placement, an arriving shape or animation off jumps straight to the offset; only
        // an already placed shape slides there.
        if (!HasPlace || IsArriving || !animates)
        {
            _left.Set(fromCentre);
            if (IsArriving && animates)
            {
                var (entryDuration, entryCurve) = IslandTransitions.Insertion;
                // Entry scale grows from 0.001 to 1 on the insertion timing.
                _transition.Play(0.001, 1, now, entryDuration, entryCurve);
            }
            IsArriving = false;
            HasPlace = true;
        }
        else _left.Retarget(fromCentre, now, duration, curve);
    }

    public void ResetPlace()
    {
        HasPlace = false;
        _transition.Set(1);
        _fade.Set(1);
        Opacity = 1;
        IsHitTestVisible = true;
    }

    public void BeginLeaving(double now)
    {
        // A shape hidden by the fit does not count as leaving.
        if (!IsFitHidden) IsLeaving = true;
        // Records whether the shape was out of circle form when leaving began.
        WasFront = _inputs is { IsCircle: false };
        // Position and size freeze wherever they are mid-flight.
        _left.Set(_left.Value(now));
        _width.Set(_width.Value(now));
        _height.Set(_height.Value(now));
        _radius.Set(_radius.Value(now));
        var (exitDuration, exitCurve) = IslandTransitions.Removal;
        // Scale shrinks toward 0.001 while opacity fades to 0; with IsLeaving set, MeasureOverride
        // stops retargeting the size.
        _transition.Retarget(0.001, now, exitDuration, exitCurve);
        _fade.Retarget(0, now, exitDuration, exitCurve);
        IsHitTestVisible = false;
        // Refreshes the peer so it reports no children while leaving.
        InvalidateAutomation();
    }

    public void ApplyTransition(double now)
    {
        var scale = _transition.Value(now);
        // ScaleX and ScaleY are always written together, so checking one skips redundant writes.
        if (_scale.ScaleX != scale)
        {
            _scale.ScaleX = scale;
            _scale.ScaleY = scale;
        }
        var opacity = Math.Clamp(_fade.Value(now), 0, 1);
        if (Opacity != opacity) Opacity = opacity;
    }

    public void Settle()
    {
        foreach (var tween in new[] { _width, _height, _radius, _left, _transition, _fade })
            tween.Set(tween.Target);
        // Time 0 is passed because every tween has just been set to its target.
        ApplyTransition(0);
    }

    private void InvalidateAutomation()
    {
        FrameworkElementAutomationPeer.FromElement(this)?.InvalidatePeer();
    }
}
