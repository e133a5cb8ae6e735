/*
 * Builds a tappable island control whose face is a grid holding the caller's label and an accent
 * focus ring that starts collapsed. The ring shows only while the button has focus and the shared
 * FocusVisibility reports keyboard-driven focus. Each button adds itself to the layer
 * environment's button list and reports focus gains and losses for its event and layer to the
 * environment's model. The first button for a target takes focus when the model publishes a
 * matching focus request. Presses either scale the face or dim it. The nested automation peer
 * offers the selection pattern only after SetSelectable has been called.
 */
using winui = Microsoft.UI.Xaml.Controls;
using uiElement = Microsoft.UI.Xaml.UIElement;
using framework = Microsoft.UI.Xaml.FrameworkElement;
using shape = Microsoft.UI.Xaml.Shapes.Shape;
using brush = Microsoft.UI.Xaml.Media.Brush;
using media = Microsoft.UI.Xaml.Media;
using input = Microsoft.UI.Xaml.Input;
using auto = Microsoft.UI.Xaml.Automation;
using winuiColours = Microsoft.UI.Colors;
using winuiSolidColourBrush = Microsoft.UI.Xaml.Media.SolidColorBrush;

using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows.Island;
using Microsoft.UI.Xaml;

namespace Taltenor.App.Windows;

/// <summary>A tappable island surface with a keyboard focus ring and press feedback.</summary>
internal sealed partial class IslandButton : PlainButton
{
    /// <summary>
    /// The event id and layer pair passed to the model's Note and compared against the model's
    /// focus request.
    /// </summary>
    private readonly IslandModel.FocusTarget _target;
    private readonly IslandLayerEnvironment _environment;
    private readonly bool _isFirst;
    /// <summary>
    /// When null, a press dims the face instead of scaling it, and the scale transform is never
    /// attached.
    /// </summary>
    private readonly double? _pressedScale;
    private readonly media.ScaleTransform _scale = new() { ScaleX = 1, ScaleY = 1 };
    private readonly ContinuousRectangle _ring;
    private readonly winui.Grid _face;
    /// <summary>
    /// Holds the current press state so repeated pointer events with the same value return early
    /// and don't restart the animation.
    /// </summary>
    private bool _isPressed;
    /// <summary>
    /// Stays null until SetSelectable runs; the peer checks it to decide whether to offer the
    /// SelectionItem pattern.
    /// </summary>
    private (Func<bool> isSelected, Action select)? _selection;

    public IslandButton(
        string eventId,
        IslandModel.Layer layer,
        IslandLayerEnvironment environment,
        framework label,
        Action action,
        bool isFirst = false,
        double ringRadius = 13,
        string? accessibilityLabel = null,
        string? name = null,
        double? pressedScale = null)
    {
        _target = new(eventId, layer);
        _environment = environment;
        _isFirst = isFirst;
        _pressedScale = pressedScale;
        environment.Buttons.Add(this);
        // Keyboard reach starts from the environment's active state; SetActive changes it later.
        IsTabStop = environment.IsActive;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;

        _face = new();
        _face.Children.Add(label);
        // The ring's radius is 2 larger and its margin is -2, so the 2-wide stroke sits just
        // outside the face: with the default ringRadius of 13, the ring is drawn at radius 15.
        _ring = new()
        {
            Radius = ringRadius + 2,
            StrokeThickness = 2,
            Stroke = WebPaint.Brush(Tokens.Colors.Accent),
            Margin = new(-2),
            Visibility = Visibility.Collapsed,
        };
        _face.Children.Add(_ring);
        if (pressedScale is not null)
        {
            // The origin is centred, so scaling shrinks the face toward its middle.
            _face.RenderTransform = _scale;
            _face.RenderTransformOrigin = new(0.5, 0.5);
        }
        Content = _face;
        Click += delegate { action(); };
        // The automation name prefers the accessibility label and falls back to name; only an
        // accessibility label also becomes a tooltip.
        var automationName = accessibilityLabel ?? name;
        if (automationName is not null) auto.AutomationProperties.SetName(this, automationName);
        if (accessibilityLabel is not null) winui.ToolTipService.SetToolTip(this, accessibilityLabel);
        GotFocus += delegate { FocusChanged(true); };
        LostFocus += delegate { FocusChanged(false); };
        // These are registered with handledEventsToo set to true, so they still run after the
        // button's own press handling has marked the pointer event handled.
        AddHandler(PointerPressedEvent, new input.PointerEventHandler(delegate { SetPressed(true); }), true);
        AddHandler(PointerReleasedEvent, new input.PointerEventHandler(delegate { SetPressed(false); }), true);
        // Losing capture or leaving the button also ends the press, so the face never stays shrunk
        // or dimmed.
        PointerCaptureLost += delegate { SetPressed(false); };
        PointerExited += delegate { SetPressed(false); };
        // The shared FocusVisibility and the model are subscribed on load and unsubscribed on
        // unload, so neither keeps an unloaded button alive.
        Loaded += delegate
        {
            FocusVisibility.Shared.PropertyChanged += OnVisibility;
            if (environment.Model is { } m) m.PropertyChanged += OnModel;
        };
        Unloaded += delegate
        {
            FocusVisibility.Shared.PropertyChanged -= OnVisibility;
            if (environment.Model is { } m) m.PropertyChanged -= OnModel;
            // An unload while the button still has focus reports the target as unfocused, so the
            // model is not left noting a removed button.
            if (FocusState != FocusState.Unfocused) environment.Model?.Note(_target, false);
        };
    }

    protected override auto.Peers.AutomationPeer OnCreateAutomationPeer() => new IslandButtonPeer(this);

    public void SetSelectable(Func<bool> isSelected, Action select) =>
        _selection = (isSelected, select);

    /// <summary>
    /// Nothing is raised when the value is unchanged or when no peer exists yet. Otherwise it
    /// raises the IsSelected change, and it also raises ElementSelected when the button becomes
    /// selected.
    /// </summary>
    public void SelectionChanged(bool wasSelected, bool isSelected)
    {
        if (wasSelected == isSelected) return;
        if (auto.Peers.FrameworkElementAutomationPeer.FromElement(this) is not { } peer) return;
        peer.RaisePropertyChangedEvent(auto.SelectionItemPatternIdentifiers.IsSelectedProperty, wasSelected, isSelected);
        if (isSelected) peer.RaiseAutomationEvent(auto.Peers.AutomationEvents.SelectionItemPatternOnElementSelected);
    }

    private void FocusChanged(bool focused)
    {
        _environment.Model?.Note(_target, focused);
        UpdateRing();
    }

    private void OnVisibility(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => UpdateRing();

    /// <summary>
    /// Both conditions are needed: a focused button shows no ring while FocusVisibility does not
    /// report keyboard-driven focus.
    /// </summary>
    private void UpdateRing() =>
        _ring.Visibility = FocusState != FocusState.Unfocused && FocusVisibility.Shared.IsKeyboardDriven
            ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Acts only on FocusRequest changes, only on the first button, and only when the request's
    /// first element equals this button's target. Focus is queued on the dispatcher, so it runs
    /// after the change notification returns.
    /// </summary>
    private void OnModel(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        if (args.PropertyName != nameof(IslandModel.FocusRequest)
            || !_isFirst || _environment.Model?.FocusRequest is not (var focused, _) || focused != _target) return;
        DispatcherQueue.TryEnqueue(delegate { Focus(FocusState.Programmatic); });
    }

    public void SetActive(bool active)
    {
        // Keyboard and pointer reach are switched together; with hit testing off, the peer's
        // Select also does nothing.
        IsTabStop = active;
        IsHitTestVisible = active;
    }

    #region press feedback
    private void SetPressed(bool pressed)
    {
        if (_isPressed == pressed) return;
        // A disabled button never enters the pressed state: a press while disabled stores false
        // and animates or fades back to the resting look.
        _isPressed = pressed && IsEnabled;
        // A scale of 1 or an opacity of 1 is the resting look; the scale animation runs over 0.12.
        if (_pressedScale is { } scale) WebPaint.AnimateScale(_scale, _isPressed ? scale : 1, 0.12);
        else _face.Opacity = _isPressed ? 0.75 : 1;
    }
    #endregion
}

/// <summary>The button's automation peer, which offers selection once the button is made selectable.</summary>
internal sealed partial class IslandButton
{
    private sealed partial class IslandButtonPeer : auto.Peers.ButtonAutomationPeer, auto.Provider.ISelectionItemProvider
    {
        private IslandButton _button;
        public IslandButtonPeer(IslandButton owner) : base(owner) => _button = owner;

        /// <summary>
        /// No child peers, so the label's parts are not exposed as separate automation elements.
        /// </summary>
        protected override IList<auto.Peers.AutomationPeer> GetChildrenCore() => [];

        protected override object? GetPatternCore(auto.Peers.PatternInterface patternInterface) =>
            patternInterface == auto.Peers.PatternInterface.SelectionItem && _button._selection is not null
                ? this : base.GetPatternCore(patternInterface);

        /// <summary>
        /// False when the button is not selectable; otherwise the stored callback is asked each
        /// time.
        /// </summary>
        public bool IsSelected => _button._selection is { isSelected: var isSelected } && isSelected();
        public auto.Provider.IRawElementProviderSimple? SelectionContainer => null;

        public void Select()
        {
            // Ignored while the button is disabled, not hit-testable or not selectable.
            if (!_button.IsEnabled || !_button.IsHitTestVisible || _button._selection is not { } selection) return;
            selection.select();
        }

        public void AddToSelection() => Select();
        public void RemoveFromSelection()
        {
            // Throws only when the button is currently selected; removing an unselected item is
            // accepted silently.
            if (IsSelected) throw new InvalidOperationException("a picked answer is changed by picking another");
        }
    }
}
