using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;
using Taltenor.Core.Windows.Island;

namespace Taltenor.App.Windows;

/// <summary>The fullscreen share-stage's participant column: the room's avatars with their message pills, each easing into its place as the rows change.</summary>
internal sealed class ShareStageRail : Grid {
    private readonly CallViewContext _context;
    private readonly ScrollViewer _scroller = new();
    private readonly StackPanel _column = new() { HorizontalAlignment = HorizontalAlignment.Center };
    /// <summary>
    /// Rows are keyed by participant id with ordinal comparison.
    /// </summary>
    private readonly Dictionary<string, RailRow> _rows = new(StringComparer.Ordinal);
    /// <summary>
    /// Tweens are keyed by row object rather than by id. A rebuilt row therefore starts its own
    /// tween, and the old one is pruned below.
    /// </summary>
    private readonly Dictionary<RailRow, IslandTween> _tops = [];
    /// <summary>
    /// This flag keeps OnTopsFrame subscribed at most once.
    /// </summary>
    private bool _stepping;

    public ShareStageRail(CallViewContext context) {
        _context = context;
        Width = 200;
        VerticalAlignment = VerticalAlignment.Top;
        // The rail adds no automation node of its own. The named scroller represents it.
        AutomationProperties.SetAccessibilityView(this, AccessibilityView.Raw);

        _scroller.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
        _scroller.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
        _scroller.HorizontalScrollMode = ScrollMode.Disabled;
        _scroller.VerticalScrollMode = ScrollMode.Enabled;
        _scroller.IsTabStop = false;
        _column.Padding = new Thickness(0, 30, 0, ParticipantRail.BottomPadding);
        _column.Width = 200;
        _scroller.Content = _column;
        AutomationProperties.SetName(_scroller, context.Localization["room.stage.participants"]);
        Children.Add(_scroller);
    }

    /// <summary>Reconcile the rows and where each one stands. A bubble with a current message keeps its message pill,
    /// so its row settles lower; fewer pills, and the column slides up.</summary>
    public void Update() {
        var session = _context.Session;
        var participants = session.Participants;
        var ids = participants.Select(participant => participant.Id).ToList();
        // Departed rows go first. ToList copies the keys, so the dictionary is not modified while
        // it is enumerated.
        foreach (var id in _rows.Keys.Where(id => !ids.Contains(id)).ToList()) {
            var row = _rows[id]; _rows.Remove(id);
            _column.Children.Remove(row);
        }
        for (var index = 0; index < participants.Count; index++) {
            var p = participants[index];
            // A changed display name rebuilds the row, because the row and its pill take the name
            // only at construction.
            if (!_rows.TryGetValue(p.Id, out var row) || row.DisplayName != p.DisplayName) {
                if (row is not null) _column.Children.Remove(row);
                row = new(_context, p);
                _rows[p.Id] = row;
            } else {
                // The same bubble, repainted in place: its click options switch with the room.
                ParticipantBubble.Update(row.Tile, session, p, 104, _context.Localization, interaction: RailRow.BackToBubbles(session, _context.Localization));
            }
            // Each row is moved into its participant's index. Math.Min keeps the insert in range
            // when the column is shorter than index.
            var slot = _column.Children.IndexOf(row);
            if (slot != index) {
                if (slot >= 0) _column.Children.RemoveAt(slot);
                _column.Children.Insert(Math.Min(index, _column.Children.Count), row);
            }
            // After the first row, each row stands lower by the rail's padding, more for those whose messages are current.
            var settled = session.Chat.Bubbles.Message(p.Id) is not null;
            // The first row sits at 0. Each later row sits at 13 plus the rail's row padding,
            // which differs for rows with a current message.
            var top = index == 0 ? 0 : 13 + ParticipantRail.RowTopPadding(false, settled);
            // Each resorted row eases by its own distance, so an overtaken one lands in its new place.
            if (!_tops.TryGetValue(row, out var tracked)) { _tops[row] = new(top); row.Margin = new(0, top, 0, 0); }
            else if (IsLoaded) tracked.Retarget(top, IslandView.Now, 0.2, EaseOut);
            else { tracked.Set(top); row.Margin = new(0, top, 0, 0); }
        }
        // This drops tweens of rows that were removed or replaced, so OnTopsFrame never touches a
        // detached row.
        foreach (var row in _tops.Keys.Where(row => !_rows.ContainsValue(row)).ToList()) _tops.Remove(row);
        // The frame loop starts only if a tween is running and no loop is already subscribed.
        if (!_stepping && _tops.Values.Any(track => track.IsRunning(IslandView.Now))) {
            _stepping = true;
            CompositionTarget.Rendering += OnTopsFrame;
        }
    }

    /// <summary>
    /// Every tracked row gets its tween's value each frame. The loop unsubscribes once nothing
    /// moves, or as soon as the rail is unloaded, leaving rows where they stand.
    /// </summary>
    private void OnTopsFrame(object? sender, object args) {
        var now = IslandView.Now;
        var moving = false;
        foreach (var (row, track) in _tops) {
            moving |= track.IsRunning(now);
            row.Margin = new(0, track.Value(now), 0, 0);
        }
        if (moving && IsLoaded) return;
        _stepping = false;
        CompositionTarget.Rendering -= OnTopsFrame;
    }

    /// <summary>
    /// (0, 0, 0.58, 1) is the standard CSS ease-out curve.
    /// </summary>
    private static readonly CubicCurve EaseOut = new(0, 0, 0.58, 1);

    /// <summary>One share-stage avatar: the participant's bubble with its message pill.</summary>
    private sealed class RailRow : Grid {
        public RailRow(CallViewContext context, CallParticipant participant) {
            DisplayName = participant.DisplayName;
            Width = 104;
            Height = 104;
            HorizontalAlignment = HorizontalAlignment.Center;
            // 104 is used for the row's width, height and tile, and again in Update and
            // BackToBubbles, so all of them must change together.
            Tile = ParticipantBubble.Make(context.Session, participant, 104, context.Localization, interaction: BackToBubbles(context.Session, context.Localization));
            Children.Add(Tile);
            // The message's pill on this tip; clicking it asks for the chat.
            Children.Add(new BubbleMessagePillSlot(context.Session.Chat.Bubbles, participant.Id, 104, participant.DisplayName, () => context.Session.IsChatRequested = true, context.Localization) { KeepsDark = true });
        }

        public string DisplayName { get; }
        public ParticipantTile Tile { get; }

        /// <summary>The tile's click: it returns the room to its bubbles; the tile has no menu.</summary>
        public static ParticipantTileInteraction BackToBubbles(CallSession session, Taltenor.Core.Preferences.Localization l) =>
            new(104, new TileClick.Run(l["room.stage.backToBubbles"], session.ShowBubbles), () => []);
    }
}
