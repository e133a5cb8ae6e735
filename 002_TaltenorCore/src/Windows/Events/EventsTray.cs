/*
 * Models a small tray that opens from a host button, shows a chip menu or a timer or poll setup
 * form, and closes through a timed Closing phase. Open, Close and Toggle move Phase between
 * Closed, Open and Closing, while Back and the Show methods switch Content. The serial counters
 * only ever increase, and the view watches them to move focus. The static helpers compute where
 * the tray sits horizontally and how much extra height the events band needs.
 */
namespace Taltenor.Core.Windows.Events;

using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;

/// <summary>组件栏从承载按钮弹出的小对话框；菜单、创建表单和关闭收缩由它拥有。</summary>
public sealed class EventsTrayModel : ObservableObject {
    /// <summary>
    /// Clock used for the close timer; it defaults to the system clock so tests can inject their
    /// own.
    /// </summary>
    private readonly TimeProvider _time;
    /// <summary>
    /// Pending close timer; it is disposed on every Open and before each new Close, so at most one
    /// is ever alive.
    /// </summary>
    private UiTimer? _closeTask;
    private TrayPhase _phase;
    private TrayContent _content;
    private MmssField _field = MmssField.Initial;
    private PollDraft _poll = PollDraft.Initial;
    /// <summary>
    /// SetupSerial and the two focus serials are counters the view compares against their last seen
    /// value, so only a change matters, not the number itself.
    /// </summary>
    private int _setupSerial;
    private SharedEventKind? _returnTo;
    private int _focusButtonSerial, _focusChipsSerial;

    public EventsTrayModel(TimeProvider? time = null) {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>开关或内容覆盖层的三阶段状态机。</summary>
    public enum TrayPhase { Closed, Open, Closing }
    /// <summary>功能选择菜单与计时器、投票创建表单之间切换。</summary>
    public enum TrayContent { Chips, Timer, Poll }

    /// <summary>Tray 当前所处的阶段；变化时同时通知 IsOpen。</summary>
    public TrayPhase Phase {
        get => _phase;
        // IsOpen is derived from Phase, so a Phase change must also announce IsOpen or bindings on
        // IsOpen would go stale.
        private set { if (SetProperty(ref _phase, value)) OnPropertyChanged(nameof(IsOpen)); }
    }

    /// <summary>覆盖层可见内容：功能菜单或两个创建表单之一。</summary>
    public TrayContent Content { get => _content; private set => SetProperty(ref _content, value); }

    /// <summary>计时器创建表单的分钟、秒钟数值。</summary>
    public MmssField Field { get => _field; set => SetProperty(ref _field, value); }

    /// <summary>投票创建表单的题目和选项。</summary>
    public PollDraft Poll {
        get => _poll;
        // This compares references rather than going through SetProperty: assigning a new instance
        // always notifies, and reassigning the same instance never does, even if its contents
        // changed.
        set { if (ReferenceEquals(_poll, value)) return; _poll = value; OnPropertyChanged(); }
    }

    /// <summary>创建表单每次出现都会增加，窗口据此聚焦表单的第一个输入控件。</summary>
    public int SetupSerial { get => _setupSerial; private set => SetProperty(ref _setupSerial, value); }

    /// <summary>从创建表单返回菜单时记录的功能，用于把焦点交回对应按钮。</summary>
    public SharedEventKind? ReturnTo { get => _returnTo; private set => SetProperty(ref _returnTo, value); }

    /// <summary>只在实际请求回到按钮时增加，普通菜单再次打开不触发。</summary>
    public int FocusButtonSerial { get => _focusButtonSerial; private set => SetProperty(ref _focusButtonSerial, value); }

    /// <summary>Tray 打开或返回菜单时增加，把焦点交给菜单第一项。</summary>
    public int FocusChipsSerial { get => _focusChipsSerial; private set => SetProperty(ref _focusChipsSerial, value); }

    /// <summary>Tray 打开或完全关闭时通知窗口。</summary>
    public Action<bool>? OnOpenChange { get; set; }
    public Action<CGSize>? OnSizeChange { get; set; }

    /// <summary>Tray 是否应响应指针和键盘。</summary>
    public bool IsOpen => Phase == TrayPhase.Open;

    public void Toggle() {
        // Anything other than Open, including the Closing phase, counts as closed here, so
        // toggling mid-close reopens the tray.
        if (IsOpen) Close(true);
        else Open();
    }

    public void Open() {
        // Cancelling the pending close stops its callback from hiding a tray that is being
        // reopened.
        _closeTask?.Dispose();
        _closeTask = null;
        Content = TrayContent.Chips; ReturnTo = null;
        // OnOpenChange(true) fires only when coming from Closed; reopening during Closing skips it
        // because the window never received false.
        var wasClosed = Phase == TrayPhase.Closed;
        Phase = TrayPhase.Open;
        FocusChipsSerial++;
        if (wasClosed) OnOpenChange?.Invoke(true);
    }

    /// <summary>关闭请求经过这里；只在 Open 阶段生效。</summary>
    public void Close(bool refocus) {
        // Closed and Closing ignore the request, so repeated closes neither restart the timer nor
        // bump FocusButtonSerial twice.
        if (Phase != TrayPhase.Open) return;
        Phase = TrayPhase.Closing;
        if (refocus) FocusButtonSerial++;
        _closeTask?.Dispose();
        _closeTask = UiTimer.Start(_time, TimeSpan.FromSeconds(0.36), () => {
            // The phase check makes a callback that runs after a reopen do nothing.
            if (Phase != TrayPhase.Closing) return;
            Phase = TrayPhase.Closed;
            Content = TrayContent.Chips;
            OnOpenChange?.Invoke(false);
        });
    }

    /// <summary>切到计时器创建表单，并重置为初始值。</summary>
    public void ShowTimerSetup() {
        // The field is reset before Content switches, so the form first appears with initial
        // values.
        Field = MmssField.Initial; SetupSerial++; Content = TrayContent.Timer;
    }

    /// <summary>切到投票创建表单，并重置为初始值。</summary>
    public void ShowPollSetup() {
        Poll = PollDraft.Initial; SetupSerial++; Content = TrayContent.Poll;
    }

    /// <summary>创建表单的返回按钮；记录最近打开的表单，返回菜单后就回到该功能的按钮。</summary>
    public void Back() {
        if (Content == TrayContent.Chips) return;
        // Records which form was left, so the view can return focus to that feature's chip.
        ReturnTo = Content == TrayContent.Timer ? SharedEventKind.Timer : SharedEventKind.Poll;
        Content = TrayContent.Chips; FocusChipsSerial++;
    }

    /// <summary>横向内容过宽或贴近窗口边缘时，把整个对话框向可见区平移。</summary>
    public static double Shift(double width, double buttonMidX, double windowWidth, double margin = 8) {
        // A non-positive width means nothing is measured yet, so no shift. Example with margin 8:
        // width 200, button mid 50 and window 400 give left -50, so the shift is 8-(-50)=58. A
        // width of 500 exceeds 384, so the tray centres on the window with a shift of 200-50=150.
        if (width <= 0 || windowWidth <= 0) return 0;
        var left = buttonMidX - width / 2; var right = buttonMidX + width / 2;
        if (width > windowWidth - margin * 2) return Math.Round(windowWidth / 2 - buttonMidX, MidpointRounding.AwayFromZero);
        if (left < margin) return Math.Round(margin - left, MidpointRounding.AwayFromZero);
        if (right > windowWidth - margin) return Math.Round(windowWidth - margin - right, MidpointRounding.AwayFromZero);
        return 0;
    }

    /// <summary>把左边缘吸附到给定缩放下的物理像素。</summary>
    public static double PixelAlignedLeft(double left, double buttonLeft, double shift, double scale = 2) {
        if (scale <= 0) return left;
        // The tray's absolute left edge is rounded to the nearest 1/scale, and the difference is
        // applied to left. Example: buttonLeft 100, left -60.3, shift 0, scale 2 gives screenX
        // 39.7, which becomes 79.4, then 79/2=39.5, so the result is -60.5.
        var screenX = buttonLeft + left + shift;
        return left + Math.Round(screenX * scale, MidpointRounding.AwayFromZero) / scale - screenX;
    }
}

/// <summary>Events 区域额外高度的计算。</summary>
public static class EventsTrayBand {
    /// <summary>Tray 的默认高度。</summary>
    public const double TrayHeight = 52;
    /// <summary>
    /// Band adds this clearance above the tray. With base 200 and tray 52, an empty stack gives
    /// 64+52+62-200=-22, so 0; a stack of 100 gives 64+100+8+52+62-200=86.
    /// </summary>
    public const double PillClearance = 62;

    /// <summary>Events 区域额外高度。
    /// <paramref name="baseHeight"/> 是已经具备的高度，因此此处只计算新增部分。
    /// 事件栈与 Tray 之间有 8pt 垂直间距。</summary>
    public static double Band(double baseHeight, double stackHeight, double trayHeight = 52)
        => Math.Max(0, Math.Ceiling(64 + stackHeight + (stackHeight > 0 ? 8 : 0) + trayHeight + PillClearance - baseHeight));
}

public static class EventsTrayPlacements {
    public const double NotchHeight = 5;

    /// <summary>
    /// The notch tip sits 21 above the button for the Timer placement and 1 for any other.
    /// </summary>
    public static double NotchTipAboveButton(this EventsTrayPlacement placement) => placement == EventsTrayPlacement.Timer ? 21 : 1;
}
