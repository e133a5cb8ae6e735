/*
 * Builds a popup menu as a Grid that layers a shadow image in a canvas beneath a bordered surface.
 * The surface's vertical stack holds one row control per item, or a one-pixel divider for each
 * separator. Rows call back into Choose, RowEntered, MoveFocus and RequestClose, which raise
 * events for the host rather than acting on the menu themselves. The shadow bitmap is re-rendered
 * whenever the control's size changes, and setting OpenSubmenu refreshes every row.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Taltenor.Core.DesignSystem;
using Windows.Foundation;
using Windows.UI;

namespace Taltenor.App.DesignSystem;

/// <summary>The exact rendered menu.
///
/// This is one control's complete output. Transparent surface padding and the shadow
/// source occupy XAML space but are drawn separately, so they are distinct from
/// <see cref="SurfaceRadius"/>, the stroke rectangle, and <see cref="ShadowMargin"/>.
/// </summary>
public sealed class TaltenorMenuView : Grid
{
    public const double SurfaceRadius = 8, ShadowOffsetY = 8, ShadowBlur = 16;
    public const double CheckColumn = 28, FontSize = 14, LineHeight = 19;

    private readonly Border _surface;
    private readonly StackPanel _rows;
    private readonly Image _shadow;
    /// <summary>
    /// Holds only the non-separator rows, in item order, so focus movement and refreshes never
    /// touch separators.
    /// </summary>
    private readonly List<MenuRow> _rowControls = [];
    private readonly MenuPalette _palette;
    private TaltenorMenuItem? _openSubmenu;

    public IReadOnlyList<TaltenorMenuItem> Items { get; }
    public event Action<TaltenorMenuItem>? Chosen;
    public event Action<TaltenorMenuItem, FrameworkElement, bool>? SubmenuRequested;
    public event Action<bool>? CloseRequested;
    public event Action? PointerMovedToPlainRow;

    public TaltenorMenuView(IReadOnlyList<TaltenorMenuItem> items, MenuTheme theme = MenuTheme.Dark,
        double minimumWidth = 96)
    {
        Items = items;
        _palette = MenuPalette.For(theme);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Top;
        RequestedTheme = theme == MenuTheme.Light ? ElementTheme.Light : ElementTheme.Dark;
        _shadow = new Image { Stretch = Stretch.Fill, IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top };
        // The canvas is added before the surface so the shadow draws underneath it. It is
        // positioned absolutely from the origin returned by BoxShadow.Render, and it ignores hit
        // testing so clicks pass through.
        Children.Add(new Canvas { IsHitTestVisible = false, Children = { _shadow } });
        _rows = new StackPanel { Orientation = Orientation.Vertical };
        _surface = new Border
        {
            CornerRadius = new CornerRadius(SurfaceRadius),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(_palette.Stroke),
            Background = new SolidColorBrush(_palette.Fill),
            BackgroundSizing = BackgroundSizing.OuterBorderEdge,
            Padding = new Thickness(0, 2, 0, 2),
            MinWidth = minimumWidth, Child = _rows,
        };
        Children.Add(_surface);
        // Raw view keeps this container itself out of the control and content automation views.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);
        // These flags are computed across all items and passed to every row, so check and icon
        // columns line up even on rows without a toggle or icon.
        bool hasChecks = items.Any(i => i is TaltenorMenuItem.Toggle);
        bool hasIcons = items.Any(i => i.Icon is not null || i.Image is not null);
        foreach (var item in items)
        {
            if (item is TaltenorMenuItem.Separator)
            {
                _rows.Children.Add(new Rectangle { Height = 1, Fill = new SolidColorBrush(_palette.Divider),
                    Margin = new Thickness(0, 1, 0, 1) });
                continue;
            }
            var row = new MenuRow(this, item, hasChecks, hasIcons);
            _rowControls.Add(row);
            _rows.Children.Add(row);
        }
        // Before the first layout pass the surface has zero size, so DrawShadow returns early
        // until real dimensions exist.
        SizeChanged += (_, _) => DrawShadow();
    }

    public TaltenorMenuItem? OpenSubmenu { get => _openSubmenu; set { _openSubmenu = value; foreach (var r in _rowControls) r.Refresh(); } }
    internal MenuPalette Palette => _palette;
    internal TaltenorMenuItem? ForcedHover { get; set; }
    internal TaltenorMenuItem? ForcedFocus { get; set; }
    internal void ShowStates() { foreach (var r in _rowControls) r.Refresh(); }

    public void UseOpaqueFill()
    {
        // Keeps the fill's RGB and forces full alpha. The dark fill's alpha of Byte(0.96) = 245
        // becomes 255.
        var c = _palette.Fill;
        _surface.Background = new SolidColorBrush(Color.FromArgb(255, c.R, c.G, c.B));
    }

    internal void ClearFillForCheck() => _surface.Background = new SolidColorBrush(Colors.Transparent);

    /// <summary>
    /// Returns the automation name of the first row whose focus state is anything but Unfocused, or
    /// null when no row has focus.
    /// </summary>
    public string? FocusedRowName => _rowControls.FirstOrDefault(r => r.FocusState != FocusState.Unfocused)
        is { } focused ? AutomationProperties.GetName(focused) : null;

    public void FocusFirst() => _rowControls.FirstOrDefault(r => r.CanFocus)?.Focus(FocusState.Keyboard);
    public void FocusLast() => _rowControls.LastOrDefault(r => r.CanFocus)?.Focus(FocusState.Keyboard);

    public Size SurfaceSize => new(_surface.ActualWidth, _surface.ActualHeight);

    /// <summary>
    /// Gives the row's top edge in the surface's coordinates, so it includes the surface's 1-pixel
    /// border and 2-pixel top padding.
    /// </summary>
    public double RowTop(FrameworkElement row) =>
        row.TransformToVisual(_surface).TransformPoint(new Point(0, 0)).Y;

    internal void Choose(MenuRow row)
    {
        if (row.Item is TaltenorMenuItem.Submenu submenu)
        {
            // The keyboard flag is true only when the submenu row currently holds keyboard focus.
            SubmenuRequested?.Invoke(row.Item, row, row.FocusState == FocusState.Keyboard);
        }
        else if (row.Item is not (TaltenorMenuItem.SliderRow or TaltenorMenuItem.Heading)
            && row.Item.IsEnabled && row.Item.Action is not null)
        {
            Chosen?.Invoke(row.Item);
        }
    }

    internal void RowEntered(MenuRow row)
    {
        // Pointer entry on a submenu row always requests the submenu with the keyboard flag false.
        if (row.Item is TaltenorMenuItem.Submenu)
            SubmenuRequested?.Invoke(row.Item, row, false);
        else
            PointerMovedToPlainRow?.Invoke();
    }

    internal void MoveFocus(MenuRow from, int step)
    {
        var rows = _rowControls.Where(r => r.CanFocus).ToList();
        if (rows.Count == 0) return;
        int index = rows.IndexOf(from);
        // MinValue jumps to the first focusable row and MaxValue to the last; other steps wrap
        // around. With 4 rows, index 3 and step 1, (3 + 1 + 4) % 4 = 0. If the source row is not
        // in the list, a forward step starts from −1 and lands on 0, while step −1 starts from 0
        // and gives (0 − 1 + 4) % 4 = 3, the last row.
        int target = step switch
        {
            int.MinValue => 0,
            int.MaxValue => rows.Count - 1,
            _ => ((index < 0 ? step > 0 ? -1 : 0 : index) + step + rows.Count) % rows.Count
        };
        rows[target].Focus(FocusState.Keyboard);
    }

    internal void RequestClose(bool all) => CloseRequested?.Invoke(all);

    private void DrawShadow()
    {
        // Falls back to a scale of 1 before the control is attached to a XamlRoot.
        double scale = XamlRoot?.RasterizationScale ?? 1;
        double width = _surface.ActualWidth, height = _surface.ActualHeight;
        if (width <= 0 || height <= 0) return;
        var image = BoxShadow.Render(width, height, cornerRadius: 8, offsetY: 8, blur: 8,
            rgba: _palette.Shadow, scale: scale, origin: out var origin);
        _shadow.Source = image;
        // Converts the bitmap's device pixels to layout units; for example, 300 pixels at a scale
        // of 1.5 gives 200.
        _shadow.Width = image.PixelWidth / scale;
        _shadow.Height = image.PixelHeight / scale;
        Canvas.SetLeft(_shadow, origin.X);
        Canvas.SetTop(_shadow, origin.Y);
    }

    /// <summary>
    /// Evaluates to 24 on the left and right, 16 at the top and 32 at the bottom.
    /// </summary>
    public static Thickness ShadowMargin => new(24, Math.Max(0, ShadowBlur), 24, 32);
    public static readonly FontFamily MenuFont = new("Segoe UI Variable Text");
}
