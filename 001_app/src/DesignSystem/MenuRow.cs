/*
 * Builds one menu row from a menu item and sends pointer, keyboard and UI Automation input to the
 * owning menu view. The constructor either hosts a slider row or lays out a line of columns: check
 * mark, picture or icon, title with optional badge pill, shortcut and submenu chevron. Every text
 * block and stroke it creates is recorded so that Refresh can repaint them. Refresh combines the
 * row's own hover and press flags with shared state read from the menu (palette, forced focus,
 * forced hover, open submenu), so the menu calls it again when that state changes. Clicks, keys
 * and automation patterns all end in the menu's Choose, MoveFocus or RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Web;

using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Point = Windows.Foundation.Point;
using VirtualKey = Windows.System.VirtualKey;
using CoreVirtualKeyStates = Windows.UI.Core.CoreVirtualKeyStates;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// One row. Click and Space/Enter activate through the owner, so a pointer, a
/// keyboard, and an assistive tech all do exactly the same thing.
/// </summary>
internal sealed class MenuRow : ContentControl
{
    // Menu.tsx's fixed columns, in 12px strokes.
    private static readonly Point[] CheckPoints =
        { new(1.5, 6.5), new(4.5, 9.5), new(10.5, 2.5) };
    /// <summary>
    /// A right-pointing chevron in the same 12px box as the check mark, drawn by Stroke.
    /// </summary>
    private static readonly Point[] SubmenuPoints =
        { new(4.25, 2), new(8.25, 6), new(4.25, 10) };

    /// <summary>
    /// EmojiBox is the width an emoji takes in the line, EmojiSize the font size of emoji runs, and
    /// EmojiShift the pull applied just before an emoji. IconSide is the icon and image side and
    /// also the line height of 12px text.
    /// </summary>
    private const double EmojiBox = 15;
    private const double EmojiSize = 13;
    private const double EmojiShift = -1.5;
    private const double IconSide = 16;

    /// <summary>
    /// The owner: the palette is read from it on every Refresh, and activation, focus movement and
    /// closing are delegated to it.
    /// </summary>
    private readonly TaltenorMenuView _menu;
    /// <summary>
    /// Filled only by Text and Stroke, so Refresh recolors exactly the glyphs this row created.
    /// </summary>
    private readonly List<TextBlock> _texts = new();
    private readonly List<Path> _strokes = new();
    private readonly Border _fill;
    private readonly Border _focusOuter;
    private readonly Border _focusInner;
    private readonly Path? _check;
    private readonly IconView? _icon;
    /// <summary>
    /// Local pointer state. Exiting clears _pressed, so a press that leaves the row does not choose
    /// on release.
    /// </summary>
    private bool _pointerOver;
    private bool _pressed;

    /// <summary>
    /// hasChecks and hasIcons come from the owner. The 28px columns are added whether or not this
    /// item has a mark or picture.
    /// </summary>
    public MenuRow(TaltenorMenuView menu, TaltenorMenuItem item, bool hasChecks, bool hasIcons)
    {
        _menu = menu;
        Item = item;

        // Headings and disabled rows are not tab stops. Keyboard movement between rows goes
        // through the menu's MoveFocus.
        IsTabStop = CanFocus;
        // The two-ring focus border built below is drawn instead of the system focus visual.
        UseSystemFocusVisuals = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        Margin = new Thickness(4, 2, 4, 2);

        var palette = menu.Palette;
        var panel = new Grid();

        // _fill goes in first so it paints behind the content, and the focus borders are added
        // last (after the line) so they draw on top.
        _fill = new Border { CornerRadius = new CornerRadius(4) };
        panel.Children.Add(_fill);
        _focusOuter = new Border
        {
            CornerRadius = new CornerRadius(4),
            BorderThickness = new Thickness(2),
            BorderBrush = new SolidColorBrush(palette.FocusOuter),
            Visibility = Visibility.Collapsed
        };
        // Inset 2px, so it sits just inside the outer ring's 2px border.
        _focusInner = new Border
        {
            CornerRadius = new CornerRadius(2),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(palette.FocusInner),
            Margin = new Thickness(2),
            Visibility = Visibility.Collapsed
        };

        // A slider row replaces the whole line, so no texts, strokes, check or icon are recorded.
        // Refresh then only updates the fill and the focus rings.
        if (item is TaltenorMenuItem.SliderRow slider)
        {
            panel.Children.Add(new TaltenorMenuSliderRow(slider.Control, palette, this));
        }
        else
        {
            var line = new Grid { Padding = new Thickness(11, 4, 11, 5) };
            var column = 0;
            if (hasChecks)
            {
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                // A null IsOn counts as off, the same test Refresh repeats.
                _check = Stroke(CheckPoints);
                _check.Visibility = item.IsOn == true ? Visibility.Visible : Visibility.Collapsed;
                Grid.SetColumn(_check, column++);
                line.Children.Add(_check);
            }

            if (hasIcons)
            {
                // An image (named, attach.*, or workspace mark) or an icon.
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
                // A picture takes precedence over the icon. If neither exists, the column stays
                // empty but is still counted so later columns line up.
                if (Picture(item) is { } picture)
                {
                    Grid.SetColumn(picture, column);
                    line.Children.Add(picture);
                }
                else if (item.Icon is { } icon)
                {
                    _icon = new IconView(icon, IconSide) { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
                    Grid.SetColumn(_icon, column);
                    line.Children.Add(_icon);
                }
                column++;
            }

            line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Headings use 12px text on a 16px line and other rows 14px on 19px. With
            // CssBaselineShift that means a 0px shift for headings and a 1px shift otherwise.
            var title = Text(item.Title ?? "", item is TaltenorMenuItem.Heading ? 12 : 14, item is TaltenorMenuItem.Heading ? IconSide : 19);
            if (item is TaltenorMenuItem.Heading)
            {
                title.FontWeight = new global::Windows.UI.Text.FontWeight { Weight = 600 };
            }

            if (item.Badge is { } badge)
            {
                // The pill sits in the same line, to the right of the title.
                var panelLine = new StackPanel { Orientation = Orientation.Horizontal };
                // Two spaces appended to the title act as the gap before the pill.
                title.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = "  " });
                panelLine.Children.Add(title);
                panelLine.Children.Add(Badge(badge));
                Grid.SetColumn(panelLine, column++);
                line.Children.Add(panelLine);
            }
            else
            {
                Grid.SetColumn(title, column++);
                line.Children.Add(title);
            }

            if (item.Shortcut is { } shortcut)
            {
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var shortcutText = Text(shortcut, 12, IconSide);
                // Only the left margin changes, so the baseline shift Text put in the top and
                // bottom margins is kept.
                shortcutText.Margin = new Thickness(24, shortcutText.Margin.Top, 0, shortcutText.Margin.Bottom);
                // Refresh checks this tag to paint the shortcut in the secondary color.
                shortcutText.Tag = "secondary";
                Grid.SetColumn(shortcutText, column++);
                line.Children.Add(shortcutText);
            }

            if (item is TaltenorMenuItem.Submenu)
            {
                line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                var chevron = Stroke(SubmenuPoints);
                // Keeps the 1px top margin that Stroke set.
                chevron.Margin = new Thickness(24, chevron.Margin.Top, 0, 0);
                Grid.SetColumn(chevron, column++);
                line.Children.Add(chevron);
            }

            panel.Children.Add(line);
        }

        panel.Children.Add(_focusOuter);
        panel.Children.Add(_focusInner);
        Content = panel;

        // The same text serves as the tooltip for pointer users and the help text for assistive
        // tech.
        if (item.Reason is { } reason)
        {
            ToolTipService.SetToolTip(this, reason);
            AutomationProperties.SetHelpText(this, reason);
        }

        // Set once here. The peer's GetNameCore reads it back.
        AutomationProperties.SetName(this, SpokenName(item));

        // The owner is told on entry, which lets it react to hover, for example for submenus.
        PointerEntered += (_, _) => { _pointerOver = true; Refresh(); _menu.RowEntered(this); };
        PointerExited += (_, _) => { _pointerOver = false; _pressed = false; Refresh(); };
        // Handled so the press does not reach the containers, and only sets the flag. Choosing
        // waits for the release.
        PointerPressed += (_, e) => { _pressed = true; Refresh(); e.Handled = true; };
        // Chooses only when the press began on this row and was not cancelled by the pointer
        // leaving.
        PointerReleased += (_, e) => { if (_pressed) { _menu.Choose(this); } _pressed = false; Refresh(); e.Handled = true; };
        GotFocus += (_, _) => Refresh();
        LostFocus += (_, _) => Refresh();

        // Paints the initial state before the row is shown.
        Refresh();
    }

    public TaltenorMenuItem Item { get; }

    /// <summary>
    /// Headings are never focusable, and other items only while enabled.
    /// </summary>
    public bool CanFocus => Item is not TaltenorMenuItem.Heading && Item.IsEnabled;

    /// <summary>
    /// An explicit AccessibilityLabel wins. A badged item joins its text and pill label, so
    /// "Export" and "Beta" read as "Export, Beta". A slider uses its control's label, and anything
    /// else falls back to the title.
    /// </summary>
    private static string SpokenName(TaltenorMenuItem item) => item switch
    {
        { AccessibilityLabel: { } spoken } => spoken,
        TaltenorMenuItem.Badged badged => badged.Text + ", " + badged.Pill.AccessibilityLabel,
        TaltenorMenuItem.SliderRow row => row.Control.AccessibilityLabel,
        _ => item.Title ?? ""
    };

    // TextBlock centers the text in its line height, which leaves the larger
    // menu text a pixel higher than the web menu draws it. We have to move it
    // ourselves.
    private static double CssBaselineShift(double size, double lineHeight) =>
        size >= 14 ? 1 : 0;

    /// <summary>
    /// Creates a styled, non-wrapping block, fills it through SetText, and records it for Refresh.
    /// </summary>
    private TextBlock Text(string text, double size, double lineHeight)
    {
        // For 14px text the shift is 1 and for 12px it is 0.
        var shift = CssBaselineShift(size, lineHeight);
        var block = new TextBlock
        {
            // The top inset moves the text down; the paired negative bottom
            // keeps the same height, so nothing after the line moves.
            Margin = new Thickness(0, shift, 0, -shift),
            FontFamily = TaltenorMenuView.MenuFont,
            FontSize = size,
            LineHeight = lineHeight,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = VerticalAlignment.Center,
            IsTextScaleFactorEnabled = false
        };
        // The margin is set before SetText because emoji handling adds to the margin that is
        // already there.
        SetText(block, text);
        _texts.Add(block);
        return block;
    }

    /// <summary>
    /// Each emoji is its own run at the emoji size; the spacing around it is
    /// adjusted so that it keeps a fixed box in the line.
    /// </summary>
    private static void SetText(TextBlock block, string text)
    {
        // Text with no surrogate characters needs no emoji runs and is assigned directly.
        if (!text.Any(char.IsSurrogate))
        {
            block.Text = text;
            return;
        }

        var size = block.FontSize;
        var plain = new System.Text.StringBuilder();
        // Writes the pending plain text as runs. Before an emoji, the last plain character carries
        // negative spacing to pull the emoji in. At the end of the text, the remainder goes out as
        // one run.
        void Flush(bool beforeEmoji)
        {
            // When nothing plain is pending before an emoji, the block's left margin takes the
            // -1.5 instead.
            if (plain.Length == 0)
            {
                if (beforeEmoji)
                {
                    // Nothing plain to shift against, so the block itself moves.
                    block.Margin = new Thickness(block.Margin.Left + EmojiShift, block.Margin.Top, block.Margin.Right, block.Margin.Bottom);
                }

                return;
            }

            if (!beforeEmoji)
            {
                block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = plain.ToString() });
            }
            else
            {
                // All but the last character go out as an ordinary run.
                if (plain.Length > 1)
                {
                    block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = plain.ToString(0, plain.Length - 1) });
                }

                // The last plain character pulls the emoji closer.
                block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = plain.ToString(plain.Length - 1, 1), CharacterSpacing = Spacing(EmojiShift, size) });
            }

            // Cleared so the next emoji or the final flush starts from an empty buffer.
            plain.Clear();
        }

        for (var i = 0; i < text.Length; i++)
        {
            // Anything that does not start a surrogate pair, including a high surrogate at the
            // very end, is kept as plain text.
            if (!char.IsHighSurrogate(text[i]) || i + 1 >= text.Length)
            {
                plain.Append(text[i]);
                continue;
            }

            // U+FE0F asks for the color glyph.
            var length = 2 + ((i + 2 < text.Length && text[i + 2] == 0xFE0F) ? 1 : 0);
            var emoji = text.Substring(i, length);
            i += length - 1;
            Flush(true);

            // Probe against the glyph's own em size; the rest of its box, plus
            // the shift, is spacing after it.
            var probe = new TextBlock { Text = emoji, FontFamily = block.FontFamily, FontSize = EmojiSize, IsTextScaleFactorEnabled = false, UseLayoutRounding = false };
            // Measuring with no size limit gives the emoji's natural width at 13px.
            probe.Measure(new global::Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
            // The remaining space is 15 + 1.5 minus the measured width. A 13px-wide glyph gives
            // 3.5, which becomes Spacing(3.5, 13) = 269 thousandths of an em.
            var shift = EmojiBox - EmojiShift - probe.DesiredSize.Width;
            // A trailing emoji has no character after it for spacing to push away, so the right
            // margin absorbs the 3.5 instead.
            if (i == text.Length - 1)
            {
                // Nothing to pull against; the margin takes the shift.
                block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = emoji, FontSize = EmojiSize });
                block.Margin = new Thickness(block.Margin.Left, block.Margin.Top, block.Margin.Right + shift, block.Margin.Bottom);
            }
            else
            {
                block.Inlines.Add(new Microsoft.UI.Xaml.Documents.Run { Text = emoji, FontSize = EmojiSize, CharacterSpacing = Spacing(shift, EmojiSize) });
            }
        }

        // Writes whatever plain text follows the last emoji.
        Flush(false);
    }

    /// <summary>
    /// CharacterSpacing is in thousandths of an em, so pixels are divided by the font size. For
    /// example, Spacing(-1.5, 14) = round(-107.14) = -107.
    /// </summary>
    private static int Spacing(double points, double size) => (int)Math.Round(points / size * 1000);

    /// <summary>
    /// Draws an open, unfilled polyline through the points inside an unscaled 12x12 box. Its color
    /// is left to Refresh, which paints every recorded stroke.
    /// </summary>
    private Path Stroke(Point[] points)
    {
        var figure = new PathFigure { StartPoint = points[0], IsClosed = false, IsFilled = false };
        foreach (var point in points.Skip(1))
        {
            figure.Segments.Add(new LineSegment { Point = point });
        }

        var geometry = new PathGeometry();
        geometry.Figures.Add(figure);
        var path = new Path
        {
            Data = geometry,
            Width = 12,
            Height = 12,
            Stretch = Stretch.None,
            StrokeThickness = 1.0,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 1, 0, 0)
        };
        // The accessible name is the row's, not these glyphs'.
        AutomationProperties.SetAccessibilityView(path, AccessibilityView.Raw);
        // Recorded so Refresh can switch between the secondary and disabled colors.
        _strokes.Add(path);
        return path;
    }

    /// <summary>
    /// Centers the element vertically and left-aligns it within the icon column. Used for the
    /// swatch.
    /// </summary>
    private static FrameworkElement AtTheColumnsStart(FrameworkElement element)
    {
        element.VerticalAlignment = VerticalAlignment.Center;
        element.HorizontalAlignment = HorizontalAlignment.Left;
        return element;
    }

    /// <summary>
    /// Returns null when the item has no image, or when a swatch cannot be created. The caller then
    /// falls back to the item's icon.
    /// </summary>
    private static FrameworkElement? Picture(TaltenorMenuItem item)
    {
        switch (item.Image)
        {
            case TaltenorMenuImage.Swatch swatch:
                return FilterSwatch.Create(swatch.Stops) is { } filter ? AtTheColumnsStart(filter) : null;

            case TaltenorMenuImage.Named named:
                var name = named.Name;
                // The part after "attach." is parsed ignoring case. A name that does not parse
                // falls through to a packaged PNG with the full name.
                if (name.StartsWith("attach.", StringComparison.Ordinal)
                    && Enum.TryParse<AttachSourceTile.Source>(name.Substring("attach.".Length), ignoreCase: true, out var source))
                {
                    return AttachSourceTile.Create(source);
                }

                return new Image
                {
                    Width = IconSide,
                    Height = IconSide,
                    VerticalAlignment = VerticalAlignment.Center,
                    Source = new BitmapImage(new Uri("ms-appx:///Resources/MenuImages/" + name + ".png"))
                };

            case TaltenorMenuImage.WorkspaceMark mark:
                // Workspace marks come from a separate picker factory, keyed by name.
                return Taltenor.App.Windows.WorkspaceMark.Picker(mark.Name);

            default:
                return null;
        }
    }

    /// <summary>
    /// Also internal, so other menu views can reuse the pill. Its size, padding, radius and colors
    /// all come from the badge.
    /// </summary>
    internal static Border Badge(TaltenorMenuBadge badge)
    {
        // A tracked, upper-case label in a pill.
        var text = new TextBlock
        {
            Text = badge.Text.ToUpperInvariant(),
            FontFamily = TaltenorFont.Family,
            FontSize = badge.FontSize,
            FontWeight = TaltenorFont.Weight(700),
            CharacterSpacing = 40,
            Foreground = WebPaint.Brush(badge.Foreground),
            VerticalAlignment = VerticalAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            IsTextScaleFactorEnabled = false
        };
        // Hidden from the control view. For badged items, SpokenName already speaks the pill's
        // label.
        AutomationProperties.SetAccessibilityView(text, AccessibilityView.Raw);
        return new Border
        {
            Height = badge.Height,
            Padding = new Thickness(badge.PaddingX, 0, badge.PaddingX, 0),
            CornerRadius = new CornerRadius(badge.CornerRadius),
            Background = WebPaint.Brush(badge.Background),
            VerticalAlignment = VerticalAlignment.Center,
            Child = text
        };
    }

    /// <summary>HoverHighlight, FocusRing and the secondary text color of Menu.tsx.</summary>
    public void Refresh()
    {
        // Runs whenever local or menu-owned state changes. It creates new brushes each time rather
        // than caching them.
        var palette = _menu.Palette;
        var enabled = Item.IsEnabled;
        // Only keyboard focus, or focus forced by the menu, shows the ring. Pointer focus does
        // not.
        var focused = FocusState == FocusState.Keyboard || ReferenceEquals(_menu.ForcedFocus, Item);
        // Hover, keyboard focus, an open submenu for this item, or forced hover all highlight the
        // row. Disabled rows and headings never do.
        var highlighted = enabled && (_pointerOver || focused || ReferenceEquals(_menu.OpenSubmenu, Item) || ReferenceEquals(_menu.ForcedHover, Item))
            && Item is not TaltenorMenuItem.Heading;
        // The pressed color appears only while the row is also highlighted.
        _fill.Background = new SolidColorBrush(highlighted ? (_pressed ? palette.Pressed : palette.Hover) : Microsoft.UI.Colors.Transparent);
        _focusOuter.Visibility = _focusInner.Visibility = focused ? Visibility.Visible : Visibility.Collapsed;

        foreach (var text in _texts)
        {
            // Precedence is disabled, then heading, then secondary text, then destructive, then
            // normal text. A disabled destructive row therefore shows the disabled color.
            var secondary = Equals(text.Tag, "secondary");
            // Menu.tsx's `text-[var(--rm-role-danger-text)]` at rest, the
            // theme's own value rather than the hover fill's.
            var color = !enabled ? palette.Disabled
                : Item is TaltenorMenuItem.Heading ? palette.Tertiary
                : secondary ? palette.Secondary
                : Item.IsDestructive ? WebPaint.Fixed(DangerText.For(ReferenceEquals(palette, MenuPalette.Light)))
                : palette.Text;
            text.Foreground = new SolidColorBrush(color);
        }

        if (_icon is not null)
        {
            // Icons follow the title's rules, except that there is no heading or secondary case.
            _icon.Color = !enabled ? palette.Disabled : Item.IsDestructive
                ? WebPaint.Fixed(DangerText.For(ReferenceEquals(palette, MenuPalette.Light)))
                : palette.Text;
        }

        // One shared brush serves both the check and the chevron.
        var support = new SolidColorBrush(enabled ? palette.Secondary : palette.Disabled);
        foreach (var stroke in _strokes)
        {
            stroke.Stroke = support;
        }

        if (_check is not null)
        {
            // Rechecked on every refresh so a toggle shows its new state without rebuilding the
            // row.
            _check.Visibility = Item.IsOn == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Arrow keys, Home, End and Tab move focus through the owner, and Escape and Left close one
    /// level.
    /// </summary>
    protected override void OnKeyDown(KeyRoutedEventArgs e)
    {
        switch (e.Key)
        {
            case VirtualKey.Up: _menu.MoveFocus(this, -1); break;
            case VirtualKey.Down: _menu.MoveFocus(this, 1); break;
            // Home and End pass the extreme int values as their offsets.
            case VirtualKey.Home: _menu.MoveFocus(this, int.MinValue); break;
            case VirtualKey.End: _menu.MoveFocus(this, int.MaxValue); break;
            case VirtualKey.Escape: _menu.RequestClose(all: false); break;
            case VirtualKey.Left: _menu.RequestClose(all: false); break;
            // Tab steps like Down, and Shift+Tab steps like Up.
            case VirtualKey.Tab: _menu.MoveFocus(this, ShiftPressed() ? -1 : 1); break;
            // The when clause covers all three keys. Enter and Space choose any row, but Right
            // chooses only a submenu. On any other item, Right falls through to the default case.
            case VirtualKey.Right or VirtualKey.Enter or VirtualKey.Space when Item is TaltenorMenuItem.Submenu || e.Key != VirtualKey.Right:
                _menu.Choose(this); break;
            // Returns before setting Handled, so unhandled keys keep routing.
            default: base.OnKeyDown(e); return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Reads the Shift key's state on the current thread at the moment Tab is pressed.
    /// </summary>
    private static bool ShiftPressed() =>
        InputKeyboardSource.GetKeyStateForCurrentThread(VirtualKey.Shift).HasFlag(CoreVirtualKeyStates.Down);

    protected override AutomationPeer OnCreateAutomationPeer() => new MenuRowAutomationPeer(this);

    /// <summary>
    /// Exposes the row to UI Automation according to its item kind, routing each pattern to the
    /// same owner calls as pointer and keyboard input.
    /// </summary>
    private sealed class MenuRowAutomationPeer(MenuRow parent) : FrameworkElementAutomationPeer(parent), IInvokeProvider, IToggleProvider, IExpandCollapseProvider
    {
        /// <summary>
        /// Headings read as text, slider rows as sliders, and everything else as a menu item.
        /// </summary>
        protected override AutomationControlType GetAutomationControlTypeCore() => parent.Item switch
        {
            TaltenorMenuItem.Heading => AutomationControlType.Text,
            TaltenorMenuItem.SliderRow => AutomationControlType.Slider,
            _ => AutomationControlType.MenuItem
        };

        /// <summary>
        /// Reports the class name of the platform's own menu flyout item.
        /// </summary>
        protected override string GetClassNameCore() => "MenuFlyoutItem";

        protected override string GetNameCore() => AutomationProperties.GetName(parent);

        protected override bool IsEnabledCore() => parent.Item.IsEnabled;

        /// <summary>
        /// An empty string when the item has no shortcut.
        /// </summary>
        protected override string GetAcceleratorKeyCore() => parent.Item.Shortcut ?? "";

        /// <summary>
        /// Invoke is offered to plain, toggle and other leaf items, Toggle only to toggles, and
        /// ExpandCollapse only to submenus. Headings and sliders get only the base patterns.
        /// </summary>
        protected override object GetPatternCore(PatternInterface pattern) =>
            pattern switch
            {
                PatternInterface.Invoke when parent.Item is not (TaltenorMenuItem.Submenu or TaltenorMenuItem.Heading or TaltenorMenuItem.SliderRow) => this,
                PatternInterface.Toggle when parent.Item is TaltenorMenuItem.Toggle => this,
                PatternInterface.ExpandCollapse when parent.Item is TaltenorMenuItem.Submenu => this,
                _ => base.GetPatternCore(pattern)
            };

        /// <summary>
        /// Invoke checks IsEnabled before choosing, unlike the pointer handler, which relies on the
        /// owner.
        /// </summary>
        void IInvokeProvider.Invoke()
        {
            if (parent.Item.IsEnabled)
            {
                parent._menu.Choose(parent);
            }
        }

        ToggleState IToggleProvider.ToggleState => parent.Item.IsOn == true ? ToggleState.On : ToggleState.Off;

        /// <summary>
        /// Toggling is the same as invoking: the owner's Choose flips the state.
        /// </summary>
        void IToggleProvider.Toggle() => ((IInvokeProvider)this).Invoke();

        /// <summary>
        /// A submenu counts as expanded exactly when it is the one the menu reports as open.
        /// </summary>
        ExpandCollapseState IExpandCollapseProvider.ExpandCollapseState =>
            ReferenceEquals(parent._menu.OpenSubmenu, parent.Item) ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;

        /// <summary>
        /// Expanding a submenu is done by choosing it.
        /// </summary>
        void IExpandCollapseProvider.Expand() => parent._menu.Choose(parent);

        /// <summary>
        /// Closes one level, like Escape or Left.
        /// </summary>
        void IExpandCollapseProvider.Collapse() => parent._menu.RequestClose(all: false);
    }
}
