using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.App.Shortcuts;
using Taltenor.App.Windows;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Settings;
using Taltenor.Core.Preferences;
using Windows.Graphics;

namespace Taltenor.App.Settings;

/// <summary>
/// WindowsWindows.swift's SettingsWindowController on Windows: one window, shown from the tray,
/// opening on a tab; closing hides it rather than ending the app; a second invocation
/// brings the same window forward instead of stacking another (watcher.swift:245).
/// </summary>
internal sealed class SettingsWindowController
{
    /// <summary>The content rectangle `Settings/SettingsView.cs` renders at: 112px rail,
    /// 1px divider, 707px pane. The title bar is outside it, so
    /// the window's outer height is this plus the 32px bar (572 at 100%).</summary>
    public const double ContentWidth = 820;
    /// <summary>
    /// The outer height is 540 + 32 = 572 at 100%.
    /// </summary>
    public const double ContentHeight = 540;

    /// <summary>The minimum content rectangle; the title bar's 32px are
    /// added on top of it.</summary>
    public const double MinimumContentWidth = 720;
    public const double MinimumContentHeight = 520;
    private readonly Window _window;
    private readonly Grid _content;
    /// <summary>
    /// Owned by the controller and kept across hide and show, so a reopened window returns to the
    /// last pane unless Show names another.
    /// </summary>
    private readonly SettingsRoute _route = new(SettingsTab.Personal);

    public SettingsWindowController(Localization l, SettingsModels? models = null)
    {
        _content = new Grid();
        // Without models the window has a title bar and an empty body.
        if (models is not null)
        {
            _content.Children.Add(new SettingsView(models, _route));
            FocusVisibilityWatcher.Watch(_content);
        }

        // The frame covers the window (watcher.swift:2105): a 32px bar the title centres
        // over on the origin line, then the rail and the open pane beside it.
        var root = new Grid { Background = WebPaint.Brush(Tokens.Colors.Bg) };
        // The fixed 32 px row holds the title bar, which is added to row 0 below.
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(_content, 1);
        root.Children.Add(_content);
        _window = new Window { Content = root };
        AppIcon.Apply(_window);
        // The pane carries no File menu, and Settings is a window, not the tray —
        // Cmd+Win+W is its one command (accelerators.swift).
        AppMenuKeyHandler.Attach(root, () => _window.AppWindow.Hide());
        TitleBar = WindowFrame.Apply(
            _window, l["macApp.settingsWindow"], CaptionButtons.All, false);
        // The bar is added after the content with no row set, so it takes row 0.
        root.Children.Add(TitleBar);
        // At 96 dpi this asks for 820 x 572. At 144 dpi it asks for 1230 x 858, before the title
        // bar height comes off.
        WindowPlacement.SizeAndCentre(_window, ContentWidth,
            ContentHeight + 32);
        WindowPlacement.SetMinimumSize(_window, MinimumContentWidth,
            MinimumContentHeight + 32);
        // The activation MessageBus: Settings watches the window's active state and
        // refreshes when the app returns to the foreground (watcher.swift:251); every
        // activation but the Deactivated edge raises it.
        _window.Activated += (_, args) =>
        {
            // Both pointer and code activation raise it. A window without models raises nothing.
            if (args.WindowActivationState != WindowActivationState.Deactivated)
                models?.Activation.Raise();
        };
        _window.AppWindow.Closing += (_, args) =>
        {
            // The close is cancelled and the window hidden, so the window and its view survive for
            // the next Show.
            args.Cancel = true;
            _window.AppWindow.Hide();
        };
        // The header title in the frame: repaint it on a language change.
        LocalizationEnvironment.Follow(l, () =>
        {
            var title = l["macApp.settingsWindow"];
            _window.Title = title;
            if (TitleBar.Title is { } text) text.Text = title;
        });
    }

    /// <summary>The hosted window, for the callers that host a dialog over it.</summary>
    public Window Window => _window;

    /// <summary>The frame this window carries (the bar).</summary>
    public WindowTitleBar TitleBar { get; }

    /// <summary>
    /// Whether the window is currently visible — `false` while it is hidden in
    /// the tray (closing a window on Windows hides it rather than ending the app, the
    /// SettingsWindowController comment above). Reflects the <see cref="AppWindow"/> state,
    /// so the in-window <see cref="WebChat"/> can tell a live mirrored conversation from one
    /// nobody can see — its live chat timer refreshes only while this is `true`, the
    /// `SettingsWindowController.isVisible` the Swift tends for (watcher.swift:2343).
    /// </summary>
    public bool IsVisible => _window.AppWindow.IsVisible;

    /// <summary>Open where told, and bring the window forward (watcher.swift:611, 1498).
    /// Always on the pane the caller names: the handle is reused across openings,
    /// where the Swift `@State` reset with the view, and the tray's handle carried one chosen
    /// once at build.</summary>
    public void Show(SettingsTab? tab = null)
    {
        // With no tab named, the pane last shown stays.
        if (tab is { } target) _route.Tab = target;

        WindowPlacement.BringForward(_window);
    }
}

/// <summary>
/// WindowPlacement.swift for the Settings window: the frame Settings asked for
/// (watcher.swift:1486) plus Settings' own minimum-size behaviour.
/// </summary>
internal static class WindowPlacement
{
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(nint window);

    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(nint window);

    /// <summary>Size and centre the client area for a 96-dpi content size at this window's
    /// scale, on its display's work area (the primary display as the fallback).</summary>
    public static void SizeAndCentre(Window window, double width, double height)
    {
        var appWindow = window.AppWindow;
        var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(appWindow.Id);
        var dpi = GetDpiForWindow(hwnd);
        // A zero DPI means the handle gave no answer, so the size is treated as 96 dpi.
        var scale = dpi == 0 ? 1d : dpi / 96.0;
        // The title bar height is taken off the scaled height, because the requested height
        // already includes the 32 px bar.
        appWindow.ResizeClient(new SizeInt32(
            (int)Math.Round(width * scale, MidpointRounding.AwayFromZero),
            (int)Math.Round(height * scale, MidpointRounding.AwayFromZero) - appWindow.TitleBar.Height));
        // The outer size is read after the resize, so centring uses the new frame. Integer halves
        // can leave the window one pixel off centre.
        var work = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary).WorkArea;
        var size = appWindow.Size;
        appWindow.Move(new PointInt32(
            work.X + (work.Width - size.Width) / 2,
            work.Y + (work.Height - size.Height) / 2));
    }

    /// <summary>
    /// startup.swift:67's minimum content size: the presenter's preferred minimums are set
    /// in PHYSICAL pixels of the window's current DPI (the unit they are read back in), less
    /// the title bar's height and plus the frame around the client area. A fraction of a
    /// pixel rounds AWAY from zero. No-op on a presenter that takes no minimum
    /// (OverlappedPresenter is the one that carries them).
    /// </summary>
    public static void SetMinimumSize(Window window, double width, double height)
    {
        var appWindow = window.AppWindow;
        if (appWindow.Presenter is not OverlappedPresenter presenter) return;
        var hwnd = Microsoft.UI.Win32Interop.GetWindowFromWindowId(appWindow.Id);
        var dpi = GetDpiForWindow(hwnd);
        var scale = dpi == 0 ? 1d : dpi / 96.0;
        var outer = appWindow.Size;
        var client = appWindow.ClientSize;
        // The frame is outer width minus client width, so the minimum covers the whole window. At
        // 144 dpi a 720 minimum becomes 1080 plus the frame.
        presenter.PreferredMinimumWidth =
            (int)Math.Round(width * scale, MidpointRounding.AwayFromZero)
            + (outer.Width - client.Width);
        // For example 552 at 144 dpi becomes 828, less the title bar height, plus the frame's
        // vertical size.
        presenter.PreferredMinimumHeight =
            (int)Math.Round(height * scale, MidpointRounding.AwayFromZero)
            - appWindow.TitleBar.Height + (outer.Height - client.Height);
    }

    /// <summary>
    /// Bring the window forward and give it focus (watcher.swift:611), restoring it
    /// first if it was minimised.
    /// </summary>
    public static void BringForward(Window window)
    {
        // A minimised window is restored first, since Show alone leaves it minimised.
        if (window.AppWindow.Presenter is OverlappedPresenter presenter &&
            presenter.State == OverlappedPresenterState.Minimized)
            presenter.Restore();

        window.AppWindow.Show(activateWindow: true);
        window.Activate();
        // The foreground can come from a window in another process (tray, global
        // hotkey) that holds it, where showing the window claims only the taskbar
        // flash — so force activation.
        SetForegroundWindow(Microsoft.UI.Win32Interop.GetWindowFromWindowId(window.AppWindow.Id));
    }
}
