/*
 * Holds remote tracks that carry only their native handle, with the sid and source falling back to
 * their publication. It also runs a timer loop for remote video subscriptions. That loop compares
 * what each subscription's renderers currently need with the last request sent, and pushes only
 * the differences to the native publication.
 */
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

internal sealed class OtherRemoteTrack : ITrack
{
    private readonly RemotePublication _publication;

    public OtherRemoteTrack(global::LiveKit.Rtc.Track native, RemotePublication publication)
    {
        _publication = publication;
        Native = native;
    }

    public global::LiveKit.Rtc.Track Native { get; }

    public string? Sid => string.IsNullOrEmpty(Native.Sid) ? _publication.Sid : Native.Sid;

    public TrackSource Source => _publication.Source;
}

/// <summary>
/// Periodically aligns each tracked remote video subscription's enabled state
/// and requested dimensions with what its renderers need, sending only
/// changes. Keyed on the publication.
/// </summary>
internal sealed class AdaptiveStreamLoop : IDisposable
{
    private readonly Action<string> _log;
    /// <summary>
    /// Last request sent per publication; Track seeds a disabled entry, so the first tick that
    /// wants the track enabled sends both the enable and the dimensions.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<RemotePublication, AdaptiveStreamRequest> _sent = new();

    public AdaptiveStreamLoop(Action<string> log)
    {
        _log = log;
        // The timer starts here and fires on the thread pool. It can overlap Track and Forget,
        // which the concurrent dictionary tolerates.
        _timer = new Timer(_ => Tick(), null, AdaptiveStream.Interval, AdaptiveStream.Interval);
    }

    private readonly Timer _timer;

    /// <summary>
    /// Re-tracking a publication resets its record, so the next tick resends.
    /// </summary>
    public void Track(RemotePublication publication) => _sent[publication] = new AdaptiveStreamRequest(false, default);

    public void Forget(RemotePublication publication) => _sent.TryRemove(publication, out _);

    public void Clear() => _sent.Clear();

    public IReadOnlyDictionary<string, AdaptiveStreamRequest> Sent() =>
        _sent.ToDictionary(static pair => pair.Key.Sid, static pair => pair.Value, StringComparer.Ordinal);

    public void Dispose() => _timer.Dispose();

    private void Tick()
    {
        foreach (var (publication, sent) in _sent)
        {
            try
            {
                // Publications without a remote video track keep their entry and are rechecked
                // each tick.
                if (publication.Track is not RemoteVideoTrack video)
                {
                    continue;
                }

                var desired = AdaptiveStream.Request(video.Renderers);
                if (desired == sent)
                {
                    continue;
                }

                // The enabled state changes first; dimensions are only
                // requested for an enabled track.
                if (desired.IsEnabled != sent.IsEnabled)
                {
                    publication.Native.SetEnabled(desired.IsEnabled);
                }

                if (desired.IsEnabled)
                {
                    publication.Native.SetVideoDimensions((uint)desired.Dimensions.Width, (uint)desired.Dimensions.Height);
                }

                // Recorded only after the native calls succeed, so a failed update is retried on
                // the next tick.
                _sent[publication] = desired;
            }
            catch (Exception ex)
            {
                _log($"adaptive stream {publication.Sid}: {ex.Message}");
            }
        }
    }
}
