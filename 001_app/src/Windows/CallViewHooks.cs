using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using static Taltenor.Core.Windows.CallView;
using Taltenor.Core.Windows.Events;
using Windows.Foundation;
using Colors = Taltenor.Core.DesignSystem.Tokens.Colors;

namespace Taltenor.App.Windows;

/// <summary>
/// WinUI reads of the shared `CallView` logic.
///
/// Mirrors `Taltenor.Core.Windows.CallView.CallViewHooks`: the decision lives
/// in Core (`FieldPager`), and this file maps it onto native surfaces. Anything
/// that has to reach Windows APIs lives here rather than in Core.
/// </summary>
internal static partial class CallViewHooks
{
    /// <summary>
    /// Gap between the pager pill and the bottom of the field. The pill is bottom-aligned, so this
    /// is the only thing that lifts it.
    /// </summary>
    public const double FieldPagerBottom = 92;

    /// <summary>
    /// Whether each arrow is enabled comes from Core's FieldPager for this page and item count. The
    /// back and forward actions pass through unchanged, so paging itself stays with the caller.
    /// </summary>
    public static FrameworkElement FieldPager(
        CallViewContext context, int page, int items,
        Action back, Action forward)
    {
        return new PagerPill(context.Localization,
            Taltenor.Core.Windows.CallView.FieldPager.CanGoBack(page),
            Taltenor.Core.Windows.CallView.FieldPager.CanGoForward(page, items),
            back, forward)
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(0, 0, 0, FieldPagerBottom),
        };
    }

    // ---- Cells in the field ----

    public static FrameworkElement FieldCell(
        CallViewContext context, BubbleFieldItem item, double size)
    {
        if (item is BubbleFieldItem.Participant { Value: CallParticipant participant })
            return WithPill(context, participant, size);
        if (item is BubbleFieldItem.ShareLink link)
            return new ShareLinkBubble(link.Url, size, context.Localization);
        if (item is BubbleFieldItem.Share share)
            return ShareBubbles.Make(context, share, size);
        // Any other item kind gets no cell, so callers must handle null.
        return null;
    }

    /// <summary>
    /// True means the existing view was refreshed in place. False tells the caller to build a new
    /// cell with FieldCell.
    /// </summary>
    public static bool UpdateFieldCell(
        CallViewContext context, FrameworkElement view,
        BubbleFieldItem item, double size)
    {
        // Shares are checked before the ParticipantCell cast, because a share view is not a
        // ParticipantCell.
        if (item is BubbleFieldItem.Share share)
            return ShareBubbles.Update(context, view, share);
        if (view is not ParticipantCell cell)
            return false;
        // Reuse needs the same id and the same display name. The pill slot was built with the name
        // and is not refreshed below, so a renamed participant gets a fresh cell.
        if (item is not BubbleFieldItem.Participant { Value: CallParticipant participant }
            || participant.Id != cell.Id || participant.DisplayName != cell.DisplayName)
            return false;

        // Only the tile is refreshed here. The message pill beside it keeps what it was built
        // with.
        ParticipantBubble.Update(cell.Tile, context.Session, participant, size,
            context.Localization, false, false, null, null);
        return true;
    }

    // ---- The dock ----

    public static FrameworkElement Dock(CallViewContext context) => new CallDock(context);

    // ---- The floating live button + the native recording dot ----

    public static FrameworkElement RecordingLiveButton(
        CallSession session, Localization l, double size,
        RecordingIslandSide side, int maximumPeople, Action onRaise)
        => new RecordingLiveButton(session, l, size, side, maximumPeople, onRaise);

    // ---- The reconnecting HUD ----

    public static FrameworkElement ReconnectingBanner(Localization l, bool isRejoining)
        => new ReconnectingBanner(l, isRejoining);

    // ---- A prompt button's native blur bar ----

    public static FrameworkElement RecordingPromptBar(
        CallSession session, Localization l, RecordingPrompt prompt,
        bool compact, string holder, Action onDialogRaised)
        => new RecordingPromptBar(session, l, prompt, compact, holder, onDialogRaised);

    // ---- The screen-share stage ----

    public static FrameworkElement ScreenShareStage(CallViewContext context)
        => new ScreenShareStageView(context);

    // ---- The overlay cards ----

    public static WebModal RemoveParticipantModal(
        CallViewContext context, ParticipantMenuModel pending)
        => Windows.RemoveParticipantModal.Make(context, pending);

    public static WebModal RecordingDialog(CallViewContext context)
        => Windows.RecordingDialog.Make(context);

    public static WebModal RecordingBlockedModal(CallViewContext context, RecordingBlock block)
        => Windows.RecordingBlockedModal.Make(context, block);

    public static WebModal RecordingConsentModal(CallViewContext context, string workspaceName)
        => Windows.RecordingConsentModal.Make(context, workspaceName);

    // ---- The waiting view and the island ----

    public static FrameworkElement WaitingView(Localization l, WaitingInputs inputs)
        => new WaitingView(l, inputs);

    public static FrameworkElement Island(CallViewContext context)
        => new IslandView(context.Island, context.Session, context.Localization, true,
            null, false, null, context.Snapshot.PollChoice, null, null, true);

    public static FrameworkElement EventsButton(
        CallSession session, Localization l, EventsTrayModel model,
        EventsTrayPlacement placement, Action<string> onOpenInIsland)
        => new EventsButton(session, l, model, placement, onOpenInIsland);

    public static FrameworkElement UploadChip(
        CallSession session, Localization l,
        FileUploadCoordinator.PendingUpload upload)
        => new FloatingUploadChip(upload, session, l);

    // ---- The chat sheets ----

    public static FrameworkElement ChatSheet(CallViewContext context)
    {
        // Returns whatever BuildChatSheet assigns through the ref. It stays null if nothing is
        // assigned.
        FrameworkElement view = null;
        BuildChatSheet(context, ref view);
        return view;
    }

    public static FrameworkElement ChatSheetBehind(CallViewContext context)
    {
        // Sync once it's actually in the tree. The first pass can land before
        // Loaded has fired — CallWindow updates the grid, then CallView
        // re-inflates the overlay — so an empty catch-up read here left the
        // pill reverse-sliding a sheet that had already opened, at the same
        // time the new one eased forward.
        var behind = new ChatSheetBehind(context.Session, context.Localization,
            context.Chat.IsOpen, context.Chat.Model);
        var chat = context.Chat;
        // Loaded can fire again without an Unloaded in between, and this flag stops the handler
        // from being added twice.
        var attached = false;
        void SyncTo(CallChat c) => behind.IsOn = c.IsOpen;
        behind.Loaded += (_, _) =>
        {
            if (!attached)
            {
                attached = true;
                chat.PropertyChanged += OnChatChanged;
            }
            // Writes only on a mismatch, so a sheet already in the right state does not animate
            // again.
            if (behind.IsOn != chat.IsOpen)
                SyncTo(chat);
        };
        behind.Unloaded += (_, _) =>
        {
            // Cleared so that the next Loaded subscribes again after the view is re-parented.
            attached = false;
            // Drops the handler so a detached sheet is no longer driven by the chat. Removing a
            // handler that was never added does nothing.
            chat.PropertyChanged -= OnChatChanged;
        };
        return behind;
        // Both conversions of this local function compare equal as delegates, so the -= above
        // removes what += added.
        void OnChatChanged(object sender, System.ComponentModel.PropertyChangedEventArgs args)
        {
            if (args.PropertyName == nameof(CallChat.IsOpen))
                SyncTo(chat);
        }
    }

    // ---- Drop overlay ----

    public static FrameworkElement DropOverlay(Localization l, DropRegion region)
        => new FileDropOverlay(region, l);

    public static WebModal ScheduleFromChatModal(CallViewContext context)
    {
        var session = context.Session;
        var meetings = session.ChatMeetingsModel();
        // No meetings model means no modal, and callers get null.
        if (meetings is null) return null;
        return ScheduleMeetingModal.Make(context.Localization, meetings,
            null, session.Grant?.Identity,
            () => session.IsSchedulingFromChat = false,
            meeting =>
            {
                // Cancelling and creating both clear the flag. Creating also posts the new
                // meeting's card into chat.
                session.IsSchedulingFromChat = false;
                session.PostMeetingCardAsync(meeting.Id);
            });
    }

    // =====
    // Tile cells
    // =====

    /// <summary>
    /// A bubble plus its message pill, in one field cell — the reply rides on
    /// the tile. Windows grids are not clipped to their bounds, so the pill
    /// rides up onto the bubble without being cut off.
    /// </summary>
    private sealed class ParticipantCell : Grid
    {
        /// <summary>
        /// Id and DisplayName are kept as they were when the cell was built. UpdateFieldCell
        /// compares them to decide whether in-place reuse is still valid.
        /// </summary>
        public ParticipantCell(ParticipantTile tile, string id, string displayName)
        {
            Tile = tile;
            Id = id;
            DisplayName = displayName;
        }

        public ParticipantTile Tile { get; }
        public string Id { get; }
        public string DisplayName { get; }
    }

    /// <summary>
    /// The cell is size by size. The tile is added before the pill slot so the pill draws over the
    /// bubble.
    /// </summary>
    private static FrameworkElement WithPill(
        CallViewContext context, CallParticipant participant, double size)
    {
        var tile = ParticipantBubble.Make(context.Session, participant, size,
            context.Localization);
        return new ParticipantCell(tile, participant.Id, participant.DisplayName)
        {
            Width = size,
            Height = size,
            Children =
            {
                tile,
                new BubbleMessagePillSlot(context.Session.Chat.Bubbles,
                    participant.Id, size, participant.DisplayName,
                    context.Chat.Open, context.Localization),
            },
        };
    }
}
