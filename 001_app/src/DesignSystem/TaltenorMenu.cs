using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Microsoft.Windows.AppNotifications;
using Taltenor.App.Windows;
using Taltenor.Core;
using Taltenor.Core.DesignSystem;
using Windows.Graphics;
using InputKeyEventArgs = Microsoft.UI.Xaml.Input.KeyRoutedEventArgs;
using InputPointerEventArgs = Microsoft.UI.Xaml.Input.PointerRoutedEventArgs;
using Point = Windows.Foundation.Point;
using Size = Windows.Foundation.Size;
using Thickness = Microsoft.UI.Xaml.Thickness;
using VirtualKey = Windows.System.VirtualKey;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// The app's menu in its own popup windows: every level is a native window with a XAML island,
/// placed inside the work area of its screen; the keyboard moves through the rows, and a
/// submenu opens beside its row.
/// </summary>
public sealed class TaltenorMenuWindow
{
    /// <summary>The menus that are open: a change of theme closes them all.</summary>
    private static readonly HashSet<TaltenorMenuWindow> s_open = new();

    /// <summary>The blur radius of the menu's backdrop, in DIPs.</summary>
    public const double BoardBlur = 30; // the backdrop

    public const double HostBlur = 29.8; // the host content
    /// <summary>The window class, common to every menu.</summary>
    private const string ClassName = "TaltenorMenuWindow";

    private static FloatingPanelNative.WndProc? s_classProc;

    /// <summary>The theme of the menu being opened; every level takes it.</summary>
    private MenuTheme _theme;

    /// <summary>The open levels: the root first, then each submenu.</summary>
    private readonly List<Popup> _stack = [];
    /// <summary>
    /// This is the dispatcher queue of the thread that builds the menu; every deferred step runs
    /// there.
    /// </summary>
    private readonly DispatcherQueue _ui = DispatcherQueue.GetForCurrentThread();
    /// <summary>
    /// The theme handler is attached once per process and never removed.
    /// </summary>
    private static bool s_followsTheme;

    /// <summary>Each window to its popup: the shared window procedure finds its menu here.</summary>
    private static readonly Dictionary<nint, Popup> s_popups = new();

    /// <summary>The monitor at a point of the screen.</summary>
    [DllImport("user32.dll")]
    private static extern nint MonitorFromPoint(FloatingPanelNative.POINT point, uint flags);

    /// <summary>
    /// Once for all menus: a change of theme closes every open menu.
    /// </summary>
    private static void FollowTheme()
    {
        if (s_followsTheme)
            return;
        s_followsTheme = true;
        AppTheme.Changed += () =>
        {
            // This takes a copy, because CloseAll removes each menu from s_open during the loop.
            foreach (var open in s_open.ToList())
                open.CloseAll();
        };
    }

    public bool IsOpen => _stack.Count > 0;

    public event Action? Closed;

    /// <summary>The root level's window, or 0 when the menu is closed.</summary>
    public nint Handle => _stack.Count > 0 ? _stack[0].Handle : 0;

    /// <summary>The views of the open levels, root first.</summary>
    public IReadOnlyList<TaltenorMenuView> Views => _stack.Select(p => p.View).ToList();

    /// <summary>
    /// Open at a point of the screen: the menu lies above and to the left of it,
    /// kept inside the work area of that screen.
    /// </summary>
    public void Open(IReadOnlyList<TaltenorMenuItem> items, PointInt32 anchor, MenuTheme theme, bool fromKeyboard)
    {
        // Any earlier stack is closed first, so the root always lands at index 0. This keeps each
        // level's Level equal to its index in _stack.
        CloseAll();
        _theme = theme;
        var root = Push(items, 0);
        var work = WorkArea(anchor);
        var surface = root.SurfacePixels;
        var margin = root.MarginPixels;
        // The gap is 8 DIPs in device pixels; at 150% scale, round(12) = 12.
        var gap = (int)Math.Round(8 * root.Scale);
        // The anchor becomes the surface's bottom-right corner, first capped to the work area. The
        // top-left is then clamped back onto the work area, so a surface larger than the screen
        // keeps its top-left in view.
        var x = Math.Min(anchor.X, work.Right);
        var y = Math.Min(anchor.Y, work.Bottom - gap);
        var left = Math.Max(work.Left, x - surface.Width);
        var top = Math.Max(work.Top, y - surface.Height);
        root.Show(left - margin.Left, top - margin.Top, activate: true);
        if (fromKeyboard)
            root.View.FocusFirst();
        Taltenor.Core.App.Log.App(
            $"menu: opened at ({left}, {top}), in front: "
                + $"{FloatingPanelNative.GetForegroundWindow() == root.Handle}"
        );
    }

    /// <summary>
    /// Open below or above a rectangle of the screen, on the preferred edge; the other edge
    /// is taken when only that one has room.
    /// </summary>
    public void OpenFrom(
        IReadOnlyList<TaltenorMenuItem> items,
        int left,
        int top,
        int bottom,
        int gap,
        TaltenorMenuEdge edge,
        MenuTheme theme,
        bool fromKeyboard,
        double minimumWidth
    )
    {
        CloseAll();
        _theme = theme;
        var root = Push(items, 0, minimumWidth);
        var work = WorkArea(new PointInt32(left, bottom));
        var surface = root.SurfacePixels;
        var margin = root.MarginPixels;
        // The Math.Max keeps the clamp's upper bound no lower than its lower bound when the
        // surface is wider than the work area. Math.Clamp throws when max is below min.
        var x = Math.Clamp(left, work.Left, Math.Max(work.Left, work.Right - surface.Width));
        var below = bottom + gap;
        var above = top - gap - surface.Height;
        var preferred = edge == TaltenorMenuEdge.Below;
        // The side flips only when the preferred side overflows and the other side fits. When
        // neither fits, the preferred side stays and is clamped below.
        if (preferred && below + surface.Height > work.Bottom && above >= work.Top)
            preferred = false;
        else if (!preferred && above < work.Top && below + surface.Height <= work.Bottom)
            preferred = true;
        var y = Math.Clamp(preferred ? below : above, work.Top, Math.Max(work.Top, work.Bottom - surface.Height));
        root.Show(x - margin.Left, y - margin.Top, activate: true);
        if (fromKeyboard)
            root.View.FocusFirst();
    }

    /// <summary>Closes every level, submenus included; a closed menu raises nothing.</summary>
    public void CloseAll()
    {
        // A closed menu returns here, so Closed and AnyClosed fire once per open/close pair.
        if (_stack.Count == 0)
            return;
        while (_stack.Count > 0)
            Pop();
        s_open.Remove(this);
        Closed?.Invoke();
        AnyClosed?.Invoke();
    }

    /// <summary>An HWND of ours: the host looks at the foreground before reacting to the focus leaving.</summary>
    public static bool IsMenuWindow(nint hwnd) => s_popups.ContainsKey(hwnd);

    /// <summary>Raised whenever any menu closes.</summary>
    public static event Action? AnyClosed;

    /// <summary>
    /// One level more: its own window, its island and its view, wired to the menu's events.
    /// </summary>
    private Popup Push(IReadOnlyList<TaltenorMenuItem> items, int level, double minimumWidth = 96)
    {
        var popup = new Popup(this, new TaltenorMenuView(items, _theme, minimumWidth), level);
        _stack.Add(popup);
        FollowTheme();
        s_open.Add(this);
        var view = popup.View;
        // The action is queued and runs after CloseAll, on a later dispatcher turn. The level is
        // therefore not disposed inside its own view's event.
        view.Chosen += item => _ui.TryEnqueue(() =>
        {
            // Closed before the action runs.
            CloseAll();
            item.Action?.Invoke();
        });
        view.SubmenuRequested += (item, row, keyboard) => OpenSubmenu(popup, item, row, keyboard);
        // When the pointer moves onto a row without a submenu, every submenu above this level
        // closes.
        view.PointerMovedToPlainRow += () => _ui.TryEnqueue(() => CloseAbove(popup.Level));
        view.CloseRequested += all => _ui.TryEnqueue(() =>
        {
            // Levels reopened since the event was raised are not in the stack, so they are ignored
            // here.
            if (!_stack.Contains(popup))
                return; // a late event of a menu closed already
            if (all || popup.Level == 0)
                CloseAll();
            else
            {
                // This closes this level and everything above it, then gives the activation back
                // to the parent. The parent sits at index Level − 1 by the stack's index rule.
                CloseAbove(popup.Level - 1);
                _stack[popup.Level - 1].Activate();
            }
        });
        return popup;
    }

    /// <summary>
    /// The submenu of an item next to its row, at its right, or at its left when there is no
    /// more room; when that submenu is already open, only the keyboard moves into it.
    /// </summary>
    private void OpenSubmenu(Popup parent, TaltenorMenuItem item, FrameworkElement row, bool keyboard)
    {
        if (item.SubmenuItems is not { } items)
            return;
        // The child is open only when the item matches and a level exists above the parent.
        // Otherwise the item's submenu is rebuilt.
        if (ReferenceEquals(parent.View.OpenSubmenu, item) && _stack.Count > parent.Level + 1)
        {
            // already open: the keyboard moves into it, the pointer leaves it as it is
            if (keyboard)
            {
                _stack[parent.Level + 1].Activate();
                _stack[parent.Level + 1].View.FocusFirst();
            }

            return;
        }

        // Deeper levels go first, so the new popup's level equals its index.
        CloseAbove(parent.Level);
        parent.View.OpenSubmenu = item;
        var popup = Push(items, parent.Level + 1);
        var scale = parent.Scale;
        FloatingPanelNative.GetWindowRect(parent.Handle, out var rect);
        var surfaceLeft = rect.Left + parent.MarginPixels.Left;
        var surfaceRight = surfaceLeft + parent.SurfacePixels.Width;
        var rowTop = rect.Top + parent.MarginPixels.Top + (int)Math.Round(parent.View.RowTop(row) * scale);
        // The submenu starts 5 DIPs above its row and overlaps the parent by 2 DIPs. At scale 1.5
        // these are round(7.5) = 8 and 3 pixels.
        var top = rowTop - (int)Math.Round(5 * scale);
        var overlap = (int)Math.Round(2 * scale);
        var size = popup.SurfacePixels;
        var work = WorkArea(new PointInt32(surfaceLeft, rowTop));
        // Right of the menu when the submenu fits there, otherwise left of it.
        var x = surfaceRight + overlap + size.Width <= work.Right
            ? surfaceRight + overlap
            : surfaceLeft - overlap - size.Width;
        top = Math.Clamp(top, work.Top, Math.Max(work.Top, work.Bottom - size.Height));
        // A submenu opened by the pointer is shown without activation, so the parent keeps the
        // keyboard.
        popup.Show(x - popup.MarginPixels.Left, top - popup.MarginPixels.Top, keyboard);
        if (keyboard)
            popup.View.FocusFirst();
    }

    /// <summary>Closes every level above the given one and clears that level's open submenu.</summary>
    private void CloseAbove(int level)
    {
        // Levels are popped from the top, so no level is ever removed out of order.
        while (_stack.Count > level + 1)
            Pop();
        if (_stack.Count > level && _stack[level].View.OpenSubmenu != null)
            _stack[level].View.OpenSubmenu = null;
    }

    /// <summary>One level less; its window and island are disposed.</summary>
    private void Pop()
    {
        var popup = _stack[^1];
        _stack.RemoveAt(_stack.Count - 1);
        popup.Dispose();
    }

    /// <summary>
    /// A level lost the activation: unless the foreground stays within the menu's own windows,
    /// the menu closes.
    /// </summary>
    private void Deactivated(nint next)
    {
        // Another window of the stack keeps the menu open: a submenu, or focus going back to the root.
        if (_stack.Any(p => p.Handle == next))
            return;
        // The handle in WM_ACTIVATE can be 0 or not yet final. The foreground is read again on the
        // next turn before closing.
        _ui.TryEnqueue(() =>
        {
            var front = FloatingPanelNative.GetForegroundWindow();
            if (_stack.Any(p => p.Handle == front))
                return;
            Taltenor.Core.App.Log.App($"menu: closed, the foreground went to another window (0x{front:X})");
            CloseAll();
        });
    }

    /// <summary>The transparency effects of the theme, read from the system.</summary>
    public static bool TransparencyEffects
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"
            );
            // A missing key or value counts as transparency on; only an int 0 turns it off.
            return key?.GetValue("EnableTransparency") is not int value || value != 0;
        }
    }

    /// <summary>The screen's work area at a point: the menu does not come out under the taskbar or outside the monitor.</summary>
    private static FloatingPanelNative.RECT WorkArea(PointInt32 point)
    {
        var monitor = MonitorFromPoint(new FloatingPanelNative.POINT { X = point.X, Y = point.Y }, 2); // DEFAULTTONEAREST
        // GetMonitorInfoW needs cbSize set before the call. rcWork excludes the taskbar.
        var info = new FloatingPanelNative.MONITORINFO
        {
            cbSize = (uint)Marshal.SizeOf<FloatingPanelNative.MONITORINFO>(),
        };
        FloatingPanelNative.GetMonitorInfoW(monitor, ref info);
        return info.rcWork;
    }

    /// <summary>
    /// One level's window: a topmost tool popup hosting the view in a XAML island.
    /// </summary>
    private sealed class Popup : IDisposable
    {
        private readonly TaltenorMenuWindow _owner;
        private readonly DesktopWindowXamlSource _source;
        private readonly Grid _root;
        private readonly ContentControl _sink;
        private DesktopMaterialWindow? _material;

        public Popup(TaltenorMenuWindow owner, TaltenorMenuView view, int level)
        {
            _owner = owner;
            View = view;
            Level = level;
            EnsureClass();
            // The window starts as 1×1 at the origin. Show sets the real position and size.
            Handle = FloatingPanelNative.CreateWindowExW(
                0x00200088u, // WS_EX_NOREDIRECTIONBITMAP | WS_EX_TOOLWINDOW | WS_EX_TOPMOST
                ClassName,
                "Taltenor",
                0x82000000u, // WS_POPUP | WS_CLIPCHILDREN
                0,
                0,
                1,
                1,
                0,
                0,
                FloatingPanelNative.GetModuleHandleW(null),
                0
            );
            if (Handle == 0)
                throw new InvalidOperationException(
                    $"the menu's window was not created (error {Marshal.GetLastWin32Error()})"
                );
            // The window is registered only after creation, so messages sent while it was being
            // created went through the class procedure's DefWindowProcW fallback.
            s_popups[Handle] = this;
            // No DWM frame, no rounded corners, no border and no transitions:
            // the surface and its shadow are drawn by the island itself.
            int ncrp = 1;
            // Policy 1 is DWMNCRP_DISABLED, and corner preference 1 is DWMWCP_DONOTROUND.
            FloatingPanelNative.DwmSetWindowAttribute(Handle, 2 /* DWMWA_NCRENDERING_POLICY */, ref ncrp, Marshal.SizeOf(ncrp));
            int round = 1;
            FloatingPanelNative.DwmSetWindowAttribute(Handle, 33 /* DWMWA_WINDOW_CORNER_PREFERENCE */, ref round, Marshal.SizeOf(round));
            uint noBorderColor = 0xFFFFFFFE; // DWMWA_COLOR_NONE
            FloatingPanelNative.DwmSetWindowAttribute(Handle, 34 /* DWMWA_BORDER_COLOR */, ref noBorderColor, Marshal.SizeOf(noBorderColor));
            int transitionsForceDisabled = 1;
            FloatingPanelNative.DwmSetWindowAttribute(
                Handle,
                3 /* DWMWA_TRANSITIONS_FORCEDISABLED */,
                ref transitionsForceDisabled,
                Marshal.SizeOf(transitionsForceDisabled)
            );
            _source = new DesktopWindowXamlSource();
            _source.Initialize(Microsoft.UI.Win32Interop.GetWindowIdFromWindow(Handle));
            IslandFocus.ComesRound(_source);
            // The view's shadow margin: the window is that much larger than the surface.
            var shadow = TaltenorMenuView.ShadowMargin;
            // A transparent background, so a press around the surface hits the root and closes the menu.
            _root = new Grid { Background = new SolidColorBrush(Colors.Transparent) };
            // This zero-sized tab stop holds the focus while no row has it, so arrow keys, Home,
            // End and Escape still arrive. Left in the root level is left unhandled.
            _sink = new ContentControl { IsTabStop = true, UseSystemFocusVisuals = false, Width = 0, Height = 0 };
            _sink.KeyDown += (_, e) =>
            {
                if (e.Key == VirtualKey.Home || e.Key == VirtualKey.Down)
                    View.FocusFirst();
                else if (e.Key == VirtualKey.End || e.Key == VirtualKey.Up)
                    View.FocusLast();
                else if (e.Key == VirtualKey.Left && Level > 0 || e.Key == VirtualKey.Escape)
                    // Left in a submenu and Escape close the whole menu.
                    _owner._ui.TryEnqueue(_owner.CloseAll);
                else
                    return;
                e.Handled = true;
            };
            _root.Children.Add(_sink);
            view.Margin = shadow;
            _root.Children.Add(view);
            _root.PointerPressed += (_, e) =>
            {
                // A press on the view has the view's element as its source. Only the bare shadow
                // margin reports the root.
                if (ReferenceEquals(e.OriginalSource, _root))
                    _owner._ui.TryEnqueue(_owner.CloseAll);
            };
            _source.Content = _root;
            // 96 DPI is scale 1; 144 DPI gives 1.5.
            Scale = FloatingPanelNative.GetDpiForWindow(Handle) / 96.0;
            // The view is measured unconstrained, for its natural size including the shadow
            // margin. The surface is that size minus the margin, rounded up to whole pixels. For
            // example, 232 DIPs with 16 DIP margins at 1.5 gives ceil(200 × 1.5) = 300.
            view.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            var desired = view.DesiredSize;
            SurfacePixels = new(
                (int)Math.Ceiling((desired.Width - shadow.Left - shadow.Right) * Scale),
                (int)Math.Ceiling((desired.Height - shadow.Top - shadow.Bottom) * Scale)
            );
            MarginPixels = new FloatingPanelNative.RECT
            {
                Left = (int)Math.Round(shadow.Left * Scale),
                Top = (int)Math.Round(shadow.Top * Scale),
                Right = (int)Math.Round(shadow.Right * Scale),
                Bottom = (int)Math.Round(shadow.Bottom * Scale),
            };
            if (TransparencyEffects)
            {
                try
                {
                    _material = new DesktopMaterialWindow();
                    // The backdrop follows the view's size.
                    view.SizeChanged += (_, _) => Backdrop();
                }
                catch (Exception exception)
                {
                    // Without a backdrop the view gets an opaque fill.
                    Taltenor.Core.App.Log.App(
                        $"menu: no backdrop for the acrylic ({exception.Message}); the fill is opaque"
                    );
                    _material?.Dispose();
                    _material = null;
                }
            }
            if (_material is null)
                view.UseOpaqueFill();
        }

        /// <summary>The blurred backdrop under the view's surface, inside the shadow margin.</summary>
        private void Backdrop()
        {
            if (_material is null)
                return;
            var surface = View.SurfaceSize;
            if (surface.Width <= 0)
                return;
            // At scale 1 the board's 30 becomes sqrt(900 − 888.04) ≈ 3.46 for the backdrop. The
            // Math.Max keeps the square root from going NaN when the radius falls below HostBlur.
            var radius = BoardBlur * Scale;
            // Blurs add in squares: the host content already carries HostBlur,
            // the backdrop brings the rest up to the board's radius.
            var backdropBlur = Math.Sqrt(Math.Max(0, radius * radius - HostBlur * HostBlur));
            _material.Layer.Clear();
            _material.Layer.AddBlurredBackdrop(
                new System.Numerics.Vector2(MarginPixels.Left, MarginPixels.Top),
                new System.Numerics.Vector2((float)Math.Round(surface.Width * Scale), (float)Math.Round(surface.Height * Scale)),
                (float)(8 * Scale),
                (float)backdropBlur
            );
        }

        public nint Handle { get; }

        public TaltenorMenuView View { get; }

        public int Level { get; }

        public double Scale { get; }

        public SizeInt32 SurfacePixels { get; }

        public FloatingPanelNative.RECT MarginPixels { get; }

        public void Show(int x, int y, bool activate)
        {
            // The window is the surface plus the shadow margin on every side.
            var width = SurfacePixels.Width + MarginPixels.Left + MarginPixels.Right;
            var height = SurfacePixels.Height + MarginPixels.Top + MarginPixels.Bottom;
            FloatingPanelNative.SetWindowPos(
                Handle,
                FloatingPanelNative.HWND_TOPMOST,
                x,
                y,
                width,
                height,
                (uint)((activate ? 0 : FloatingPanelNative.SWP_NOACTIVATE) | FloatingPanelNative.SWP_SHOWWINDOW)
            );
            // The island is sized right away, so it does not wait for WM_SIZE to match the new
            // window.
            _source.SiteBridge.MoveAndResize(new RectInt32(0, 0, width, height));
            Backdrop();
            _material?.Follow(Handle);
            if (activate)
                Activate();
        }

        /// <summary>
        /// Brings the window to the foreground and gives the island's input site the keyboard
        /// focus; with no row focused, the focus sink takes it so the arrow keys have somewhere to go.
        /// </summary>
        public void Activate()
        {
            FloatingPanelNative.SetForegroundWindow(Handle);
            // Key events go to the focus of the input site, which is a child window.
            var site = Microsoft.UI.Win32Interop.GetWindowFromWindowId(_source.SiteBridge.WindowId);
            // The input site is a child window; without it the window keeps the focus itself.
            if (site != 0)
                FloatingPanelNative.SetFocus(site);
            if (View.FocusedRowName is null)
                _sink.Focus(FocusState.Programmatic);
        }

        public void Dispose()
        {
            // The window is unmapped before it is destroyed, so its last messages take the
            // DefWindowProcW path. The island is released while its window still exists.
            _material?.Dispose();
            s_popups.Remove(Handle);
            _source.Dispose();
            FloatingPanelNative.DestroyWindow(Handle);
        }

        private nint WindowProc(uint message, nint wParam, nint lParam)
        {
            switch (message)
            {
                // The window lost the activation: the menu decides whether to close.
                case FloatingPanelNative.WM_ACTIVATE:
                    // A low word of 0 is WA_INACTIVE; lParam is the window being activated,
                    // possibly 0.
                    if ((wParam & 0xFFFF) == 0)
                        _owner.Deactivated(lParam);
                    break;
                // The focus of this window goes on to the island's input site.
                case FloatingPanelNative.WM_SETFOCUS:
                    var site = Microsoft.UI.Win32Interop.GetWindowFromWindowId(_source.SiteBridge.WindowId);
                    if (site != 0)
                        FloatingPanelNative.SetFocus(site);
                    // The focus is handed on without DefWindowProcW.
                    return 0;
                case FloatingPanelNative.WM_SIZE:
                    // The low and high words of lParam are the new client width and height in
                    // pixels.
                    _source.SiteBridge.MoveAndResize(
                        new RectInt32(
                            0,
                            0,
                            (int)(lParam & 0xFFFF),
                            (int)((lParam >> 16) & 0xFFFF)
                        )
                    );
                    break;
            }
            return FloatingPanelNative.DefWindowProcW(Handle, message, wParam, lParam);
        }

        private static void EnsureClass()
        {
            // The class is registered once per process; a second RegisterClassExW of the same name
            // would fail.
            if (s_classProc is not null)
                return;
            // A single procedure serves every menu window and finds its popup by handle. The
            // static field keeps the delegate alive while Windows holds its function pointer.
            s_classProc = (hwnd, message, wParam, lParam) =>
                s_popups.TryGetValue(hwnd, out var menu)
                    ? menu.WindowProc(message, wParam, lParam)
                    : FloatingPanelNative.DefWindowProcW(hwnd, message, wParam, lParam);
            var wc = new FloatingPanelNative.WNDCLASSEX
            {
                cbSize = (uint)Marshal.SizeOf<FloatingPanelNative.WNDCLASSEX>(),
                lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_classProc),
                hInstance = FloatingPanelNative.GetModuleHandleW(null),
                lpszClassName = ClassName,
            };
            if (FloatingPanelNative.RegisterClassExW(ref wc) == 0)
                throw new InvalidOperationException(
                    $"the menu's window class was not registered (error {Marshal.GetLastWin32Error()})"
                );
        }
    }
}
