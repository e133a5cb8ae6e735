using static Taltenor.Core.DesignSystem.Tokens;
using System.Runtime.CompilerServices;
using Microsoft.UI.Xaml;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Windows;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;
using Taltenor.App.DesignSystem;

namespace Taltenor.App.Windows;

/// <summary>
/// WinUI reads of the shared `Floating` logic — the tiles, the chrome, the
/// top stack and the quick field.
///
/// Mirrors `Taltenor.Core.Windows.Floating.FloatingDockHooks`: Core holds the
/// model, this file builds the views.
/// </summary>
internal static class FloatingDockHooks
{
    // =====
    // Tiles
    // =====

    /// <summary>
    /// Whether the WinUI hooks are present; always true here.
    /// </summary>
    public static bool IsReady
    {
        get
        {
            // The getter always returns true.
            bool ready = false;
            ReportReady(ref ready);
            return ready;
        }
    }

    private static void ReportReady(ref bool ready) => ready = true;

    public static FrameworkElement Tile(FloatingDockContext context, FloatingTileItem item, double size)
    {
        FrameworkElement view = null;
        BuildTile(context, item, size, ref view);
        return view;
    }

    private static void BuildTile(
        FloatingDockContext context, FloatingTileItem item, double size, ref FrameworkElement view)
    {
        var locked = context.Session.IsFloatingLocked;
        FrameworkElement built;
        if (item is FloatingTileItem.Participant { Value: CallParticipant participant })
            built = FloatingParticipantCell.Make(context, participant, size, locked);
        else if (item is FloatingTileItem.ShareLink link)
            built = new ShareLinkBubble(link.Url, size, context.Localization);
        else if (item is FloatingTileItem.Share share)
            built = ShareBubbles.Make(context, share, size);
        else
            built = null;
        // An item kind with no view yields null, and the host shows a same-sized placeholder in
        // its place.
        view = built;
    }

    public static bool UpdateTile(
        FloatingDockContext context, FrameworkElement view, FloatingTileItem item, double size)
    {
        bool updated = false;
        UpdateTileCore(context, view, item, size, ref updated);
        return updated;
    }

    private static void UpdateTileCore(
        FloatingDockContext context, FrameworkElement view,
        FloatingTileItem item, double size, ref bool updated)
    {
        // A share fills its cell the way a wall does.
        if (item is FloatingTileItem.Share share)
        {
            // A share reports whatever ShareBubbles.Update returns; the participant checks below
            // never run for it.
            updated = ShareBubbles.Update(context, view, share);
            return;
        }

        // A participant cell updates in place while its name holds.
        if (item is not FloatingTileItem.Participant { Value: CallParticipant participant }
            || view is not FloatingParticipantCell cell
            || participant.DisplayName != cell.DisplayName)
            return;

        var locked = context.Session.IsFloatingLocked;
        ParticipantBubble.Update(cell.Tile, context.Session, participant, size,
            context.Localization, locked, true, context.OnSwitchToFullSize, null);
        // The pill is hidden while locked, matching the locked flag just passed to the tile.
        cell.Pill.Visibility = locked ? Visibility.Collapsed : Visibility.Visible;
        updated = true;
    }

    // =====
    // Chrome
    // =====

    // A native control that has to survive updates looks its instance up in an owner-keyed table rather than keeping a field —
    // FloatingDockView.cs stays platform-neutral and never names it.
    private static readonly ConditionalWeakTable<FloatingDockContext, FloatingChromeView> s_chrome = new();

    public static FrameworkElement Chrome(FloatingDockContext context, FloatingChrome chrome)
    {
        FrameworkElement view = null;
        BuildChrome(context, chrome, ref view);
        return view;
    }

    private static void BuildChrome(
        FloatingDockContext context, FloatingChrome chrome, ref FrameworkElement view)
    {
        // GetValue builds one chrome view per context and returns that same instance on every
        // later call, so the view's own state survives redraws. The table holds the context
        // weakly, so the view is released along with the context.
        var host = s_chrome.GetValue(context, c => new FloatingChromeView(c));
        host.Update(chrome);
        view = host;
    }

    // =====
    // Top stack
    // =====

    public static FrameworkElement TopStack(FloatingDockContext context, double layoutHeight, double width)
    {
        FrameworkElement view = null;
        BuildTopStack(context, layoutHeight, width, ref view);
        return view;
    }

    private static void BuildTopStack(
        FloatingDockContext context, double layoutHeight, double width,
        ref FrameworkElement view)
    {
        view = FloatingTopStack.For(context, layoutHeight, width);
    }

    // =====
    // The quick field
    // =====

    // Keyed to the context, like the chrome above. A field rebuilds when the context's QuickField no longer matches its
    // `Tag`, and is forgotten once that state closes.
    private static readonly ConditionalWeakTable<FloatingDockContext, FloatingQuickField> s_fields = new();

    public static FrameworkElement QuickField(
        FloatingDockContext context, Action onClose, Action<ChatHandOff> onHandOff)
    {
        FrameworkElement view = null;
        BuildQuickField(context, onClose, onHandOff, ref view);
        return view;
    }

    private static void BuildQuickField(
        FloatingDockContext context, Action onClose,
        Action<ChatHandOff> onHandOff, ref FrameworkElement view)
    {
        // Tag is typed object, so this is a reference comparison. A different QuickField state
        // object, even an equal one, gets a freshly built field.
        if (!s_fields.TryGetValue(context, out var shown)
            || shown.Tag != context.QuickField)
        {
            shown = new FloatingQuickField(context.Session, context.Localization, onClose, onHandOff, true) { Tag = context.QuickField };
            // AddOrUpdate replaces any field left by an earlier state for the same context.
            s_fields.AddOrUpdate(context, shown);

            // Forget the field once its state closes.
            var state = context.QuickField;
            if (state is not null)
            {
                // Property changes that arrive while the state is still open are ignored. The
                // first one seen with the state closed unhooks this handler and drops the field,
                // so the next open builds a new one.
                void Release(object sender, System.ComponentModel.PropertyChangedEventArgs args)
                {
                    if (state.IsOpen) return;
                    state.PropertyChanged -= Release;
                    s_fields.Remove(context);
                }
                state.PropertyChanged += Release;
            }
        }
        view = shown;
    }

    // ---- Reads of the shown surfaces ----

    /// <summary>The field a context's current peek put up, or null.</summary>
    internal static FloatingQuickField QuickFieldShown(FloatingDockContext context)
        => s_fields.TryGetValue(context, out var shown) ? shown : null;

    /// <summary>The chrome's instance, or null.</summary>
    internal static FloatingChromeView ChromeShown(FloatingDockContext context)
        => s_chrome.TryGetValue(context, out var shown) ? shown : null;
}
