using System.ComponentModel;
using System.Diagnostics;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.UI;
using Microsoft.UI.Composition;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Hosting;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Content;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Windows;
using FloatingDockMetrics = Taltenor.Core.Windows.FloatingPanelController;

namespace Taltenor.App.Windows;

/// <summary>The floating dock: a borderless, always-on-top tool window that can be dragged and
/// resized, snaps to the nearest anchor, and fits its width to the call's tiles.</summary>
public sealed partial class FloatingPanelController : IDisposable
{
    private readonly DraggablePanel _panel;
    private readonly FloatingQuickFieldState _quickField = new();
    private readonly FloatingBandsState _bands = new();
    private readonly TaltenorDefaults _defaults;
    private readonly CallSession _session;
    private bool _isAutoFitting = true;     /*!< Until the dock is resized by hand, it tracks its content's width */
    private double? _autoFitTarget;         /*!< The width we animated to, so we know when a WM_SIZE is our own animation vs. the user's live resize. */
    private CGSize _lastKnownSize = DefaultSize;
    private bool _isApplyingFit;
    private bool _didSetWidthByHand;
    private bool _isEventsTrayOpen;

    public static CGSize DefaultSize => FloatingDockMetrics.DefaultSize;
    public static CGSize MinSize => FloatingDockMetrics.MinSize;
    public static CGSize MaxSize => FloatingDockMetrics.MaxSize;

    /// <summary>The session's participant and share counts, share path and lock as last seen, so
    /// that only a change to them re-fits the dock.</summary>
    private (int Participants, int Shares, string SharePath, bool Locked) _party;

    /// <summary>Builds the window and puts the session's tiles in it.</summary>
    /// <param name="session">The call the dock has a say in.</param>
    /// <param name="localization">The language the placeholder is written in.</param>
    /// <param name="onLeave">What the dock's leave button does.</param>
    public FloatingPanelController(
        CallSession session,
        Localization localization,
        Action onLeave,
        Action<string>? onOpenShare = null,
        Action? onSwitchToFullSize = null,
        Action? onOpenChat = null,
        Action<ChatHandOff>? onChatHandOff = null,
        TaltenorDefaults? defaults = null,
        Action<SettingsTab>? onOpenSettings = null,
        Action? onEscape = null)
    {
        // Without defaults, the anchor is read from and saved to the app's shared store.
        _defaults = defaults ?? Taltenor.Core.App.SharedDefaults.Store;
        _session = session;
        _panel = new DraggablePanel(DefaultSize);
        // Files dropped on the dock go to the session only while the dock is unlocked.
        _panel.InstallFileDrop(session);
        _panel.Content = FloatingDockHooks.IsReady
                             ? new FloatingDockHost(new FloatingDockContext(session,
                                                                            localization,
                                                                            onLeave,
                                                                            _quickField,
                                                                            _bands,
                                                                            null,
                                                                            null)
                                                    {
                                                        OnOpenShare = onOpenShare,
                                                        OnSwitchToFullSize = onSwitchToFullSize,
                                                        OnOpenChat = onOpenChat,
                                                        OnChatHandOff = onChatHandOff,
                                                        OnOpenSettings = onOpenSettings,
                                                        IsShown = () => _panel.IsVisible,
                                                        OnTileDrag = _panel.BeginWindowDrag
                                                    })
                             : new DockPlaceholderView(session, _quickField, _bands,
                                                       localization)
                               {
                                   Callbacks = new DockPlaceholderView.Actions(onLeave,
                                                                               onOpenShare,
                                                                               onSwitchToFullSize,
                                                                               onOpenChat,
                                                                               onChatHandOff)
                               };
        _panel.MinSize = MinSize;
        _panel.MaxSize = MaxSize;
        _panel.OnDragEnded = SnapToNearestAnchor;
        _quickField.OnOpenChange = SetQuickField;
        _bands.OnRequest = SetBand;
        _bands.OnEventsTrayOpenChange = SetEventsTray;
        _panel.OnResignKey = WindowDidResignKey;
        _panel.OnEscape = onEscape;
        _panel.OnResize = WindowDidResize;
        _panel.OnEndLiveResize = WindowDidEndLiveResize;
        // The panel starts with click-through off, so this only changes the window when the
        // session is already locked.
        ApplyLock();
        TrackParty();
        ObserveDisplayChanges();
    }

    /// <summary>Records the party as it stands and follows the session's changes to it.</summary>
    private void TrackParty()
    {
        // Because of the baseline taken here, a session change that leaves the party as it was
        // re-fits nothing.
        _party = Party();
        ((ObservableObject)_session).PropertyChanged += OnSessionChanged;
    }

    /// <summary>The participant and share counts, the share path and the lock, as they stand.</summary>
    private (int Participants, int Shares, string SharePath, bool Locked) Party() =>
        (_session.Participants.Count, _session.ScreenShares.Count, _session.SharePath,
         _session.IsFloatingLocked);

    /// <summary>Re-applies the lock and re-fits the dock when the party has changed; any other
    /// change of the session is ignored.</summary>
    private void OnSessionChanged(object? sender, PropertyChangedEventArgs args)
    {
        var party = Party();
        // Tuple equality compares each element, the share path by string value. A property change
        // outside these four is a no-op.
        if (party == _party) return;

        _party = party;
        ApplyLock();
        FitToParty();
    }

    /// <summary>Applies the session's lock to the window: a locked dock lets every click through
    /// to the window beneath and casts no shadow.</summary>
    private void ApplyLock()
    {
        var locked = _session.IsFloatingLocked;
        // The setter restyles the window and ends any drag, so it only runs when the lock actually
        // flips.
        if (_panel.IgnoresMouseEvents == locked) return;

        _panel.IgnoresMouseEvents = locked;
        _panel.CatchesEvents      = !locked;
        _panel.HasShadow          = !locked;
    }

    /// <summary>Fits the window to the width the grid wants for the current party, kept within
    /// the work area.</summary>
    /// <param name="animated">Whether to animate the width change.</param>
    private void FitToParty(bool animated = true)
    {
        // Skip the re-fit if the user has manually resized the dock — the grid will adjust within its own bounds, but the window stays where they put it.
        if (!_isAutoFitting || !_panel.IsVisible || _isApplyingFit)
        {
            return;
        }

        if (WantedWidth() is not double width)
        {
            return;
        }

        var screen = _panel.WorkArea;
        // The target is noted before the frame is worked out, so WindowDidResize can recognise a
        // WM_SIZE at this width as the fit's own.
        _autoFitTarget = width;

        if (FloatingDockMetrics.FitFrame(_panel.Frame, width, screen) is not CGRect target) return;

        // Set before the frame changes. SetWindowPos sends WM_SIZE to the window synchronously,
        // and without this WindowDidResize would re-fit from inside this fit.
        _isApplyingFit = true;

        if (!animated)
        {
            _panel.SetFrame(target);
            _isApplyingFit = false;
            // The next live resize measures its width change from the fitted size, not from the
            // size before the fit.
            _lastKnownSize = _panel.Frame.Size;
            return;
        }

        // The flag is cleared by this completion, or by WindowDidResize once the width comes
        // within two points of the target.
        _panel.Animate(target, 0.2, FloatingDockMetrics.FitCurve, "fit", () =>
            {
                _isApplyingFit = false;
                _lastKnownSize = _panel.Frame.Size;
            });
    }

    /// <summary>The width the grid wants at the dock's current height, within the work area.</summary>
    private double? WantedWidth()
    {
        // A null width leaves the dock as it is.
        return FloatingDockMetrics.WantedWidth(_session.FloatingTiles.Count,
                                               _bands.LayoutHeight(_panel.Frame.Height),
                                               _panel.WorkArea);
    }

    /// <summary>Moves the window back onto its work area if it has left it.</summary>
    private void KeepOnScreen()
    {
        // A hidden dock is not moved. Show brings it back onto the work area once it is visible.
        if (!_panel.IsVisible)
        {
            return;
        }

        if (FloatingDockMetrics.KeepOnScreen(_panel.Frame, _panel.WorkArea) is CGRect frame)
        {
            _panel.SetFrame(frame);
        }
    }

    private void ObserveDisplayChanges()
    {
        _panel.OnScreenChange = () =>
                                {
                                    // Back on the work area first, so the fit measures the frame
                                    // and work area of the new display.
                                    KeepOnScreen();
                                    FitToParty();
                                };
    }

    /// <summary>Shows the dock, at its remembered anchor if it was hidden.</summary>
    public void Show()
    {
        if (!_panel.IsVisible)
        {
            // Only a hidden dock jumps to its stored anchor. Showing one that is already visible
            // keeps it where it is.
            RestorePosition();
        }

        // Shown first, because KeepOnScreen and FitToParty both return early while the window is
        // hidden.
        _panel.OrderFrontRegardless();
        KeepOnScreen();
        // Re-fit in case the grid changed while hidden, so the dock comes back at the right width.
        FitToParty();
    }

    public void Hide()
    {
        _quickField.Close();
        _bands.RequestFold();

        SetBand(FloatingBands.Name.Knock, 0);        // Leave nothing held open for next time.
        SetBand(FloatingBands.Name.EventsTray, 0);

        // OrderOut finishes the band animation in flight before the window hides. It lands that
        // animation's frame and runs its completion.
        _panel.OrderOut();
    }

    private void SetQuickField(bool open)
    {
        // The quick field's band is 72 points tall when open.
        SetBand(FloatingBands.Name.QuickField, open ? 72 : 0);
        SetKeyboard(open);
    }

    /// <summary>Notes whether the events tray is open, and lets it take the keyboard while it is.</summary>
    /// <param name="open">Whether the tray is showing.</param>
    private void SetEventsTray(bool open)
    {
        _isEventsTrayOpen = open;
        SetKeyboard(open);
    }

    /// <summary>Lets the window take the keyboard while the quick field or the events tray is open,
    /// and hands the keyboard back once neither is.</summary>
    /// <param name="open">Whether the surface this is wired to has just opened.</param>
    private void SetKeyboard(bool open)
    {
        // The caller's own flag may not have changed yet, so open counts on its own. Closing one
        // surface keeps the keyboard while the other is still open.
        var wants = (_quickField.IsOpen || _isEventsTrayOpen) || open;
        // Set before MakeKey, because an activation while AllowsKey is false hands the keyboard
        // straight back.
        _panel.AllowsKey = wants;

        if (open)
        {
            _panel.MakeKey();
            return;
        }

        // The keyboard is only handed back if the dock holds it, so closing never pulls the
        // foreground from another app.
        if (!wants && _panel.IsKeyWindow)
        {
            _panel.ResignKey();
        }
    }

    /// <summary>Opens or closes one of the bands, growing or shrinking the window by the same
    /// height. The height ceiling rises before a growing animation starts, and is set once the
    /// animation lands.</summary>
    /// <param name="name">The band to move.</param>
    /// <param name="points">Where it should settle.</param>
    private void SetBand(FloatingBands.Name name, double points)
    {
        var before = _bands.State;
        var frame = _panel.Frame;
        var resize = FloatingBands.Apply(before, name, points, frame, _panel.WorkArea);
        // A request that leaves the bands as they are is neither recorded nor animated.
        if (resize.State == before) return;

        // Recorded with the window's height less the bands already applied, which is the height
        // the bands sit on.
        _bands.Record(resize.State, frame.Height - before.Applied);

        // A change of state with no change of height is recorded but moves nothing.
        if (resize.Delta == 0) return;

        var ceiling = FloatingDockMetrics.MaximumHeight(resize.State);
        // Raised before a growing animation, so the ceiling is never below the frames it draws. A
        // shrinking animation lowers the ceiling only in its completion.
        if (resize.Delta > 0)
        {
            _panel.MaxSize = _panel.MaxSize with { Height = ceiling };
        }

        // Keeps WindowDidResize from re-fitting the width while the band animation changes the
        // height.
        _isApplyingFit = true;
        _panel.Animate(resize.Frame, 0.2, FloatingDockMetrics.FitCurve, "band", () =>
            {
                _isApplyingFit = false;
                _lastKnownSize = _panel.Frame.Size;
                // A later band change may have replaced this state. Its own completion then sets
                // the ceiling, so this one leaves it alone.
                if (_bands.State.Applied == resize.State.Applied)
                {
                    _panel.MaxSize = _panel.MaxSize with { Height = ceiling };
                }
            });
    }

    /// <summary>Whether the dock is on screen.</summary>
    public bool IsVisible => _panel.IsVisible;

    /// <summary>The native window, so callers can ask whether it has the keyboard.</summary>
    internal nint Handle => _panel.Handle;

    /// <summary>What the dock's window is showing.</summary>
    internal UIElement? Content => _panel.Content;

    public void Dispose()
    {
        ((ObservableObject)_session).PropertyChanged -= OnSessionChanged;
        _panel.Dispose();
    }

    private void SnapToNearestAnchor()
    {
        var screen = _panel.WorkArea;
        var window = _panel.Frame;
        var anchor = SnapAnchors.Nearest(window, screen);
        var origin = SnapAnchors.Origin(anchor, screen, window.Size);

        // The origin moves and the size stays. The settle takes 0.32 seconds.
        _panel.Animate(new CGRect(origin, window.Size), 0.32, SnapAnchors.SettleCurve, "snap", null);
        // Saved as the animation starts, under the key RestorePosition reads.
        _defaults.Set("floatingDockAnchor", SnapAnchors.StoredName(anchor));
    }

    private void RestorePosition()
    {
        var anchor = SnapAnchors.FromStoredName(
            _defaults.GetString("floatingDockAnchor"));
        var window = _panel.Frame;
        // Only the origin is restored. The size stays what it is.
        _panel.SetFrame(new CGRect(SnapAnchors.Origin(anchor, _panel.WorkArea, window.Size), window.Size));
    }

    /// <summary>Closes the quick field when the keyboard goes elsewhere, unless it went to one of
    /// the app's menus.</summary>
    private void WindowDidResignKey(nint next)
    {
        // For a deactivation, next is the window being activated, and it can be 0.
        if (next != 0 && TaltenorMenuWindow.IsMenuWindow(next))
        {
            // Once the menu closes, take the keyboard back if the quick field is still open.
            void Closed()
            {
                // The handler removes itself, so it runs once for the menu close it was added for.
                TaltenorMenuWindow.AnyClosed -= Closed;
                // Deferred so the check sees the foreground as it stands after the menu has gone.
                // With no dispatcher queue on this thread, nothing is done.
                DispatcherQueue.GetForCurrentThread()?.TryEnqueue(() =>
                {
                    if (_quickField.IsOpen && _panel.IsVisible &&
                        !TaltenorMenuWindow.IsMenuWindow(FloatingPanelNative.GetForegroundWindow()))
                    {
                        _panel.MakeKey();
                    }
                });
            }
            TaltenorMenuWindow.AnyClosed -= Closed; // Deduping subscriptions, if a menu opens again
            TaltenorMenuWindow.AnyClosed += Closed;
            return;
        }
        // The quick field closes for any other window, including when next is 0.
        _quickField.Close();
    }

    /// <summary>Follows a size change: notes a width set by hand during a live resize, and
    /// otherwise re-fits the dock unless a fit of our own is under way.</summary>
    private void WindowDidResize()
    {
        // Read before it is overwritten, since the live-resize check compares against the previous
        // size.
        var oldSize = _lastKnownSize;
        var newSize = _panel.Frame.Size;

        _lastKnownSize = newSize;

        // The fit animation has reached the width it was heading for.
        if (_autoFitTarget is double target && Math.Abs(newSize.Width - target) <= 2.0)
        {
            _isApplyingFit = false;
        }

        // A live resize never re-fits. It only notes whether the width moved.
        if (_panel.InLiveResize)
        {
            // A height-only drag, or one that moves the width by two points or less, is not
            // counted as a width set by hand.
            if (Math.Abs(newSize.Width - oldSize.Width) > 2.0)
            {
                // The user is dragging the width by hand.
                _didSetWidthByHand = true;
            }
            return;
        }

        if (!_isApplyingFit)
        {
            // A size change that is neither a live resize nor our own fit, such as a DPI change,
            // is re-fitted at once without animation.
            FitToParty(animated: false);
        }
    }

    /// <summary>The live resize has ended: decides whether the dock goes on fitting its width to
    /// its content.</summary>
    private void WindowDidEndLiveResize()
    {
        // Decided from the finished frame, before the flag is cleared for the next resize.
        var isAtWantedWidth = FloatingDockMetrics.IsAtWantedWidth(_panel.Frame.Width, WantedWidth());
        _isAutoFitting = FloatingDockMetrics.IsAutoFittingAfterLiveResize(isAtWantedWidth, _isAutoFitting, _didSetWidthByHand);

        _didSetWidthByHand = false;
        _lastKnownSize = _panel.Frame.Size;

        // Does nothing if auto-fitting was just switched off.
        FitToParty();
    }

    /// <summary>What one frame animation did: its kind, its duration, the frames it went between,
    /// when it started and the frames it drew, in pixels.</summary>
    internal sealed class AnimationRecord(
        string              kind,
        double              duration,
        PixelRect           from,
        PixelRect           to)
    {
        public string Kind { get; } = kind;
        public double Duration { get; } = duration;
        public PixelRect From { get; } = from;
        public PixelRect To { get; } = to;

        /// <summary>When the animation started, in <see cref="Stopwatch"/> ticks.</summary>
        public long StartTimestamp { get; set; }

        /// <summary>The frames applied, with the time each was applied at.</summary>
        public List<(long Timestamp, PixelRect Frame)> Frames { get; } = [];
    }

    /// <summary>The native host for the dock: a borderless tool window that never takes the
    /// keyboard on a click, with a XAML island for its content.</summary>
    internal sealed partial class DraggablePanel : IDisposable
    {
        const string ClassName = "TaltenorFloatingDock";

        const uint WS_CLIPCHILDREN = 0x02000000;
        const uint SWP_SHOWWINDOW = 0x0040;
        const uint SWP_NOOWNERZORDER = 0x0200;

        /// <summary>
        /// Held in a static field so the delegate whose pointer is the class's window procedure is
        /// never collected while windows of the class exist.
        /// </summary>
        static FloatingPanelNative.WndProc? s_classProc;

        /// <summary>The card's shadow: black at a quarter of opacity, blurred with a sigma of eight
        /// points, four points below the card.</summary>
        public const double ShadowDensity = 0.25;
        public const double ShadowSigma = 8.0;
        public const double ShadowOffsetY = 4.0;
        /// <summary>The width of the resize strips along the window's edges.</summary>
        public const double EdgeInset = 4.0;

        readonly DesktopWindowXamlSource _source;
        readonly PanelRoot _root;
        nint _previousForeground; // the window to hand the keyboard back to

        Tracking? _tracking; // the drag or resize in flight, if there is one
        nint _monitor; // the monitor the window was last seen on
        bool _screenChangePending; // a monitor change seen mid-drag, held until the drag ends
        bool _ignoresMouseEvents;

        Animation? _animation;

        public DraggablePanel(CGSize size)
        {
            EnsureClass();
            // Created at 1 by 1 pixel at the origin, without WS_VISIBLE. The frame is set at the
            // end of the constructor, and nothing shows until OrderFrontRegardless.
            Handle = FloatingPanelNative.CreateWindowExW(
                           FloatingPanelNative.WS_EX_TOOLWINDOW         //!< kept off the taskbar and Alt+Tab
                           | FloatingPanelNative.WS_EX_NOACTIVATE       //!< the OS must not shift the key window
                           | FloatingPanelNative.WS_EX_TOPMOST          //!< stays above other windows
                           | FloatingPanelNative.WS_EX_NOREDIRECTIONBITMAP,
                           ClassName, // className
                           "Taltenor", // title
                           FloatingPanelNative.WS_POPUP |
                           WS_CLIPCHILDREN,
                           0, 0, 1, 1, // x, y, width,height
                           0, 0, // parent, menu
                           FloatingPanelNative.GetModuleHandleW(null), // instance
                           0);
            if (Handle == 0)
            {
                throw new InvalidOperationException(
                    $"the dock's window was not created (error {Marshal.GetLastWin32Error()})");
            }

            // Messages sent during CreateWindowExW arrive before this entry exists, so Dispatch
            // sends them to DefWindowProcW.
            s_panels[Handle] = this;

            // No system frame, shadow, corners, border or transitions: the card draws its own.
            const int DWMWA_NCRENDERING_POLICY = 2;
            var ncRenderingPolicy = 1;                          //!< DWMNCRP_DISABLED
            FloatingPanelNative.DwmSetWindowAttribute(
                Handle, DWMWA_NCRENDERING_POLICY,
                ref ncRenderingPolicy, sizeof(int));

            const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
            var cornerPreference = 1;                           //!< DWMWCP_DONOTROUND
            FloatingPanelNative.DwmSetWindowAttribute(
                Handle, DWMWA_WINDOW_CORNER_PREFERENCE,
                ref cornerPreference, sizeof(int));

            const int DWMWA_BORDER_COLOR = 34;
            const uint DWMWA_COLOR_NONE = 0xFFFFFFFE;
            var borderColor = DWMWA_COLOR_NONE;
            FloatingPanelNative.DwmSetWindowAttribute(
                Handle, DWMWA_BORDER_COLOR,
                ref borderColor, sizeof(int));

            const int DWMWA_TRANSITIONS_FORCEDISABLED = 3;
            var disableTransitions = 1;
            FloatingPanelNative.DwmSetWindowAttribute(
                Handle, DWMWA_TRANSITIONS_FORCEDISABLED,
                ref disableTransitions, sizeof(int));

            _source = new DesktopWindowXamlSource();
            // The island is bound to this window's id, so its content draws inside the dock.
            _source.Initialize(Win32Interop.GetWindowIdFromWindow(Handle));
            IslandFocus.ComesRound(_source);
            _root = new PanelRoot(this)
                    {
                        Background = s_eventCatchingBackground,
                    };
            _source.Content = _root;

            AppTheme.Track(_root);
            // Set to its real size with its bottom edge at y = 0, until Show restores its anchor.
            SetFrame(new CGRect(new CGPoint(0, -size.Height), size));
            FocusVisibilityWatcher.Watch(_root);
        }

        /// <summary>Lets files be dropped on the dock's card while the dock is unlocked.</summary>
        /// <param name="session">The session a drop goes to.</param>
        public void InstallFileDrop(CallSession session)
        {
            // The session is read at each drop, so the lock at drop time decides. Returning null
            // refuses the drop.
            FileDropContainerView.Install(_root, () => session.IsFloatingLocked ? null : session,
                              DropRegion.Floating);
        }

        /// <summary>The dock's native window.</summary>
        public nint Handle { get; }

        /// <summary>Fires when a drag of the window ends.</summary>
        public Action? OnDragEnded { get; set; }

        /// <summary>Fires when the window's client area has been resized.</summary>
        public Action? OnResize { get; set; }

        /// <summary>Fires once, after the user finishes a live resize.</summary>
        public Action? OnEndLiveResize { get; set; }

        /// <summary>Fires when the display, the work area or the window's monitor has changed.
        /// A monitor change seen during a drag is held until the drag ends.</summary>
        public Action? OnScreenChange { get; set; }

        /// <summary>Fires when Escape is pressed in the dock and nothing has handled it.</summary>
        public Action? OnEscape { get; set; }

        /// <summary>Fires when the window loses the keyboard, carrying the window that takes it.</summary>
        public Action<nint>? OnResignKey { get; set; }

        /// <summary>Whether the window may hold the keyboard. When false, an activation hands the
        /// keyboard straight back to the window that had it.</summary>
        public bool AllowsKey { get; set; }

        /// <summary>Whether a resize, rather than a move, is being tracked.</summary>
        public bool InLiveResize => _tracking is { HitTest: not FloatingPanelNative.HTCAPTION };

        /// <summary>The floor of what it will shrink to, in points.</summary>
        public CGSize MinSize { get; set; }
        /// <summary>The ceiling it will grow to, in points.</summary>
        public CGSize MaxSize { get; set; }

        /// <summary>What the window contains.</summary>
        public UIElement? Content
        {
            get => _root.Content;
            set => _root.Content = value;
        }

        public bool IsVisible => FloatingPanelNative.IsWindowVisible(Handle);

        /// <summary>Whether the window has the keyboard.</summary>
        public bool IsKeyWindow => FloatingPanelNative.GetForegroundWindow() == Handle;

        /// <summary>Pixels per point at the window's current monitor: <c>1</c> at 96 dpi, <c>1.5</c>
        /// at 144, and <c>1</c> when no DPI can be read.</summary>
        public double Scale
        {
            get
            {
                var dpi = FloatingPanelNative.GetDpiForWindow(Handle);
                return dpi > 0 ? dpi / 96.0 : 1;
            }
        }

        /// <summary>The window's frame, in points.</summary>
        public CGRect Frame => ScreenSpace.ToPoints(PixelFrame, Scale);

        /// <summary>The window's frame, in pixels.</summary>
        public PixelRect PixelFrame
        {
            get
            {
                FloatingPanelNative.GetWindowRect(Handle, out var rect);
                return new PixelRect(rect.Left, rect.Top, rect.Right, rect.Bottom);
            }
        }

        /// <summary>The usable area of the window's monitor, excluding the taskbar, in points.</summary>
        public CGRect WorkArea => ScreenSpace.ToPoints(PixelWorkArea, Scale);

        /// <summary><see cref="WorkArea"/>, in pixels.</summary>
        public PixelRect PixelWorkArea
        {
            get
            {
                // cbSize must hold the structure's size for GetMonitorInfoW to fill it.
                var info = new FloatingPanelNative.MONITORINFO { cbSize = (uint)Marshal.SizeOf<FloatingPanelNative.MONITORINFO>() };
                // MONITOR_DEFAULTTONEAREST always yields a monitor, even for a window that is off
                // every screen.
                FloatingPanelNative.GetMonitorInfoW(FloatingPanelNative.MonitorFromWindow(Handle, FloatingPanelNative.MONITOR_DEFAULTTONEAREST), ref info);
                return new PixelRect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Right, info.rcWork.Bottom);
            }
        }

        /// <summary>Whether mouse events pass through this window to the one beneath.</summary>
        public bool IgnoresMouseEvents
        {
            get => _ignoresMouseEvents;
            set
            {
                _ignoresMouseEvents = value;

                // WS_EX_TRANSPARENT makes the window invisible to hit-testing entirely.
                // WS_EX_LAYERED is required by Windows for WS_EX_TRANSPARENT to actually
                // work; we then make the alpha 255 (fully visible) so the flag has no
                // visual cost.
                const int LWA_ALPHA = 2;
                var ex = (uint)FloatingPanelNative.GetWindowLongPtr(Handle, FloatingPanelNative.GWL_EXSTYLE);
                ex = value
                         ? ex | FloatingPanelNative.WS_EX_TRANSPARENT | FloatingPanelNative.WS_EX_LAYERED
                         : ex & ~(uint)(FloatingPanelNative.WS_EX_TRANSPARENT | FloatingPanelNative.WS_EX_LAYERED);
                // The SWP_FRAMECHANGED below makes the new extended style take effect.
                FloatingPanelNative.SetWindowLongPtr(Handle, FloatingPanelNative.GWL_EXSTYLE, ex);
                if (value)
                {
                    FloatingPanelNative.SetLayeredWindowAttributes(Handle, 0, 255, LWA_ALPHA);
                }
                FloatingPanelNative.SetWindowPos(Handle, 0, 0, 0, 0, 0,
                                 FloatingPanelNative.SWP_NOMOVE | FloatingPanelNative.SWP_NOSIZE |
                                 FloatingPanelNative.SWP_NOZORDER | FloatingPanelNative.SWP_NOACTIVATE | FloatingPanelNative.SWP_FRAMECHANGED);

                // A drag in flight cannot go on once clicks pass through the window.
                if (value)
                {
                    // Passing false fires no drag-ended or resize-ended callback, but a held
                    // screen change still fires.
                    EndTracking(false);
                }

                // The strips are turned off so a locked dock offers no resize.
                _root.IsResizable = !value;
            }
        }

        /// <summary>Whether the root paints the transparent background that lets the gaps in the
        /// card take pointer input.</summary>
        public bool CatchesEvents
        {
            // With a null background, the gaps between the card's elements take no pointer input.
            set => _root.Background = value ? s_eventCatchingBackground : null;
        }

        /// <summary>Whether the card casts its shadow.</summary>
        public bool HasShadow
        {
            get => _root.HasShadow;
            set => _root.HasShadow = value;
        }

        /// <summary>Moves or sizes the frame, in points, converted to pixels before committing.</summary>
        public void SetFrame(CGRect frame) =>
            SetPixelFrame(ScreenSpace.ToPixels(frame, Scale));

        /// <summary>Moves or sizes the frame, in pixels, with no Z-order change and no activation.</summary>
        public void SetPixelFrame(PixelRect frame) =>
            FloatingPanelNative.SetWindowPos(Handle, 0, frame.Left, frame.Top, frame.Width, frame.Height,
                             FloatingPanelNative.SWP_NOZORDER | FloatingPanelNative.SWP_NOACTIVATE | SWP_NOOWNERZORDER);

        /// <summary>Shows the window on top of the others without activating it.</summary>
        public void OrderFrontRegardless()
        {
            const int SW_SHOWNOACTIVATE = 4;
            // ShowWindow alone keeps the window's place. The SetWindowPos then raises it to the
            // top of the topmost windows without activating it.
            FloatingPanelNative.ShowWindow(Handle, SW_SHOWNOACTIVATE);
            FloatingPanelNative.SetWindowPos(Handle, FloatingPanelNative.HWND_TOPMOST, 0, 0, 0, 0,
                             FloatingPanelNative.SWP_NOACTIVATE | FloatingPanelNative.SWP_NOMOVE | FloatingPanelNative.SWP_NOSIZE | SWP_SHOWWINDOW);
        }

        /// <summary>Hides the window, settling any animation in flight at its end.</summary>
        public void OrderOut()
        {
            // Finish lands the target and runs the completion, so no fit or band flag stays set
            // while the dock is hidden.
            _animation?.Finish();
            const int SW_HIDE = 0;
            FloatingPanelNative.ShowWindow(Handle, SW_HIDE);
        }

        /// <summary>Brings the window to the front and gives it the keyboard, remembering the window
        /// that had it.</summary>
        public void MakeKey()
        {
            var foreground = FloatingPanelNative.GetForegroundWindow();

            // Not recorded when the dock already has the keyboard, so ResignKey never hands the
            // keyboard back to the dock itself.
            if (foreground != Handle)
            {
                _previousForeground = foreground;
            }

            FloatingPanelNative.SetForegroundWindow(Handle);
            FocusIsland();
        }

        /// <summary>Returns the keyboard to the window that had it before <see cref="MakeKey"/>.</summary>
        public void ResignKey()
        {
            // Only a window that still exists and is visible gets the keyboard back. The
            // remembered window is forgotten either way.
            if (_previousForeground is
                    var previous and not 0 &&
                    FloatingPanelNative.IsWindow(previous) &&
                    FloatingPanelNative.IsWindowVisible(previous))
            {
                FloatingPanelNative.SetForegroundWindow(previous);
            }

            _previousForeground = 0;
        }

        private void FocusIsland()
        {
            // Give the XAML island's own window the focus, so its content takes key input.
            try
            {
                // Throws ObjectDisposedException once the source is disposed, and that is ignored
                // below.
                var islandHwnd = Win32Interop.GetWindowFromWindowId(_source.SiteBridge.WindowId);

                if (islandHwnd is not 0)
                {
                    FloatingPanelNative.SetFocus(islandHwnd);
                }
            }
            catch (ObjectDisposedException)
            { }
        }

        /// <summary>Animates the window to <paramref name="target"/>, in points, replacing any
        /// animation in flight.</summary>
        public void Animate(
            CGRect    target,
            double    duration,
            CubicCurve curve,
            string    kind,
            Action?   completion)
        {
            // Stop leaves the old animation where it is and never runs its completion. The new
            // animation starts from the pixel frame the old one left.
            _animation?.Stop(); // any in-flight frame animation finishes first
            _animation = new Animation(this, PixelFrame, target, duration, curve, kind, completion);
            _animation.Start();
        }

        public void Dispose()
        {
            // The animation comes off the render loop first. The handle leaves the map before
            // DestroyWindow, so the messages DestroyWindow sends go to DefWindowProcW.
            _animation?.Stop();
            _source.Dispose();
            s_panels.Remove(Handle);
            FloatingPanelNative.DestroyWindow(Handle);
        }

        /// <summary>Begins following a drag or resize.</summary>
        internal void BeginTracking(int hitTest)
        {
            _animation?.Stop(); // Catch the window where it is, not where the ease would have taken it.
            FloatingPanelNative.GetCursorPos(out var cursor);
            // The cursor and frame at the press. Every later step is measured from them, not from
            // the last step.
            _tracking = new Tracking(hitTest, cursor, PixelFrame);
        }

        /// <summary>Starts moving the whole window from a press on its content, such as a tile.</summary>
        internal void BeginWindowDrag(PointerRoutedEventArgs args) => _root.BeginDrag(FloatingPanelNative.HTCAPTION, args);

        /// <summary>Follows the pointer: by the distance it has come when moving, and by the same
        /// distance from the opposite corner when resizing. Everything lands in whole
        /// pixels, since the drawn window is whole pixels.</summary>
        internal void Track()
        {
            if (_tracking is not { } tracking) return;

            FloatingPanelNative.GetCursorPos(out var cursor);
            var dx = cursor.X - tracking.Cursor.X;
            var dy = cursor.Y - tracking.Cursor.Y;
            var origin = tracking.Frame;

            if (tracking.HitTest == FloatingPanelNative.HTCAPTION)
            {
                // A move keeps the width and height in pixels.
                SetPixelFrame(PixelRect.FromSize(origin.Left + dx, origin.Top + dy, origin.Width, origin.Height));
                return;
            }

            // Below the floor or above the ceiling, the edge in hand stops instead of
            // shrinking further or growing on.
            var scale = Scale;

            var minW = ScreenSpace.Pixels(MinSize.Width,  scale);
            var maxW = ScreenSpace.Pixels(MaxSize.Width,  scale);
            var minH = ScreenSpace.Pixels(MinSize.Height, scale);
            var maxH = ScreenSpace.Pixels(MaxSize.Height, scale);

            var left = origin.Left;
            var top = origin.Top;
            var right = origin.Right;
            var bottom = origin.Bottom;

            var moveLeft = tracking.HitTest is FloatingPanelNative.HTLEFT or FloatingPanelNative.HTTOPLEFT or FloatingPanelNative.HTBOTTOMLEFT;
            var moveRight = tracking.HitTest is FloatingPanelNative.HTRIGHT or FloatingPanelNative.HTTOPRIGHT or FloatingPanelNative.HTBOTTOMRIGHT;
            var moveTop = tracking.HitTest is FloatingPanelNative.HTTOP or FloatingPanelNative.HTTOPLEFT or FloatingPanelNative.HTTOPRIGHT;
            var moveBottom = tracking.HitTest is FloatingPanelNative.HTBOTTOM or FloatingPanelNative.HTBOTTOMLEFT or FloatingPanelNative.HTBOTTOMRIGHT;

            // The opposite edge stays put and the size is clamped. For example, width 400, floor
            // 300 and dx 150 give 250, clamped to 300, so left = right - 300. Math.Clamp throws if
            // the floor exceeds the ceiling, so MinSize must not exceed MaxSize.
            if (moveLeft) left = right - Math.Clamp(origin.Width - dx, minW, maxW);
            if (moveRight) right = left + Math.Clamp(origin.Width + dx, minW, maxW);
            if (moveTop) top = bottom - Math.Clamp(origin.Height - dy, minH, maxH);
            if (moveBottom) bottom = top + Math.Clamp(origin.Height + dy, minH, maxH);

            SetPixelFrame(new PixelRect(left, top, right, bottom));
        }

        /// <summary>Stops following. Reports the end of a move or a resize, and passes on a screen
        /// change that was held while it lasted.</summary>
        /// <param name="notify">Whether to tell the call the window has stopped moving. False when
        /// the drag ended because something else switched click-through on.</param>
        internal void EndTracking(bool notify = true)
        {
            if (_tracking is not { } tracking) return;

            // Cleared before the callbacks, so InLiveResize is false while they run. The fit they
            // trigger is then not counted as a width set by hand.
            _tracking = null;

            if (notify)
            {
                if (tracking.HitTest == FloatingPanelNative.HTCAPTION)
                {
                    OnDragEnded?.Invoke();
                }
                else
                {
                    OnEndLiveResize?.Invoke();
                }
            }

            if (_screenChangePending)
            {
                _screenChangePending = false;
                OnScreenChange?.Invoke();
            }
        }

        /// <summary>Reports that the window is now on another monitor, holding the report until a
        /// drag in flight ends.</summary>
        private void FollowMonitor()
        {
            var monitor = FloatingPanelNative.MonitorFromWindow(Handle, FloatingPanelNative.MONITOR_DEFAULTTONEAREST);
            if (monitor == _monitor) return;

            // _monitor is 0 only before the first reading.
            var first = _monitor == 0;
            _monitor = monitor;

            // The first reading, and any while hidden, only records the monitor.
            if (first || !IsVisible) return;

            if (_tracking is not null)
            {
                // Not reported mid drag: it goes when the drag ends.
                _screenChangePending = true;
                return;
            }

            OnScreenChange?.Invoke();
        }

        static void EnsureClass()
        {
            // Registered once per process. Every panel shares the class and its procedure.
            if (s_classProc is not null) return;

            s_classProc = Dispatch;
            var wc = new FloatingPanelNative.WNDCLASSEX
                     {
                         cbSize        = (uint)Marshal.SizeOf<FloatingPanelNative.WNDCLASSEX>(),
                         lpfnWndProc   = Marshal.GetFunctionPointerForDelegate(s_classProc),
                         hInstance     = FloatingPanelNative.GetModuleHandleW(null),
                         lpszClassName = ClassName,
                     };
            if (FloatingPanelNative.RegisterClassExW(ref wc) == 0)
            {
                throw new InvalidOperationException(
                    $"the dock's window class was not registered (error {Marshal.GetLastWin32Error()})");
            }
        }

        static nint Dispatch(nint hwnd, uint message, nint wParam, nint lParam)
        {
            // Windows not in the map, such as during creation or after disposal, get default
            // handling.
            return s_panels.TryGetValue(hwnd, out var panel)
                       ? panel.WindowProc(message, wParam, lParam)
                       : FloatingPanelNative.DefWindowProcW(hwnd, message, wParam, lParam);
        }

        nint WindowProc(uint message, nint wParam, nint lParam)
        {
            const uint WM_SIZE = 0x0005;
            const uint WM_ACTIVATE = 0x0006;
            const uint WM_SETFOCUS = 0x0007;
            const uint WM_PAINT = 0x000F;
            const uint WM_CLOSE = 0x0010;
            const uint WM_ERASEBKGND = 0x0014;
            const uint WM_SETTINGCHANGE = 0x001A;
            const uint WM_MOUSEACTIVATE = 0x0021;
            const uint WM_GETMINMAXINFO = 0x0024;
            const uint WM_WINDOWPOSCHANGED = 0x0047;
            const uint WM_DISPLAYCHANGE = 0x007E;
            const uint WM_POWERBROADCAST = 0x0218;
            const uint WM_DPICHANGED = 0x02E0;
            const nint SPI_SETWORKAREA = 47; // wParam of the WM_SETTINGCHANGE the taskbar sends when it's resized or autohidden
            const nint PBT_APMRESUMESUSPEND = 7;
            const nint PBT_APMRESUMEAUTOMATIC = 18;

            const nint WA_INACTIVE = 0;

            switch (message)
            {
                // A click never activates the dock. The keyboard only comes through MakeKey.
                case WM_MOUSEACTIVATE: return FloatingPanelNative.MA_NOACTIVATE;
                case WM_ACTIVATE:
                    // The low word of wParam is the activation state.
                    if ((wParam & 0xFFFF) == WA_INACTIVE)
                        OnResignKey?.Invoke(lParam);
                    else if (!AllowsKey)
                        ResignKey();
                    break;
                case WM_SETFOCUS: FocusIsland(); return 0;
                case WM_GETMINMAXINFO:
                    {
                        var info = Marshal.PtrToStructure<FloatingPanelNative.MINMAXINFO>(lParam);
                        var scale = Scale;
                        // The limits are in pixels at the current scale, so they keep MinSize and
                        // MaxSize in points across DPIs.
                        info.ptMinTrackSize = new FloatingPanelNative.POINT { X = ScreenSpace.Pixels(MinSize.Width,  scale), Y = ScreenSpace.Pixels(MinSize.Height, scale) };
                        info.ptMaxTrackSize = new FloatingPanelNative.POINT { X = ScreenSpace.Pixels(MaxSize.Width,  scale), Y = ScreenSpace.Pixels(MaxSize.Height, scale) };
                        Marshal.StructureToPtr(info, lParam, false);
                        return 0;
                    }
                case WM_SIZE:
                    {
                        // Keep the island filling the window's client area.
                        var width =(int)(lParam & 0xFFFF);            //!< LOWORD .. new client width
                        var height =(int)((lParam >> 16) & 0xFFFF);   //!< HIWORD .. new client height

                        try
                        {
                            // After disposal the island is gone. The break skips OnResize and
                            // leaves the message to DefWindowProcW.
                            _source.SiteBridge.MoveAndResize(new(0, 0, width, height));
                        }
                        catch (ObjectDisposedException)
                        { break; }

                        OnResize?.Invoke();
                        break;
                    }

                case WM_DPICHANGED:
                    {
                        // lParam is the frame Windows suggests at the new DPI. During a drag only its
                        // size is taken, and the drag goes on from where the window now is.
                        var suggested = Marshal.PtrToStructure<FloatingPanelNative.RECT>(lParam);
                        var size = (Width: suggested.Right - suggested.Left, Height: suggested.Bottom - suggested.Top);

                        if (_tracking is { } tracking)
                        {
                            FloatingPanelNative.GetCursorPos(out var cursor);
                            var frame = PixelFrame;
                            FloatingPanelNative.SetWindowPos(Handle, 0, frame.Left, frame.Top, size.Width, size.Height,
                                             FloatingPanelNative.SWP_NOZORDER | FloatingPanelNative.SWP_NOACTIVATE);
                            // The drag is rebased on the cursor and the resized frame. The next
                            // Track then measures from here rather than reapplying the distance
                            // already travelled at the old size.
                            _tracking = tracking with
                                        {
                                            Cursor = cursor,
                                            Frame = PixelRect.FromSize(frame.Left, frame.Top, size.Width, size.Height)
                                        };
                            // Nothing is reported now. The monitor change seen through
                            // WM_WINDOWPOSCHANGED is held until the drag ends.
                            return 0;
                        }

                        // When not dragging, the frame Windows suggests is taken whole.
                        FloatingPanelNative.SetWindowPos(Handle, 0, suggested.Left, suggested.Top, size.Width, size.Height,
                                         FloatingPanelNative.SWP_NOZORDER | FloatingPanelNative.SWP_NOACTIVATE);
                        OnScreenChange?.Invoke();
                        return 0;
                    }

                case WM_DISPLAYCHANGE: OnScreenChange?.Invoke(); break;

                case WM_WINDOWPOSCHANGED:
                    FollowMonitor();
                    break;

                case WM_SETTINGCHANGE:
                    if (wParam == SPI_SETWORKAREA) OnScreenChange?.Invoke();
                    break;

                // Waking from sleep can come back to a different display layout.
                case WM_POWERBROADCAST:
                    if (wParam == PBT_APMRESUMESUSPEND || wParam == PBT_APMRESUMEAUTOMATIC) OnScreenChange?.Invoke();
                    break;

                // The dock is closed by its owner, not by the system.
                case WM_CLOSE:
                    return 0;

                case WM_ERASEBKGND:
                    // Returning 1 reports the background as erased, so nothing paints under the
                    // island.
                    return 1;
                case WM_PAINT:
                    // Validated so WM_PAINT is not sent again. The island draws the content.
                    FloatingPanelNative.ValidateRect(Handle, 0);
                    return 0;
            }

            return FloatingPanelNative.DefWindowProcW(Handle, message, wParam, lParam);
        }

        /// <summary>
        /// Maps each handle to its panel for the shared window procedure.
        /// </summary>
        static readonly Dictionary<nint, DraggablePanel> s_panels = [];

        // Paints nothing, but lets the element it fills take pointer input.
        static readonly SolidColorBrush s_eventCatchingBackground = new(Colors.Transparent);

        /// <summary>A drag or resize in flight: the edge held, and the cursor and the frame, in pixels,
        /// that every following reading of the cursor is measured from.</summary>
        sealed record Tracking(int HitTest, FloatingPanelNative.POINT Cursor, PixelRect Frame);

        /// <summary>One animation of the window's frame between two rectangles.</summary>
        sealed partial class Animation
        {
            readonly DraggablePanel _panel;
            readonly CGRect         _to;
            readonly double         _duration;
            readonly CubicCurve     _curve;
            readonly Action?        _completion;
            readonly double         _scale;
            readonly CGRect         _from;

            long _start;
            bool _running;
            PixelRect _applied;

            public Animation(
                DraggablePanel panel,
                PixelRect      from,
                CGRect         target,
                double         duration,
                CubicCurve     curve,
                string         kind,
                Action?        completion)
            {
                _panel = panel;
                _to = target;
                _duration = duration;
                _curve = curve;
                _completion = completion;
                // The scale is fixed at the start, so every frame converts at the starting
                // monitor's scale even if the window crosses to another DPI.
                _scale = panel.Scale;
                _from = ScreenSpace.ToPoints(from, panel.Scale);
                _applied = from;
                Record = new AnimationRecord(kind, _duration, from, ScreenSpace.ToPixels(_to, panel.Scale));
            }

            /// <summary>What this animation did, for inspection.</summary>
            public AnimationRecord Record { get; }

            public void Start()
            {
                _start = Stopwatch.GetTimestamp();
                Record.StartTimestamp = _start;
                _running = true;
                CompositionTarget.Rendering += OnRendering;
                // Steps once at once, so a zero-duration animation lands and completes within
                // Start.
                Step();
            }

            public void Stop()
            {
                // Stopping twice is harmless. The handler is only removed once.
                if (!_running) return;

                _running = false;
                CompositionTarget.Rendering -= OnRendering;
            }

            /// <summary>Stops at once, lands on the target and runs the completion.</summary>
            public void Finish()
            {
                // Finish on an animation that is no longer running does nothing, so a completion
                // never runs twice.
                if (!_running) return;

                Stop();
                _panel.SetFrame(_to);
                _completion?.Invoke();
            }

            void OnRendering(object? sender, object? args)
            {
                Step();
            }
        }

        /// <summary>A strip along an edge or a corner of the window that starts a resize from it,
        /// showing the matching cursor.</summary>
        sealed class ResizeEdge : Grid
        {
            public ResizeEdge(int hitTest, HorizontalAlignment horizontal, VerticalAlignment vertical)
            {
                HitTest = hitTest;
                HorizontalAlignment=horizontal;
                VerticalAlignment = vertical;
                // A strip is EdgeInset thick across its edge and stretches along it. A corner is
                // EdgeInset square.
                if (horizontal != HorizontalAlignment.Stretch)
                {
                    Width = DraggablePanel.EdgeInset;
                }

                if (vertical != VerticalAlignment.Stretch)
                {
                    Height = DraggablePanel.EdgeInset;
                }
                // Only an element with a background takes pointer input.
                Background = DraggablePanel.s_eventCatchingBackground;
                // HTTOPRIGHT and HTBOTTOMLEFT take the default arm.
                ProtectedCursor = InputSystemCursor.Create(hitTest switch
                {
                    FloatingPanelNative.HTLEFT or FloatingPanelNative.HTRIGHT => InputSystemCursorShape.SizeWestEast,
                    FloatingPanelNative.HTTOP or FloatingPanelNative.HTBOTTOM => InputSystemCursorShape.SizeNorthSouth,
                    FloatingPanelNative.HTTOPLEFT or FloatingPanelNative.HTBOTTOMRIGHT => InputSystemCursorShape.SizeNorthwestSoutheast,
                    _ => InputSystemCursorShape.SizeNortheastSouthwest,
                });
            }
            public int HitTest { get; }
        }

        /// <summary>The dock's root: the content, the card's drop shadow beneath it, and the resize
        /// strips over its edges. Presses that nothing else handles move the window.</summary>
        sealed class PanelRoot : Grid
        {
            readonly DraggablePanel _panel;

            readonly Grid _shadowHost = new()
                                        {
                                            IsHitTestVisible = false
                                        };

            readonly ContentPresenter _content = new();
            readonly ResizeEdge[] _edges;

            const double BlurRadiusPerSigma = 3;

            bool   _hasShadow     = true; // whether the card casts its shadow
            /// <summary>
            /// 8 times 3 gives a blur radius of 24.
            /// </summary>
            double _blurRadius    = DraggablePanel.ShadowSigma * BlurRadiusPerSigma; // the composition blur radius: three sigmas

            SpriteVisual?                 _shadowSprite; // the sprite that draws the shadow: made once, and resized in steps rather than remade
            CompositionVisualSurface?     _surface; // the surface the shadow's mask is drawn from
            DropShadow?                   _dropShadow; // the shadow itself, kept so that its radius can be changed without rebuilding

            const double ShadowStep = 64;     // the step the surface grows in

            public PanelRoot(DraggablePanel panel)
            {
                _panel = panel;

                KeyDown += (_, args) =>
                           {
                               switch (args)
                                   {
                                       // Escape reaches OnEscape only if the content left it
                                       // unhandled, and only when OnEscape is set.
                                       case { Key: global::Windows.System.VirtualKey.Escape, Handled: false } when _panel.OnEscape is { } onEscape:
                                           args.Handled = true;
                                           onEscape();
                                           break;
                                   }
                           };
                // Shadow host first, so the content paints over its shadow.
                Children.Add(_shadowHost);
                Children.Add(_content);
                // Edges first, then the corners over them.
                _edges = new ResizeEdge[]
                         {
                             new(FloatingPanelNative.HTLEFT, HorizontalAlignment.Left, VerticalAlignment.Stretch),
                             new(FloatingPanelNative.HTRIGHT, HorizontalAlignment.Right, VerticalAlignment.Stretch),
                             new(FloatingPanelNative.HTTOP, HorizontalAlignment.Stretch, VerticalAlignment.Top),
                             new(FloatingPanelNative.HTBOTTOM, HorizontalAlignment.Stretch, VerticalAlignment.Bottom),
                             new(FloatingPanelNative.HTTOPLEFT, HorizontalAlignment.Left, VerticalAlignment.Top),
                             new(FloatingPanelNative.HTTOPRIGHT, HorizontalAlignment.Right, VerticalAlignment.Top),
                             new(FloatingPanelNative.HTBOTTOMLEFT, HorizontalAlignment.Left, VerticalAlignment.Bottom),
                             new(FloatingPanelNative.HTBOTTOMRIGHT, HorizontalAlignment.Right, VerticalAlignment.Bottom),
                         };
                foreach (var edge in _edges)
                {
                    edge.PointerPressed += (_, args) =>
                                           {
                                               if (!args.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

                                               // Marked handled so OnPressed does not start a move
                                               // on top of the resize.
                                               args.Handled = true;
                                               Begin(edge.HitTest, args);
                                           };
                    Children.Add(edge);
                }

                // Handled presses reach here too; OnPressed leaves them to whatever handled them.
                AddHandler(PointerPressedEvent, new PointerEventHandler(OnPressed),
                           handledEventsToo: true);

                // Does nothing when no drag or resize is tracked.
                PointerMoved += (_, _) => _panel.Track();

                PointerReleased += (_, args) =>
                                   {
                                       ReleasePointerCapture(args.Pointer);
                                       _panel.EndTracking();
                                   };
                // EndTracking runs at most once per drag. After the release, a capture loss finds
                // nothing tracked.
                PointerCaptureLost += (_, _) => _panel.EndTracking();
                // The shadow needs the content's composition visual, so it is built when the root
                // loads, and only once.
                Loaded += (_, _) => AttachShadow();
                SizeChanged += (_, _) => SizeShadow();
            }

            /// <summary>The dock's content.</summary>
            public UIElement? Content
            {
                get => _content.Content as UIElement;
                set => _content.Content = value;
            }

            /// <summary>Whether the resize strips take pointer input.</summary>
            public bool IsResizable
            {
                set
                {
                    foreach (var edge in _edges) edge.IsHitTestVisible = value;
                }
            }

            /// <summary>Whether the card casts its shadow. The sprite is kept and toggled rather than
            /// removed and rebuilt.</summary>
            public bool HasShadow
            {
                get => _hasShadow;
                set
                {
                    _hasShadow = value;
                    if (_shadowSprite is not null) _shadowSprite.IsVisible = value;
                }
            }

            void OnPressed(object sender, PointerRoutedEventArgs args)
            {
                if (args.Handled) return;

                if (!args.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;

                args.Handled = true;
                Begin(FloatingPanelNative.HTCAPTION, args);
            }

            /// <summary>Starts tracking a press as a move or a resize, capturing the pointer.</summary>
            public void BeginDrag(int hitTest, PointerRoutedEventArgs args) => Begin(hitTest, args);

            void Begin(int hitTest, PointerRoutedEventArgs args)
            {
                _panel.BeginTracking(hitTest);
                CapturePointer(args.Pointer);
            }

            void AttachShadow()
            {
                if (_shadowSprite is not null)
                    return;

                var card     = ElementCompositionPreview.GetElementVisual(_content);
                var compositor = card.Compositor;

                // The shadow takes its shape from a surface drawn from the content's own visual.
                var surface = compositor.CreateVisualSurface();
                surface.SourceVisual = card;

                var mask = compositor.CreateSurfaceBrush(surface);
                // None keeps the mask at the content's size when the sprite is larger.
                mask.Stretch = CompositionStretch.None;

                var shadow = compositor.CreateDropShadow();
                shadow.Mask       = mask;
                shadow.Color      = global::Windows.UI.Color.FromArgb(255, 0, 0, 0);
                shadow.Opacity    = (float)DraggablePanel.ShadowDensity;
                shadow.BlurRadius = (float)_blurRadius;
                shadow.Offset     = new Vector3(0, (float)DraggablePanel.ShadowOffsetY, 0);

                _shadowSprite = compositor.CreateSpriteVisual();
                _shadowSprite.Shadow    = shadow;
                // A HasShadow set before load is honoured here.
                _shadowSprite.IsVisible = _hasShadow;
                ElementCompositionPreview.SetElementChildVisual(_shadowHost, _shadowSprite);

                _surface    = surface;
                _dropShadow = shadow;
                SizeShadow();
            }

            // The surface only grows, in steps of ShadowStep, so that a window resized often does not
            // resize the surface every time.
            void SizeShadow()
            {
                if (_shadowSprite is null || _surface is null)
                    return;

                var needed = _surface.SourceSize;
                // For example, a SourceSize of 0 by 0 and a root of 330 by 200 give 384 by 256. A
                // later 370 by 250 changes nothing, and a width of 400 gives 448.
                if (ActualWidth <= needed.X && ActualHeight <= needed.Y)
                    return;

                var size = new Vector2(
                    (float)(Math.Ceiling(Math.Max(ActualWidth, needed.X) / ShadowStep) * ShadowStep),
                    (float)(Math.Ceiling(Math.Max(ActualHeight, needed.Y) / ShadowStep) * ShadowStep));

                _shadowSprite.Size = size;
                _surface.SourceSize = size;
            }

            public double ShadowBlurRadius
            {
                get => _blurRadius;
                set
                {
                    _blurRadius = value;
                    if (_dropShadow is not null) _dropShadow.BlurRadius = (float)value;
                }
            }
        }
    }
}
