/*
 * Exposes the local side of a connection by reading identity, name, metadata and attributes
 * straight from the binding's local participant, and by asking the room for speaking state,
 * quality and join time by that identity. Track publishing and the microphone and camera toggles
 * all queue on one semaphore, and their locked helpers start the track, publish it through the
 * binding, register the sid with the library and remember the handle. Unpublishing and the
 * end-of-connection sweep forget handles from the lock-guarded list and stop or release each one
 * according to its kind.
 */
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>
/// The local participant's view on this connection. Nothing here is cached: every
/// property is read from the connection's own participant.
/// </summary>
internal sealed class LocalParticipant(LiveKitRoom room, LiveKitLibrary library) : ILocalParticipant
{
    /// <summary>
    /// One permit, awaited across publish calls. SetAsync calls PublishLockedAsync while holding
    /// it, and SemaphoreSlim is not reentrant, so the locked helpers must never wait on it again or
    /// they would deadlock.
    /// </summary>
    private readonly SemaphoreSlim _serial = new(1, 1);
    /// <summary>
    /// Guards only _tracks; no await happens inside it, so a synchronous lock is enough.
    /// </summary>
    private readonly Lock _tracksLock = new();
    /// <summary>
    /// Handles this participant published, kept so that the end of the connection can stop them.
    /// </summary>
    private readonly List<ILocalTrack> _tracks = [];

    /// <summary>
    /// Null while the room has no local participant; every member below has to cope with that.
    /// </summary>
    private global::LiveKit.Rtc.LocalParticipant? Native => room.Native.LocalParticipant;

    /// <summary>
    /// An empty identity reads as null, so the room lookups below get null rather than "".
    /// </summary>
    public string? Identity =>
        Native?.Identity is { Length: > 0 } identity ? identity : null;

    public string? Name => Native?.Name;

    public string? Metadata => Native?.Metadata;

    /// <summary>
    /// Falls back to a shared empty map so callers never see null.
    /// </summary>
    public IReadOnlyDictionary<string, string> Attributes =>
        Native?.Attributes ?? LiveKitRoom.NoAttributes;

    /// <summary>
    /// Speaking, quality and join time are looked up in the room by Identity.
    /// </summary>
    public bool IsSpeaking => room.IsSpeaking(Identity);

    public ConnectionQuality ConnectionQuality => room.Quality(Identity);

    public DateTimeOffset? JoinedAt => room.JoinedAt(Identity);

    public IReadOnlyList<ITrackPublication> AudioTracks =>
        Publications(TrackKinds.IsAudio);

    public IReadOnlyList<ITrackPublication> VideoTracks =>
        Publications(TrackKinds.IsVideo);

    public bool IsLocal => true;

    /// <summary>
    /// Keeps only local publications of the given kind and sorts them by Sid ordinally, so repeated
    /// reads list them in the same order; for example, "TR_b" and "TR_a" come back as TR_a, then
    /// TR_b. The list is empty when not connected.
    /// </summary>
    private List<ITrackPublication> Publications(Func<global::LiveKit.Rtc.TrackPublication, bool> kind) =>
        [.. (Native?.TrackPublications?.Values ?? [])
            .OfType<global::LiveKit.Rtc.LocalTrackPublication>()
            .Where(publication => kind(publication))
            .OrderBy(publication => publication.Sid, StringComparer.Ordinal)
            .Select(publication => (ITrackPublication)room.Wrap(publication))];

    /// <summary>
    /// Throws when not connected. It does not take _serial, so data can go out while a track
    /// publish is in progress.
    /// </summary>
    public Task PublishAsync(byte[] data, DataPublishOptions? options = null) =>
        (Native ?? throw LiveKitRoom.NotConnected()).PublishDataAsync(data, PublishSettings.Data(options));

    public Task<ILocalTrackPublication> SetMicrophoneAsync(bool enabled) =>
        SetAsync(global::Taltenor.Core.CallKitCore.LiveKit.TrackSource.Microphone, enabled, null, null);

    public Task<ILocalTrackPublication> SetCameraAsync(
        bool enabled, CameraCaptureOptions? captureOptions = null, IVideoProcessor? processor = null) =>
        SetAsync(global::Taltenor.Core.CallKitCore.LiveKit.TrackSource.Camera, enabled, captureOptions, processor);

    private async Task<ILocalTrackPublication> SetAsync(
        global::Taltenor.Core.CallKitCore.LiveKit.TrackSource source, bool enabled,
        CameraCaptureOptions? captureOptions, IVideoProcessor? processor)
    {
        await _serial.WaitAsync();
        try
        {
            // The video list can also hold screen-share publications, so the Source filter picks
            // out the camera: with a camera and a screen share both published, only the camera
            // matches.
            var existing = (source == global::Taltenor.Core.CallKitCore.LiveKit.TrackSource.Microphone ? AudioTracks : VideoTracks)
                .OfType<LocalPublication>()
                .FirstOrDefault(publication => publication.Source == source);
            if (existing is not null)
            {
                // An existing publication is reused: toggling mutes or unmutes it instead of
                // unpublishing and publishing again.
                if (enabled) await existing.UnmuteAsync();
                else await existing.MuteAsync();
                return existing;
            }
            if (!enabled)
            {
                // Off, and nothing to switch off.
                return null!;
            }
            if (source == global::Taltenor.Core.CallKitCore.LiveKit.TrackSource.Microphone)
            {
                // Passing null publish options makes PublishLockedAsync fall back to the room's
                // default audio options.
                var microphone = await library.CreateMicrophoneTrackAsync(null);
                return await PublishLockedAsync(microphone, null);
            }
            var camera = await library.CreateCameraTrackAsync(
                captureOptions ?? new CameraCaptureOptions(null, null, 30));
            // The processor is set before PublishLockedAsync starts the track, so it is in place
            // from the first frame.
            camera.Processor = processor;
            return await PublishLockedAsync(camera, null);
        }
        finally
        {
            // Released in finally, so a create or publish that throws does not leave every later
            // toggle or publish waiting forever.
            _serial.Release();
        }
    }

    public async Task<ILocalTrackPublication> PublishAsync(
        ILocalAudioTrack track, AudioPublishOptions? options = null)
    {
        // Queues behind any toggle in progress, then runs the same locked path SetAsync uses.
        await _serial.WaitAsync();
        try { return await PublishLockedAsync(track, options); }
        finally { _serial.Release(); }
    }

    public async Task<ILocalTrackPublication> PublishAsync(
        ILocalVideoTrack track, VideoPublishOptions? options = null)
    {
        await _serial.WaitAsync();
        try { return await PublishLockedAsync(track, options); }
        finally { _serial.Release(); }
    }

    private async Task<ILocalTrackPublication> PublishLockedAsync(
        ILocalAudioTrack track, AudioPublishOptions? options)
    {
        // The caller must already hold _serial. The connection check comes before the type check.
        var native = Native ?? throw LiveKitRoom.NotConnected();
        if (track is not MicrophoneTrack microphone) throw new ArgumentException("Not a track this library made.", nameof(track));

        // Capture starts before the binding publishes. The handle is marked, registered and
        // remembered only after PublishTrackAsync returns, so a publish that throws leaves nothing
        // in _tracks.
        await microphone.StartAsync();
        var publication = await native.PublishTrackAsync(
            microphone.Native, PublishSettings.Microphone(options ?? room.Options.DefaultAudioPublishOptions));
        microphone.MarkPublished(publication.Sid);

        library.Published(publication.Sid, microphone);
        Remember(microphone);
        return room.Wrap(publication);
    }

    private async Task<ILocalTrackPublication> PublishLockedAsync(
        ILocalVideoTrack track, VideoPublishOptions? options)
    {
        var native = Native ?? throw LiveKitRoom.NotConnected();
        // Only camera and buffer tracks have a binding track to hand over; any other
        // implementation is rejected.
        var nativeTrack = track switch
        {
            CameraTrack camera => camera.Native,
            BufferTrack buffer => buffer.Native,
            _ => throw new ArgumentException("Not a track this library made.", nameof(track)),
        };

        var publishOptions = options ?? room.Options.DefaultVideoPublishOptions;

        // Whatever of the options the managed value carries that the binding does not:
        // the Rust core decides it, and saying so here keeps that from being a guess.
        var notCarried = PublishSettings.NotCarried(publishOptions, track.Source);
        // Logs only when some option was actually dropped.
        if (notCarried.Count > 0)
        {
            library.Log($"publish {track.Source}: the binding carries no {string.Join(", ", notCarried)}; the Rust core decides them");
        }

        await track.StartAsync();
        var publication = await native.PublishTrackAsync(
            nativeTrack, PublishSettings.Video(publishOptions, track.Source));
        library.Published(publication.Sid, track);
        LocalTracks.MarkPublished(track, publication.Sid);
        Remember(track);
        return room.Wrap(publication);
    }

    public async Task UnpublishAsync(ILocalTrackPublication publication)
    {
        // When not connected this does nothing and the track is left as it is.
        var native = Native;
        if (native is null) return;

        // The handle is taken before the binding unpublishes, and the cleanup below works on it.
        var track = publication.Track;
        await native.UnpublishTrackAsync(publication.Sid);
        library.Unpublished(publication.Sid);

        if (track is ILocalTrack local) Forget(local);
        // The order of the cases matters: microphone and buffer tracks are matched before the
        // general case. Buffer tracks are released rather than stopped, and any other local track,
        // such as a camera, is stopped.
        switch (track)
        {
            case MicrophoneTrack microphone:
                microphone.MarkUnpublished();
                await microphone.StopAsync();
                break;
            case BufferTrack buffer:
                buffer.Release();
                break;
            case ILocalTrack served:
                await served.StopAsync();
                break;
        }
    }

    /// <summary>
    /// The connection has ended, so no track is still catching a session here: stops
    /// every capture the listing still carries and forgets them, and tells the library
    /// each was unpublished — so a later <c>LocalTracks()</c> does not open with tracks
    /// that stopped with the previous connection.
    /// </summary>
    internal void StopTracksOfEndedConnection()
    {
        ILocalTrack[] stopping;
        using (_tracksLock.EnterScope())
        {
            // Copies the list and clears it under the lock, then stops tracks outside it, so the
            // lock is never held while a track stops.
            stopping = [.. _tracks];
            _tracks.Clear();
        }

        foreach (var track in stopping)
        {
            // Tracks without a sid were never registered with the library, so only those with one
            // are unregistered.
            if (track.Sid is string sid) library.Unpublished(sid);
            try
            {
                switch (track)
                {
                    case MicrophoneTrack microphone:
                        microphone.MarkUnpublished();
                        // A synchronous stop is used here because this method is not async.
                        microphone.StopCapture();
                        break;
                    case BufferTrack buffer:
                        buffer.Release();
                        break;
                    default:
                        // Blocks the calling thread until the stop completes.
                        track.StopAsync().GetAwaiter().GetResult();
                        break;
                }
            }
            catch (Exception exception)
            {
                // Each track has its own try, so one failure is logged and the remaining tracks
                // are still stopped.
                library.Log($"stopping the {track.Source} track after the connection ended failed: {exception.Message}");
            }
        }
    }

    /// <summary>
    /// What this participant currently publishes, as handles of this library.
    /// </summary>
    internal IReadOnlyList<ILocalTrack> PublishedTracks()
    {
        using (_tracksLock.EnterScope())
        {
            // Returns a copy, so callers can enumerate it while tracks are published or
            // unpublished.
            return [.. _tracks];
        }
    }

    // The handle on a track this library made and published, so the end of the
    // connection can stop it. Forgotten again on unpublish.
    internal void Remember(ILocalTrack track)
    {
        using (_tracksLock.EnterScope())
        {
            // The Contains check keeps a handle listed once even if it is remembered twice.
            if (!_tracks.Contains(track)) _tracks.Add(track);
        }
    }

    private void Forget(ILocalTrack track)
    {
        using (_tracksLock.EnterScope())
        {
            // Removing a handle that is not listed does nothing.
            _tracks.Remove(track);
        }
    }
}
