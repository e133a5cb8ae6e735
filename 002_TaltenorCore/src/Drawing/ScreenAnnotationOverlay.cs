using System.Linq;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;
using Taltenor.Core.Sharing;

namespace Taltenor.Core.Drawing;

/// <summary>The public action of the beta: wanting the whole screen under the	annotation overlay, telling the room, and tearing it back down.</summary>
/// <remarks>
/// Nothing here knows how to draw. It asks a <see cref="IAnnotationOverlaySurface"/>
/// to show and hide a display and tells the room, over the drawing channel, who is
/// drawing. The room is told only once the window is up; "wanted" is never treated
/// as "up".
///
/// Only a share that supports annotations, on a display the surface has, can be
/// drawn over. Wanting another costs nothing: the overlay stays down.
/// </remarks>
public sealed class ScreenAnnotationOverlay : ObservableObject
{
    /// <summary>How often the controller re-announces an overlay it has open, so a peer that						joined mid-stroke learns, and so the room can tell "still open" from						"quit without saying so" once <see cref="BurnInRegistry.Expiry"/> has passed.</summary>
    public static TimeSpan HeartbeatInterval => BurnInRegistry.AnnounceInterval;

    private readonly IDrawingPublisher _publisher;
    private readonly ScreenOverlaySetting _setting;
    private readonly IAnnotationOverlaySurface _surface;

    /// <summary>Each publish's rank, so the whole screen we draw over is the newest						one's.</summary>
    private readonly Dictionary<string, long> _publishOrder = new(StringComparer.Ordinal);

    private readonly Func<IReadOnlyDictionary<string, ScreenSharePublisher.Capture>> _published;
    private readonly Func<string, double?> _hueOf;
    private readonly TimeProvider _time;
    private long _sequence;
    private string? _targetDisplayId;

    /// <summary>Creates a controller over the moving parts, for tests and for						<see cref="ForSession"/>.</summary>
    /// <param name="published">Our own publishes, newest capture wins per share.</param>
    /// <param name="hueOf">The hue to colour an arrival with, keyed by the 				identity the relayed payload names.</param>
    public ScreenAnnotationOverlay(
        IDrawingPublisher publisher,
        ScreenOverlaySetting setting,
        IAnnotationOverlaySurface surface,
        Func<IReadOnlyDictionary<string, ScreenSharePublisher.Capture>> published,
        Func<string, double?> hueOf,
        TimeProvider? time = null)
    {
        _publisher = publisher;
        _setting = setting;
        _surface = surface;
        _published = published;
        _hueOf = hueOf;
        _time = time ?? TimeProvider.System;
        Strokes = new StrokeStore(_time);
        // A change to the switch is acted on at once rather than on the next timer tick. Turning
        // it off tears the overlay down straight away.
        setting.PropertyChanged += (_, _) => Heartbeat();
    }

    /// <summary>Subscribes <paramref name="session"/>'s drawing fan-out to a controller						the app asks for on its first use.</summary>
    public static ScreenAnnotationOverlay ForSession(
        CallSession session,
        ScreenOverlaySetting setting,
        IAnnotationOverlaySurface surface,
        TimeProvider? time = null)
    {
        var controller = new ScreenAnnotationOverlay(
            session,
            setting,
            surface,
            published: () => session.Sharing.Published,
            hueOf: identity => session.Participants.FirstOrDefault(participant => participant.Id == identity)?.Hue,
            time);
        // Every drawing frame the session raises, the room's included, goes through Ingest.
        session.DrawingFrame += controller.Ingest;
        return controller;
    }

    /// <summary>Every stroke we know about, ours and the room's.</summary>
    public StrokeStore Strokes { get; }

    /// <summary>The share the overlay is over, or <c>null</c> when it is not wanted.</summary>
    public string? TargetShareId { get; private set => SetProperty(ref field, value); }

    /// <summary>Whether we are asking for a paintable share right now. The room is told						only once <see cref="IsActive"/>.</summary>
    public bool IsWanted { get; private set => SetProperty(ref field, value); }

    /// <summary>Whether the window is standing right now, and so the room is shown						drawing over the screen.</summary>
    public bool IsActive { get; private set => SetProperty(ref field, value); }

    /// <summary>Whether the user hid the overlay; cleared when the meeting ends.</summary>
    public bool IsSuppressed { get; private set; }

    /// <summary>Announces an open overlay and drops strokes that have aged out.</summary>
    /// <remarks>
    /// Called on a timer the app owns; evaluating again picks up a share that came
    /// or went since the last call.
    /// </remarks>
    public void Heartbeat()
    {
        Strokes.Prune();
        Evaluate();
    }

    private void Evaluate()
    {
        if (IsSuppressed || !_setting.IsEnabled)
        {
            Teardown(IsSuppressed ? "hidden from the tray" : "switched off");
            return;
        }
        var published = _published();

        // ToList is needed because removing keys while enumerating them would throw. A share id
        // that is published again later gets a fresh, newest rank.
        foreach (var sid in _publishOrder.Keys.Where(sid => !published.ContainsKey(sid)).ToList())
        {
            _publishOrder.Remove(sid);
        }

        // New shares rank by sequence, so the newest one is the one we draw over.
        foreach (var sid in published.Keys)
        {
            if (!_publishOrder.ContainsKey(sid))
            {
                // The pre-increment makes the first rank 1. If A is ranked 1 and B appears on a
                // later call, B gets 2 and is tried first.
                _publishOrder[sid] = ++_sequence;
            }
        }
        // Checked only after the rank bookkeeping, so ended shares are forgotten even when nothing
        // is published.
        if (published.Count == 0)
        {
            Teardown("no share");
            return;
        }
        (string Id, string DisplayId)? target = null;
        // Newest first, falling back to an older share when the newest cannot be annotated. Every
        // key has a rank because of the loop above.
        foreach (var (sid, capture) in published.OrderByDescending(entry => _publishOrder[entry.Key]))
        {
            if (!ScreenSharePublisher.SupportsAnnotations(capture) || !_surface.HasDisplay(capture.DisplayId))
                continue;
            target = (sid, capture.DisplayId);
            break;
        }
        if (target is not var (id, displayId))
        {
            Teardown("no whole screen to annotate");
            return;
        }
        // Moving to another share tears down first, so the room hears "off" for the old share and
        // its strokes are cleared. Teardown also nulls TargetShareId, so the log below fires.
        if (TargetShareId is { } held && held != id)
            Teardown("the target moved to another share");
        // Evaluate runs on every heartbeat, so this logs only when the target changes.
        if (TargetShareId != id || _targetDisplayId != displayId)
        {
            App.Log.Share($"annotation overlay wanted on share {id}, display {displayId}");
        }
        TargetShareId = id;
        _targetDisplayId = displayId;
        IsWanted = true;
        // Show is called on every evaluation. If it throws, IsWanted stays true and the next
        // heartbeat tries again.
        try
        {
            _surface.Show(displayId);
        }
        catch (Exception error)
        {
            App.Log.Share($"annotation overlay did not open: {App.Log.Describe(error)}");
        }
        // Re-announcing each heartbeat while active is what keeps the room's claim inside
        // BurnInRegistry.Expiry.
        if (IsActive)
        {
            Announce(id, active: true);
        }
    }

    /// <summary>The window is up and painting; from here the room is shown on						<see cref="IsActive"/>, never on <see cref="IsWanted"/>.</summary>
    public void OverlayReady()
    {
        // Ignored if the window arrives after a teardown, or if it is already active, so the room
        // hears no second "on".
        if (!IsWanted || TargetShareId is not { } id || IsActive)
        {
            return;
        }
        IsActive = true;
        App.Log.Share($"annotation overlay painting over share {id}, announcing burn-in");
        Announce(id, active: true);
    }

    /// <summary>The window went away on its own (panel closed, display gone); nothing						is painted any more, whatever we still wanted.</summary>
    public void OverlayClosed()
    {
        // A retraction is sent only for an overlay the room was told about.
        if (!IsActive)
        {
            return;
        }
        IsActive = false;
        App.Log.Share("annotation overlay closed by itself, burn-in retracted");
        if (TargetShareId is { } id)
        {
            Announce(id, active: false);
        }
    }

    /// <summary>The user chose to hide the overlay from the tray: the window down and the						burn-in silenced until the meeting ends. The preference is a side effect, not the switch.</summary>
    public void Suppress()
    {
        App.Log.Share("annotation overlay hidden from the tray");
        IsSuppressed = true;
        Teardown("hidden from the tray");
        // Set after Teardown. The PropertyChanged handler then re-evaluates, finds IsSuppressed,
        // and Teardown returns early because the overlay is already down.
        _setting.IsEnabled = false;
    }

    /// <summary>The meeting ended: tear down and forget last meeting's shares and						strokes.</summary>
    public void CallEnded()
    {
        IsSuppressed = false;
        Teardown("the meeting ended");
        // Strokes are cleared here even when Teardown returned early because nothing was wanted.
        _publishOrder.Clear();
        Strokes.Clear();
    }

    /// <summary>One arriving frame for <see cref="StrokeStore"/>, from here or the						room.</summary>
    /// <param name="authorIdentity">The participant's id.</param>
    public void Ingest(DrawingPayload payload, string authorIdentity)
    {
        // Overlay frames are claims, not strokes, so they never reach the store.
        if (payload is DrawingPayload.Overlay)
        {
            return;
        }
        if (payload is DrawingPayload.Start { Value: var start })
        {
            if (start.ShareId != TargetShareId)
                return;
            // The colour is the payload's own, else the author's hue, else the first participant
            // hue.
            var colour = start.Color ?? OKLCH.Stroke(_hueOf(authorIdentity) ?? OKLCH.ParticipantHues[0]).Hex;
            Strokes.Apply(new DrawingPayload.Start(start with { Color = colour }), authorIdentity);
            return;
        }
        Strokes.Apply(payload, authorIdentity);
    }

    /// <summary>Puts us down if we were wanted or up, and tells the room if we were							painting.</summary>
    private void Teardown(string reason)
    {
        if (!IsWanted && !IsActive)
            return;
        // Read before the fields are cleared, because the retraction below still needs them.
        var announce = IsActive;
        var id = TargetShareId;
        IsWanted = false;
        IsActive = false;
        TargetShareId = null;
        _targetDisplayId = null;
        Strokes.Clear();
        App.Log.Share($"annotation overlay down: {reason}");
        // Hide comes after IsActive is cleared. If the surface reports OverlayClosed, that call
        // returns without retracting a second time.
        _surface.Hide();
        if (announce && id is not null)
        {
            Announce(id, active: false);
        }
    }

    /// <summary>Tells the room whether we are painting over <paramref name="shareId"/>.</summary>
    private void Announce(string shareId, bool active)
    {
        // Not awaited. While active, the next heartbeat sends the claim again anyway.
        _ = _publisher.PublishDrawingAsync(new DrawingPayload.Overlay(shareId, active));
    }
}
