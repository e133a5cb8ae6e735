using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Taltenor.Core;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Preferences;
using Taltenor.Core.Settings;
using Taltenor.Core.Windows.Events;
using Taltenor.Core.Windows.Island;
using Taltenor.Core.Windows;
using Windows.Foundation;

namespace Taltenor.App.Windows;

/// <summary>
/// Everything a floating chrome needs from the window above it. The chrome
/// reads and writes the portable models: the quick-field pill
/// (<see cref="Core.Windows.FloatingQuickFieldState"/>), the handoff band
/// queue
/// (<see cref="FloatingBandsState"/>), and the handoff island
/// (<see cref="IslandModel"/>).
/// </summary>
internal sealed class FloatingDockContext
{
    public FloatingDockContext(
        CallSession session, Localization localization, Action onLeave,
        FloatingQuickFieldState? quickField = null, FloatingBandsState? bands = null,
        IslandModel? snapshotIsland = null, EventsTrayModel? snapshotEventsTray = null)
    {
        Session = session;
        Localization = localization;
        OnLeave = onLeave;
        // QuickField and Bands may be null, and every reader in the host guards them with a null
        // check.
        QuickField = quickField;
        Bands = bands;
        // Without a snapshot, a floating island and an empty events tray are created here, so
        // Island and EventsTray are never null.
        Island = snapshotIsland ?? new IslandModel(IslandFront.Surface.Floating, null);
        EventsTray = snapshotEventsTray ?? new EventsTrayModel(null);
    }

    public CallSession Session { get; }
    public Core.Preferences.Localization Localization { get; }

    /// <summary>Leave — routed through the shared window's action.</summary>
    public Action OnLeave { get; }

    /// <summary>Share — routed through the shared window's share handling.</summary>
    public Action<string>? OnOpenShare { get; init; }

    /// <summary>Full size — switches the shared window back to the main stage.</summary>
    public Action? OnSwitchToFullSize { get; init; }

    /// <summary>Chat island — opens chat where it lives, anchored to the floating window.</summary>
    public Action? OnOpenChat { get; init; }

    /// <summary>Settings — opens the settings page at the given tab.</summary>
    public Action<SettingsTab>? OnOpenSettings { get; init; }

    /// <summary>Starts a native window drag from the handle rail.</summary>
    public Action<PointerRoutedEventArgs>? OnTileDrag { get; init; }

    /// <summary>Hands a typed message off to the floating chat composer.</summary>
    public Action<ChatHandOff>? OnChatHandOff { get; init; }

    /// <summary>The quick-field subset state, shared across comings and goings.</summary>
    public FloatingQuickFieldState? QuickField { get; }

    /// <summary>The band queue state, shared across comings and goings.</summary>
    public FloatingBandsState? Bands { get; }

    /// <summary>The handoff island's model, owned by the window controller.</summary>
    public IslandModel Island { get; }

    /// <summary>The event tray's model, owned by the window controller.</summary>
    public EventsTrayModel EventsTray { get; }

    /// <summary>Whether the control rail starts open rather than tucked out of view.</summary>
    public bool StartsRevealed { get; init; }

    /// <summary>A pre-picked poll option to show before vote state arrives.</summary>
    public int? PollChoice { get; init; }

    /// <summary>Whether the window is visible; checked before reposting.</summary>
    public Func<bool> IsShown { get; init; } = static () => true;

    /// <summary>
    /// The host reads this when sizing the events tray band. It stays zero until something sets it.
    /// </summary>
    public double TopStackHeight { get; set; }

    /// <summary>
    /// The host sets this on every sized redraw to the height left once the bands take their share.
    /// The events tray callbacks read it, so it stays zero until the first redraw with a nonzero
    /// size.
    /// </summary>
    public double LayoutHeight { get; internal set; }
}
