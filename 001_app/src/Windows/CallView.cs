/*
 * The call window is a Grid whose slots are stacked in z-order: the chat behind the stage, the
 * stage with its bubble canvas, the chat sheet, the top notices, the dock, the pager, the upload
 * chip and the drop overlay. Property changes on the session, chat and island all end in
 * QueueRedraw, which folds them into one Redraw per dispatcher turn. Redraw rebuilds each slot
 * from current state and keeps any view whose source state is unchanged. The bubble field lays out
 * one page of tiles on a Canvas and animates changes in who is shown. Subscriptions live only
 * between Loaded and Unloaded, and a custom automation peer reorders children for screen readers.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using AutomationPeer = Microsoft.UI.Xaml.Automation.Peers.AutomationPeer;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Orientation = Microsoft.UI.Xaml.Controls.Orientation;
using Grid = Microsoft.UI.Xaml.Controls.Grid;
using Visibility = Microsoft.UI.Xaml.Visibility;
using Rect = Windows.Foundation.Rect;
using Taltenor.App.DesignSystem;
using Taltenor.App.Preferences;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;
using Taltenor.Core.Windows;
using CallLayout = Taltenor.Core.Windows.CallViewLayout;
using CoreCallView = Taltenor.Core.Windows.CallView;
using PendingUpload = Taltenor.Core.CallKitCore.FileUploadCoordinator.PendingUpload;

namespace Taltenor.App.Windows;

sealed partial class CallView : Grid
{
    readonly CallViewContext _context;
    readonly CallSession _session;
    readonly CallChat _chat;
    readonly Localization _l;
    /// <summary>
    /// First Grid child, so a chat sheet placed here paints under the stage.
    /// </summary>
    readonly Grid _behindSlot = new();
    readonly Grid _stageSlot = new();
    /// <summary>
    /// Canvas of bubble cells positioned with Canvas.SetLeft/SetTop; it is always child 0 of
    /// _stageSlot, so any child at index 1 is the share stage.
    /// </summary>
    readonly Canvas _field = new();
    readonly Grid _sheetSlot = new();
    // Stretched, not parent-centred: a StackPanel leaves a child its own height and centres
    // it, so a full-width row (the reconnect banner, the knock stack) sized itself to its
    // widest notice and sat in the middle of a window wider than that, not against the
    // island. The frame carries the chat's inset instead, which is what sets that notice's
    // own width.
    readonly Grid _topSlotFrame = new() { VerticalAlignment = VerticalAlignment.Top };
    readonly StackPanel _topSlot = new() { Spacing = 8, HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Top };
    /// <summary>
    /// Set in BuildOnce to the hook's island or a zero-height Grid, so it is non-null from then on.
    /// </summary>
    FrameworkElement? _island;
    readonly StackPanel _bottom = new()
        { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom };
    FrameworkElement? _dock;
    SameRoomNotice? _sameRoom;
    KnockCard? _knock;
    readonly Grid _pagerSlot = new();
    readonly Grid _chipSlot = new() { HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Bottom };
    readonly Grid _dropSlot = new() { IsHitTestVisible = false };
    /// <summary>
    /// Clamped by PageAfterCountChange on each field redraw and moved by GoBack/GoForward.
    /// </summary>
    int _page;
    // What each cell is showing, and at which size.
    readonly Dictionary<string, (BubbleFieldItem Item, double Size, FrameworkElement View)> _cells = new();
    // What's on screen, and on which page, so the next draw can run the same move the page
    // turn does rather than repaint.
    List<BubbleFieldMotion.Placed>? _shownCells;
    /// <summary>
    /// Compared with _page and the new stage size to tell a page turn or stage resize from a change
    /// of members.
    /// </summary>
    int _shownPage;
    CGSize _shownStage;
    /// <summary>
    /// True from enqueue until the queued Redraw starts; further requests in between are dropped.
    /// </summary>
    bool _isRedrawQueued;
    // Each modal, carrying the state it was built from.
    readonly Dictionary<string, (string Key, WebModal View)> _modals = new();
    // Cells on their way out, kept in the field until each one's exit finishes.
    readonly List<FrameworkElement> _leaving = new();
    /// <summary>
    /// Set when the behind-sheet timer fires; while true RedrawStage adds the sheet without
    /// deferring again.
    /// </summary>
    bool _behindDue;
    DispatcherQueueTimer? _behindTimer;
    /// <summary>
    /// Last prompt and announcement seen, so a repeated notification with the same value speaks
    /// only once.
    /// </summary>
    RecordingPrompt? _lastPrompt;
    RecordingAnnouncement? _lastAnnouncement;
    (string, DeviceNotice)? _deviceNotice;
    (string, DeviceNotice)? _shareNotice;
    (string, DeviceNotice)? _eventsNotice;
    (bool, FrameworkElement)? _reconnectingBanner;
    (RecordingPrompt, FrameworkElement)? _promptBar;
    (PendingUpload, FrameworkElement)? _chipView;

    public CallView(CallViewContext context)
    {
        _context = context;
        _session = context.Session;
        _chat = context.Chat;
        _l = context.Localization;
        Background = WebPaint.Brush(Tokens.Colors.Bg);

        _stageSlot.Children.Add(_field);
        _topSlotFrame.Children.Add(_topSlot);
        _topSlot.Margin = new Thickness(0, 16, 0, 0); // no top bar; the island sits near it
        _bottom.Margin = new Thickness(0, 0, 0, 24);
        _chipSlot.Margin = new Thickness(CoreCallView.UploadChipPadding.X, 0, 0, CoreCallView.UploadChipPadding.Y);
        // Later children draw over earlier ones, so the drop overlay is topmost and the behind
        // slot lowest.
        Children.Add(_behindSlot);
        Children.Add(_stageSlot);
        Children.Add(_sheetSlot);
        Children.Add(_topSlotFrame);
        Children.Add(_bottom);
        Children.Add(_pagerSlot);
        Children.Add(_chipSlot);
        Children.Add(_dropSlot);

        if (context.Snapshot.Chat is { } snapshotChat)
        {
            // Seeded before the first Redraw; RedrawStage also checks Snapshot.Chat to skip the
            // behind-sheet delay.
            _chat.SeedForSnapshot(snapshotChat, context.Snapshot.HandOff);
        }
        BuildOnce();
        // Starting from current values keeps a prompt or announcement already present from being
        // spoken on the first change.
        _lastPrompt = _session.CurrentRecordingPrompt;
        _lastAnnouncement = _session.RecordingAnnouncement;
        SizeChanged += (_, _) => Redraw();
        // Only loaded views listen; Unload drops the subscriptions, Load reattaches them.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // handledEventsToo is true, so presses and moves that child controls mark handled still
        // reach the view.
        AddHandler(PointerPressedEvent, new PointerEventHandler(OnPressed), true);
        AddHandler(PointerMovedEvent, new PointerEventHandler(OnPointerMoved), true);
        PointerExited += (_, _) => PointerEnded();
        LocalizationEnvironment.Follow(this, _l, Redraw);
        // Runs before Loaded; with zero size RedrawStage returns before touching the field.
        Redraw();
    }

    // The field's current page.
    public int Page => _page;

    // The chat sheet always reads last. With a share stage up the top slot comes first, then
    // the staged part, the rest, and the field in its stage part's order.
    protected override AutomationPeer OnCreateAutomationPeer() => new ViewAutomationPeer(this, ReadingOrder);

    IList<AutomationPeer> ReadingOrder(IList<AutomationPeer> children)
    {
        var fixedChildren = children.Where(peer => !IsInSlot(peer, _sheetSlot)).ToList();
        var sheet = children.Where(peer => IsInSlot(peer, _sheetSlot));
        // Index 1 is where RedrawStage puts the share stage.
        if (_stageSlot.Children.Count > 1 && _stageSlot.Children[1] is ScreenShareStageView stage)
        {
            // Peers without a framework element owner get -1 and fall into the ambient part.
            int PartOf(AutomationPeer peer) =>
                peer is FrameworkElementAutomationPeer { Owner: { } owner } ? stage.ReadingPart(owner) : -1;
            var stagePart = fixedChildren.Where(IsInTopSlot).ToList();
            var ambientPart = fixedChildren.Where(peer => !IsInTopSlot(peer) && PartOf(peer) < 0);
            var stagedPart = fixedChildren.Where(peer => PartOf(peer) == 0);
            // OrderBy is stable, so peers with the same part keep their incoming order.
            var fieldPart = fixedChildren.Where(peer => PartOf(peer) > 0).OrderBy(PartOf);
            return stagePart.Concat(stagedPart).Concat(ambientPart).Concat(fieldPart).Concat(sheet).ToList();
        }
        // Without a stage the field cells are first put in reading rows, then
        // AccessibilityOrder.PlaceAmong places the top-slot peers using their frames; the sheet
        // still goes last.
        return AccessibilityOrder.PlaceAmong(FieldByRows(fixedChildren), IsInTopSlot, FrameOf).Concat(sheet).ToList();
    }

    // The field's cells are put in reading rows in place; every other peer keeps its slot.
    List<AutomationPeer> FieldByRows(IList<AutomationPeer> children)
    {
        var result = children.ToList();
        var fieldIndices = new List<int>();
        for (var i = 0; i < result.Count; i++)
        {
            if (result[i] is FrameworkElementAutomationPeer { Owner: { } child } && IsWithin(child, _field))
            {
                fieldIndices.Add(i);
            }
        }
        // Fewer than two field cells leaves nothing to reorder.
        if (fieldIndices.Count < 2) return result;
        var ordered = CoreCallView.ReadingRows(fieldIndices.Select(index => result[index]).ToList(), FrameOf);
        // The reordered cells go back into the same indices, so if the cells sat at 1, 3 and 4,
        // only those three slots change and every other peer stays put.
        for (var i = 0; i < fieldIndices.Count; i++)
        {
            result[fieldIndices[i]] = ordered[i];
        }
        return result;
    }

    bool IsInTopSlot(AutomationPeer peer) => IsInSlot(peer, _topSlot);

    bool IsInSlot(AutomationPeer peer, DependencyObject slot) =>
        peer is FrameworkElementAutomationPeer { Owner: { } owner } && IsWithin(owner, slot);

    /// <summary>
    /// Walks visual parents upward and checks the container before the view itself, so IsWithin(x,
    /// this) is true for any descendant; reaching the view or the root without the container gives
    /// false.
    /// </summary>
    bool IsWithin(DependencyObject element, DependencyObject container)
    {
        for (DependencyObject? node = element; node is not null; node = VisualTreeHelper.GetParent(node))
        {
            if (node == container) return true;
            if (node == this) return false;
        }
        return false;
    }

    CGRect FrameOf(AutomationPeer peer)
    {
        // TransformToVisual needs the element in a live tree, hence the XamlRoot check.
        if (peer is FrameworkElementAutomationPeer { Owner: FrameworkElement { XamlRoot: not null } element })
        {
            try
            {
                var bounds = element.TransformToVisual(this).TransformBounds(new Rect(0, 0, element.ActualWidth, element.ActualHeight));
                return new CGRect(bounds.X, bounds.Y, bounds.Width, bounds.Height);
            }
            catch (ArgumentException) { }
        }
        // If the transform throws or the owner isn't a live element, the peer's own bounding
        // rectangle is used without converting it to this view's coordinates.
        var rect = peer.GetBoundingRectangle();
        return new CGRect(rect.X, rect.Y, rect.Width, rect.Height);
    }

    void Attach()
    {
        // An empty or null room name leaves the session's recording room name as it was.
        if (_context.RoomName is { Length: > 0 } roomName) _session.RecordingRoomName = roomName;
        _session.PropertyChanged += OnChanged;
        _session.Sharing.PropertyChanged += OnChanged;
        _session.DropTargets.PropertyChanged += OnDropChanged;
        _session.Uploads.PropertyChanged += OnChanged;
        _session.Knocks.PropertyChanged += OnChanged;
        _session.Presence.PropertyChanged += OnChanged;
        _session.Chat.PropertyChanged += OnChanged;
        _chat.PropertyChanged += OnChanged;
        _chat.Model.PropertyChanged += OnChatModelChanged;
        _context.Island.PropertyChanged += OnChanged;
        // Changes made while unloaded weren't observed, so the share flag and any pending chat
        // request are brought up to date here.
        _chat.Model.Update(state => state with { ScreenShare = _session.ShowsShareStage });
        TakeChatRequest();
        Redraw();
    }

    void Detach()
    {
        _session.PropertyChanged -= OnChanged;
        _session.Sharing.PropertyChanged -= OnChanged;
        _session.DropTargets.PropertyChanged -= OnDropChanged;
        _session.Uploads.PropertyChanged -= OnChanged;
        _session.Knocks.PropertyChanged -= OnChanged;
        _session.Presence.PropertyChanged -= OnChanged;
        _session.Chat.PropertyChanged -= OnChanged;
        _chat.PropertyChanged -= OnChanged;
        _chat.Model.PropertyChanged -= OnChatModelChanged;
        _context.Island.PropertyChanged -= OnChanged;
        // Stopping the timer keeps its tick from queuing a redraw for an unloaded view.
        _behindTimer?.Stop();
        _chat.Model.Stop();
    }

    void OnDropChanged(object? sender, PropertyChangedEventArgs args)
    {
        // DragOver is true for any active drop region, while RedrawDrop shows an overlay only for
        // the call window region.
        _chat.Model.Update(state => state with { DragOver = _session.DropTargets.Active is not null });
        QueueRedraw();
    }

    void OnChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only the session's own properties trigger side effects; other senders and unmatched
        // names just queue a redraw.
        if (ReferenceEquals(sender, _session))
        {
            switch (args.PropertyName)
            {
                case nameof(CallSession.ScreenShares) or nameof(CallSession.ShowsShareStage):
                    _chat.Model.Update(state => state with { ScreenShare = _session.ShowsShareStage });
                    break;
                case nameof(CallSession.CurrentRecordingPrompt):
                    AnnouncePrompt();
                    break;
                case nameof(CallSession.RecordingAnnouncement):
                    AnnounceRecording();
                    break;
                case nameof(CallSession.IsChatRequested):
                    TakeChatRequest();
                    break;
            }
        }
        QueueRedraw();
    }

    // Mode, the chat's, is what decides whether the panel is under the stage or over it, so
    // it is the one event the window must repaint on.
    void OnChatModelChanged(object? sender, PropertyChangedEventArgs args)
    {
        // Only while the sheet is mounted and not yet behind the stage, the case where RedrawStage
        // may have to defer or add it.
        if (args.PropertyName == nameof(ChatSheetModel.Mode) && _chat.IsMounted && _behindSlot.Children.Count == 0)
        {
            QueueRedraw();
        }
    }

    // Holds the panel behind the stage off for a moment before it is added.
    void DeferBehind()
    {
        // The timer is created on first use as a one-shot of 0.8 seconds; its tick sets _behindDue
        // before queuing, so the next RedrawStage adds the sheet.
        if (_behindTimer is null)
        {
            _behindTimer = DispatcherQueue.CreateTimer();
            _behindTimer.IsRepeating = false;
            _behindTimer.Interval = TimeSpan.FromSeconds(0.8);
            _behindTimer.Tick += (_, _) => { _behindDue = true; QueueRedraw(); };
        }
        // A running timer is not restarted, so repeated redraws don't push the deadline back.
        if (!_behindTimer.IsRunning)
        {
            _behindTimer.Start();
        }
    }

    void QueueRedraw()
    {
        if (_isRedrawQueued)
        {
            return;
        }
        _isRedrawQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // Cleared before Redraw, so a change raised during the redraw queues another pass.
            _isRedrawQueued = false;
            Redraw();
        });
    }

    void TakeChatRequest()
    {
        if (!_session.IsChatRequested)
        {
            return;
        }
        // The hand-off moves from the session to the chat and both session values are reset, so
        // one request is taken once; if the flag reset notifies, OnChanged calls back in and
        // returns at the first check.
        _chat.Open();
        _chat.HandOff = _session.ChatHandOff;
        _session.ChatHandOff = null;
        _session.IsChatRequested = false;
    }

    // ASK enqueues; this observer is the only place it speaks.
    void AnnouncePrompt()
    {
        var prompt = _session.CurrentRecordingPrompt;
        // Every change is recorded, not just Ask, so Ask then null then Ask speaks twice, while
        // Ask re-notified speaks once.
        if (prompt == _lastPrompt) return;
        _lastPrompt = prompt;
        if (prompt == RecordingPrompt.Ask)
            AccessibilityAnnouncer.Announce(this, _l["room.recording.prompt.ask"], false);
    }

    // The only place a recording change speaks, whatever raised it.
    void AnnounceRecording()
    {
        var announcement = _session.RecordingAnnouncement;
        // Null doesn't update _lastAnnouncement, so an announcement equal to the last one stays
        // silent even after a null in between.
        if (announcement is null || announcement == _lastAnnouncement) return;
        _lastAnnouncement = announcement;
        // Any kind other than the two started kinds reads as stopped.
        var key = announcement.Kind switch
        {
            RecordingAnnouncement.AnnouncementKind.Started => "room.recording.announce.started",
            RecordingAnnouncement.AnnouncementKind.StartedAutomatically => "room.recording.auto.notice",
            _ => "room.recording.announce.stopped",
        };
        AccessibilityAnnouncer.Announce(this, _l[key], false);
    }

    // Built from the context right away, so don't wait for Loaded.
    void BuildOnce()
    {
        _island = CallViewHooks.Island(_context) ?? new Grid { Height = 0, HorizontalAlignment = HorizontalAlignment.Center };
        _dock = CallViewHooks.Dock(_context);
        _sameRoom = new SameRoomNotice(_session, _l, false);
        // A resize of either notice queues a redraw, so the next pass sees its new measured
        // height.
        _sameRoom.SizeChanged += (_, _) => QueueRedraw();
        _knock = new KnockCard(_session, _l, false) { MaxWidth = 448, Margin = new Thickness(16, 0, 16, 0) };
        _knock.SizeChanged += (_, _) => QueueRedraw();
    }

    // Draws what _context and _session say.
    void Redraw()
    {
        var size = new CGSize(ActualWidth, ActualHeight);
        RedrawStage(size);
        RedrawSheet();
        RedrawTopSlot(size);
        RedrawBottom();
        RedrawChip();
        RedrawDrop();
        SyncModals();
    }

    void RedrawStage(CGSize size)
    {
        var shares = _session.ShowsShareStage;
        // Whether the chat sits behind the stage follows the share count.
        if (!CallLayout.ShowsChatBehind(_chat.IsMounted, shares ? _session.ScreenShares.Count : 0))
        {
            // Leaving behind mode clears the sheet, the due flag and the timer, so the delay
            // starts over the next time it is entered.
            _behindSlot.Children.Clear();
            _behindDue = false;
            _behindTimer?.Stop();
        }
        else if (_behindSlot.Children.Count == 0)
        {
            // Waits out the settle only when nothing chose where it opens.
            if (!_behindDue && _context.Snapshot.Chat is null && ChatSheetModel.IsFront(_chat.Model.Mode))
            {
                DeferBehind();
            }
            else if (CallViewHooks.ChatSheetBehind(_context) is { } sheet)
            {
                // A null from the hook leaves the slot empty, and the next redraw tries again.
                _behindSlot.Children.Add(sheet);
            }
        }

        // The field is hidden, not rebuilt, while the stage shows.
        if (shares)
        {
            _field.Visibility = Visibility.Collapsed;
            // The stage is added only once, while the field is the only child.
            if (_stageSlot.Children.Count == 1 && CallViewHooks.ScreenShareStage(_context) is { } stage)
            {
                _stageSlot.Children.Add(stage);
            }
            // Empty frames mean pointer moves find no bubbles while the field is hidden.
            _context.BubbleFrames = Array.Empty<CGRect>();
            _pagerSlot.Children.Clear();
            return;
        }
        while (_stageSlot.Children.Count > 1) _stageSlot.Children.RemoveAt(1);
        _field.Visibility = Visibility.Visible;

        // Before the first layout the size is zero and the field keeps its cells as they are.
        if (size.Width <= 0 || size.Height <= 0) return;
        RedrawField(size);
    }

    void RedrawField(CGSize stage)
    {
        var tiles = _session.CallTiles;
        _page = CoreCallView.PageAfterCountChange(_page, tiles.Count);

        var top = TopNoticesNow();
        var field = CoreCallView.FieldFor(stage, tiles.Count, _page, top);

        // Field.Range resolved against the tile count gives this page's slice of tiles.
        var (offset, length) = field.Range.GetOffsetAndLength(tiles.Count);
        var pageItems = tiles.Skip(offset).Take(length).ToList();
        var frames = CallLayout.CellFrames(stage, field, pageItems.Count);

        // Row is index / columns: with 3 columns, index 4 is in row 1.
        var placed = pageItems.Select((item, index) =>
            new BubbleFieldMotion.Placed(item.Id, index / field.Shape.Columns, frames[index])).ToList();
        // A page turn or a new stage size settles the cells; a change of who is shown animates.
        var moveStage = _shownCells is not null && (_shownPage != _page || _shownStage != stage);
        var previous = _shownCells ?? [];
        // True whenever the ordered id list differs, including the same ids in a new order.
        var resize = !moveStage && !previous.Select(cell => cell.Id).SequenceEqual(placed.Select(cell => cell.Id));
        var plan = resize ? BubbleFieldMotion.PlanFor(previous, placed) : BubbleFieldMotion.Plan.Still;
        _shownCells = placed;
        _shownPage = _page;
        _shownStage = stage;
        // On a page turn or stage resize, cells still animating out are removed at once.
        if (moveStage) FinishLeaving();
        var wanted = new HashSet<string>(placed.Select(cell => cell.Id));
        // Hopped ids are removed below and rebuilt as new views even though they are still wanted.
        var hopped = new HashSet<string>(plan.Hopped);

        // Cells that left the page, or hop across it, go; on a resize they animate out first.
        foreach (var id in _cells.Keys.Where(id => !wanted.Contains(id) || hopped.Contains(id)).ToList())
        {
            var view = _cells[id].View;
            _cells.Remove(id);
            if (resize)
            {
                // The view stays in the field and in _leaving until Leave completes; the callback
                // does nothing if FinishLeaving already took it.
                _leaving.Add(view);
                BubbleFieldAnimator.Leave(view, view.Width > 0 ? view.Width : field.Cell,
                    () => { if (_leaving.Remove(view)) _field.Children.Remove(view); });
            }
            else
            {
                _field.Children.Remove(view);
            }
        }

        for (int i = 0; i < pageItems.Count; i++)
        {
            var item = pageItems[i];
            var exists = _cells.TryGetValue(item.Id, out var known);
            var cached = exists
                ? new CGRect(Canvas.GetLeft(known.View), Canvas.GetTop(known.View), known.Size, known.Size)
                : default;
            // The view is kept only when the cell exists at the same size and the update hook's
            // result doesn't call for a rebuild; otherwise the old view goes and a new one is
            // built.
            if (BubbleCellRefresh.For(exists, exists && known.Size == field.Cell) == BubbleCellRefresh.Step.UpdateInPlace
                && !BubbleCellRefresh.RebuildsAfterUpdate(
                    CallViewHooks.UpdateFieldCell(_context, known.View, item, field.Cell),
                    known.Item == item))
            {
                known = (item, known.Size, known.View);
                _cells[item.Id] = known;
            }
            else
            {
                if (exists) _field.Children.Remove(known.View);
                // A null from the hook falls back to Placeholders.Cell at the same size.
                var cellView = CallViewHooks.FieldCell(_context, item, field.Cell) ?? CallView.Placeholders.Cell(field.Cell);
                known = (item, field.Cell, cellView);
                _cells[item.Id] = known;
                _field.Children.Add(cellView);
            }
            Canvas.SetLeft(known.View, frames[i].X);
            Canvas.SetTop(known.View, frames[i].Y);
            // Page turns and resizes settle; on a change of members existing cells move from their
            // old frame and new ones arrive with their planned delay, or the type's default when
            // the plan lists none; otherwise no animation runs.
            if (moveStage) BubbleFieldAnimator.Settle(known.View);
            else if (resize && exists) BubbleFieldAnimator.Move(known.View, cached, frames[i], plan.MoveDelay);
            else if (resize) BubbleFieldAnimator.Arrive(known.View, field.Cell, plan.PopDelays.GetValueOrDefault(item.Id));
        }
        // OnPointerMoved reads these frames to find the bubble zone.
        _context.BubbleFrames = frames;

        if (!CoreCallView.FieldPager.IsShown(tiles.Count)) { _pagerSlot.Children.Clear(); return; }
        // An existing pill updates in place.
        if (_pagerSlot.Children.Count == 1 && _pagerSlot.Children[0] is PagerPill found)
        {
            found.Update(CoreCallView.FieldPager.CanGoBack(_page), CoreCallView.FieldPager.CanGoForward(_page, tiles.Count));
        }
        else if (CallViewHooks.FieldPager(_context, _page, tiles.Count, GoBack, GoForward) is { } pager)
        {
            _pagerSlot.Children.Clear();
            _pagerSlot.Children.Add(pager);
        }
    }

    void FinishLeaving()
    {
        foreach (var view in _leaving) _field.Children.Remove(view);
        _leaving.Clear();
    }

    void GoBack()
    {
        _page = CoreCallView.FieldPager.Back(_page);
        // A page change makes the next field draw settle the cells rather than animate them.
        Redraw();
    }

    void GoForward()
    {
        // The tile count lets Forward hold the page within range.
        _page = CoreCallView.FieldPager.Forward(_page, _session.CallTiles.Count);
        Redraw();
    }

    void RedrawSheet()
    {
        if (!_chat.IsMounted)
        {
            // An unmounted chat clears the sheet; a mounted one adds the hook's view only when the
            // slot is empty.
            _sheetSlot.Children.Clear();
            return;
        }
        if (_sheetSlot.Children.Count == 0 && CallViewHooks.ChatSheet(_context) is { } view)
        {
            _sheetSlot.Children.Add(view);
        }
    }

    // Keeps the same notice while its text is unchanged.
    static DeviceNotice Notice(ref (string, DeviceNotice)? kept, string text)
    {
        // A text change builds a new notice, which makes the top slot's sequence check fail and
        // refills the slot.
        if (kept is { } pair && pair.Item1 == text) return pair.Item2;
        var notice = new DeviceNotice(text);
        kept = (text, notice);
        return notice;
    }

    void RedrawTopSlot(CGSize size)
    {
        // Inset from the chat's real width, so the notices open beside the chat in a window
        // where they would otherwise run underneath it.
        _topSlotFrame.Padding = new Thickness(0, 0, CallLayout.TopSlotChatInset(_chat.IsOpen, size.Width), 0);

        var children = new List<UIElement>();
        if (_island is not null) children.Add(_island);
        if (_session.CurrentState is CallSession.State.Reconnecting)
        {
            // The prompt bar is never on at the same time.
            _promptBar = null;
            // The banner is rebuilt only when IsRejoining flips.
            if (_reconnectingBanner is not { } banner || banner.Item1 != _session.IsRejoining)
            {
                _reconnectingBanner = CallViewHooks.ReconnectingBanner(_l, _session.IsRejoining) is { } next
                    ? (_session.IsRejoining, next) : null;
            }
            if (_reconnectingBanner is { } shown) children.Add(shown.Item2);
        }
        else
        {
            _reconnectingBanner = null;
            if (_session.CurrentRecordingPrompt is not { } prompt)
            {
                _promptBar = null;
            }
            else if (_promptBar is not { } bar || bar.Item1 != prompt)
            {
                // A new bar is requested only when the prompt changes; a null from the hook leaves
                // no bar.
                _promptBar = CallViewHooks.RecordingPromptBar(_session, _l, prompt, false, "call", null) is { } next
                    ? (prompt, next) : null;
            }
            if (_promptBar is { } shown) children.Add(shown.Item2);
        }
        // Order on screen: island, banner or prompt bar, device, sharing and events notices,
        // same-room notice, knock card.
        if (_session.DeviceNotice is { } text) children.Add(Notice(ref _deviceNotice, text));
        if (_session.Sharing.LastError is { } sharing) children.Add(Notice(ref _shareNotice, sharing));
        if (_session.EventsNotice is { } events) children.Add(Notice(ref _eventsNotice, events));
        if (_sameRoom is not null) children.Add(_sameRoom);
        if (_knock is not null) children.Add(_knock);

        // Unchanged children stay where they are.
        if (children.SequenceEqual(_topSlot.Children)) return;
        // SequenceEqual compares by reference, so any difference clears and re-adds every child.
        _topSlot.Children.Clear();
        foreach (var child in children) _topSlot.Children.Add(child);
    }

    void RedrawBottom()
    {
        if (_dock is null) { _bottom.Children.Clear(); return; }
        // Already showing the dock: nothing to do.
        if (_bottom.Children.Count == 1 && _bottom.Children[0] == _dock) return;
        _bottom.Children.Clear();
        _bottom.Children.Add(_dock);
    }

    void RedrawChip()
    {
        // The floating chip is hidden while the chat is open.
        var pending = _chat.IsOpen ? null : _session.Uploads.FloatingChip;
        if (pending is null)
        {
            _chipView = null;
        }
        else
        {
            // An in-place update keeps the chip; otherwise it is rebuilt.
            if (_chipView is not { } cached || cached.Item1 != pending)
            {
                // An existing FloatingUploadChip is updated in place first, keeping its view; if
                // that fails the hook builds a new one, and a null from the hook means no chip.
                _chipView = (_chipView is { Item2: FloatingUploadChip chip } && chip.TryUpdate(pending))
                    ? (pending, _chipView!.Value.Item2)
                    : CallViewHooks.UploadChip(_session, _l, pending) is { } next
                        ? (pending, next)
                        : null;
            }
        }

        if (_chipView is { } shown)
        {
            // The chip shown is already in the slot, so nothing is re-added.
            if (_chipSlot.Children.Count == 1 && _chipSlot.Children[0] == shown.Item2) return;
            _chipSlot.Children.Clear();
            _chipSlot.Children.Add(shown.Item2);
        }
        else
        {
            _chipSlot.Children.Clear();
        }
    }

    void RedrawDrop()
    {
        // Any other region, or none, removes the overlay; for the call window it is added once.
        if (_session.DropTargets.Active is not DropRegion.CallWindow)
        {
            _dropSlot.Children.Clear();
            return;
        }
        if (_dropSlot.Children.Count == 0 && CallViewHooks.DropOverlay(_l, DropRegion.CallWindow) is { } view)
        {
            _dropSlot.Children.Add(view);
        }
    }
}
