using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>A publication of one of our own tracks.</summary>
internal sealed class LocalPublication : ILocalTrackPublication
{
    private readonly LiveKitLibrary _library;

    public LocalPublication(LiveKitLibrary library, global::LiveKit.Rtc.LocalTrackPublication native)
    {
        _library = library;
        Native = native;
    }

    internal global::LiveKit.Rtc.LocalTrackPublication Native { get; }

    public string Sid => Native.Sid ?? "";

    public string Name => Native.Name ?? "";

    /// <summary>
    /// A source left at its default value counts as unset, so the publication's native source is
    /// mapped instead.
    /// </summary>
    public TrackSource Source => Track?.Source is { } source && source != default
        ? source
        : PublishSettings.Source(Native.Source);

    /// <summary>
    /// The track's own mute state when there is a track, otherwise the
    /// publication's.
    /// </summary>
    public bool IsMuted => Native.Track?.IsMuted ?? Native.IsMuted;

    public ITrack? Track => _library.LocalTrack(Native.Track, Native.Sid);

    /// <summary>
    /// An existing track's mute is set locally. Turning off a local camera
    /// also stops capture.
    /// </summary>
    internal async Task MuteAsync()
    {
        // Already muted: returns before stopping capture, so a stopped camera is not stopped a
        // second time.
        if (IsMuted)
        {
            return;
        }

        Native.Track?.Mute();
        if (Track is ILocalVideoTrack video)
        {
            await video.StopAsync();
        }
    }

    internal async Task UnmuteAsync()
    {
        if (!IsMuted)
        {
            return;
        }

        // Capture restarts before the track unmutes, so if StartAsync throws the track stays
        // muted.
        if (Track is ILocalVideoTrack video)
        {
            await video.StartAsync();
        }

        Native.Track?.Unmute();
    }
}
