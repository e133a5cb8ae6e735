using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.DesignSystem;
using Windows.Foundation;

namespace Taltenor.App.DesignSystem;

/// The tooltip every Taltenor tooltip shares: a borderless popup over the target's window,
/// placed on the `Side` of its target.
///
/// It never takes pointer or keyboard events, so the control under it is still what gets
/// clicked. It opens after a short delay while the pointer or keyboard focus is on its target,
/// and closes when both have left, on a press or Escape, or when its target is unloaded.
public sealed class TaltenorTooltip
{
    public enum Side
    {
        /// To a control's right, vertically centred on it.
        Right,
        /// Below a control, centred on it.
        Bottom,
    }

     bool _isHovered;
     bool _hasKeyboardFocus;
     readonly FrameworkElement _target;
     readonly Border _box;
     readonly double _delaySeconds;
     DispatcherQueueTimer? _timer;
     readonly Popup _popup;
     readonly Side _side;
     readonly TextBlock _text;

     TaltenorTooltip(
        FrameworkElement target,
        string text,
        Side side,
        bool ivory = false,
        FrameworkElement? badge = null,
        double delaySeconds = DelaySeconds)
    {
        _target = target;
        _side = side;
        _delaySeconds = delaySeconds;
        if (ivory)
        {
            // The ivory card: 16pt, not wrapping, with the badge beside the text.
            _text = WebSurfaces.Text(text, MacFace.Ui, 16, Colors.Bg.OnLight(Light.Bg), weight: 600, wrap: false);
            _text.TextTrimming = TextTrimming.None;
            _text.VerticalAlignment = VerticalAlignment.Center;
            var content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
            };
            content.Children.Add(_text);
            if (badge is not null)
            {
                badge.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(badge);
            }
            _box = new Border
            {
                Background = WebPaint.Brush(Colors.Ivory.OnLight(Light.Text.Primary)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(12, 8, 12, 8),
                Child = content,
                IsHitTestVisible = false,
            };
        }
        else
        {
            _text = WebSurfaces.Text(text, MacFace.Ui, 12, Web.Ink, wrap: false);
            // A fixed line height keeps the card's height the same for every tip.
            _text.LineHeight = 16;
            _text.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
            _text.TextTrimming = TextTrimming.None;
            _box = new Border
            {
                Background = WebPaint.Brush(Web.BgElevated),
                BorderBrush = WebPaint.Brush(Web.Hairline(Web.BorderOpacity)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(16),
                Padding = new Thickness(10, 6, 10, 6),
                Child = _text,
                IsHitTestVisible = false,
            };
        }
        // The card names its target to that target's reader, once: an annotation inside the
        // tree would double it.
        global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(_box, global::Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        global::Microsoft.UI.Xaml.Automation.AutomationProperties.SetAccessibilityView(_text, global::Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        // The popup is not light-dismissed and takes no hits. Every close comes from the handlers
        // below.
        _popup = new Popup
        {
            Child = _box,
            IsLightDismissEnabled = false,
            IsHitTestVisible = false,
        };
        target.PointerEntered += (_, _) => { _isHovered = true; Schedule(); };
        target.PointerExited += (_, _) => { _isHovered = false; Settle(); };
        target.PointerCanceled += (_, _) => { _isHovered = false; Settle(); };
        // With handledEventsToo, a press still closes the tip when the target, such as a Button,
        // marks the press handled.
        target.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, _) => Close()), handledEventsToo: true);
        // A control also takes focus from a click, so only keyboard focus opens the tip.
        target.GotFocus += (_, _) =>
        {
            // A target that is not a Control never counts as keyboard-focused.
            _hasKeyboardFocus = target is Control && target.FocusState == FocusState.Keyboard;
            if (_hasKeyboardFocus)
            {
                Schedule();
            }
        };
        target.LostFocus += (_, _) => { _hasKeyboardFocus = false; Settle(); };
        // Escape is handled only while the tip is open. At other times it still reaches the target
        // and its parents.
        target.AddHandler(UIElement.KeyDownEvent, new KeyEventHandler((_, args) =>
        {
            if (args.Key == global::Windows.System.VirtualKey.Escape && _popup.IsOpen)
            {
                Close();
                args.Handled = true;
            }
        }), handledEventsToo: true);
        // A target that goes away does not leave the card open over content it no longer
        // describes.
        target.Unloaded += (_, _) =>
        {
            _isHovered = false;
            _hasKeyboardFocus = false;
            Close();
        };
    }

    /// The pause before a tooltip opens.
    public const double DelaySeconds = 0.2;

    /// The space between the target's edge and the tooltip.
    public const double Gap = 6;

    /// Gives a control a tooltip drawn as a borderless popup, on `side`.
    public static TaltenorTooltip Attach(FrameworkElement target, string text, Side side = Side.Right)
        => new TaltenorTooltip(target, text, side);

    /// Gives a control the ivory tooltip, with `badge` beside the text when given, opening
    /// after `delaySeconds`.
    public static TaltenorTooltip AttachIvory(
        FrameworkElement target,
        string text,
        FrameworkElement badge,
        double delaySeconds)
        => new TaltenorTooltip(target, text, Side.Right, ivory: true, badge: badge, delaySeconds: delaySeconds);

    /// A tooltip whose text is changed after construction. Empty text closes it.
    public string? Text
    {
        get => _text.Text;
        set
        {
            // Null is stored as empty text.
            _text.Text = value ?? "";
            if (string.IsNullOrEmpty(value))
            {
                Close();
            }
        }
    }

    /// Whether the popup may draw beyond the bounds of the window's root.
    public bool OverWindowedPopups
    {
        get => !_popup.ShouldConstrainToRootBounds;
        // Setting true turns off ShouldConstrainToRootBounds, so the tip can draw outside the XAML
        // root.
        set => _popup.ShouldConstrainToRootBounds = !value;
    }

    /// Whether this tooltip is allowed to open.
    public bool IsEnabled { get; set; } = true;

    public bool IsOpen => _popup.IsOpen;

    void Schedule()
    {
        // Nothing is scheduled for a disabled tip, for empty text, or for a tip that is already
        // open.
        if (!IsEnabled || string.IsNullOrEmpty(_text.Text) || _popup.IsOpen)
        {
            return;
        }

        // The timer is created on first need. A target with no dispatcher queue gets none, and its
        // tip never opens.
        _timer ??= CreateTimer();
        if (_timer is null)
        {
            return;
        }
        // Stop then Start restarts the full delay on each new hover or focus.
        _timer.Stop();
        _timer.Start();
    }

    DispatcherQueueTimer? CreateTimer()
    {
        var queue = _target.DispatcherQueue;
        if (queue is null)
        {
            return null;
        }

        var timer = queue.CreateTimer();
        timer.Interval = TimeSpan.FromSeconds(_delaySeconds);
        // The timer fires once, so each Schedule opens the tip at most once.
        timer.IsRepeating = false;
        timer.Tick += (_, _) => Open();
        return timer;
    }

    void Settle()
    {
        // The tip closes only when neither the pointer nor keyboard focus remains.
        if (_isHovered || _hasKeyboardFocus)
        {
            return;
        }
        Close();
    }

    void Close()
    {
        // Stopping the timer keeps a pending open from firing after the close.
        _timer?.Stop();
        _popup.IsOpen = false;
    }

    void Open()
    {
        // These are checked again at the tick. During the delay the pointer or focus may have
        // left, the text may have been cleared, or the target may have unloaded.
        if (!IsEnabled || (!_isHovered && !_hasKeyboardFocus) || _target.XamlRoot is null || string.IsNullOrEmpty(_text.Text))
        {
            return;
        }
        // The XamlRoot is set on each open, so the popup appears in the window that holds the
        // target now.
        _popup.XamlRoot = _target.XamlRoot;

        // The card is measured before it is placed, because centring needs its size before any
        // layout pass.
        _box.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        var size = _box.DesiredSize;
        var origin = _target.TransformToVisual(null).TransformPoint(new Point(0, 0));
        if (_side == Side.Bottom)
        {
            // Below the target, the card is centred horizontally and sits Gap under the bottom
            // edge. For example, a 40-wide target and a 100-wide card put the card 30 to the left
            // of the target's edge.
            _popup.HorizontalOffset = origin.X + (_target.ActualWidth - size.Width) / 2;
            _popup.VerticalOffset = origin.Y + _target.ActualHeight + Gap;
        }
        else
        {
            // To the right, the card sits Gap past the right edge and is centred vertically.
            _popup.HorizontalOffset = origin.X + _target.ActualWidth + Gap;
            _popup.VerticalOffset = origin.Y + (_target.ActualHeight - size.Height) / 2;
        }
        _popup.IsOpen = true;
    }
}
