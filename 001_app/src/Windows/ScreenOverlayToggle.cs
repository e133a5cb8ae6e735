using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Drawing;
using Taltenor.Core.Preferences;

namespace Taltenor.App.Windows;

/// <summary>One row of the call controls' own drawing settings: the setting's label and a switch, on a darkened capsule (the mac Button
/// .taltenorScreenOverlayToggle). A native element has no way to draw its own control, so the switch is a small vector one, laid out to
/// the platform's 26×15 track and 11-wide knob and announced as a checked toggle by its automation peer.</summary>
internal sealed partial class ScreenOverlayToggle : PlainButton
{
    /// The switch's own pixel widths (the .taltenorScreenOverlayToggle sizes).
    public const double TrackWidth = 26, TrackHeight = 15, Knob = 11, Inset = 2;

    private readonly ScreenOverlaySetting _setting;
    private readonly TextBlock _text;
    private readonly CapsuleShape _track = new();
    private readonly CircleShape _knob = new() { Width = Knob, Height = Knob, VerticalAlignment = VerticalAlignment.Center };

    public ScreenOverlayToggle(ScreenOverlaySetting setting, Localization l)
    {
        _setting = setting;
        HorizontalAlignment = HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;

        Grid body = new();
        // the row's own darkened capsule (reference-ui: .screenOverlayToggles Button { background: rgba(0,0,0,0.06) })
        body.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Web.Hairline(0.06)) });

        Grid inner = new() { Margin = new Thickness(10, 7, 10, 7), ColumnSpacing = 10 };  // .screenOverlayToggle { padding: 7px 10px; gap: 10px }
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        _text = WebSurfaces.Text("", MacFace.Display, 12, Web.InkOnCard, 500, false, 0);
        _text.VerticalAlignment = VerticalAlignment.Center;
        // The row's name already carries this label through Title, so the text is kept out of the
        // automation tree to avoid reading it twice.
        AutomationProperties.SetAccessibilityView(_text, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        inner.Children.Add(_text);

        Grid track = new() { Width = TrackWidth, Height = TrackHeight, VerticalAlignment = VerticalAlignment.Center };
        track.Children.Add(_track);
        _knob.Margin = new Thickness(Inset, 0, Inset, 0);  // the knob hugs one side; the row's own flip moves it
        track.Children.Add(_knob);
        // The switch is only drawn; its state reaches a screen reader through the toggle pattern
        // of TogglePeer.
        AutomationProperties.SetAccessibilityView(track, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
        Grid.SetColumn(track, 1);
        inner.Children.Add(track);
        body.Children.Add(inner);

        // The keyboard-focus ring traces the row's own capsule, the way the mac row's .focusRingRest rect traces the button it is drawn over.
        CapsuleShape rowCapsule = new();
        body.Children.Add(rowCapsule);
        // The ring is created only for its effect on this row, so its reference is discarded.
        _ = new FocusRing(this, rowCapsule, 0, Tokens.Colors.Accent);

        Content = body;
        Click += (_, _) => _setting.IsEnabled = !_setting.IsEnabled;
        Loaded += (_, _) =>
        {
            // Subscribing only while loaded means the setting holds no reference to a removed row.
            // Repainting here picks up any change made while the row was unloaded.
            _setting.PropertyChanged += OnChanged;
            Paint();
        };
        Unloaded += (_, _) => _setting.PropertyChanged -= OnChanged;
        LocalizationEnvironment.Follow(this, l, () => Title = l["windowsApp.controls.showOnMyScreen"]);
        Title = l["windowsApp.controls.showOnMyScreen"];
        Paint();
    }

    private string Title { set { _text.Text = value; AutomationProperties.SetName(this, value); } }

    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args) => Paint();

    /// The capsule's fill goes dark-tinted and the knob to the other side when the setting is on (the mac .taltenorScreenOverlayToggle.isOn).
    private void Paint()
    {
        bool on = _setting.IsEnabled;
        _track.Fill = WebPaint.Brush(on ? OKLCH.Stroke(OKLCH.ParticipantHues[0]) : Web.Hairline(0.18));
        _knob.Fill = WebPaint.Brush(OKLCH.Color(0.99, 0, 0));
        // Inset sits on both sides, so off puts the knob's left edge at 2 and on at 26 − 2 − 11 =
        // 13. The 15-high track leaves 2 above and 2 below the 11-high knob.
        _knob.HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        // FromElement gives no peer until one has been created, so no event is raised before then.
        if (FrameworkElementAutomationPeer.FromElement(this) is TogglePeer peer) peer.Changed(on);
    }

    protected override Microsoft.UI.Xaml.Automation.Peers.AutomationPeer OnCreateAutomationPeer() => new TogglePeer(this);

    /// The toggle's own automation peer: a checked toggle a screen reader announces, and whose pattern flips the setting — a native
    /// AutomationPeer is a COM object, so a subclass has to hand it back.
    private sealed partial class TogglePeer(ScreenOverlayToggle toggle)
        : Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(toggle), Microsoft.UI.Xaml.Automation.Provider.IToggleProvider
    {
        public Microsoft.UI.Xaml.Automation.ToggleState ToggleState => toggle._setting.IsEnabled
            ? Microsoft.UI.Xaml.Automation.ToggleState.On : Microsoft.UI.Xaml.Automation.ToggleState.Off;

        /// <summary>
        /// This flips the same setting a click does, so the repaint and the change event come
        /// through OnChanged.
        /// </summary>
        public void Toggle() => toggle._setting.IsEnabled = !toggle._setting.IsEnabled;

        /// <summary>
        /// The old state is taken as the opposite of the new one.
        /// </summary>
        public void Changed(bool on) => RaisePropertyChangedEvent(
            Microsoft.UI.Xaml.Automation.TogglePatternIdentifiers.ToggleStateProperty,
            on ? Microsoft.UI.Xaml.Automation.ToggleState.Off : Microsoft.UI.Xaml.Automation.ToggleState.On,
            on ? Microsoft.UI.Xaml.Automation.ToggleState.On : Microsoft.UI.Xaml.Automation.ToggleState.Off);

        /// <summary>
        /// Returning this for Toggle lets automation clients reach IToggleProvider.
        /// </summary>
        protected override object? GetPatternCore(Microsoft.UI.Xaml.Automation.Peers.PatternInterface patternInterface)
            => patternInterface == Microsoft.UI.Xaml.Automation.Peers.PatternInterface.Toggle ? this : base.GetPatternCore(patternInterface);
    }
}
