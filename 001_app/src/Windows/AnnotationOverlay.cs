/*
 * Draws the shared screen's annotation strokes in a borderless, topmost, click-through Win32 popup
 * per display, each hosting XAML through a DesktopWindowXamlSource. Show and Hide take a display's
 * device name. Surfaces are created once per display and reused, and at most one is shown at a
 * time. Painting is queued on the UI dispatcher whenever the strokes change, and a StrokeClock
 * repaints for as long as the layer's Paint reports it is still ticking. A static window procedure
 * maps window handles back to their overlay through s_owners, so that a display change can hide a
 * surface whose monitor has gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Media.Screen;
using static Taltenor.App.Windows.FloatingPanelNative;

namespace Taltenor.App.Windows;

/// The annotation overlay over a whole screen we share: a topmost, click-through window per display,
/// painting <see cref="ScreenAnnotationOverlay.Strokes"/> with a <see cref="StrokeLayer"/>. Displays are
/// named as the share names them (<see cref="CaptureItems"/>: the monitor's device name).
internal sealed class AnnotationOverlay : IAnnotationOverlaySurface, IDisposable
{
    private const uint WmDisplayChange = 0x007E;
    private const int SwShowNoActivate = 4;

    /// <summary>
    /// The delegate is kept in a static field so it is not collected while the native window class
    /// still points at it; it is assigned once, together with the class registration.
    /// </summary>
    private static WndProc? s_classProc;
    /// <summary>
    /// Shared by every overlay: maps each surface's window handle to its owner, and entries are
    /// removed in Dispose.
    /// </summary>
    private static readonly Dictionary<nint, AnnotationOverlay> s_owners = [];

    private readonly CallSession _call;
    private readonly ScreenAnnotationOverlay _overlay;
    private readonly DispatcherQueue _ui;
    private readonly DispatcherQueueTimer _heartbeat;
    private readonly StrokeClock _clock;
    private readonly Dictionary<string, Surface> _surfaces = new(StringComparer.Ordinal);
    private Surface? _shown;

    public AnnotationOverlay(CallSession call)
    {
        _call = call;
        _ui = DispatcherQueue.GetForCurrentThread();
        _overlay = ScreenAnnotationOverlay.ForSession(call, ScreenOverlaySetting.Shared, this);
        // Painting is queued on the dispatcher captured at construction, so the XAML stroke layer
        // is drawn on its own thread.
        _overlay.Strokes.PropertyChanged += (_, _) => _ui.TryEnqueue(Paint);
        _clock = new StrokeClock(Paint);
        _heartbeat = _ui.CreateTimer();
        _heartbeat.Interval = ScreenAnnotationOverlay.HeartbeatInterval;
        _heartbeat.Tick += (_, _) => _overlay.Heartbeat();
    }

    public void CallStarted()
    {
        // The guard stops a repeated CallStarted from restarting the timer, while each call still
        // sends one heartbeat at once.
        if (!_heartbeat.IsRunning)
        {
            _heartbeat.Start();
        }
        _overlay.Heartbeat();
    }

    public void CallEnded()
    {
        _heartbeat.Stop();
        _overlay.CallEnded();
    }

    /// Hidden from the tray until the meeting ends.
    public void Suppress() => _overlay.Suppress();

    public bool HasDisplay(string displayId) => CaptureItems.Displays().Any(display => display.DeviceName == displayId);

    public void Show(string displayId)
    {
        // Returns early if this display is already shown or no current display has that device
        // name; otherwise the shown surface is hidden first.
        if (_shown?.DisplayId == displayId || CaptureItems.Displays().FirstOrDefault(d => d.DeviceName == displayId) is not { } display)
        {
            return;
        }
        Hide();
        if (!_surfaces.TryGetValue(displayId, out var surface))
        {
            surface = new Surface(displayId, this);
            _surfaces[displayId] = surface;
        }
        // The popup is placed topmost over the display's bounds without taking focus, and its XAML
        // island is sized to match from the origin.
        SetWindowPos(surface.Handle, HWND_TOPMOST, display.Left, display.Top, display.Width, display.Height, SWP_NOACTIVATE);
        surface.Source.SiteBridge.MoveAndResize(new(0, 0, display.Width, display.Height));
        ShowWindow(surface.Handle, SwShowNoActivate);
        _shown = surface;
        Paint();
        _overlay.OverlayReady();
    }

    public void Hide()
    {
        _clock.Stop();
        if (_shown is { } shown)
        {
            // The stroke layer is reset before hiding; the window and island stay in _surfaces for
            // a later Show.
            shown.Strokes.Reset();
            ShowWindow(shown.Handle, SW_HIDE);
            _shown = null;
        }
    }

    public void Dispose()
    {
        // The heartbeat is stopped and the surface hidden before any window is destroyed; removing
        // each handle from s_owners stops Dispatch from reaching this overlay.
        CallEnded();
        Hide();
        foreach (var surface in _surfaces.Values)
        {
            s_owners.Remove(surface.Handle);
            surface.Source.Dispose();
            DestroyWindow(surface.Handle);
        }
        _surfaces.Clear();
    }

    private void Paint()
    {
        // With nothing shown or no share targeted, the clock stops and nothing is drawn.
        if (_shown is not { } shown || _overlay.TargetShareId is not { } shareId)
        {
            _clock.Stop();
            return;
        }
        var participants = _call.Participants;
        var root = shown.Strokes;
        // Paint returns whether any stroke is still changing over time: true keeps the clock
        // repainting, false stops it. Each stroke's colour comes from the participant list.
        var ticking = root.Paint(
            _overlay.Strokes.StrokesForShare(shareId),
            new CGRect(0, 0, root.ActualWidth, root.ActualHeight),
            DateTimeOffset.UtcNow,
            stroke => DrawingCanvas.Colour(stroke, participants));
        if (ticking)
        {
            _clock.Start();
        }
        else
        {
            _clock.Stop();
        }
    }

    /// A display went away under the window: it is down, whatever the controller still wants.
    private void DisplaysChanged()
    {
        // Reached via WM_DISPLAYCHANGE; OverlayClosed reports the hide, since it was not asked
        // for.
        if (_shown is { } shown && !HasDisplay(shown.DisplayId))
        {
            Hide();
            _overlay.OverlayClosed();
        }
    }

    private static nint Dispatch(nint window, uint message, nint wParam, nint lParam)
    {
        // Every message, handled or not, still goes to DefWindowProcW.
        if (message == WmDisplayChange && s_owners.TryGetValue(window, out var owner))
        {
            owner._ui.TryEnqueue(owner.DisplaysChanged);
        }
        return DefWindowProcW(window, message, wParam, lParam);
    }

    private sealed class Surface
    {
        public Surface(string displayId, AnnotationOverlay owner)
        {
            DisplayId = displayId;
            var instance = GetModuleHandleW(null);
            // The window class is registered once per process, by the first surface created.
            if (s_classProc is null)
            {
                s_classProc = Dispatch;
                var windowClass = new WNDCLASSEX
                {
                    cbSize = (uint)Marshal.SizeOf<WNDCLASSEX>(),
                    lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_classProc),
                    hInstance = instance,
                    lpszClassName = "TaltenorAnnotationOverlay",
                };
                RegisterClassExW(ref windowClass);
            }
            // The transparent and layered styles let clicks pass through, the tool-window style
            // keeps it off the taskbar, and the 1x1 size is replaced in Show.
            Handle = CreateWindowExW(
                WS_EX_TOPMOST | WS_EX_TRANSPARENT | WS_EX_TOOLWINDOW | WS_EX_LAYERED | WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP,
                "TaltenorAnnotationOverlay", "Taltenor", WS_POPUP, 0, 0, 1, 1, 0, 0, instance, 0);
            SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
            s_owners[Handle] = owner;
            Source = new DesktopWindowXamlSource();
            Source.Initialize(Win32Interop.GetWindowIdFromWindow(Handle));
            // The grid is not hit-testable, so the strokes never take input.
            Source.Content = new Grid { IsHitTestVisible = false, Children = { Strokes } };
        }

        public string DisplayId { get; }

        public nint Handle { get; }

        public DesktopWindowXamlSource Source { get; }

        public StrokeLayer Strokes { get; } = new();
    }
}
