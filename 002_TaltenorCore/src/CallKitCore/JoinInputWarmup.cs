/*
 * Creates and starts the local microphone and camera tracks ahead of joining a call, then either
 * publishes them to a participant or stops them. Start launches the background work and stores its
 * task. PublishAsync and DiscardAsync each wait for that task, and a shared finished flag lets
 * only the first of them act on the tracks. A track that fails to be created is left out, one that
 * fails to start is dropped, and every stop swallows its own errors. Progress is logged against a
 * stopwatch started at construction.
 */
namespace Taltenor.Core.CallKitCore;
using LiveKit;
using App;
public sealed class JoinInputWarmup(ILiveKit liveKit)
{
    private ILocalAudioTrack? _microphone;
    private ILocalVideoTrack? _camera;
    private Task? _starting;
    private bool _isFinished;
    private readonly System.Diagnostics.Stopwatch _startedAt = System.Diagnostics.Stopwatch.StartNew();

    public void Start(
        bool microphone,
        CameraCaptureOptions? camera,
        IVideoProcessor? effects)
    {
        // The task is kept so that PublishAsync and DiscardAsync can await it before touching the
        // tracks.
        _starting = StartAsync(microphone, camera, effects);
    }

    private async Task StartAsync(
        bool wantsMicrophone,
        CameraCaptureOptions? cameraOptions,
        IVideoProcessor? effects)
    {
        ILocalAudioTrack? microphone = null;
        ILocalVideoTrack? camera = null;
        if (wantsMicrophone)
        {
            // The tracks are created one after the other, microphone first; a failed creation
            // yields null instead of throwing.
            microphone = await Make(() => liveKit.CreateMicrophoneTrackAsync(null), "microphone");
        }
        if (cameraOptions is not null)
        {
            camera = await Make(() => liveKit.CreateCameraTrackAsync(cameraOptions), "camera");
        }
        // Effects are attached before the camera starts; with no camera they go unused.
        if (camera is not null) camera.Processor = effects;
        // The tracks are stored before starting so the drop methods below can find and clear them.
        _microphone = microphone;
        _camera = camera;
        // Both starts run at the same time, and a null track counts as started.
        Task<bool> i = StartTrackAsync(microphone, "microphone");
        Task<bool> video = StartTrackAsync(camera, "camera");
        bool audioStarted = await i;
        bool videoStarted = await video;
        if (!audioStarted) await DropMicrophoneAsync();
        if (!videoStarted) await DropCameraAsync();
    }

    /// A local track that will not build may still have spent a
    /// microphone's permission prompt -- that happens before capture --
    /// so one that fails closes quietly and the call tries again in the
    /// foreground.
    private static async Task<T?> Make<T>(Func<Task<T>> make, string name)
        where T : class
    {
        try { return await make(); }
        catch (Exception e)
        {
            Log.Call(name + " could not be made early: " + e.Message);
            return null;
        }
    }

    public bool HasCamera => _camera is not null;

    public async Task<Published> PublishAsync(ILocalParticipant participant)
    {
        if (_starting is { } starting) await starting;
        Published published = default;
        // A second publish, or one after a discard, returns both flags false without touching
        // anything.
        if (_isFinished) return published;
        _isFinished = true;
        if (_microphone is { } microphone)
        {
            try
            {
                await participant.PublishAsync(microphone, (AudioPublishOptions?)null);
                published.Microphone = true;
                Log.Call("microphone published after " + Elapsed());
            }
            catch (Exception e)
            {
                Log.Call("microphone did not publish: " + e.Message);
                // A microphone that fails to publish is stopped along with local recording, and
                // the camera still gets its attempt.
                await StopAsync(microphone);
            }
        }
        if (_camera is { } camera)
        {
            try
            {
                await participant.PublishAsync(camera, (VideoPublishOptions?)null);
                published.Camera = true;
                Log.Call("camera published after " + Elapsed());
            }
            catch (Exception e)
            {
                Log.Call("camera did not publish: " + e.Message);
                await StopQuietly(camera);
            }
        }
        // Both fields are cleared after publishing, so this object no longer holds the tracks.
        _microphone = null;
        _camera = null;
        return published;
    }

    public async Task DiscardAsync()
    {
        if (_starting is { } starting) await starting;
        if (_isFinished) return;
        _isFinished = true;
        if (_microphone is { } microphone) await StopAsync(microphone);
        if (_camera is { } camera) await StopQuietly(camera);
        _microphone = null;
        _camera = null;
    }

    private async Task DropMicrophoneAsync()
    {
        if (_microphone is not { } microphone) return;
        _microphone = null;
        await StopAsync(microphone);
    }

    private async Task DropCameraAsync()
    {
        if (_camera is not { } camera) return;
        _camera = null;
        await StopQuietly(camera);
    }

    private string Elapsed() => Format(_startedAt.Elapsed);

    private async Task<bool> StartTrackAsync(
        ILocalTrack? track,
        string name)
    {
        if (track is null) return true;
        try
        {
            // Task.Run moves the start off the caller's thread. A thrown error becomes a false
            // result, which the caller answers by dropping the track.
            await Task.Run(track.StartAsync);
            Log.Call(name + " ready after " + Elapsed());
            return true;
        }
        catch (Exception e)
        {
            Log.Call(name + " did not start early: " + e.Message);
            return false;
        }
    }

    private async Task StopAsync(ILocalAudioTrack microphone)
    {
        await StopQuietly(microphone);
        // Stopping the microphone also ends the audio manager's local recording; an error there is
        // ignored, like the track stop.
        try { liveKit.AudioManager.StopLocalRecording(); }
        catch (Exception) { }
    }

    private static async Task StopQuietly(ILocalTrack track)
    {
        try { await track.StopAsync(); }
        catch (Exception) { }
    }

    /// <summary>
    /// Invariant culture keeps the decimal point, so 1.234 seconds logs as 1.23s.
    /// </summary>
    private static string Format(TimeSpan duration) =>
        duration.TotalSeconds.ToString("0.00",
            System.Globalization.CultureInfo.InvariantCulture) + "s";

    public struct Published
    {
        public bool Microphone;
        public bool Camera;
    }
}
