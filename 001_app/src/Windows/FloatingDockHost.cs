/*
 * Hosts the floating dock as one Grid of stacked slot panels: a Canvas row of participant tiles,
 * plus panels for notices, the recording clock, the top stack, the upload chip, the drop overlay,
 * the hover chrome and the quick field. Once loaded, it listens to change notifications from the
 * session, its sub-objects, the quick field and the bands, and folds any burst of them into a
 * single dispatcher-posted Redraw. Redraw works out the layout height, pages the tiles by offset,
 * reuses tile views by id, and fills each slot through Place, which keeps cached views in place.
 * Hover mounts and fades the chrome, while a lock empties every slot but the row. A nested
 * automation peer gives screen readers a reading order built from the frames of the row faces, the
 * upper slots, the top stack and the Events tray.
 */
using System.ComponentModel;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using static Taltenor.Core.DesignSystem.Tokens;
using Taltenor.Core.Observation;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Events;
using Windows.Foundation;

namespace Taltenor.App.Windows;

/// <summary>The floating dock table: every bubble in one Canvas, slid as a whole.</summary>
internal sealed partial class FloatingDockHost : Grid
{
    /// <summary>
    /// Shared with the hooks; Redraw writes LayoutHeight back into it, and the tray callbacks read
    /// that value.
    /// </summary>
    private readonly FloatingDockContext _context;
    private readonly Taltenor.Core.CallKitCore.CallSession _session;
    /// <summary>
    /// Tile views sit here at absolute positions set by RedrawRow; _tiles holds the same views
    /// keyed by item id.
    /// </summary>
    private readonly Canvas _row = new();
    private readonly Grid _notice = new();
    private readonly Grid _clock = new() { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top };
    private readonly Grid _topStack = new() { VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Top, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    private readonly Grid _chip = new() { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Left, VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom };
    /// <summary>
    /// Not hit-testable, so the drop overlay takes no pointer input away from what lies beneath it.
    /// </summary>
    private readonly Grid _drop = new() { IsHitTestVisible = false };
    private readonly Grid _chrome = new();
    private readonly Grid _field = new() { VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom, HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
    /// <summary>
    /// Pager offset into the tile list; Redraw clamps it each pass to the maximum FloatingLayout
    /// allows.
    /// </summary>
    private int _offset;
    private bool _isHovered;
    /// <summary>
    /// Stays true while the chrome fades out after hover ends, and is cleared in the fade's
    /// completion callback.
    /// </summary>
    private bool _isChromeMounted;
    /// <summary>
    /// Last seen values, so FollowLock, FollowConsent and FollowRosterContinue act only when a
    /// value changes.
    /// </summary>
    private bool _wasLocked;
    /// <summary>
    /// True while a redraw is posted, so further change notifications before it runs add nothing.
    /// </summary>
    private bool _isRedrawQueued;
    private bool _wasConsentOpen;
    private bool _wasRosterContinueOpen;
    private SameRoomNotice _sameRoom;
    private (bool Rejoining, FrameworkElement View)? _reconnecting;
    /// <summary>
    /// Text-and-view pairs in the shape Capsule takes: a notice view is rebuilt only when its text
    /// changes.
    /// </summary>
    private (string Text, DeviceNotice View)? _eventsNotice;
    private (string Text, DeviceNotice View)? _shareNotice;
    private (string Text, DeviceNotice View)? _deviceNotice;
    private FrameworkElement _clockView;
    /// <summary>
    /// The upload the chip was built for, so the same view can be kept across redraws.
    /// </summary>
    private (Taltenor.Core.CallKitCore.FileUploadCoordinator.PendingUpload Upload, FrameworkElement View)? _chipView;
    /// <summary>
    /// Each entry holds the item, the tile size the view was built at, and the view, keyed by item
    /// id.
    /// </summary>
    private readonly Dictionary<string, (FloatingTileItem Item, double Size, FrameworkElement View)> _tiles = [];
    private FrameworkElement _wash;

    public FloatingDockHost(FloatingDockContext context)
    {
        _context = context;
        _session = context.Session;
        Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        Children.Add(_row);
        Children.Add(_notice);
        Children.Add(_clock);
        Children.Add(_topStack);
        Children.Add(_chip);
        Children.Add(_drop);
        Children.Add(_chrome);
        Children.Add(_field);
        // Higher z-index draws on top: the row and notice stay at zero beneath the clock and chip,
        // then come the drop overlay and top stack, with the field above all.
        Canvas.SetZIndex(_clock, 1);
        Canvas.SetZIndex(_chip, 1);
        Canvas.SetZIndex(_drop, 2);
        Canvas.SetZIndex(_topStack, 3);
        Canvas.SetZIndex(_field, 4);
        // Keeps the top stack 64 units below the top edge and the field 70 units above the bottom.
        _topStack.Margin = new Thickness(0, 64, 0, 0);
        _field.Margin = new Thickness(0, 0, 0, 70);
        if (context.StartsRevealed)
        {
            // Mount without an animation: a dock built open was shown open.
            _isHovered = true;
            _isChromeMounted = true;
        }
        // Seeded from the session, so a dock that starts locked is not treated as newly locked on
        // its first Redraw and does not close the field or tray.
        _wasLocked = _session.IsFloatingLocked;
        // On open, the tray's band gets 52 in the argument slot that OnSizeChange later fills with
        // the measured height; on close, the band request drops to 0.
        context.EventsTray.OnOpenChange = open =>
        {
            context.Bands?.EventsTrayOpenChanged(open);
            context.Bands?.Request(FloatingBands.Name.EventsTray,
                open ? EventsTrayBand.Band(context.LayoutHeight, context.TopStackHeight, 52) : 0);
            QueueRedraw();
        };
        context.EventsTray.OnSizeChange = size =>
        {
            // Size reports from a closed tray are ignored, so they cannot bring back a band that
            // closing set to 0.
            if (!context.EventsTray.IsOpen) return;
            context.Bands?.Request(FloatingBands.Name.EventsTray,
                EventsTrayBand.Band(context.LayoutHeight, context.TopStackHeight, size.Height));
        };
        // Resizes redraw at once rather than through the queue.
        SizeChanged += (_, _) => Redraw();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        PointerEntered += (_, _) => SetHovered(true);
        PointerExited += (_, _) => SetHovered(false);
        // Re-reveal if the chrome went away underneath the pointer.
        PointerMoved += (_, _) => { if (!_isHovered && !_session.IsFloatingLocked) SetHovered(true); };
        // Registered with handledEventsToo, so key presses count even after a child marks them
        // handled; they count only while the tray is open.
        AddHandler(KeyDownEvent, new KeyEventHandler((_, _) => { if (_context.EventsTray.IsOpen) TrayKeyCount++; }), true);
        // Before the first layout the actual size is zero, so this returns early, and SizeChanged
        // then does the first real draw.
        Redraw();
    }

    private void Attach()
    {
        // Every source routes to the same handler, so any property change on any of them leads to
        // a full redraw.
        _session.PropertyChanged += OnChanged;
        _session.Sharing.PropertyChanged += OnChanged;
        _session.Uploads.PropertyChanged += OnChanged;
        _session.DropTargets.PropertyChanged += OnChanged;
        _session.Chat.PropertyChanged += OnChanged;
        if (_context.QuickField is { } quickField) quickField.PropertyChanged += OnChanged;
        if (_context.Bands is { } bands) bands.PropertyChanged += OnChanged;
        // Catches up on changes made while the host was unloaded and not listening.
        Redraw();
    }

    private void Detach()
    {
        // Removes exactly the set that Attach added, so an unloaded dock stops redrawing.
        _session.PropertyChanged -= OnChanged;
        _session.Sharing.PropertyChanged -= OnChanged;
        _session.Uploads.PropertyChanged -= OnChanged;
        _session.DropTargets.PropertyChanged -= OnChanged;
        _session.Chat.PropertyChanged -= OnChanged;
        if (_context.QuickField is { } quickField) quickField.PropertyChanged -= OnChanged;
        if (_context.Bands is { } bands) bands.PropertyChanged -= OnChanged;
    }

    private void OnChanged(object sender, PropertyChangedEventArgs args) => QueueRedraw();

    private void QueueRedraw()
    {
        // Five notifications in one dispatcher tick lead to one Redraw.
        if (_isRedrawQueued) return;
        _isRedrawQueued = true;
        DispatcherQueue.TryEnqueue(() =>
        {
            // The flag is cleared before Redraw, so changes raised during the redraw queue another
            // pass instead of being lost.
            _isRedrawQueued = false;
            Redraw();
        });
    }

    private void SetHovered(bool hovering)
    {
        // A locked dock refuses hover; only the unhover path runs.
        if (hovering && _session.IsFloatingLocked) return;
        // Hovering mounts the chrome at once, so Redraw builds it before the fade-in starts.
        if (hovering) _isChromeMounted = true;
        _isHovered = hovering;
        // Redraw snaps the chrome's opacity; the fade starts from where it was.
        double opacity = _chrome.Children.Count > 0 ? _chrome.Opacity : 0;
        // Redraw sets the chrome's opacity to 1 or 0, so the saved value is restored right after
        // and then animated, over 0.12 in AnimateOpacity's units.
        Redraw();
        _chrome.Opacity = opacity;
        if (_chrome.Children.Count > 0)
            WebPaint.AnimateOpacity(_chrome, ChromeShown ? 1 : 0, 0.12, () =>
            {
                // If the pointer came back during the fade-out, the chrome stays mounted.
                if (_isHovered) return;
                _isChromeMounted = false;
                // If the field or tray is still open, ChromeShown faded to 1, and this Redraw
                // keeps the chrome because of the check in Redraw.
                Redraw();
            });
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new DockPeer(this);

    /// <summary>
    /// False when the context has no quick field.
    /// </summary>
    private bool IsFieldOpen => _context.QuickField?.IsOpen ?? false;

    /// <summary>
    /// The chrome is visible and hit-testable while it is hovered, while the field is open or while
    /// the tray is open.
    /// </summary>
    private bool ChromeShown => _isHovered || IsFieldOpen || _context.EventsTray.IsOpen;

    private void Redraw()
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Nothing can be laid out at zero size.
        if (width <= 0 || height <= 0) return;
        bool isLocked = _session.IsFloatingLocked;
        // Transitions run before layout, so a lock that closes the field or tray is reflected in
        // this same pass.
        FollowLock(isLocked);
        FollowConsent();
        FollowRosterContinue();
        // Bands can reserve part of the height; without bands, the full height is used.
        double layoutHeight = _context.Bands?.LayoutHeight(height) ?? height;
        _context.LayoutHeight = layoutHeight;
        double scale = FloatingLayout.Scale(layoutHeight);
        double tile = FloatingLayout.TileWidth(scale);
        double gap = 18 * scale;
        var tiles = _session.FloatingTiles;
        int maximumOffset = FloatingLayout.MaximumOffset(tiles.Count, width, layoutHeight);
        _offset = BubbleClusterView.Pager.Clamped(_offset, maximumOffset);
        // Turns the Range into start and length; for example, 3..7 over 10 tiles gives start 3 and
        // length 4.
        var (start, length) = FloatingLayout.RangeOf(_offset, tiles.Count, width, layoutHeight).GetOffsetAndLength(tiles.Count);
        var visible = tiles.Skip(start).Take(length).ToList();
        double rowWidth = FloatingLayout.RowWidth(visible.Count, scale);
        double rowMinX = BubbleClusterView.RowMinX(width, rowWidth, maximumOffset);
        RedrawRow(visible, tile, gap, rowMinX);
        // A locked dock shows only the tile row; every other slot is emptied and the rest of the
        // pass is skipped.
        if (isLocked)
        {
            Place(_notice, null);
            Place(_clock, null);
            Place(_chip, null);
            Place(_drop, null);
            Place(_topStack, null);
            Place(_field, null);
            Place(_chrome, null);
            return;
        }
        RedrawNotice();
        // The clock is built once per recording and dropped when recording stops, so the next
        // recording gets a fresh view.
        if (!_session.IsRecording)
            _clockView = null;
        else
            _clockView ??= CallViewHooks.RecordingLiveButton(_session, _context.Localization, 32, RecordingIslandSide.Trailing, 3,
                () => _context.OnSwitchToFullSize?.Invoke());
        var padding = BubbleClusterView.RecordingButtonPadding(rowMinX);
        _clock.Margin = new Thickness(padding.X, padding.Y, 0, 0);
        Place(_clock, _clockView);
        Place(_topStack, FloatingDockHooks.TopStack(_context, layoutHeight, width));
        var upload = _session.Uploads.FloatingChip;
        if (upload == null)
            _chipView = null;
        else if (_chipView is { } kept && (kept.Upload == upload || kept.View is FloatingUploadChip chip && chip.TryUpdate(upload)))
        {
            if (kept.Upload != upload) _chipView = (upload, kept.View);
        }
        else
        {
            var chipView = CallViewHooks.UploadChip(_session, _context.Localization, upload);
            _chipView = chipView == null ? null : (upload, chipView);
        }
        // The chip's bottom offset comes from UploadChipBottom and depends on whether the field is
        // open.
        _chip.Margin = new Thickness(14, 0, 0, BubbleClusterView.UploadChipBottom(IsFieldOpen));
        Place(_chip, _chipView?.View);
        if (_session.DropTargets.Active != DropRegion.Floating)
            _wash = null;
        else
            _wash ??= CallViewHooks.DropOverlay(_context.Localization, DropRegion.Floating);
        Place(_drop, _wash);
        if (_isChromeMounted || IsFieldOpen || _context.EventsTray.IsOpen)
        {
            // Rebuilt each pass with the current paging state and the Back and Forward callbacks,
            // so the chrome's buttons page the row.
            var chrome = new FloatingChrome(_offset, maximumOffset, tile, rowMinX, rowMinX + rowWidth, width, Back, Forward);
            Place(_chrome, FloatingDockHooks.Chrome(_context, chrome));
            // Snapped here; SetHovered saves and restores the opacity around this so its fade is
            // not cut short.
            _chrome.Opacity = ChromeShown ? 1 : 0;
            _chrome.IsHitTestVisible = ChromeShown;
        }
        else
            Place(_chrome, null);
        var quickField = IsFieldOpen ? _context.QuickField : null;
        Place(_field, quickField == null ? null : FloatingDockHooks.QuickField(_context, quickField.Close, handOff =>
        {
            // A handoff closes the field before passing the handoff to the context.
            quickField.Close();
            _context.OnChatHandOff?.Invoke(handOff);
        }));
    }

    private static void Place(Grid slot, FrameworkElement view)
    {
        if (view == null)
        {
            // A null view empties the slot.
            slot.Children.Clear();
            return;
        }
        // When the view is already the slot's sole child, nothing changes, so focus and state
        // inside it survive the redraw.
        if (slot.Children.Count == 1 && slot.Children[0] == view) return;
        slot.Children.Clear();
        (view.Parent as Panel)?.Children.Remove(view);
        slot.Children.Add(view);
    }

    private FrameworkElement Reconnecting()
    {
        // The banner is rebuilt only when the rejoining state changes; a null from the builder
        // clears the cache.
        if (_reconnecting is { } kept && kept.Rejoining == _session.IsRejoining) return kept.View;
        var view = CallViewHooks.ReconnectingBanner(_context.Localization, _session.IsRejoining);
        _reconnecting = view == null ? null : (_session.IsRejoining, view);
        return view;
    }

    private static DeviceNotice Capsule(ref (string Text, DeviceNotice View)? kept, string text)
    {
        // Writes through the ref, so the caller's cache field holds the new text and view.
        if (kept is { } entry && entry.Text == text) return entry.View;
        var notice = new DeviceNotice(text);
        kept = (text, notice);
        return notice;
    }

    private void RedrawRow(IReadOnlyList<FloatingTileItem> visible, double tile, double gap, double rowMinX)
    {
        var wanted = new HashSet<string>(visible.Select(item => item.Id));
        // Copied to a list first, so entries can be removed from the dictionary during the loop.
        foreach (var id in _tiles.Keys.Where(id => !wanted.Contains(id)).ToList())
        {
            _row.Children.Remove(_tiles[id].View);
            _tiles.Remove(id);
        }
        for (int i = 0; i < visible.Count; i++)
        {
            var item = visible[i];
            bool exists = _tiles.TryGetValue(item.Id, out var entry);
            // Short-circuit: UpdateTile runs only for an existing tile of the same size, and the
            // view is kept unless the update result calls for a rebuild, given whether the stored
            // item equals the new one.
            if (BubbleCellRefresh.For(exists, exists && entry.Size == tile) == BubbleCellRefresh.Step.UpdateInPlace
                && !BubbleCellRefresh.RebuildsAfterUpdate(FloatingDockHooks.UpdateTile(_context, entry.View, item, tile), entry.Item == item))
            {
                // Keeps the view and the size it was built at, and records the new item.
                entry = (item, entry.Size, entry.View);
                _tiles[item.Id] = entry;
            }
            else
            {
                if (exists) _row.Children.Remove(entry.View);
                // A null from the hook falls back to a placeholder, so every visible item takes a
                // slot in the row.
                var view = FloatingDockHooks.Tile(_context, item, tile) ?? Placeholder(tile);
                // Wiring happens only when a view is created; tiles updated in place keep their
                // earlier wiring.
                WireTile(view, item, tile);
                entry = (item, tile, view);
                _tiles[item.Id] = entry;
                _row.Children.Add(view);
            }
            // With rowMinX 100, tile 80 and gap 18, the third tile (i = 2) sits at 100 + 2 × 98 =
            // 296.
            Canvas.SetLeft(entry.View, rowMinX + i * (tile + gap));
            Canvas.SetTop(entry.View, 40);
        }
    }

    private void FollowLock(bool isLocked)
    {
        if (isLocked == _wasLocked) return;
        _wasLocked = isLocked;
        // Only the change to locked has effects; unlocking just records the new state.
        if (!isLocked) return;
        _context.QuickField?.Close();
        _context.Island.Fold();
        _context.EventsTray.Close(false);
        FloatingDockHooks.ChromeShown(_context)?.CloseReactions();
        // Hover is reset, so the chrome stays away after unlocking until a PointerMoved reveals it
        // again.
        _isHovered = false;
        _isChromeMounted = false;
    }

    private void FollowConsent()
    {
        bool isOpen = _session.IsRecordingConsentOpen;
        if (isOpen == _wasConsentOpen) return;
        _wasConsentOpen = isOpen;
        // Only the opening of the consent prompt, while the dock is shown, switches to full size;
        // closing it just records the state.
        if (isOpen && _context.IsShown()) _context.OnSwitchToFullSize?.Invoke();
    }

    private void FollowRosterContinue()
    {
        bool isOpen = _session.RosterContinueEvent != null;
        if (isOpen == _wasRosterContinueOpen) return;
        _wasRosterContinueOpen = isOpen;
        // Same as FollowConsent, for a pending roster-continue event.
        if (isOpen && _context.IsShown()) _context.OnSwitchToFullSize?.Invoke();
    }

    private void Back()
    {
        _offset = BubbleClusterView.Pager.Back(_offset);
        Redraw();
    }

    private void Forward()
    {
        // Recomputes the maximum from the current size instead of relying on the last Redraw.
        double layoutHeight = _context.Bands?.LayoutHeight(ActualHeight) ?? ActualHeight;
        _offset = BubbleClusterView.Pager.Forward(_offset, FloatingLayout.MaximumOffset(_session.FloatingTiles.Count, ActualWidth, layoutHeight));
        Redraw();
    }

    private void WireTile(FrameworkElement view, FloatingTileItem item, double size)
    {
        // Reaches the participant tile either through a floating cell or directly; any other view
        // is left unwired.
        var tile = view switch
        {
            FloatingParticipantCell cell => cell.Tile,
            ParticipantTile participantTile => participantTile,
            _ => null
        };
        if (tile == null || item is not FloatingTileItem.Participant { Value: CallParticipant participant }) return;
        // Without a full-size switch callback, the tile gets no Interaction, but drags are still
        // forwarded.
        if (_context.OnSwitchToFullSize is { } switchToFullSize)
            tile.Interaction = ParticipantBubbleActions.Interaction(_session, participant, size, _context.Localization, true, switchToFullSize);
        // The handler is read from the context each time a drag is requested, so a handler set
        // later is still used.
        tile.DragRequested += (_, args) => _context.OnTileDrag?.Invoke(args);
    }

    /// <summary>The quick field's text, for tests to simulate composing.</summary>
    internal string QuickFieldText =>
        FloatingDockHooks.QuickFieldShown(_context) is { } @field && IsFieldOpen ? @field.Text : "";

    /// <summary>Whether the Events tray is open, for tests.</summary>
    internal bool IsTrayOpen => _context.EventsTray.IsOpen;

    /// <summary>How many keys the tray has seen, for tests.</summary>
    internal int TrayKeyCount { get; set; }

    /// <summary>Where the Chat and Events pills sit within the dock, for tests.</summary>
    internal (Point? Chat, Point? Events) ButtonCentres()
    {
        // Null centres mean that button is not shown or not laid out.
        var chrome = FloatingDockHooks.ChromeShown(_context);
        return (Centre(chrome?.ChatButton), Centre(chrome?.EventsButton));
    }

    /// <summary>The chrome's state, for diagnosing test flow.</summary>
    internal string ChromeReport()
    {
        var chrome = FloatingDockHooks.ChromeShown(_context);
        return $"hovered {_isHovered}, mounted {_isChromeMounted}, chrome {Describe(chrome)}, chat {Describe(chrome?.ChatButton)}, events {Describe(chrome?.EventsButton)}";
    }

    private bool IsAncestorOf(DependencyObject element)
    {
        // Walks visual parents up to the root.
        for (DependencyObject cursor = element; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
            if (cursor == this) return true;
        return false;
    }

    private Point? Centre(FrameworkElement element)
    {
        // An element that has not been laid out or is not in a XamlRoot has no centre.
        if (element == null || element.ActualWidth <= 0 || element.XamlRoot == null) return null;
        var point = element.TransformToVisual(this).TransformPoint(new Point(0, 0));
        // An origin of (10, 20) and a size of 40 × 30 give a centre of (30, 35) in host
        // coordinates.
        return new Point(point.X + element.ActualWidth / 2, point.Y + element.ActualHeight / 2);
    }

    /// <summary>Stands in for a tile the hooks could not build, hidden from screen readers.</summary>
    private static FrameworkElement Placeholder(double size)
    {
        var placeholder = new Microsoft.UI.Xaml.Shapes.Ellipse
        {
            Width = size,
            Height = size,
            Fill = WebPaint.Brush(Colors.DeepIndigo.Base)
        };
        // A raw accessibility view also makes the peer's Collect skip it.
        AutomationProperties.SetAccessibilityView(placeholder, AccessibilityView.Raw);
        return placeholder;
    }

    private string Describe(FrameworkElement e) => e == null ? "none" : $"{e.ActualWidth:0}x{e.ActualHeight:0} in tree {e.XamlRoot != null && IsAncestorOf(e)}";

    /// <summary>
    /// Presents the dock as a group and builds its children's reading order itself.
    /// </summary>
    private sealed class DockPeer(FloatingDockHost owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;
        protected override string GetClassNameCore() => nameof(FloatingDockHost);
        protected override bool IsControlElementCore() => true;
        protected override bool IsContentElementCore() => true;

        protected override IList<AutomationPeer> GetChildrenCore()
        {
            var entries = new List<(AutomationPeer Peer, CGRect Frame)>();
            Collect(owner._row, entries);
            // Only the sorted copy gets the upper slots; entries keeps just the row faces and is
            // used later as the set of faces.
            var sorted = entries.OrderBy(entry => entry.Frame.X).ToList();
            foreach (var upper in new UIElement[] { owner._notice, owner._clock, owner._chip, owner._drop, owner._chrome, owner._field })
                Collect(upper, sorted);
            // The open tray is taken out here and put back by PlaceTray once everything else is
            // ordered.
            var tray = sorted.FindIndex(entry => entry.Peer is FrameworkElementAutomationPeer { Owner: EventsTray });
            (AutomationPeer Peer, CGRect Frame)? trayEntry = tray < 0 ? null : sorted[tray];
            if (tray >= 0) sorted.RemoveAt(tray);
            var rowEntries = AccessibilityOrder.Sort(sorted, entry => entry.Frame,
                entry => entry.Peer.GetAutomationControlType() == AutomationControlType.Group && entry.Peer.GetChildren() is { Count: > 0 }).ToList();
            var upperEntries = new List<(AutomationPeer Peer, CGRect Frame)>();
            Collect(owner._topStack, upperEntries);
            if (upperEntries.Count > 0)
            {
                // The top stack reads just before the first row face it precedes, else after the last one.
                var faces = entries.Select(entry => entry.Peer).ToHashSet();
                var island = upperEntries[0].Frame;
                int index = rowEntries.FindIndex(entry => faces.Contains(entry.Peer) && AccessibilityOrder.IslandReadsBefore(island, entry.Frame));
                if (index < 0)
                    index = rowEntries.FindLastIndex(entry => faces.Contains(entry.Peer)) + 1;
                rowEntries.InsertRange(index, upperEntries);
            }
            if (trayEntry is { } tray2) PlaceTray(rowEntries, tray2, entries);
            return rowEntries.Select(entry => entry.Peer).ToList();
        }

        /// <summary>Where the open Events tray reads, given the tiles it overlays.</summary>
        private void PlaceTray(List<(AutomationPeer Peer, CGRect Frame)> sorted, (AutomationPeer Peer, CGRect Frame) tray,
                               List<(AutomationPeer Peer, CGRect Frame)> row)
        {
            // midX is the horizontal centre of the tray's Events button, or of the tray's own
            // frame when it has no button.
            var button = ButtonOf(((FrameworkElementAutomationPeer)tray.Peer).Owner);
            // The index of the first entry inside that button, or -1.
            int index = button == null ? -1 : sorted.FindIndex(entry => entry.Peer is FrameworkElementAutomationPeer { Owner: { } node } && IsInside(node, button));
            double midX = button == null ? tray.Frame.MidX :
                button.TransformToVisual(owner).TransformPoint(new Point(button.ActualWidth / 2, 0)).X;
            var faces = row.Select(entry => entry.Peer).ToHashSet();
            var slot = AccessibilityOrder.TrayIndex(sorted.Select(entry => (entry.Frame, faces.Contains(entry.Peer))).ToList(),
                index, midX, tray.Frame);
            sorted.Insert(slot, tray);
        }

        private static EventsButton? ButtonOf(UIElement? tray)
        {
            // Walks up from the tray to the EventsButton that contains it, if there is one.
            for (DependencyObject cursor = tray; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
                if (cursor is EventsButton button) return button;
            return null;
        }

        private static bool IsInside(DependencyObject element, DependencyObject ancestor)
        {
            for (DependencyObject cursor = element; cursor != null; cursor = VisualTreeHelper.GetParent(cursor))
                if (cursor == ancestor) return true;
            return false;
        }

        private void Collect(UIElement element, List<(AutomationPeer Peer, CGRect Frame)> into)
        {
            // Hidden and raw elements, and everything under them, are left out.
            if (element.Visibility != Microsoft.UI.Xaml.Visibility.Visible) return;
            if (AutomationProperties.GetAccessibilityView(element) == AccessibilityView.Raw) return;
            // An element that has a peer is added as a single leaf; only elements without one are
            // walked into.
            if (element != owner && FrameworkElementAutomationPeer.CreatePeerForElement(element) is { } peer)
            {
                // An empty container adds nothing for a screen reader and would reserve a slot.
                if (!peer.IsControlElement() && peer.GetChildren() is not { Count: > 0 }) return;
                into.Add((peer, FrameOf(peer, element)));
                return;
            }
            int count = VisualTreeHelper.GetChildrenCount(element);
            for (int i = 0; i < count; i++)
                if (VisualTreeHelper.GetChild(element, i) is UIElement child) Collect(child, into);
        }

        private CGRect FrameOf(AutomationPeer peer, UIElement element)
        {
            var bounds = peer.GetBoundingRectangle();
            var origin = GetBoundingRectangle();
            // Screen bounds are turned into host-local units: a host 600 wide on screen for an
            // ActualWidth of 400 gives a scale of 1.5, so a child at screen x 350 with the host at
            // 200 maps to 100.
            double scale = owner.ActualWidth > 0 && origin.Width > 0 ? origin.Width / owner.ActualWidth : 1;
            return bounds.Width > 0 || bounds.Height > 0
                ? new CGRect((bounds.X - origin.X) / scale, (bounds.Y - origin.Y) / scale, bounds.Width / scale, bounds.Height / scale)
                : new CGRect(element.TransformToVisual(owner).TransformPoint(new Point(0, 0)).X + element.RenderSize.Width / 2,
                             element.TransformToVisual(owner).TransformPoint(new Point(0, 0)).Y, 0, 0);
        }
    }
}
