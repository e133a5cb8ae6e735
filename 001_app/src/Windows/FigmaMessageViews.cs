/*
 * Builds the WinUI views of a Figma link popover: a field that turns typed or pasted links into
 * chips, the chip view itself, and a pair of layout tiles. The field's text box feeds
 * OnTextChanged and OnKey, which classify each edit and hand link text to Take. Take adds the
 * links to the shared FigmaChipsModel and clears the box. TextEdited reports the text and invalid
 * flag back out. Refresh rebuilds the chip panel from the model; in this code only the constructor
 * calls it, so callers must re-run it after the model changes.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using Windows.Foundation;
using Windows.System;

namespace Taltenor.App.Windows;

/// <summary>
/// Stacks four layers in child order: the filled background, the border edge, the chip panel, and
/// the focus ring on top.
/// </summary>
public sealed class FigmaLinkField : Grid
{
    private readonly FigmaChipsModel _chips;
    private readonly Localization _l;
    private readonly Func<string> _label;
    private readonly LineTextBox _input;
    private readonly ChipFieldPanel _panel = new();
    private readonly ContinuousRectangle _edge = new() { Radius = 12 };
    /// <summary>
    /// The ring's radius is 16, the edge's 12 plus the 4 px it extends past the edge through its
    /// negative margin, so the two outlines stay parallel.
    /// </summary>
    private readonly ContinuousRectangle _ring = new() { Radius = 16, Margin = new Thickness(-4), StrokeThickness = 2 };
    private readonly TextBlock _placeholder = WebSurfaces.Placeholder("", 14);
    private readonly TextBlock _full;
    /// <summary>
    /// The slot is 30 tall, which matches the chip height and the height the panel measures chips
    /// at, so the input lines up with the chips in a row.
    /// </summary>
    private readonly Grid _inputSlot = new() { Height = 30 };
    /// <summary>
    /// The text before the latest change; FigmaFieldInputs.Change compares it with the current text
    /// to tell a paste from typing.
    /// </summary>
    private string _previous;
    /// <summary>
    /// Set when the text is judged wrong, and cleared by Take; together with pending text it turns
    /// the edge to the danger color.
    /// </summary>
    private bool _invalid;
    /// <summary>
    /// Guards the programmatic clear in Take so that it is not handled again as a user edit in
    /// OnTextChanged.
    /// </summary>
    private bool _writing;

    /// <summary>
    /// Carries the current text and the invalid flag after every handled edit, and after a failed
    /// Enter.
    /// </summary>
    public event Action<string, bool>? TextEdited;

    public FigmaLinkField(FigmaChipsModel chips, Localization l, Func<string> label,
        string text, bool invalid)
    {
        _chips = chips; _l = l; _label = label; _previous = text; _invalid = invalid;
        MinHeight = 40;
        Children.Add(new ContinuousRectangle { Radius = 12, Fill = WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Elevated) });
        Children.Add(_edge);
        _panel.Margin = new Thickness(5);
        Children.Add(_panel);
        Children.Add(_ring);

        _input = new LineTextBox
        {
            Style = (Style)Application.Current.Resources["WebInputTextBox"],
            FontFamily = TaltenorFont.Family, FontSize = 14,
            Foreground = WebPaint.Brush(Web.Ink), Text = text, Height = 30,
        };
        var (lineHeight, descender) = TaltenorFont.MacLine(MacFace.Ui, 14);
        // Centers the text line in the 30 px box. With a line height of 18, a descender of 4 and
        // an ascent of 13, the top padding is (30 - 18) / 2 + 4 - 13 = -3.
        _input.Padding = new Thickness(6, (30 - lineHeight) / 2 + descender
            - TaltenorFont.NunitoAscent(14), 6, 0);
        // The accessible frame: the whole field while it holds no chips,
        // else the row of the typed text.
        _input.AccessibleFrame = () => _chips.Chips.Count == 0
            ? TransformToVisual(_input)!.TransformBounds(new Rect(0, 0, ActualWidth, ActualHeight))
            : new Rect(6, (_input.ActualHeight - lineHeight) / 2,
                Math.Max(0, _input.ActualWidth - 12), lineHeight);
        _placeholder.Margin = new Thickness(6, 0, 6, 0);
        _inputSlot.Children.Add(_placeholder);
        _inputSlot.Children.Add(_input);

        // Takes the input slot's place once the model reports it is full.
        _full = WebSurfaces.Text(l["chat.figma.popup.tenLimit"], MacFace.Ui, 14,
            Web.InkSubtle, 400);
        _full.Margin = new Thickness(6, 0, 6, 0);
        _full.VerticalAlignment = VerticalAlignment.Center;

        _input.GotFocus += (_, _) => ShowRing(true);
        _input.LostFocus += (_, _) => ShowRing(false);
        _input.TextChanged += (_, _) => OnTextChanged();
        _input.KeyDown += OnKey;
        // Clicking the empty field space focuses the text control.
        Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        Tapped += (_, _) => _input.Focus(FocusState.Pointer);
        // The field opens with its input focused and its text selected.
        Loaded += (_, _) =>
        {
            _input.Focus(FocusState.Programmatic);
            _input.SelectAll();
        };
        // Builds the first chips, placeholder and edge state from the constructor's arguments.
        Refresh();
    }

    public string Text => _input.Text;

    /// <summary>The chip list panel: chips flow in rows with the input slot last.</summary>
    private sealed class ChipFieldPanel : Panel
    {
        /// <summary>Where every child sits at a width. All children but the last
        /// are measured here.</summary>
        private IReadOnlyList<CGRect> Place(double width)
        {
            // Only the chips are measured here, at unbounded width and a height of 30. The last
            // child, the input slot or the limit text, gets its width from the layout.
            var widths = new List<double>();
            for (int i = 0; i < Children.Count - 1; i++)
            {
                Children[i].Measure(new Size(double.PositiveInfinity, 30));
                widths.Add(Children[i].DesiredSize.Width);
            }
            return ChipFieldLayout.Place(widths, width);
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Falls back to a 430 px row when the width is unbounded, so the chips can still wrap.
            double width = double.IsInfinity(availableSize.Width) ? 430 : availableSize.Width;
            var frames = Place(width);
            int i = 0;
            foreach (UIElement child in Children)
            {
                // Children without a matching frame are neither measured nor arranged.
                if (i < frames.Count)
                    child.Measure(new Size(frames[i].Width, frames[i].Height));
                i++;
            }
            // The panel is as tall as the rows the layout produced.
            return new Size(width, ChipFieldLayout.Height(frames));
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // The layout runs again at the final width, so the chips are measured again and may
            // wrap differently than during measure.
            var frames = Place(finalSize.Width);
            int i = 0;
            foreach (UIElement child in Children)
            {
                if (i < frames.Count)
                    child.Arrange(new Rect(frames[i].X, frames[i].Y, frames[i].Width, frames[i].Height));
                i++;
            }
            return finalSize;
        }
    }

    /// <summary>Rebuilds the chips and the input slot; the edge turns to the danger
    /// color while invalid text is pending, and the ring shows the accent while the
    /// input is focused.</summary>
    public void Refresh()
    {
        // Discards every chip view and builds new ones. Each remove callback removes its chip from
        // the model by key.
        _panel.Children.Clear();
        foreach (var chip in _chips.Chips)
            _panel.Children.Add(new FigmaChipView(chip, _l, () => _chips.Remove(chip.Key)));
        // While the model is full, the limit text replaces the input slot, so the text box leaves
        // the tree.
        _panel.Children.Add(_chips.IsFull ? (UIElement)_full : _inputSlot);

        _placeholder.Text = _l[_chips.Chips.Count == 0
            ? "chat.figma.popup.placeholder" : "chat.figma.popup.placeholderMore"];
        _placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(_input, _label());

        // The danger edge needs both the invalid flag and text still pending. Emptying the text
        // drops the red even if the flag stays set.
        bool bad = _invalid && FigmaPopoverRules.TextPending(_input.Text);
        _edge.Stroke = WebPaint.Brush(bad ? Web.DangerText : Web.TileEdge);
        _edge.StrokeThickness = bad ? 1.5 : 1;
        // Rebuilding does not move focus, so the ring is set from the input's current focus state.
        ShowRing(_input.FocusState != FocusState.Unfocused);
    }

    /// <summary>Shows the accent ring while the input is focused.</summary>
    private void ShowRing(bool focused)
    {
        // The unfocused state uses a color with zero alpha rather than removing the stroke.
        _ring.Stroke = WebPaint.Brush(focused ? Taltenor.Core.DesignSystem.Tokens.Colors.Accent
            : new Taltenor.Core.DesignSystem.TaltenorColor(0, 0, 0, "#000000", 0, null));
    }

    private void OnTextChanged()
    {
        // Skips the text change caused by Take's own clear.
        if (_writing) return;
        var edit = FigmaFieldInputs.Change(_previous, _input.Text);
        switch (edit)
        {
            // Pasted text is turned into chips at once; if no link is found it stays as typed
            // text.
            case FigmaFieldInput.Paste:
                Take(_input.Text);
                break;
            // Typing re-judges the text. Other edits only re-check when already invalid, so they
            // can clear the error but never raise it.
            case FigmaFieldInput.Typing:
                _invalid = FigmaPopoverRules.TextIsWrong(_input.Text);
                break;
            default:
                if (_invalid) _invalid = FigmaPopoverRules.TextIsWrong(_input.Text);
                break;
        }
        // The baseline moves forward only after the edit is classified.
        _previous = _input.Text;
        _placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        TextEdited?.Invoke(_input.Text, _invalid);
    }

    private void OnKey(object sender, KeyRoutedEventArgs args)
    {
        switch (args.Key)
        {
            // Enter is always consumed. Text that is not pending does nothing, and pending text
            // with no links marks the field invalid and reports it.
            case VirtualKey.Enter:
                args.Handled = true;
                if (!FigmaPopoverRules.TextPending(_input.Text)) break;
                if (!Take(_input.Text))
                {
                    _invalid = true;
                    TextEdited?.Invoke(_input.Text, _invalid);
                }
                break;
            case VirtualKey.Space:
                // A space ends a complete link; anything else stays text.
                if (FigmaLinks.Parse(_input.Text) is null) break;
                args.Handled = true;
                Take(_input.Text);
                break;
            case VirtualKey.Back:
                // An empty field drops the last chip.
                if (_input.Text.Length > 0 || _chips.Chips.Count == 0) break;
                args.Handled = true;
                _chips.Remove(_chips.Chips[_chips.Chips.Count - 1].Key);
                break;
        }
    }

    /// <summary>Takes every link in the raw text, empties the field, and clears the
    /// invalid edge. False when nothing was taken; the caller marks the edge.</summary>
    private bool Take(string raw)
    {
        // With no links found the text is left as it is, and the caller decides whether to flag
        // it.
        var links = FigmaLinks.Find(raw);
        if (links.Count == 0) return false;
        _chips.Add(links);
        _writing = true;
        _input.Text = "";
        _writing = false;
        _previous = "";
        _invalid = false;
        // Reports the emptied, valid state at once, because the guarded clear raised no event.
        TextEdited?.Invoke("", false);
        return true;
    }
}

// The chip's glyph: a spinner while it loads, a warning on error, the mark otherwise.
public sealed class FigmaChipView : GroupGrid
{
    /// <summary>
    /// A 30 px tall chip. The NoAccess state gets a danger tint (14% fill, 55% stroke), and every
    /// other state a plain hover fill with no stroke.
    /// </summary>
    public FigmaChipView(FigmaChip chip, Localization l, Action onRemove)
    {
        Height = 30;
        bool error = chip.State == FigmaChip.ChipState.NoAccess;
        Children.Add(new ContinuousRectangle
        {
            Radius = 10,
            Fill = WebPaint.Brush(error
                ? Taltenor.Core.DesignSystem.Tokens.Colors.Danger.Opacity(0.14)
                : Taltenor.Core.DesignSystem.Tokens.Colors.Hover),
            Stroke = error ? WebPaint.Brush(Taltenor.Core.DesignSystem.Tokens.Colors.Danger.Opacity(0.55)) : null,
            StrokeThickness = error ? 1 : 0,
        });

        var row = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 6,
            Margin = new Thickness(10, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        // A spinner while checking, a warning triangle for NoAccess, and the Figma mark for any
        // other state.
        FrameworkElement glyph = chip.State switch
        {
            FigmaChip.ChipState.Checking => new RingSpinner(12),
            FigmaChip.ChipState.NoAccess => AlertIcon(),
            _ => new FigmaMark(12),
        };
        glyph.VerticalAlignment = VerticalAlignment.Center;
        // The glyph is hidden from screen readers, so a chip is read by its label and remove
        // button.
        AutomationProperties.SetAccessibilityView(glyph, AccessibilityView.Raw);
        row.Children.Add(glyph);
        string title = FigmaPopoverRules.ChipLabel(chip, l);
        // Ok and NoAccess labels use full ink, and any other state, such as Checking, uses the
        // subtle ink.
        var text = WebSurfaces.Text(title, MacFace.Ui, 13,
            chip.State is FigmaChip.ChipState.Ok or FigmaChip.ChipState.NoAccess
                ? Web.Ink : Web.InkSubtle, 500);
        text.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(text);

        // The button's accessible name and tooltip both name the chip's title through the
        // localized format.
        var remove = new ChipRemoveButton(l.Format("chat.figma.popup.remove", title));
        remove.Click += (_, _) => onRemove();
        row.Children.Add(remove);
        Children.Add(row);
    }

    private static FrameworkElement AlertIcon()
    {
        var icon = IconView.Create(TaltenorIcon.ExclamationTriangleFill, 12, Web.DangerText);
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        icon.VerticalAlignment = VerticalAlignment.Center;
        // A fixed-width cell keeps the centered warning icon at a set width in the row.
        var grid = new Grid { Width = 14.5 };
        grid.Children.Add(icon);
        return grid;
    }

    /// <summary>
    /// A 22 px square target for a 10 pt cross. The transparent background lets the whole square
    /// take clicks.
    /// </summary>
    private sealed class ChipRemoveButton : PlainButton
    {
        private readonly IconView _glyph;
        public ChipRemoveButton(string label)
        {
            Width = 22; Height = 22; VerticalAlignment = VerticalAlignment.Center;
            var stack = new Grid { Width = 22, Height = 22,
                Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent) };
            _glyph = IconView.Create(TaltenorIcon.Xmark, 10, Web.InkSubtle);
            _glyph.HorizontalAlignment = HorizontalAlignment.Center;
            _glyph.VerticalAlignment = VerticalAlignment.Center;
            stack.Children.Add(_glyph);
            var plate = new ContinuousRectangle();
            stack.Children.Add(plate);
            // A plate inside the button carries the accent focus ring with radius 7.
            new FocusRing(this, plate, 7, Taltenor.Core.DesignSystem.Tokens.Colors.Accent);
            Content = stack;
            AutomationProperties.SetName(this, label);
            AutomationProperties.SetAutomationId(this, TaltenorIcons.Name(TaltenorIcon.Xmark));
            ToolTipService.SetToolTip(this, label);
        }

        protected override void OnStateChanged(bool animate)
        {
            // Hovering fades the cross from subtle to full ink over 0.12 seconds.
            _glyph?.AnimateColor(WebPaint.Color(IsHovered ? Web.Ink : Web.InkSubtle), 0.12);
        }
    }
}

// The layout control: gallery and compare cards, one column each. Compare holds
// only four links, so a fifth disables it and says so below.
public sealed class FigmaLayoutTiles : StackPanel
{
    /// <summary>
    /// Raised with the tile's layout on click. The tiles do not change their own selected state.
    /// </summary>
    public event Action<LinkLayout>? Chosen;

    /// <summary>
    /// Compare is disabled when there are more than 4 links. With 5 links tooMany is true, so
    /// compare dims to 0.2 opacity and the limit note is added; with 4 it stays enabled.
    /// </summary>
    public FigmaLayoutTiles(LinkLayout value, int count, Localization l)
    {
        Spacing = 8;
        bool tooMany = count > 4;
        var grid = new GroupGrid { ColumnSpacing = 8 };
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // Names the two-column grid so the tiles are announced as one layout group.
        AutomationProperties.SetName(grid, l["chat.figma.popup.layout"]);

        var gallery = new FigmaLayoutTile(LinkLayout.Gallery, l["chat.figma.popup.gallery"], value == LinkLayout.Gallery);
        gallery.Click += (_, _) => Chosen?.Invoke(LinkLayout.Gallery);
        grid.Children.Add(gallery);
        var compare = new FigmaLayoutTile(LinkLayout.Compare, l["chat.figma.popup.compare"], value == LinkLayout.Compare)
        {
            IsEnabled = !tooMany,
            Opacity = tooMany ? 0.2 : 1,
        };
        compare.Click += (_, _) => Chosen?.Invoke(LinkLayout.Compare);
        // Compare takes the second column, and gallery stays in the default first column.
        Grid.SetColumn(compare, 1);
        grid.Children.Add(compare);
        Children.Add(grid);

        if (tooMany)
        {
            var limit = WebSurfaces.Text(l["chat.figma.popup.compareLimit"],
                MacFace.Ui, 12, Web.InkSubtle, 400);
            limit.HorizontalAlignment = HorizontalAlignment.Left;
            Children.Add(limit);
        }
    }
}
