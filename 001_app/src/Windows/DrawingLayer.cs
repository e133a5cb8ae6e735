using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Core.Sharing;
using Size = Taltenor.Core.DesignSystem.CGSize;

namespace Taltenor.App.Windows;

/// <summary>
/// The pen layer over one screen share: it paints the share's strokes and, while drawing is on,
/// turns pointer input into a stroke.
/// </summary>
sealed class DrawingLayer : Grid
{
    // A transparent fill is the smallest one that catches a pointer event. The
    // brush is shared, so a hundred of these layers anchor one instance.
    static readonly Microsoft.UI.Xaml.Media.SolidColorBrush s_catchesPointer =
        new(Microsoft.UI.Colors.Transparent);

    readonly CallSession _session;
    readonly ScreenShare _share;
    readonly StrokeLayer _strokes = new();
    readonly StrokeClock _clock;
    readonly Pen _pen = new();

    /// <summary>
    /// Exists only while loaded.
    /// </summary>
    DispatcherQueueTimer? _prune;
    /// <summary>
    /// The pointer that owns the open stroke, or null; input from any other pointer is ignored.
    /// </summary>
    uint? _pointer;

    public DrawingLayer(CallSession session, ScreenShare share)
    {
        _session = session;
        _share = share;
        // The clock calls Paint on each tick so that fading strokes keep changing on screen.
        _clock = new(Paint);

        Children.Add(_strokes);
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PointerPressed += OnPressed;
        PointerMoved += OnMoved;
        PointerReleased += OnReleased;
        PointerCanceled += OnLost;
        PointerCaptureLost += OnLost;
        SizeChanged += delegate { Paint(); };

        // Set here so hit testing is right before the first load.
        ApplyGate();
    }

    /// <summary>What is on screen: the number of strokes painted and the area
    /// they are painted into.</summary>
    internal (int Count, CGRect Area) Painted => (_strokes.Count, Content);

    public string ShareId => _share.Id;

    // The share as the session holds it, which is what moves with the face.
    ScreenShare Share => _session.ScreenShares.FirstOrDefault(share => share.Id == _share.Id) ?? _share;

    CGRect Content => DrawingCanvas.ContentRect(new Size(ActualWidth, ActualHeight), Share.Dimensions);

    // The whole drawing layer reads as one image: a set can hold hundreds of
    // strokes, each a node a reader would have to walk past.
    protected override AutomationPeer OnCreateAutomationPeer() => new CanvasPeer(this);

    sealed partial class CanvasPeer(DrawingLayer layer) : FrameworkElementAutomationPeer(layer)
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Image;

        protected override string GetClassNameCore() => nameof(DrawingLayer);

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => false;

        protected override IList<AutomationPeer> GetChildrenCore() => [];

        protected override global::Windows.Foundation.Rect GetBoundingRectangleCore()
            => Taltenor.App.DesignSystem.AutomationFrames.Whole(layer) ?? base.GetBoundingRectangleCore();
    }

    void OnLoaded(object sender, RoutedEventArgs args)
    {
        _session.PropertyChanged += OnSessionChanged;
        _session.Strokes.PropertyChanged += OnStrokesChanged;
        _prune = DispatcherQueue.CreateTimer();
        _prune.Interval = DrawingCanvas.PruneInterval;
        // Pruning runs on a timer as well as on change, so strokes expire even when nothing else
        // happens.
        _prune.Tick += delegate { _session.Strokes.Prune(at: null); };
        _prune.Start();
        // The session handler is off while unloaded, so a drawing toggle made then is picked up
        // here.
        ApplyGate();
        Paint();
    }

    void OnUnloaded(object sender, RoutedEventArgs args)
    {
        _session.PropertyChanged -= OnSessionChanged;
        _session.Strokes.PropertyChanged -= OnStrokesChanged;
        _prune?.Stop();
        _prune = null;
        StopClock();

        // A stage can disappear with a stroke open: cancel what is being drawn
        // rather than leave it open.
        if (_pen.IsDrawing)
        {
            Log.Call("drawing: the stage went mid-stroke on share " + _share.Id
                     + "; the stroke is left to fade");
        }
        // Called whether or not a stroke is open; the pointer is cleared either way.
        _pen.Cancel();
        _pointer = null;
    }

    void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        switch (args.PropertyName)
        {
            case nameof(CallSession.IsDrawingEnabled):
                ApplyGate();
                break;
            // Shares can change the content rect, participants the colours, and the grant the
            // local identity, so each forces a repaint.
            case nameof(CallSession.ScreenShares):
            case nameof(CallSession.Participants):
            case nameof(CallSession.Grant):
                Paint();
                break;
        }
    }

    void OnStrokesChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Paint();

    // Off, the layer lets every event through to what lies beneath it; on, the
    // transparent fill makes it catch the pointer.
    void ApplyGate()
    {
        bool enabled = _session.IsDrawingEnabled;
        Background = enabled ? s_catchesPointer : null;
        IsHitTestVisible = enabled;
        ProtectedCursor = enabled ? InputSystemCursor.Create(InputSystemCursorShape.Cross) : null;

        // Turning drawing off mid-stroke ends the stroke rather than cancelling it, so what was
        // drawn is kept.
        if (!enabled && _pen.IsDrawing)
        {
            _pen.End();
            _pointer = null;
        }
    }

    void Paint()
    {
        // One timestamp for the whole pass, so the burn-in check and every stroke see the same
        // instant.
        DateTimeOffset now = DateTimeOffset.UtcNow;
        string shareId = _share.Id;

        bool isBurnedIn = _session.Strokes.IsBurnedIn(shareId, now);
        string? local = _session.Grant?.Identity;
        var participants = _session.Participants;

        bool keepTicking = _strokes.Paint(
            _session.Strokes.StrokesForShare(shareId),
            Content,
            now,
            colour: stroke => DrawingCanvas.Colour(stroke, participants),
            isPainted: stroke => DrawingCanvas.IsPainted(stroke, isBurnedIn, local, now));

        // The clock keeps running while any stroke for this share exists or the painter asks for
        // another frame, and only while loaded.
        if ((keepTicking || _session.Strokes.Strokes.Any(stroke => stroke.ShareId == shareId)) && IsLoaded)
        {
            StartClock();
        }
        else
        {
            StopClock();
        }
    }

    void StartClock() => _clock.Start();
    void StopClock() => _clock.Stop();

    void OnPressed(object sender, PointerRoutedEventArgs args)
    {
        // One stroke at a time: a second pointer is ignored until the first lets go.
        if (!_session.IsDrawingEnabled || _pen.IsDrawing)
        {
            return;
        }

        PointerPoint point = args.GetCurrentPoint(this);

        // A mouse stroke with a button up is the pen hovering, and the pen
        // carries no rollover: a line that follows the cursor would draw on
        // every pass over the thumbnail.
        if (point.PointerDeviceType == PointerDeviceType.Mouse && !point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // A stage that cannot hold the pointer draws the first point and then
        // loses the gesture, which is worse than not having started it.
        if (!CapturePointer(args.Pointer))
        {
            return;
        }

        args.Handled = true;
        _pointer = args.Pointer.PointerId;

        // Points are normalised against the content rect, not the layer, so a stroke lands on the
        // same spot of the share at any size.
        CGPoint start = DrawingCanvas.Normalised(
            new CGPoint(point.Position.X, point.Position.Y), Content);

        Log.Call("drawing: stroke begun on share " + _share.Id);
        _pen.Begin(
            start,
            _share.Id,
            _session.DrawingWidth,
            _session.DrawingColour,
            _session);
    }

    void OnMoved(object sender, PointerRoutedEventArgs args)
    {
        if (!_pen.IsDrawing || args.Pointer.PointerId != _pointer)
        {
            return;
        }

        args.Handled = true;

        var position = args.GetCurrentPoint(this).Position;
        _pen.Append(DrawingCanvas.Normalised(new CGPoint(position.X, position.Y), Content));
    }

    void OnReleased(object sender, PointerRoutedEventArgs args)
    {
        if (!_pen.IsDrawing || args.Pointer.PointerId != _pointer)
        {
            return;
        }

        args.Handled = true;
        _pointer = null;
        _pen.End();
        // Capture goes after the stroke ends; the capture-lost event this raises finds no open
        // stroke and returns.
        ReleasePointerCapture(args.Pointer);
    }

    void OnLost(object sender, PointerRoutedEventArgs args)
    {
        if (!_pen.IsDrawing || args.Pointer.PointerId != _pointer)
        {
            return;
        }

        // A cancelled or lost pointer ends the stroke and keeps it; capture is already gone, so
        // none is released.
        _pointer = null;
        _pen.End();
    }
}
