/*
 * A button that draws a 44 by 24 capsule track with a 20-wide round thumb, followed by its label,
 * and flips an on or off state. A pointer click and UI Automation's Toggle both go through Toggle,
 * which sets IsOn and raises Toggled. Setting IsOn to a new value repaints with a 0.12 s
 * animation, while the constructor paints instantly. Paint colours the track, slides the thumb,
 * publishes the localized On or Off word as the automation item status, and fades a disabled
 * switch.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A switch in the web app's colours. <c>ToggleSwitch</c> repaints in the
/// OS's.
/// </summary>
public sealed class WebSwitch : PlainButton
{
    /// <summary>
    /// Both words are resolved through Localization on each Paint. Localization may be null.
    /// </summary>
    public static readonly WindowsWords OnWord = new("windowsApp.controls.on", "On");
    public static readonly WindowsWords OffWord = new("windowsApp.controls.off", "Off");

    private bool _isOn;
    private readonly CapsuleShape _track = new()
    {
        Width = 44,
        Height = 24
    };

    // The thumb is 20 wide on a 44 track, inset by 2 at either end.
    private readonly CircleShape _thumb = new()
    {
        Width = 20,
        Height = 20,
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Fill = WebPaint.Brush(Colors.White),
        ShapeShadow = new ShadowSpec(new TaltenorColor(0, 0, 0, "#000000", 0.25), 2, 0, 1)
    };

    /// <summary>
    /// The thumb's horizontal offset, which Paint animates between 2 and 22.
    /// </summary>
    private readonly TranslateTransform _thumbOffset = new();

    public WebSwitch(string label, bool isOn, Localization? localization = null)
    {
        Label = label;
        _isOn = isOn;
        // Set before the first Paint so the initial item status uses it. Changing Localization
        // later only takes effect at the next Paint.
        Localization = localization;

        var stack = new Grid
        {
            Width = 44,
            Height = 24,
            VerticalAlignment = VerticalAlignment.Center
        };
        stack.Children.Add(_track);
        _thumb.RenderTransform = _thumbOffset;
        stack.Children.Add(_thumb);
        var focusShape = new ContinuousRectangle();
        stack.Children.Add(focusShape);
        // The focus shape sits over the track and thumb inside the 44 by 24 grid.
        new FocusRing(this, focusShape, 12, Colors.Accent);

        var label_ = WebSurfaces.Text(label, MacFace.Ui, 14, Web.Ink, 400, true);
        label_.VerticalAlignment = VerticalAlignment.Center;
        // The switch itself carries the label as its name.
        AutomationProperties.SetAccessibilityView(label_, AccessibilityView.Raw);

        var content = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12
        };
        content.Children.Add(stack);
        content.Children.Add(label_);
        Content = content;
        HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(this, label);

        Click += (_, _) => Toggle();
        Paint(animate: false);
    }

    public Localization? Localization { get; set; }

    public string Label { get; }

    /// <summary>The hint shown on hover, or null for none.</summary>
    public string? Tooltip
    {
        get => Microsoft.UI.Xaml.Controls.ToolTipService.GetToolTip(this) as string;
        set => Microsoft.UI.Xaml.Controls.ToolTipService.SetToolTip(this, value);
    }

    public event Action<bool>? Toggled;

    public bool IsOn
    {
        get => _isOn;
        set
        {
            // The same value neither repaints nor animates. Toggle always flips the value, so it
            // always repaints and then raises Toggled.
            if (_isOn == value) return;
            _isOn = value;
            Paint(animate: true);
        }
    }

    // Two routes reach here: a pointer click and UIA's `Toggle`.
    internal void Toggle()
    {
        IsOn = !IsOn;
        Toggled?.Invoke(IsOn);
    }

    /// <summary>
    /// The animate flag is ignored, and a disabled switch fades to 0.4 opacity.
    /// </summary>
    protected override void OnStateChanged(bool animate) =>
        Opacity = IsEnabled ? 1 : 0.4;

    private void Paint(bool animate)
    {
        var seconds = animate ? 0.12 : 0.0;
        // The track is indigo when on. When off, it takes the hover colour over a storm backdrop.
        _track.SetFillColor(
            _isOn ? Colors.DeepIndigo.Base : Colors.Hover.OnLight(Colors.Storm),
            seconds);
        // The thumb's X is 2 when off and 22 when on. 22 plus the 20 width gives 42, which leaves
        // the same 2-pixel inset at the right of the 44 track.
        WebPaint.AnimateTranslate(_thumbOffset,
            _isOn ? 22 : 2, seconds);
        // Screen readers hear the state as an item status next to the label name.
        AutomationProperties.SetItemStatus(this, (_isOn ? OnWord : OffWord).Text(Localization));
        Opacity = IsEnabled ? 1 : 0.4;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new SwitchPeer(this);

    /// <summary>
    /// Exposes the switch to UI Automation as a toggle.
    /// </summary>
    private sealed class SwitchPeer(WebSwitch owner) : ButtonAutomationPeer(owner),
        Microsoft.UI.Xaml.Automation.Provider.IToggleProvider
    {
        /// <summary>
        /// Reads the owner's current state, with On or Off only and no indeterminate case.
        /// </summary>
        public Microsoft.UI.Xaml.Automation.ToggleState ToggleState =>
            owner.IsOn ? Microsoft.UI.Xaml.Automation.ToggleState.On : Microsoft.UI.Xaml.Automation.ToggleState.Off;

        public void Toggle() => owner.Toggle();

        /// <summary>
        /// Returns this peer for the toggle pattern, so UI Automation's Toggle reaches the owner's
        /// Toggle.
        /// </summary>
        protected override object? GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.Toggle ? this : base.GetPatternCore(patternInterface);
    }
}
