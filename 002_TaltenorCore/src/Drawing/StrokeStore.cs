using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.Observation;

namespace Taltenor.Core.Drawing;

/// <summary>
/// The shared whiteboard as each window has it — the same announcements in the same
/// order, so both arrive at the same board.
/// Pure bookkeeping: it draws nothing and every change is announced; the board
/// reads <see cref="Strokes"/> and paints. Time comes from an injected
/// <see cref="TimeProvider"/>, so a test runs through half an hour in microseconds.
/// </summary>
public sealed class StrokeStore : ObservableObject
{
    private readonly TimeProvider _time;
    private IReadOnlyList<Stroke> _strokes = [];
    private BurnInRegistry _burnIn = new();

    public StrokeStore(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>What the board paints, oldest first. Pruning is the clock's business.</summary>
    public IReadOnlyList<Stroke> Strokes
    {
        get => _strokes;
        // Every change assigns a new list and never mutates the old one, so a reader holding the
        // previous list sees it unchanged. Each assignment raises a change, even when nothing
        // changed.
        private set { _strokes = value; OnPropertyChanged(); }
    }

    /// <summary>
    /// Apply one announcement. <paramref name="identity"/> is the author's participant
    /// identity; <paramref name="localIdentity"/> is our own, so our own strokes are drawn
    /// even on a burned-in share and survive an overlay.
    /// </summary>
    public void Apply(
        DrawingPayload payload, string identity, string? localIdentity = null,
        DateTimeOffset? at = null)
    {
        // One timestamp for the whole announcement.
        var now = at ?? _time.GetUtcNow();

        switch (payload)
        {
            case DrawingPayload.Overlay overlay:
                // Not a stroke: the burn-in registry notes the share's state, and an
                // active overlay drops the other participants' strokes on that share.
                _burnIn.Note(overlay.ShareId, overlay.Active, now);
                // An inactive overlay is only noted; strokes dropped earlier do not come back.
                if (overlay.Active)
                {
                    Strokes = _strokes.Where(stroke => stroke.ShareId != overlay.ShareId
                        || stroke.AuthorIdentity == localIdentity).ToList();
                }
                return;

            case DrawingPayload.Start { Value: var stroke }:
                // A burned-in share is not drawn, unless the stroke is our own.
                if (identity != localIdentity && _burnIn.IsBurnedIn(stroke.ShareId, now))
                    return;

                // A repeated StrokeId adds a second stroke; later Points and End reach only the
                // first.
                Strokes = [.._strokes, new Stroke(
                    stroke.StrokeId, stroke.ShareId, identity, stroke.WidthFactor,
                    stroke.Color, [stroke.Point], false, now)];
                return;

            case DrawingPayload.Points { StrokeId: var strokeId, Values: var values }:
                int growing = IndexOf(strokeId);
                // Points for a stroke that is not held (refused on a burned-in share, pruned or
                // cleared) are dropped, and so is its End.
                if (growing >= 0)
                    Replace(growing, _strokes[growing].Appending(values, now));
                return;

            case DrawingPayload.End { StrokeId: var strokeId }:
                int finished = IndexOf(strokeId);
                if (finished >= 0)
                    Replace(finished, _strokes[finished].Completed(now));
                return;

            case DrawingPayload.Clear:
                // Removes only the sender's strokes, on every share.
                Strokes = _strokes.Where(stroke => stroke.AuthorIdentity != identity).ToList();
                return;
        }
    }

    public void Prune(DateTimeOffset? at = null)
    {
        var now = at ?? _time.GetUtcNow();
        Strokes = _strokes.Where(stroke => !stroke.IsGone(now)).ToList();
        _burnIn.RemoveExpired(now);
    }

    public IReadOnlyList<Stroke> StrokesForShare(string shareId) =>
        _strokes.Where(stroke => stroke.ShareId == shareId).ToList();

    public bool IsBurnedIn(string shareId, DateTimeOffset? at = null) =>
        _burnIn.IsBurnedIn(shareId, at ?? _time.GetUtcNow());

    /// <summary>Leaving the room empties the board — a fresh join starts blank.</summary>
    public void Clear()
    {
        Strokes = [];
        _burnIn.Clear();
    }

    private int IndexOf(string strokeId)
    {
        for (int index = 0; index < _strokes.Count; index++)
            if (_strokes[index].Id == strokeId) return index;
        return -1;
    }

    private void Replace(int index, Stroke stroke)
    {
        // A copy, so the list already published stays untouched.
        var strokes = _strokes.ToList();
        strokes[index] = stroke;
        Strokes = strokes;
    }
}
