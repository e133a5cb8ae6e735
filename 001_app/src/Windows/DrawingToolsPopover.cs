/*
 * Builds the popover where users set their own drawing colour and line width, switch the screen
 * overlay and clear their own drawings. Swatch and width clicks only call the session setters; the
 * popover never marks a choice itself. It redraws when the session reports a DrawingColourHue or
 * DrawingWidthFactor change, and the language follower redraws it too. Each choice is kept in a
 * list with the visuals Redraw toggles, so every pass recomputes selection, marks and localized
 * names from session state. Clear calls ClearOwnDrawings and then the close callback.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Drawing;
using Taltenor.Core.Observation;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using static Taltenor.App.DesignSystem.WebSurfaces;
using WindowsFoundation = global::Windows.Foundation;
using WinColor = global::Windows.UI.Color;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.Windows;

/// Own drawing colour and width: the colour swatch row above the width row, the
/// screen overlay switch, and Clear, which clears your own drawings.
internal sealed class DrawingToolsPopover : Grid
{
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly WebTextButton _clear;
    private readonly StackPanel _swatches = new() { Orientation = Orientation.Horizontal, Spacing = 6 };
    private readonly Grid _widths = new() { ColumnSpacing = 6 };
    /// <summary>
    /// Hue is null for the auto swatch. Redraw compares it with the session hue, then shows Mark
    /// and hides Tile on the selected entry.
    /// </summary>
    private readonly List<(double? Hue, DrawingChoice Choice, UIElement Mark, UIElement Tile)> _swatchChoices = new();
    /// <summary>
    /// Index is the grid column, the position in WidthPresets passed to Factor, and the position in
    /// Redraw's widthNames array.
    /// </summary>
    private readonly List<(int Index, DrawingChoice Choice, ContinuousRectangle Tile)> _widthChoices = new();

    // The auto swatch: a full-area conic wedge sweep of the participant palette.
    private sealed class ConicSweep : Grid
    {
        public ConicSweep(IReadOnlyList<TaltenorColor> colours)
        {
            var canvas = new Canvas { Width = 24, Height = 24 };
            // 72 wedges of 5 degrees each make a full circle, which is fine enough that the
            // straight chords read as round.
            const int wedges = 72;
            for (var i = 0; i < wedges; i++)
            {
                var from = Math.PI * 2 * i / wedges;
                // Each wedge reaches 1.02 wedge widths, which is 5.1 degrees. The last wedge runs
                // 0.1 degree past 2π and over the start of the first.
                var to = Math.PI * 2 * (i + 1.02) / wedges;     // slight overlap against gaps
                // The wedge's colour is sampled at its start, as fraction i/72 of the way around
                // the palette.
                var fill = Blend(colours, (double)i / wedges);
                var figure = new PathFigure { StartPoint = new WindowsFoundation.Point(12, 12), IsClosed = true };
                // Each wedge is a triangle from the centre (12,12) to two rim points at radius 12.
                // XAML's y axis points down, so increasing angles sweep clockwise from the
                // right-hand edge.
                figure.Segments.Add(new LineSegment { Point = new WindowsFoundation.Point(12 + 12 * Math.Cos(from), 12 + 12 * Math.Sin(from)) });
                figure.Segments.Add(new LineSegment { Point = new WindowsFoundation.Point(12 + 12 * Math.Cos(to), 12 + 12 * Math.Sin(to)) });
                var geometry = new PathGeometry();
                geometry.Figures.Add(figure);
                canvas.Children.Add(new Path { Data = geometry, Fill = new SolidColorBrush(fill) });
            }
            Children.Add(canvas);
        }

        /// <summary>
        /// Spreads the colours evenly around t in [0,1) and blends the two neighbours linearly. For
        /// example, with 6 colours and t = 0.25, position is 1.5, so first is 1, second is 2 and
        /// the result is their midpoint. The modulo wraps the last colour back to the first so the
        /// sweep closes. The list must not be empty, because with zero colours the integer modulo
        /// divides by zero.
        /// </summary>
        private static WinColor Blend(IReadOnlyList<TaltenorColor> colours, double t)
        {
            var count = colours.Count;
            var position = t * count;
            var first = (int)Math.Floor(position) % count;
            var second = (first + 1) % count;
            var fraction = position - Math.Floor(position);

            // fraction is in [0,1), so the result stays between x and y and always fits a byte.
            byte Mix(byte x, byte y) => (byte)Math.Round(x + ((y - x) * fraction));
            var a = WebPaint.Color(colours[first]);
            var b = WebPaint.Color(colours[second]);
            // Alpha is fixed at 255, so every wedge is opaque.
            return WinColor.FromArgb(255, Mix(a.R, b.R), Mix(a.G, b.G), Mix(a.B, b.B));
        }
    }

    // A selectable drawing choice: the face with an accent focus ring on top.
    private sealed class DrawingChoice : PlainButton
    {
        private bool _selected;

        public DrawingChoice(FrameworkElement face, string label, bool selected, double radius)
        {
            // The constructor sets the field directly so that no automation event is raised before
            // the control exists in the tree.
            _selected = selected;
            var grid = new Grid();
            grid.Children.Add(face);
            var ring = new ContinuousRectangle();
            // The ring is added after the face, so the focus indicator draws on top of it.
            grid.Children.Add(ring);
            new FocusRing(this, ring, radius, Taltenor.Core.DesignSystem.Tokens.Colors.Accent);
            Content = grid;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            AutomationProperties.SetName(this, label);
        }

        // The selection state is exposed through the selection-item pattern and
        // announced when it changes.
        public bool IsSelected
        {
            get => _selected;
            set
            {
                // Redraw assigns IsSelected on every pass. This check keeps repeated redraws from
                // announcing unchanged selections.
                if (_selected == value)
                {
                    return;
                }
                _selected = value;
                (FrameworkElementAutomationPeer.FromElement(this) as ChoicePeer)
                    ?.RaisePropertyChangedEvent(SelectionItemPatternIdentifiers.IsSelectedProperty, !value, value);
            }
        }

        protected override AutomationPeer OnCreateAutomationPeer() => new ChoicePeer(this);

        private sealed class ChoicePeer : ButtonAutomationPeer, ISelectionItemProvider
        {
            private DrawingChoice _owner;

            public ChoicePeer(DrawingChoice owner) : base(owner) { _owner = owner; }
            /// <summary>
            /// Reads the owner's field, so it always reports the latest value Redraw set.
            /// </summary>
            public bool IsSelected => _owner._selected;
            public IRawElementProviderSimple SelectionContainer => null;
            public void AddToSelection() { }
            public void RemoveFromSelection() { }
            public void Select() { }
            /// <summary>
            /// Adds the SelectionItem pattern on top of the button patterns, so assistive tools see
            /// these as selectable items.
            /// </summary>
            protected override object GetPatternCore(PatternInterface patternInterface) =>
                patternInterface == PatternInterface.SelectionItem
                    ? this
                    : base.GetPatternCore(patternInterface);
        }
    }

    // A hairline capsule button with an ink label.
    private sealed class WebTextButton : PlainButton
    {
        private readonly TextBlock _text;

        public WebTextButton(Action action)
        {
            HorizontalAlignment = HorizontalAlignment.Stretch;
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            var grid = new Grid();
            grid.Children.Add(new CapsuleShape { Fill = WebPaint.Brush(Web.Hairline(0.06)) });
            _text = Text("", MacFace.Display, 12, Web.InkOnCard, 500, false);
            _text.HorizontalAlignment = HorizontalAlignment.Center;
            _text.Margin = new Thickness(10, 7, 10, 7);
            // The label is hidden from screen readers: the button carries the name.
            AutomationProperties.SetAccessibilityView(_text, Microsoft.UI.Xaml.Automation.Peers.AccessibilityView.Raw);
            grid.Children.Add(_text);
            var ring = new CapsuleShape();
            grid.Children.Add(ring);
            new FocusRing(this, ring, 0, Taltenor.Core.DesignSystem.Tokens.Colors.Accent);
            Content = grid;
            // The action runs on every click, with nothing guarding against repeats.
            Click += (_, _) => action();
        }

        /// <summary>
        /// Setting Title updates the visible text and the accessible name together, so the two stay
        /// in step.
        /// </summary>
        public string Title { set { _text.Text = value; AutomationProperties.SetName(this, value); } }
    }

    public DrawingToolsPopover(CallSession session, Localization l, Action onClose,
        ScreenOverlaySetting overlaySetting = null)
    {
        _session = session;
        _l = l;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;

        var panel = new GlassPopover();
        var stack = new StackPanel { Spacing = 10 };

        // The order of the AddSwatch calls gives the left-to-right order of the row, with auto
        // first.
        AddSwatch(null);    // Auto
        foreach (var hue in OKLCH.ParticipantHues)
        {
            AddSwatch(hue);
        }
        stack.Children.Add(_swatches);

        // Three equal star columns split the width row evenly between the three buttons.
        _widths.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _widths.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        _widths.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The dot sizes are only the preview. The factor each button applies comes from
        // Factor(index).
        AddWidth(0, 4);     // Thin
        AddWidth(1, 8);     // Medium
        AddWidth(2, 12);    // Thick
        stack.Children.Add(_widths);

        // The room's drawings as a screen overlay, beside Clear.
        var overlay = overlaySetting ?? ScreenOverlaySetting.Shared;
        stack.Children.Add(new ScreenOverlayToggle(overlay, l));

        // The popover closes right after the clear.
        _clear = new WebTextButton(() => { session.ClearOwnDrawings(); onClose(); });
        stack.Children.Add(_clear);

        panel.Body.Children.Add(stack);
        Children.Add(panel);

        // The subscription lives only while the popover is loaded. The direct Redraw call below
        // covers the initial state, since Loaded comes later.
        Loaded += (_, _) => _session.PropertyChanged += OnChanged;
        Unloaded += (_, _) => _session.PropertyChanged -= OnChanged;
        Redraw();
        // Follow language changes while the popover is open.
        LocalizationEnvironment.Follow(this, l, Redraw);
    }

    private void OnChanged(object sender, PropertyChangedEventArgs args)
    {
        // Every other session property change is ignored.
        if (args.PropertyName is "DrawingColourHue" or "DrawingWidthFactor")
        {
            Redraw();
        }
    }

    private void Redraw()
    {
        foreach (var x in _swatchChoices)
        {
            // With nullable equality, null == null is true, so auto is selected when the session
            // hue is null. The test is exact double equality, so the session must hold the very
            // same hue value.
            bool on = _session.DrawingColourHue == x.Hue;
            x.Mark.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
            x.Tile.Visibility = on ? Visibility.Collapsed : Visibility.Visible;
            x.Choice.IsSelected = on;
            // Names are reassigned on each pass so they follow language changes. The hue is
            // truncated for the label, so 145.7 becomes "145".
            AutomationProperties.SetName(x.Choice, x.Hue is null
                ? _l["room.controls.autoColor"]
                : _l.Format("room.controls.colorLabel", ((int)x.Hue.Value).ToString(CultureInfo.InvariantCulture)));
        }
        // The order must match the AddWidth indices 0, 1 and 2.
        var widthNames = new[] { _l["room.controls.widthThin"], _l["room.controls.widthMedium"], _l["room.controls.widthThick"] };
        foreach (var x in _widthChoices)
        {
            // The factors are floating-point ratios, so they are matched within 0.01 rather than
            // with exact equality.
            bool on = Math.Abs(_session.DrawingWidthFactor - Factor(x.Index)) < 0.01;
            // The selected width gets a stronger hairline fill, 0.18 against 0.04.
            x.Tile.Fill = WebPaint.Brush(Web.Hairline(on ? 0.18 : 0.04));
            x.Choice.IsSelected = on;
            AutomationProperties.SetName(x.Choice, _l.Format("room.controls.lineLabel", widthNames[x.Index]));
        }
        _clear.Title = _l["room.controls.clearMyDrawings"];
    }

    private void AddSwatch(double? hue)
    {
        var grid = new Grid { Width = 24, Height = 24 };
        if (hue is { } value)
        {
            grid.Children.Add(new CircleShape { Fill = WebPaint.Brush(OKLCH.Stroke(value)) });
        }
        else
        {
            // The scheme default: the same participant hues in a conic swatch.
            grid.Children.Add(new ConicSweep(OKLCH.ParticipantHues.Select(OKLCH.Stroke).ToList()));
        }
        // The -4 margin lets the selection mark extend 4 px past the 24 px swatch. Redraw sets its
        // visibility.
        var mark = new Grid { Margin = new Thickness(-4) };
        mark.Children.Add(new CircleShape { Margin = new Thickness(2), StrokeThickness = 2, Stroke = WebPaint.Brush(Web.RoomCard) });
        mark.Children.Add(new CircleShape { StrokeThickness = 2, Stroke = WebPaint.Brush(Web.InkAlpha(0.85)) });
        var tile = new CircleShape { StrokeThickness = 1, Stroke = WebPaint.Brush(Web.Hairline(0.2)) };
        grid.Children.Add(mark);
        grid.Children.Add(tile);

        // The label starts empty; Redraw supplies the localized name.
        var choice = new DrawingChoice(grid, "", false, 12);
        choice.Click += (_, _) => _session.SetDrawingColourHue(hue);
        _swatches.Children.Add(choice);
        _swatchChoices.Add((hue, choice, mark, tile));
    }

    /// <summary>
    /// Gives each preset as a ratio to the medium preset at index 1, so medium is always 1.0 and a
    /// preset twice as wide maps to 2.0. WidthPresets needs at least three entries and a nonzero
    /// second entry.
    /// </summary>
    private static double Factor(int index)
        => DrawingPayload.WidthPresets[index] / DrawingPayload.WidthPresets[1];

    private void AddWidth(int index, double dot)
    {
        // Computed once here and captured by the click handler below.
        double factor = Factor(index);
        var grid = new Grid { Height = 28 };
        var tile = new ContinuousRectangle { Radius = 8 };
        grid.Children.Add(tile);
        grid.Children.Add(new CircleShape
        {
            Width = dot, Height = dot,
            Fill = WebPaint.Brush(Web.InkOnCard),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        });

        // The choice stretches across its star column.
        var choice = new DrawingChoice(grid, "", false, 8) { HorizontalAlignment = HorizontalAlignment.Stretch };
        choice.Click += (_, _) => _session.SetDrawingWidthFactor(factor);
        Grid.SetColumn(choice, index);
        _widths.Children.Add(choice);
        _widthChoices.Add((index, choice, tile));
    }
}
