using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Effects;
using Taltenor.Core.Preferences;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Sharing;
using Taltenor.Core.Windows;
using Taltenor.Media.Screen;

namespace Taltenor.App.Windows;

/// <summary>LocalKit's ShareStageView, native, and a tile as wide as the stage's reading column (ScreenShareStage.maximumTileWidth):
/// the drawing strip keeps its native height at any width, so the inflated dimensions that tile is given move the tile's
/// height, never its width — the mac's inflate-dimensions patch one layer deeper. Drawn over the tiles: the hover actions,
/// the pin control, and the share header and rail even lower, the Swift ZIndex ladder.</summary>
internal static partial class ScreenShareStageHooks
{
    static partial void BuildDrawingLayer(CallViewContext context, ScreenShare share, ref FrameworkElement? view) =>
        view = new DrawingLayer(context.Session, share);  // the mac DrawingLayerView: the same checkerboard strip under the tile
}

/// <inheritdoc cref="ScreenShareStageHooks"/>
internal sealed partial class ScreenShareStageView : Grid
{
    private readonly CallViewContext _context;
    private readonly CallSession _session;
    private readonly Localization _l;
    private readonly Canvas _layer = new();
    private readonly Dictionary<string, ShareStageTile> _tiles = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (CGRect From, CGRect To)> _moves = new(StringComparer.Ordinal);
    private readonly ShareStageHeader _header;
    private readonly ShareStageRail _rail;
    private FrameworkElement? _drawing;
    private string? _drawingShareId;
    private bool _isSyncQueued, _isAttached;
    private string? _lastPinnedId;
    private bool _hasLaidOut;  // changes made while the stage is hidden only catch the layout up: no spring played
    private DateTimeOffset _moveStarted;
    private bool _isAnimating;

    public ScreenShareStageView(CallViewContext context)
    {
        _context = context; _session = context.Session; _l = context.Localization;
        Background = new SolidColorBrush(Colors.Black);  // the stage is always dark: the tiles are letterboxed against black
        AppTheme.KeepDark(this);
        Children.Add(_layer);
        _header = new ShareStageHeader(_l, onBackToGrid: () => _session.Pin(null), onTakeScreenshot: TakeScreenshot, onStopShare: StopShare);
        Canvas.SetZIndex(_header, 30);
        _layer.Children.Add(_header);
        _rail = new ShareStageRail(context);
        // Below the status bubbles and the header (20, 30) but over the tiles and the drawing layers, as wide as the stage.
        Canvas.SetZIndex(_rail, 21);
        _layer.Children.Add(_rail);
        SizeChanged += (_, _) => Sync();
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
        // At construction the size is still zero, so this pass only creates the tiles and the
        // first real layout snaps.
        Sync();
    }

    private void Attach()
    {
        if (_isAttached) return;
        _isAttached = true;
        _session.PropertyChanged += OnChanged;
        _session.Presence.PropertyChanged += OnChanged;
        _session.Chat.Bubbles.PropertyChanged += OnChanged;
        _session.Screenshots.PropertyChanged += OnChanged;  // the header's saving spinner turns on and off with a screenshot's write
        Log.Share($"stage shown with {_session.ScreenShares.Count} share(s)");
        Sync();
    }
    private void Detach()
    {
        // An Unloaded that arrives while the view is loaded again, as when it moves within the
        // tree, keeps the subscriptions, and the _isAttached flag keeps a second Loaded from
        // subscribing twice.
        if (IsLoaded || !_isAttached) return;
        _isAttached = false;
        _session.PropertyChanged -= OnChanged;
        _session.Presence.PropertyChanged -= OnChanged;
        _session.Chat.Bubbles.PropertyChanged -= OnChanged;
        _session.Screenshots.PropertyChanged -= OnChanged;
        StopAnimating();
    }

    /// The session republishes its two list properties on every change, and a whole burst of tracks arrives as a run of inline
    /// raises — every one of them redone in one sync (ScreenShareStage.StageView.scheduleSync).
    private void OnChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // Coalesces a burst into one sync per dispatcher turn; the flag is cleared before Sync
        // runs, so a change raised during that sync queues one more.
        if (_isSyncQueued) return;
        _isSyncQueued = true;
        DispatcherQueue.TryEnqueue(() => { _isSyncQueued = false; Sync(); });
    }

    private void Sync()
    {
        CGSize size = new(ActualWidth, ActualHeight);
        IReadOnlyList<ScreenShare> shares = _session.ScreenShares;
        int? pinned = _session.PinnedShareIndex;
        IReadOnlyList<CGRect> rects = ShareStageLayout.StageRects(size, shares.Select(share => share.Dimensions).ToList(), pinned, 260);
        string? pinnedId = _session.PinnedShareId;
        // Only a pin change after a pass with a real size springs; the first layout, or one made
        // while the stage has no size, snaps straight to the slots.
        bool moved = _hasLaidOut && pinnedId != _lastPinnedId;  // the stage's answer to the grid: the pinned share springs to its new slot
        _lastPinnedId = pinnedId;

        HashSet<string> wanted = shares.Select(share => share.Id).ToHashSet(StringComparer.Ordinal);
        // ToList takes the ids first, because removing from _tiles while enumerating its keys
        // would throw.
        foreach (string id in _tiles.Keys.Where(id => !wanted.Contains(id)).ToList())  // a share that left the list
        {
            ShareStageTile tile = _tiles[id];
            _tiles.Remove(id); _moves.Remove(id);
            _layer.Children.Remove(tile);
            tile.Dispose();
            Log.Share("stage: a share left the stage");
        }
        // Every From is then read afresh off tile.Frame, so a tile caught mid-spring sets off from
        // where it stands, not from its old start.
        if (moved) _moves.Clear();  // the new positions restart every tile's animation
        for (int index = 0; index < shares.Count; index++)
        {
            ScreenShare share = shares[index];
            ScreenShareStage.TileRole role = ScreenShareStage.Role(index, pinned);
            bool added = !_tiles.TryGetValue(share.Id, out ShareStageTile? tile);
            if (added)
            {
                tile = new ShareStageTile(share, role, _l, onToggle: id => _session.TogglePin(id));
                _tiles[share.Id] = tile;
                _layer.Children.Add(tile);
            }
            else tile!.Update(share, role);
            Canvas.SetZIndex(tile, (int)ScreenShareStage.TileZIndex(role));  // the pinned tile above the thumbnails, as in the Swift ZStack
            if (index < rects.Count)
            {
                // A tile added in this pass has no old slot and just appears at its rect; a
                // zero-width stage also places directly.
                if (moved && !added && size.Width > 0)
                {
                    _moves[share.Id] = (tile!.Frame, rects[index]);
                    continue;  // SwiftUI matches the tile across the re-layout and animates its geometry: the spring owns the frame
                }
                // A tile still in a running move is left to OnFrame; placing it here would make it
                // jump for one frame.
                if (!_moves.ContainsKey(share.Id)) tile!.Place(rects[index], animate: false);
                else _moves[share.Id] = (_moves[share.Id].From, rects[index]);  // a new pin target mid-move retargets the spring live
            }
        }
        if (moved && _moves.Count > 0) StartAnimating();
        // Set after the tiles are placed, and set back to false by a zero size, so a pin change
        // while the stage is hidden snaps.
        _hasLaidOut = size is { Width: > 0, Height: > 0 };

        SyncDrawing(shares, pinned, rects);
        _header.Update(shares, pinned, _session.LocalShareIds, _session.Screenshots.IsWorking);
        Canvas.SetLeft(_header, 16); Canvas.SetTop(_header, 16);
        CGRect railFrame = ScreenShareStage.RailFrame(size);
        Canvas.SetLeft(_rail, railFrame.X); Canvas.SetTop(_rail, railFrame.Y);
        _rail.Height = Math.Max(0, railFrame.Height);  // through the property: the measure reads visible tiles off it, so it has to invalidate
        _rail.Update();
    }

    /// The whiteboard layer for the pinned share (.stageDrawingLayer): one layer, built when the pin lands on another share and
    /// dropped when nothing is pinned; the foundation seam draws it in the designer's preview, the app builds it.
    private void SyncDrawing(IReadOnlyList<ScreenShare> shares, int? pinned, IReadOnlyList<CGRect> rects)
    {
        // A pin index outside either list counts as no pin and drops the layer; rects can be
        // shorter than shares.
        ScreenShare? pinnedShare = pinned is { } index && index >= 0 && index < shares.Count && index < rects.Count ? shares[index] : null;
        if (pinnedShare?.Id != _drawingShareId)
        {
            if (_drawing != null) { _layer.Children.Remove(_drawing); (_drawing as IDisposable)?.Dispose(); _drawing = null; }
            _drawingShareId = pinnedShare?.Id;
            // The id is recorded even when the hook gives no layer, so the hook is asked again
            // only once the pin moves to another share.
            if (pinnedShare != null && ScreenShareStageHooks.DrawingLayer(_context, pinnedShare) is FrameworkElement layer)
            {
                _drawing = layer;
                Canvas.SetZIndex(layer, 10);
                _layer.Children.Add(layer);
            }
        }
        if (_drawing == null || pinnedShare == null) return;
        // pinnedShare is non-null only when pinned indexes into rects.
        CGRect frame = rects[pinned!.Value];
        Canvas.SetLeft(_drawing, frame.X); Canvas.SetTop(_drawing, frame.Y);
        _drawing.Width = frame.Width; _drawing.Height = frame.Height;
    }

    private void StopShare(string shareId)  // the header's stop: the row's own share, stopped where it stands
    {
        Log.Share("stage: stop this share");
        _ = _session.StopScreenShareAsync(shareId);
    }

    /// The shared screenshot: the pinned tile's latest frame, encoded (SwiftUIShareStageView.takeScreenshot). The last-drawn frame
    /// lives on the tile's video view, so the bytes are read there; a remote share without a frame yet takes the server's own snapshot.
    private void TakeScreenshot()
    {
        IReadOnlyList<ScreenShare> shares = _session.ScreenShares;
        // With nothing pinned, or a pin index past the list, no screenshot is taken.
        if (_session.PinnedShareIndex is not { } index || index < 0 || index >= shares.Count) return;
        ScreenShare share = shares[index];
        // A remote share keeps its last picture (the mac reads the tile's own last-drawn frame): raw bytes are copied now, the
        // RGBA-to-BGRA conversion and the PNG's own compression run off the main thread (LiveKitScreenShareQuery.takePicture).
        Func<Task<byte[]?>>? readFrame = null;
        // readFrame stays null for the local participant's own share or a tile with no drawn frame
        // yet, and the session takes the picture its own way.
        if (share.ParticipantIdentity != _session.Grant?.Identity && _tiles.TryGetValue(share.Id, out ShareStageTile? tile)
            && tile.Video.Renderer?.LastDrawnFrame is { } frame)
        {
            // The with-copy shares the Data reference; ToArray takes the bytes now, before the
            // background conversion reads them.
            VideoFrame kept = frame with { Data = frame.Data.ToArray() };
            readFrame = () => Task.Run(async () => VideoFramePixels.ToBgra(kept, false) is { } pixels
                ? await ScreenshotPng.EncodeAsync(pixels.Bgra, pixels.Width, pixels.Height) : null);
        }
        _session.TakeScreenshot(share, readFrame);
    }

    /// Springs the tiles between the two tilings (Animation.swiftSpring, response 0.35, dampingFraction 0.66 — the stage's own
    /// pin settle): per-frame interpolation of the geometry on the render clock, the thumbnails' video idling while it plays.
    private void StartAnimating()
    {
        _moveStarted = DateTimeOffset.UtcNow;
        foreach (string id in _moves.Keys) _tiles[id].Video.IsAnimating = true;
        // A pin change during a spring restarts the clock for every moving tile but never
        // subscribes OnFrame twice.
        if (_isAnimating) return;
        _isAnimating = true;
        CompositionTarget.Rendering += OnFrame;
    }

    private void OnFrame(object? sender, object args)
    {
        double time = (DateTimeOffset.UtcNow - _moveStarted).TotalSeconds;
        SwiftSpring spring = SwiftSpring.PinChange;
        // Past the settle time the progress is forced to 1, so the last frame lands exactly on the
        // target whatever the spring's tail reads.
        bool settled = time >= spring.SettleTime.TotalSeconds;
        double progress = settled ? 1 : spring.Value(time);
        foreach ((string id, (CGRect from, CGRect to)) in _moves)
            if (_tiles.TryGetValue(id, out ShareStageTile? tile))
                tile.Place(SwiftSpring.Interpolate(from, to, progress), animate: !settled);
        if (settled) StopAnimating();
    }

    private void StopAnimating()
    {
        // Detach calls this whether or not a spring is running.
        if (!_isAnimating) return;
        _isAnimating = false;
        CompositionTarget.Rendering -= OnFrame;
        foreach ((string id, (_, CGRect to)) in _moves)
            if (_tiles.TryGetValue(id, out ShareStageTile? tile)) tile.Place(to, animate: false);  // land exactly on the target
        _moves.Clear();
    }

    /// The stage's reading part under an element (ScreenShareStage.StageView.accessibilityStageChildren' own reading): the
    /// header, then the rail, then the tiles' containers, then the whiteboard; everything else reads raw.
    public int ReadingPart(DependencyObject element)
    {
        // Walks up from the element and stops at the stage itself; an element outside the stage,
        // or one under none of these parts, reads as -1.
        for (DependencyObject? node = element; node != null; node = VisualTreeHelper.GetParent(node))
        {
            if (ReferenceEquals(node, _header)) return 0;
            if (ReferenceEquals(node, _rail)) return 1;
            if (node is ShareStageTile) return 2;
            if (_drawing != null && ReferenceEquals(node, _drawing)) return 3;
            if (ReferenceEquals(node, this)) break;
        }
        return -1;
    }
}
