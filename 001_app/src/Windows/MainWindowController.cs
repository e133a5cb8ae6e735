/*
 * Builds and manages the app's main top-level window: a grid hosts the root view with a custom
 * title bar above it, and the client area is sized in DPI-scaled pixels from sizes given in
 * points. The window has two modes, in call and out of call. Each mode has its own minimum size
 * and its own remembered frame, kept in points in the shared defaults store. SetInCall saves the
 * frame of the mode being left and applies the frame of the new one. While the root view reports a
 * sign-in height, the window is locked to a fixed width and that height, and mode changes wait
 * until sign-in ends. Closing the window only hides it, and Show brings it back to the foreground.
 */
using System.Runtime.InteropServices;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.App.Shortcuts;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DeepLink;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Preferences;
using Taltenor.Core.Presence;
using Taltenor.Core.Settings;
using Taltenor.Core.Windows;
using Taltenor.LiveKit;
using Windows.Foundation;
using Windows.Graphics;
using CoreMainWindow = Taltenor.Core.Windows.MainWindowController;
using WinUIWindow = Microsoft.UI.Xaml.Window;

namespace Taltenor.App.Windows;

/// <summary>
/// Only Call is read directly by the controller, to enable file drops during a call; the whole
/// record is handed on to RootView.
/// </summary>
public sealed record MainWindowModels(
    AuthSession Session,
    Localization Localization,
    LinkNotices LinkNotices,
    WorkspaceStore? Workspaces = null,
    PresenceController? Presence = null,
    PreferencesStore? Preferences = null,
    WorkspacesAPI? Api = null,
    CallSession? Call = null,
    CallRatingPrompt? Rating = null)
{
    /// <summary>
    /// Defaults to a fresh MainWindowActions, so callers may set only the callbacks they need.
    /// </summary>
    public MainWindowActions Actions { get; init; } = new();

    /// <summary>A new account-scope presence socket, for the no-workspace landing's join requests.</summary>
    public Func<PresenceSocket>? AccountSocket { get; init; }
}

/// <summary>
/// Every callback defaults to a no-op, so invoking one that was never supplied does nothing.
/// </summary>
public sealed class MainWindowActions
{
    public Action<Room> OpenRoom { get; init; } = _ => { };

    public Action StartInstantRoom { get; init; } = () => { };

    public Action OpenSettings { get; init; } = () => { };

    public Action<SettingsTab> OpenSettingsTab { get; init; } = _ => { };

    public Action SwitchToFloating { get; init; } = () => { };

    public Action LeaveCall { get; init; } = () => { };
}

public sealed class MainWindowController
{
    private readonly WinUIWindow _window;
    private readonly Grid _frame;
    /// <summary>
    /// Selects which mode's minimum size and remembered frame apply; it changes only through
    /// SetInCall.
    /// </summary>
    private bool _isInCall;
    /// <summary>
    /// True while the root view reports a sign-in height; while set, the window size is fixed and
    /// mode changes are recorded but not applied.
    /// </summary>
    private bool _isSignIn;

    /// <summary>
    /// Used by Scale to turn point sizes into physical pixels for this window's monitor.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern uint GetDpiForWindow(IntPtr window);

    /// <summary>
    /// Used by Show after Activate so the window is raised above other applications.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern bool SetForegroundWindow(IntPtr window);

    /// <summary>
    /// The root view is added before the title bar so that the title bar is drawn above it in the
    /// grid.
    /// </summary>
    public MainWindowController(MainWindowModels models)
    {
        Root = new RootView(models);
        _frame = new Grid { Background = WebPaint.Brush(Tokens.Colors.Bg) };
        _frame.Children.Add(Root);

        _window = new WinUIWindow { Content = _frame };
        AppIcon.Apply(_window);
        TitleBar = WindowFrame.Apply(_window, null, CaptionButtons.All, false);

        _frame.Children.Add(TitleBar);

        FocusVisibilityWatcher.Watch(Root);
        if (models.Call is { } call)
        {
            // The drop target resolves to the call session only while a call is active; at other
            // times it yields null.
            FileDropContainerView.Install(_frame, () =>
                call.IsInCall ? call : null, DropRegion.CallWindow);
        }

        // NoteBecameActive fires only on a change from deactivated to active, so the window's
        // first activation does not count.
        var wasDeactivated = false;
        _window.Activated += (_, args) =>
        {
            var active = args.WindowActivationState != WindowActivationState.Deactivated;
            if (wasDeactivated && active)
            {
                AppActivation.NoteBecameActive();
            }
            wasDeactivated = !active;
        };

        // Uses Close, which hides the window rather than ending the app.
        AppMenuKeyHandler.Attach(_frame, Close);

        var appWindow = _window.AppWindow;
        var scale = Scale(_window);
        var size = CoreMainWindow.OutOfCallSize;
        var minimum = CoreMainWindow.OutOfCallMinimumSize;
        // At startup the window always opens at the out-of-call default size; remembered frames
        // are applied only by ApplyMode.
        ResizeContent(appWindow, Pixels(size.Width, scale), Pixels(size.Height, scale));
        // The presenter's minimum covers the whole window, so the non-client border is added to
        // the content minimum; for example, 400 pt at scale 1.5 is 600 px, plus a 16 px border
        // gives 616 px.
        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            var window = appWindow.Size;
            var client = appWindow.ClientSize;
            presenter.PreferredMinimumWidth = Pixels(minimum.Width, scale)
                + (window.Width - client.Width);
            presenter.PreferredMinimumHeight = Pixels(minimum.Height, scale)
                + (window.Height - client.Height);
        }
        Centre(appWindow);
        // The root view reports a measured height while sign-in is shown and null when it leaves.
        Root.SignInHeightChanged += FitSignIn;

        // Closing hides rather than exiting.
        appWindow.Closing += (_, args) =>
        {
            // Cancelling the close keeps the window and its content alive for the next Show.
            args.Cancel = true;
            appWindow.Hide();
        };
    }

    public void Show()
    {
        _window.AppWindow.Show(true);
        // A minimized window would remain minimized after AppWindow.Show, so it is restored
        // explicitly.
        if (_window.AppWindow.Presenter is OverlappedPresenter presenter
            && presenter.State == OverlappedPresenterState.Minimized)
        {
            presenter.Restore();
        }
        _window.Activate();
        SetForegroundWindow(Microsoft.UI.Win32Interop.GetWindowFromWindowId(_window.AppWindow.Id));
    }

    public void SetInCall(bool inCall)
    {
        // Repeated calls with the same value change nothing, so no frame is overwritten.
        if (inCall == _isInCall)
        {
            return;
        }
        // While signing in the window holds the sign-in size, which is not remembered.
        if (!_isSignIn)
        {
            // Runs before _isInCall changes, so the frame is stored under the key of the mode
            // being left.
            Remember();
        }
        _isInCall = inCall;
        if (!_isSignIn)
        {
            // During sign-in the new mode is applied later, when FitSignIn receives null.
            ApplyMode();
        }
    }

    // The size is held in points, so the window keeps its place when it moves
    // between monitors at different scales.
    private void Remember()
    {
        var appWindow = _window.AppWindow;
        var scale = Scale(_window);
        var client = appWindow.ClientSize;
        // Example: a position of 300 px at scale 1.5 is stored as 200 pt.
        SharedDefaults.Store.Set(
            CoreMainWindow.FrameKey(_isInCall),
            new CGRect(appWindow.Position.X / scale, appWindow.Position.Y / scale,
                client.Width / scale, client.Height / scale));
    }

    private void ApplyMode()
    {
        var inCall = _isInCall;
        var appWindow = _window.AppWindow;
        var scale = Scale(_window);
        var store = SharedDefaults.Store;
        var client = appWindow.ClientSize;
        var minimum = CoreMainWindow.MinimumSize(inCall);

        if (appWindow.Presenter is OverlappedPresenter presenter)
        {
            var window = appWindow.Size;
            // Same border-inclusive minimum as in the constructor, now using this mode's minimum
            // size.
            presenter.PreferredMinimumWidth = Pixels(minimum.Width, scale)
                + (window.Width - client.Width);
            presenter.PreferredMinimumHeight = Pixels(minimum.Height, scale)
                + (window.Height - client.Height);
        }

        // Each mode keeps its own remembered frame; without one the mode's
        // default size is centred.
        if (store.Get<CGRect?>(CoreMainWindow.FrameKey(inCall)) is { } saved
            && CoreMainWindow.IsRestorable(saved, minimum))
        {
            // The saved frame is in points and is converted with the current monitor's scale.
            ResizeContent(appWindow, Pixels(saved.Width, scale), Pixels(saved.Height, scale));
            appWindow.Move(new PointInt32(
                Pixels(saved.X, scale), Pixels(saved.Y, scale)));
        }
        else
        {
            // Without a restorable frame, the mode's default size is centred on the window's
            // display.
            var size = inCall ? CoreMainWindow.InCallSize : CoreMainWindow.OutOfCallSize;
            ResizeContent(appWindow, Pixels(size.Width, scale), Pixels(size.Height, scale));
            Centre(appWindow);
        }
    }

    // The window takes the measured sign-in height; `null` leaves sign-in and
    // restores the frame of the current mode.
    private void FitSignIn(double? height)
    {
        var appWindow = _window.AppWindow;
        var presenter = appWindow.Presenter as OverlappedPresenter;

        // The null path acts only while in sign-in: it restores resizing and maximizing, then
        // reapplies the current mode's frame and minimum.
        if (height is not { } measured)
        {
            if (_isSignIn)
            {
                _isSignIn = false;
                if (presenter is not null)
                {
                    presenter.IsResizable = true;
                    presenter.IsMaximizable = true;
                }
                ApplyMode();
            }
            return;
        }

        // The frame is remembered only when entering sign-in, never on later height updates.
        var entering = !_isSignIn;
        if (entering)
        {
            // A maximized window is restored before its frame is remembered.
            if (presenter?.State == OverlappedPresenterState.Maximized)
            {
                presenter.Restore();
            }
            Remember();
            _isSignIn = true;
            if (presenter is not null)
            {
                presenter.IsResizable = false;
                presenter.IsMaximizable = false;
                // The mode's minimum is cleared so that the fixed sign-in size can be smaller than
                // it.
                presenter.PreferredMinimumWidth = null;
                presenter.PreferredMinimumHeight = null;
            }
        }

        var scale = Scale(_window);
        // The width is fixed at 448 pt; for example, at scale 1.25 it is 560 px.
        var size = new SizeInt32(Pixels(448, scale), Pixels(measured, scale));
        // Repeated reports of the same height cause no resize, while entering sign-in always
        // resizes and then centres.
        if (!entering && appWindow.ClientSize.Width == size.Width && appWindow.ClientSize.Height == size.Height)
        {
            return;
        }
        appWindow.ResizeClient(size);
        if (entering)
        {
            Centre(appWindow);
        }
    }

    public void Close()
    {
        // Behaves the same as closing through the caption button, so the window can be shown
        // again.
        _window.AppWindow.Hide();
    }

    public bool IsVisible => _window.AppWindow.IsVisible;

    public WinUIWindow Window => _window;

    public WindowTitleBar TitleBar { get; }

    internal RootView Root { get; }

    /// <summary>
    /// Builds a separate root view and title bar that are not attached to this controller's window.
    /// </summary>
    internal static FrameworkElement Content(MainWindowModels models) => new ContentView(models);

    // When the first resize misses the requested client size, the miss is
    // applied once more in the other direction.
    private static void ResizeContent(AppWindow appWindow, int width, int height)
    {
        appWindow.ResizeClient(new SizeInt32(width, height));
        var client = appWindow.ClientSize;
        // Example: a request for 800 px that yields 790 px is followed by a request for 810 px,
        // which corrects the shortfall.
        if (client.Width != width || client.Height != height)
        {
            appWindow.ResizeClient(new SizeInt32(
                2 * width - client.Width, 2 * height - client.Height));
        }
    }

    private static int Pixels(double points, double scale)
        => (int)Math.Round(points * scale, MidpointRounding.AwayFromZero);

    private static double Scale(WinUIWindow window)
    {
        var dpi = GetDpiForWindow(Microsoft.UI.Win32Interop.GetWindowFromWindowId(window.AppWindow.Id));
        // A DPI of 0 falls back to scale 1.0; a DPI of 144 gives 1.5.
        return dpi == 0u ? 1.0 : dpi / 96.0;
    }

    private static void Centre(AppWindow appWindow)
    {
        // Uses the work area of the display holding the window, falling back to the primary
        // display, so the taskbar is excluded.
        var display = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
        var work = display.WorkArea;
        var size = appWindow.Size;
        // The outer window size is centred, with integer division.
        appWindow.Move(new PointInt32(
            work.X + (work.Width - size.Width) / 2,
            work.Y + (work.Height - size.Height) / 2));
    }

    /// <summary>
    /// Same layout as the controller's frame: a background grid with the root view and a title bar
    /// on top.
    /// </summary>
    private sealed class ContentView : Grid
    {
        public ContentView(MainWindowModels models)
        {
            Background = WebPaint.Brush(Tokens.Colors.Bg);
            Children.Add(new RootView(models));
            Children.Add(new WindowTitleBar(null, false));
        }

        /// <summary>
        /// Supplies a custom automation peer for this grid.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer()
            => new ViewAutomationPeer(this, null);
    }
}
