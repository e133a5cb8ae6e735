using System.Runtime.InteropServices;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Taltenor.App.Windows;
using Taltenor.Core.DesignSystem;
using Windows.Foundation;
using Windows.Graphics;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A face that opens the app's menu against one of its edges: a click or Enter opens the items the
/// caller lists at that moment, a second click closes them. The face paints itself from
/// <see cref="StateChanged"/> (hover, enabled, open).
/// </summary>
public sealed class TaltenorMenuButton : PlainButton
{
    private readonly Func<IReadOnlyList<TaltenorMenuItem>> _items;
    private readonly TaltenorMenuEdge _edge;
    private readonly TaltenorMenuWindow _menu = new();
    private bool _isOpen;

    public TaltenorMenuButton(FrameworkElement face, Func<IReadOnlyList<TaltenorMenuItem>> items, TaltenorMenuEdge edge, int radius)
    {
        _items = items;
        _edge = edge;
        var ring = new ContinuousRectangle();
        Content = new Grid { Children = { face, ring } };
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
        VerticalContentAlignment = VerticalAlignment.Stretch;
        _ = new FocusRing(this, ring, radius, Tokens.Colors.Accent);
        // The menu is told whether the click came from the keyboard. This is judged by the focus
        // state at the moment of the click.
        Click += (_, _) => Toggle(FocusState == FocusState.Keyboard);
        // A menu that closes by itself also clears the open state here. SetOpen ignores a value it
        // already holds, so being told twice raises no events twice.
        _menu.Closed += () => SetOpen(false);
    }

    /// <summary>Whether the menu is showing.</summary>
    public bool IsOpen => _isOpen;

    /// <summary>Raised when the menu opens (true) or closes (false).</summary>
    public event Action<bool>? OpenChanged;

    /// <summary>Raised whenever the face should repaint: hover, enabled or open changed.</summary>
    public event Action? StateChanged;

    /// <summary>Closes the menu if it is open.</summary>
    public void Close()
    {
        if (_menu.IsOpen) _menu.CloseAll();
        SetOpen(false);
    }

    protected override void OnStateChanged(bool animate) => StateChanged?.Invoke();

    private void Toggle(bool fromKeyboard)
    {
        if (_isOpen) { Close(); return; }
        // Without a XamlRoot the button has no place on the screen, so nothing opens.
        if (ScreenBox() is not var (left, top, bottom)) return;
        // The items are asked for at each open, so the list reflects the state at that moment.
        var items = _items();
        if (items.Count == 0) return;
        double scale = XamlRoot?.RasterizationScale ?? 1;
        // The 4px gap is in device pixels. At a scale of 1.5 it becomes 6.
        _menu.OpenFrom(items, left, top, bottom, (int)Math.Round(4 * scale), _edge,
            SystemAppearance.MenuTheme, fromKeyboard, ActualWidth);
        // The open state is read back from the menu rather than assumed, so an open that showed
        // nothing leaves the button closed.
        SetOpen(_menu.IsOpen);
    }

    private void SetOpen(bool open)
    {
        if (_isOpen == open) return;
        _isOpen = open;
        OpenChanged?.Invoke(open);
        StateChanged?.Invoke();
    }

    /// <summary>The button's left, top and bottom edges on the screen, in pixels.</summary>
    private (int Left, int Top, int Bottom)? ScreenBox()
    {
        if (XamlRoot is not { } root) return null;
        double scale = root.RasterizationScale;
        nint hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(root.ContentIslandEnvironment.AppWindowId);
        // When AccessibleFrame is set, the menu aligns to it. Otherwise it aligns to the whole
        // button.
        var frame = AccessibleFrame ?? new Rect(0, 0, ActualWidth, ActualHeight);
        Point topLeft = TransformToVisual(null).TransformPoint(new Point(frame.X, frame.Y));
        // TransformToVisual(null) gives DIPs within the window content. Multiplying by the scale
        // gives client pixels, which ClientToScreen then turns into screen pixels.
        var a = new FloatingPanelNative.POINT { X = (int)Math.Round(topLeft.X * scale), Y = (int)Math.Round(topLeft.Y * scale) };
        // The bottom point shares the left edge; only its Y differs.
        var b = new FloatingPanelNative.POINT { X = a.X, Y = (int)Math.Round((topLeft.Y + frame.Height) * scale) };
        ClientToScreen(hwnd, ref a);
        ClientToScreen(hwnd, ref b);
        return (a.X, a.Y, b.Y);
    }

    [DllImport("user32.dll")]
    private static extern bool ClientToScreen(nint hwnd, ref FloatingPanelNative.POINT point);
}
