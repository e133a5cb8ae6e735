/*
 * One editable part of an M:SS time field. It turns arrow keys, Enter, digits and ':' into
 * MmssField actions, writes each result back to the owner's shared Field, and then asks the owner
 * to refresh. The owner repaints every part through Show. A nested automation peer presents the
 * part to screen readers as a range value from 0 to 59. Values set by a screen reader go through
 * SetFromReader, which raises a value-changed event only when this part's value actually moves.
 */
using Windows.Foundation;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.App.DesignSystem;
using Windows.Graphics;
using Windows.System;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.UI;
using Windows.UI.Core;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Windows.Events;
using Brush = Microsoft.UI.Xaml.Media.Brush;
using Color = Windows.UI.Color;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

internal sealed partial class MmssPart : ContentControl {
    /// <summary>
    /// Identifies which part of the field this control edits; every action, callback and
    /// accessibility lookup is keyed by it.
    /// </summary>
    private readonly MmssField.Part _part;
    private readonly string _label;
    /// <summary>
    /// The owner holds the field state shared by all parts, so each edit reads owner.Field,
    /// replaces it with the reduced result, then calls Refresh.
    /// </summary>
    private readonly MmssFieldView _owner;
    private readonly TextBlock _text;

    /// <summary>
    /// Tinted background drawn behind the digits while the part is selected; Show sets it to null
    /// otherwise.
    /// </summary>
    private readonly ContinuousRectangle _fill = new() { Radius = 7 };

    public MmssPart(MmssField.Part part, string label, MmssFieldView owner) {
        _part = part;
        _label = label;
        _owner = owner;
        UseSystemFocusVisuals = false;
        // Being a tab stop lets the part take keyboard focus; the peer also reports the part as
        // read-only whenever this is false.
        IsTabStop = true;
        Height = 28;
        MinWidth = 36;
        VerticalAlignment = VerticalAlignment.Center;
        _text = WebSurfaces.Text("", MacFace.Body, 18, Web.Ink, 600, false, 0);
        _text.TextTrimming = TextTrimming.None;
        _text.HorizontalAlignment = HorizontalAlignment.Center;
        _text.VerticalAlignment = VerticalAlignment.Center;
        // Tabular numerals give every digit the same width, so the part does not change width as
        // its digits change.
        Microsoft.UI.Xaml.Documents.Typography.SetNumeralAlignment(_text, FontNumeralAlignment.Tabular);
        var surface = new Grid { Padding = new Thickness(3, 0, 3, 0) };
        surface.Children.Add(_fill);
        // The negative margin cancels the grid's 3-pixel side padding, so the fill spans the full
        // width while the text keeps its inset.
        _fill.Margin = new Thickness(-3, 0, -3, 0);
        surface.Children.Add(new Grid { MinWidth = 30, Children = { _text } });
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Content = surface;
        // Gaining focus tells the owner which part is active; losing focus only triggers a redraw.
        GotFocus += (_, _) => _owner.PartFocused(_part);
        LostFocus += (_, _) => _owner.Refresh();
        // The tap is marked handled so it does not bubble past this part.
        Tapped += (_, a) => { _owner.PartClicked(_part); a.Handled = true; };
        KeyDown += OnKey;
        CharacterReceived += OnCharacter;
    }

    /// <summary>
    /// Called by the owner on refresh; a false canStart mutes the digit colour, and selected
    /// toggles the tinted fill.
    /// </summary>
    public void Show(string digits, bool canStart, bool selected) {
        _text.Text = digits;
        _text.Foreground = WebPaint.Brush(canStart ? Web.Ink : Colors.Text.Muted);
        _fill.Fill = selected
            ? WebPaint.Brush(Colors.AccentTint.Part.OnLight(Light.Accent.WithAlpha(0.32)))
            : null;
    }

    private void OnKey(object sender, KeyRoutedEventArgs args) {
        // Keys pressed with a command modifier are left to the rest of the app.
        if (HasCommandModifiers()) return;
        switch (args.Key) {
            case VirtualKey.Up: _owner.Field = _owner.Field.Reduced(new MmssField.Action.Step(1)); break;
            case VirtualKey.Down: _owner.Field = _owner.Field.Reduced(new MmssField.Action.Step(-1)); break;
            case VirtualKey.Right: _owner.Field = _owner.Field.Reduced(new MmssField.Action.Next()); break;
            case VirtualKey.Left: _owner.Field = _owner.Field.Reduced(new MmssField.Action.Previous()); break;
            case VirtualKey.Enter:
                // WasKeyDown is true for auto-repeat, so holding Enter calls Return only once.
                if (!args.KeyStatus.WasKeyDown) _owner.Return();
                break;
            // Other keys return without being marked handled or triggering a refresh, so keys such
            // as Tab keep their default behaviour.
            default: return;
        }
        args.Handled = true;
        _owner.Refresh();
    }

    private void OnCharacter(UIElement sender, CharacterReceivedRoutedEventArgs args) {
        if (HasCommandModifiers()) return;
        // A typed ':' moves to the next part, like the Right arrow.
        if (args.Character == ':') {
            _owner.Field = _owner.Field.Reduced(new MmssField.Action.Next());
        } else if (args.Character is >= '0' and <= '9') {
            // Subtracting '0' turns the character into its digit value, for example '7' becomes 7.
            _owner.Field = _owner.Field.Reduced(new MmssField.Action.Digit(args.Character - '0'));
        } else {
            return;
        }
        args.Handled = true;
        _owner.Refresh();
    }

    // Ctrl/Alt/Win chords are application shortcuts and must not type into M:SS.
    private static bool HasCommandModifiers() =>
        Down(VirtualKey.Control) || Down(VirtualKey.Menu) ||
        Down(VirtualKey.LeftWindows) || Down(VirtualKey.RightWindows);

    /// <summary>
    /// Reads the live state of a key on the current thread, independent of the event being handled.
    /// </summary>
    private static bool Down(VirtualKey key) =>
        InputKeyboardSource.GetKeyStateForCurrentThread(key)
            .HasFlag(CoreVirtualKeyStates.Down);

    /// <summary>
    /// Steps the value by the given direction in the same way Up (1) and Down (-1) do, then
    /// redraws.
    /// </summary>
    internal void Adjust(int direction) {
        _owner.Field = _owner.Field.Reduced(new MmssField.Action.Step(direction));
        _owner.Refresh();
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new PartPeer(this);
    /// <summary>
    /// Reads this part's value before and after replacing the field, so a change event fires only
    /// when the value differs; both values are sent as doubles.
    /// </summary>
    internal void SetFromReader(MmssField field) {
        int before = MmssAccessibility.Value(_owner.Field, _part);
        _owner.Field = field;
        _owner.Refresh();
        int after = MmssAccessibility.Value(_owner.Field, _part);
        if (before != after) FrameworkElementAutomationPeer.FromElement(this)?.RaisePropertyChangedEvent(RangeValuePatternIdentifiers.ValueProperty, (double)before, (double)after);
    }

    // Reports the part to screen readers as an adjustable range value with no children.
    private sealed partial class PartPeer : FrameworkElementAutomationPeer, Microsoft.UI.Xaml.Automation.Provider.IRangeValueProvider {
        private readonly MmssPart _host;
        public PartPeer(MmssPart owner) : base(owner) => _host = owner;
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Custom;
        protected override string GetNameCore() => _host._label;
        protected override string GetHelpTextCore() => _host._text.Text;
        protected override string GetClassNameCore() => nameof(MmssPart);
        protected override bool IsControlElementCore() => true;
        /// <summary>
        /// Focusability follows IsTabStop, matching the read-only rule below.
        /// </summary>
        protected override bool IsKeyboardFocusableCore() => _host.IsTabStop;
        /// <summary>
        /// Reporting no children keeps screen readers from descending into the inner text block.
        /// </summary>
        protected override System.Collections.Generic.IList<AutomationPeer> GetChildrenCore() => [];
        /// <summary>
        /// Uses the frame from AutomationFrames.Whole when it returns one, and the default bounds
        /// otherwise.
        /// </summary>
        protected override Rect GetBoundingRectangleCore() => AutomationFrames.Whole(_host)
            ?? base.GetBoundingRectangleCore();
        /// <summary>
        /// The peer itself answers the RangeValue pattern; every other pattern falls through to the
        /// base peer.
        /// </summary>
        protected override object GetPatternCore(PatternInterface patternInterface) =>
            patternInterface == PatternInterface.RangeValue ? this
            : base.GetPatternCore(patternInterface);

        /// <summary>
        /// Computed from the owner's current field on each read, so it never lags behind keyboard
        /// edits.
        /// </summary>
        public double Value => MmssAccessibility.Value(_host._owner.Field, _host._part);
        public double Minimum => 0;
        public double Maximum => 59;
        public double SmallChange => MmssAccessibility.SmallChange(_host._part);
        public double LargeChange => MmssAccessibility.SmallChange(_host._part);
        public bool IsReadOnly => !_host.IsTabStop;

        public void SetValue(double value) {
            // Setting a value while the part is read-only throws instead of editing the field.
            if (IsReadOnly) throw new System.InvalidOperationException("the timer setup is not showing");
            _host.SetFromReader(MmssAccessibility.SetValue(_host._owner.Field, _host._part, value));
        }
    }
}
