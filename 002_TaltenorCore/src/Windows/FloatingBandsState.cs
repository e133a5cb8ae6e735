#nullable enable

using System;
using System.Collections.Generic;
using Taltenor.Core.Observation;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.Windows;

/// <summary>
/// Ports the Swift <c>FloatingBands.State</c> ObservableObject: the top bands
/// reserved above the rows.
///
/// Kept separate from the rest of the floating window's state: it is the
/// boundary between "the window grows" and "the rows move".
/// </summary>
public sealed class FloatingBandsState : ObservableObject
{
    private FloatingBands.State _state = FloatingBands.State.None;
    /// <summary>The current band state.</summary>
    public FloatingBands.State State { get => _state; private set => SetProperty(ref _state, value); }

    private double _baseHeight;
    public double BaseHeight { get => _baseHeight; private set => SetProperty(ref _baseHeight, value); }

    // A counter rather than a bool latch: folding twice in a row is two folds.
    private int _foldRequest;
    public int FoldRequest { get => _foldRequest; private set => SetProperty(ref _foldRequest, value); }

    public Action<FloatingBands.Name, double>? OnRequest { get; set; }
    public Action<bool>? OnEventsTrayOpenChange { get; set; }

    public void EventsTrayOpenChanged(bool open) => OnEventsTrayOpenChange?.Invoke(open);
    public void Request(FloatingBands.Name name, double points) => OnRequest?.Invoke(name, points);

    public void RequestFold() => FoldRequest += 1;

    /// <summary>
    /// Records a recomputed state. The base height is captured only on the
    /// 0 -> positive transition: it is what lets <see cref="LayoutHeight"/>
    /// keep the rows at their resting size while extra bands make the window
    /// physically taller.
    /// </summary>
    public void Record(FloatingBands.State next, double baseHeight)
    {
        // Only the first move from no bands to some captures the base height. Later growth keeps
        // it.
        if (_state.Applied == 0 && next.Applied > 0)
            BaseHeight = baseHeight;
        State = next;
    }

    /// <summary>
    /// Ports <c>layoutHeight</c>: the rows' own height while extra bands inflate
    /// the window.
    ///
    /// <paramref name="height"/> is the window's height, which is inflated
    /// too. Subtracting what was added brings the rows back to the size they
    /// rest at, but never below the smaller of the current height and the
    /// captured base height.
    /// </summary>
    public double LayoutHeight(double height)
    {
        // With no applied bands, the window height already is the layout height.
        if (!(_state.Applied > 0))
            return height;

        // Example: height 500, Applied 60, base 440 gives 440. If the window was shrunk to 400,
        // the result is max(340, min(400, 440)) = 400.
        var restored = height - _state.Applied;
        return SwiftMath.Max(restored, SwiftMath.Min(height, _baseHeight));
    }

    /// <summary>
    /// Sets the bands and base height directly for snapshots, without any
    /// window geometry.
    /// </summary>
    public void SeedForSnapshot(IReadOnlyDictionary<FloatingBands.Name, double> bands, double baseHeight)
    {
        // This skips Record's transition check. Lift starts at 0 and Applied is set to the largest
        // band.
        BaseHeight = baseHeight;
        State = new FloatingBands.State(bands, FloatingBands.Largest(bands));
    }
}
