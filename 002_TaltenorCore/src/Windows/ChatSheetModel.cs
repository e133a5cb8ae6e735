using Taltenor.Core.Observation;

namespace Taltenor.Core.Windows;

/// <summary>
/// The call window's chat sheet cycles through Front, ToIdle, Idle and
/// ToFront. Front and Idle are the resting states; the two between them
/// last as long as the animation that plays them.
/// </summary>
public sealed class ChatSheetModel : ObservableObject
{
    public ChatSheetModel(TimeProvider? time = null) => _time = time ?? TimeProvider.System;
    private readonly TimeProvider _time;

    /// <summary>Front: on the window. Idle: docked into the notch.</summary>
    public enum SheetMode { Front, ToIdle, Idle, ToFront }

    private SheetMode _mode = SheetMode.Front;
    public SheetMode Mode { get => _mode; private set => SetProperty(ref _mode, value); }

    /// <summary>
    /// On the calling surface, including the way back onto it.
    /// </summary>
    public static bool IsFront(SheetMode mode) => mode is SheetMode.Front or SheetMode.ToFront;

    /// <summary>
    /// Everything that suppresses the idle timer, each kept separately so
    /// turning one off cannot clear another that is still there.
    /// </summary>
    public readonly record struct Holds
    {
        public bool PointerInSheet { get; init; }
        public bool FocusInSheet { get; init; }
        public bool HasDraft { get; init; }
        public bool MenuOpen { get; init; }
        public bool PickerOpen { get; init; }
        public bool DragOver { get; init; }
        public bool ScreenShare { get; init; }
    }

    public Holds CurrentHolds { get => _holds; private set => SetProperty(ref _holds, value); }
    private Holds _holds;

    /// <summary>
    /// How far the sheet's head is lifted, in points. Set by the view.
    /// </summary>
    public double Lift
    {
        get => _lift;
        set => SetProperty(ref _lift, value);
    }
    private double _lift = 116;

    /// <summary>
    /// Incremented each time the sheet finishes docking, so the view can
    /// snap its position.
    /// </summary>
    public int SnapSignal { get => _snapSignal; private set => SetProperty(ref _snapSignal, value); }
    private int _snapSignal;

    /// <summary>
    /// Docking by timer needs every hold off, because it compares the whole record with the
    /// all-false default.
    /// </summary>
    private bool CanIdle => _holds == default;

    private UiTimer? _idleTimer;
    private UiTimer? _dwell;
    private UiTimer? _transition;

    public void Update(Func<Holds, Holds> change)
    {
        Holds next = change(_holds);
        // An unchanged set of holds returns here, so repeated identical updates do not push back
        // the idle deadline.
        if (next == _holds) return;
        CurrentHolds = next;
        if (!IsFront(_mode))
        {
            // Away from the front, only focus or a screen share brings the sheet back. Other holds
            // only change the record, and the restart below does nothing outside Front.
            if (next.FocusInSheet || next.ScreenShare) { ToFront(); return; }
        }
        // This disposes any running idle timer. It starts a new one only when the sheet is Front
        // and no hold is set.
        RestartIdleTimer();
    }

    public void Pointer(bool inZone)
    {
        // The dwell is cancelled once the sheet is front or the pointer leaves, so only an
        // uninterrupted stay raises it.
        if (IsFront(_mode) || !inZone)
        {
            _dwell?.Dispose();
            _dwell = null;
        }
        else if (_dwell is null)
        {
            // A short dwell, so a pointer passing over the zone does not raise the sheet.
            _dwell = UiTimer.Start(_time, TimeSpan.FromSeconds(0.15), () => { _dwell = null; ToFront(); });
        }
    }

    public void Reset()
    {
        _idleTimer?.Dispose();
        _dwell?.Dispose();
        _transition?.Dispose();
        _dwell = null;
        // Reset jumps straight to Front without a transition, and it does not bump SnapSignal.
        Mode = SheetMode.Front;
        // Pointer, drag and screen-share holds are kept as they are. Only focus, draft, menu and
        // picker are cleared.
        Holds h = _holds with
        {
            FocusInSheet = false,
            HasDraft = false,
            MenuOpen = false,
            PickerOpen = false,
        };
        CurrentHolds = h;
        RestartIdleTimer();
    }

    public void Stop()
    {
        _idleTimer?.Dispose();
        _dwell?.Dispose();
        _transition?.Dispose();
        _dwell = null;
    }

    /// <summary>
    /// Back onto the calling surface, animated, with the idle timer
    /// cancelled while it runs. A no-op when already front or arriving.
    /// </summary>
    public void ToFront()
    {
        if (IsFront(_mode)) return;
        _idleTimer?.Dispose();
        _dwell?.Dispose();
        _dwell = null;
        Mode = SheetMode.ToFront;
        _transition?.Dispose();
        _transition = UiTimer.Start(_time, TimeSpan.FromSeconds(0.38), () =>
        {
            // The mode is checked again because Reset or Sleep may have changed it since this
            // timer started.
            if (_mode != SheetMode.ToFront) return;
            Mode = SheetMode.Front;
            RestartIdleTimer();
        });
    }

    /// <summary>
    /// True when the sheet is front and nothing is being written, no menu
    /// or picker is open, nothing is dragged over it and no screen is shared.
    /// </summary>
    public bool CanSleep => IsFront(_mode) &&
        !_holds.HasDraft && !_holds.MenuOpen && !_holds.PickerOpen && !_holds.DragOver
        && !_holds.ScreenShare;

    /// <summary>
    /// Down into the notch now, without waiting for the idle timer.
    /// </summary>
    public void Sleep()
    {
        // CanSleep ignores pointer and focus, so Sleep can dock while the idle timer would still
        // be held off.
        if (!CanSleep) return;
        _idleTimer?.Dispose();
        _dwell?.Dispose();
        _dwell = null;
        // Passing the current mode lets Sleep also interrupt a ToFront animation. The idle timer
        // only docks from Front.
        ToIdle(_mode);
    }

    private void ToIdle(SheetMode current = SheetMode.Front)
    {
        // The default Front means a call without an argument acts only from the resting front
        // state.
        if (_mode != current || !IsFront(_mode)) return;
        Mode = SheetMode.ToIdle;
        _transition?.Dispose();
        _transition = UiTimer.Start(_time, TimeSpan.FromSeconds(0.36), () =>
        {
            if (_mode != SheetMode.ToIdle) return;
            Mode = SheetMode.Idle;
            // This is bumped only on reaching Idle, never on returning to Front.
            SnapSignal++;
        });
    }

    private void RestartIdleTimer()
    {
        _idleTimer?.Dispose();
        // If this returns early, no idle timer runs until a later Update, Reset or completed
        // ToFront arms one.
        if (_mode != SheetMode.Front || !CanIdle) return;
        _idleTimer = UiTimer.Start(_time, TimeSpan.FromSeconds(5), () =>
        {
            // The mode and holds are checked again when the timer fires, in case they changed
            // after it was armed.
            if (_mode != SheetMode.Front || !CanIdle) return;
            ToIdle();
        });
    }
}
