using System.Runtime.InteropServices;
using WindowsUIComposition = global::Windows.UI.Composition;

namespace Taltenor.App.Windows;

/// <summary>
/// The material's own window: a borderless, layered, click-through window that only carries the composition visuals and
/// follows the dock, directly below it in the z-order.
/// </summary>
internal sealed class DesktopMaterialWindow : IDisposable
{
    private const string ClassName = "TaltenorDockMaterial";

    private const uint WS_EX_TOPMOST = 0x00000008;
    private const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
    private const uint WM_MOUSEACTIVATE = 0x0021;
    private const nint MA_NOACTIVATE = 3;

    /// <summary>
    /// Kept in a static field so the delegate stays alive while the registered class holds its
    /// function pointer. Non-null also marks the class as registered.
    /// </summary>
    private static FloatingPanelNative.WndProc s_proc;

    public DesktopMaterialWindow()
    {
        // The class must be registered before CreateWindowExW looks up ClassName.
        EnsureClass();

        // A topmost popup that is never activated, draws nothing of its own and lets clicks pass through.
        Handle = FloatingPanelNative.CreateWindowExW(
            FloatingPanelNative.WS_EX_LAYERED
            | FloatingPanelNative.WS_EX_TRANSPARENT
            | FloatingPanelNative.WS_EX_TOOLWINDOW
            | FloatingPanelNative.WS_EX_NOACTIVATE
            | FloatingPanelNative.WS_EX_NOREDIRECTIONBITMAP
            | WS_EX_TOPMOST,
            ClassName,
            "Taltenor",
            FloatingPanelNative.WS_POPUP,
            0, 0, 1, 1,
            0, 0,
            FloatingPanelNative.GetModuleHandleW(null),
            0);
        if (Handle == 0)
        {
            throw new InvalidOperationException($"the material window was not created (error {Marshal.GetLastWin32Error()})");
        }

        // No non-client rendering, no rounded corners, no border and no transition animations.
        FloatingPanelNative.SetLayeredWindowAttributes(Handle, 0, 255, FloatingPanelNative.LWA_ALPHA);
        var nc = 1; // DWMNCRP_DISABLED
        FloatingPanelNative.DwmSetWindowAttribute(Handle, FloatingPanelNative.DWMWA_NCRENDERING_POLICY, ref nc, sizeof(int));
        var doNotRound = 1;
        // 1 asks DWM not to round the corners.
        FloatingPanelNative.DwmSetWindowAttribute(Handle, FloatingPanelNative.DWMWA_WINDOW_CORNER_PREFERENCE, ref doNotRound, sizeof(int));
        uint border = 0xFFFFFFFE; // DWMWA_COLOR_NONE
        // The uint is passed as 4 bytes, the same size as an int.
        FloatingPanelNative.DwmSetWindowAttribute(Handle, FloatingPanelNative.DWMWA_BORDER_COLOR, ref border, sizeof(int));
        var noTransitions = 1;
        FloatingPanelNative.DwmSetWindowAttribute(Handle, DWMWA_TRANSITIONS_FORCEDISABLED, ref noTransitions, sizeof(int));

        // Created last, once DWM attributes are set. topmost matches WS_EX_TOPMOST.
        Layer = new DesktopMaterialLayer(Handle, topmost: true);
    }

    public nint Handle { get; }
    public DesktopMaterialLayer Layer { get; }

    /// <summary>
    /// Put the whole window over the dock's rectangle, directly below the dock in the z-order, and show it. Called after
    /// every dock move.
    /// </summary>
    public void Follow(nint dock)
    {
        FloatingPanelNative.GetWindowRect(dock, out var area);
        // Passing the dock as the insert-after window places this one directly below it. Size
        // comes from the rect, so Left 100 and Right 500 give a width of 400.
        FloatingPanelNative.SetWindowPos(
            Handle,
            dock,
            area.Left,
            area.Top,
            area.Right - area.Left,
            area.Bottom - area.Top,
            FloatingPanelNative.SWP_NOACTIVATE | FloatingPanelNative.SWP_NOOWNERZORDER | FloatingPanelNative.SWP_SHOWWINDOW);
    }

    public void Hide() => FloatingPanelNative.ShowWindow(Handle, FloatingPanelNative.SW_HIDE);

    public void Dispose()
    {
        // The layer's target is bound to this handle, so it is released before the window is
        // destroyed.
        Layer.Dispose();
        FloatingPanelNative.DestroyWindow(Handle);
    }

    /// <summary>Registers the window class once. A click on the material window never activates it.</summary>
    private static void EnsureClass()
    {
        if (s_proc is not null)
        {
            return;
        }
        s_proc = static (hwnd, message, wParam, lParam) =>
        {
            // A click never activates this window.
            return message == WM_MOUSEACTIVATE
                ? MA_NOACTIVATE
                : FloatingPanelNative.DefWindowProcW(hwnd, message, wParam, lParam);
        };
        var windowClass = new FloatingPanelNative.WNDCLASSEX
        {
            cbSize = (uint)Marshal.SizeOf<FloatingPanelNative.WNDCLASSEX>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(s_proc),
            hInstance = FloatingPanelNative.GetModuleHandleW(null),
            lpszClassName = ClassName,
       };
        if (FloatingPanelNative.RegisterClassExW(ref windowClass) == 0)
        {
            throw new InvalidOperationException($"the material window class was not registered (error {Marshal.GetLastWin32Error()})");
        }
    }
}
