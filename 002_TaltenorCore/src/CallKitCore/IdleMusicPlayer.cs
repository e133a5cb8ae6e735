namespace Taltenor.Core.CallKitCore;
using Observation;
public sealed class IdleMusicPlayer : ObservableObject
{
    public static readonly TimeSpan Delay = TimeSpan.FromSeconds(10);
    public const float Volume = 0.06f;
    public enum MusicStatus
    {
        Off,
        Waiting,
        Playing,
        Muted,
    }
    public static readonly IReadOnlyList<string> Tracks =
    [
        "idle-music-1",
        "idle-music-2",
        "idle-music-3",
        "idle-music-4",
    ];

    /// A clip that ends inside this window was never really playing --
    /// an aborted load that left an empty container behind -- so a run
    /// of them gives up instead of advancing.
    private static readonly TimeSpan ShortestTrack = TimeSpan.FromSeconds(1);
    private readonly ISoundLibrary _library;
    private readonly IRemoteTracks _tracks;
    private readonly TimeProvider _time;
    private readonly SynchronizationContext? _context;
    private MusicStatus _status;
    private DateTimeOffset? _startedAt;
    private ISoundClip? _sound;
    private Fade? _fade;
    private bool _isRunning;
    private bool _isAudible;
    private bool _isMuted;
    private int _track;
    private int _generation;

    /// The first call per session is the launch sweep -- the cached
    /// tracks still on disk are the only reason anything can play
    /// offline.
    private bool _hasPruned;
    private DateTimeOffset _trackStartedAt;

    public Func<string?> OutputDeviceUID { get; set; } = () => null;

    /// <summary>
    /// Music waits only when the call is connected, no one else is present, it is enabled, and the
    /// user is not deafened.
    /// </summary>
    public static bool ShouldWait(
        bool isConnected, int othersCount, bool enabled, bool isDeafened) =>
        isConnected && othersCount == 0 && enabled && !isDeafened;

    public static bool ShouldForgetMute(
        int othersCount, bool enabled, bool isCallOver) =>
        othersCount > 0 || !enabled || isCallOver;

    public IdleMusicPlayer(
        ISoundLibrary? library = null,
        TimeProvider? time = null,
        IRemoteTracks? tracks = null)
    {
        _library = library ?? SilentSoundLibrary.Instance;
        _time = time ?? TimeProvider.System;
        _tracks = tracks ?? NoRemoteTracks.Instance;
        _context = SynchronizationContext.Current;
    }

    internal ISoundClip? Sound => _sound;
    internal int Track => _track;

    public MusicStatus Status
    {
        get => _status;
        private set => SetProperty(ref _status, value);
    }

    public DateTimeOffset? StartedAt
    {
        get => _startedAt;
        private set => SetProperty(ref _startedAt, value);
    }

    public void Prepare()
    {
        if (!_hasPruned)
        {
            _hasPruned = true;
            _tracks.Prune(Tracks.ToArray());
        }
        // Waiting alone already has the first clip on hand: it is the
        // one every call plays after the delay.
        if (!_tracks.IsCached(Tracks[0]))
        {
            _ = _tracks.FetchAsync(Tracks[0]);
        }
    }

    public void Start()
    {
        // A re-start is a cancel -- a `-stop` inside the fade-out then
        // cannot pause the track this has just brought back.
        _fade?.Cancel();
        if (!_isRunning)
        {
            StartedAt = _time.GetUtcNow();
            // A new run is judged on its own first clip, not on the
            // tail of the run that ended too soon.
            _shortEnds = 0;
        }
        _isRunning = true;
        _generation++;
        if (_isMuted) { Publish(); return; }
        if (_sound is null) _sound = Load(_track);
        if (_sound is not { } sound)
        {
            // A clip not on disk cannot play offline. Go quiet and
            // wait rather than bow out: `_isRunning` already says a
            // call is on, so a second `Start` landing here would
            // cancel the very retry this one begins.
            _isAudible = false;
            Publish();
            StartWhenFetched(_track);
            return;
        }
        ApplyOutput(sound);
        sound.Volume = 0;
        // A clip still sounding, such as a restart during the stop fade-out, keeps its position
        // and only fades back up.
        if (!sound.IsPlaying)
        {
            sound.CurrentTime = TimeSpan.Zero;
            if (!sound.Play())
            {
                _isAudible = false;
                Publish();
                return;
            }
            // Only a clip that actually began playing here resets the timer that the short-end
            // check measures against.
            _trackStartedAt = _time.GetUtcNow();
        }
        _isAudible = true;
        Publish();
        Prefetch(_track);
        StartFade(sound, Volume, TimeSpan.FromSeconds(2));
    }

    public void Stop()
    {
        _fade?.Cancel();
        // Bumped first, so a fetch landing inside the fade-out cannot
        // lift the pause below and play the whole track with the call.
        _generation++;
        _isRunning = false;
        _isAudible = false;
        StartedAt = null;
        Publish();
        // Nothing is audible, so release right away instead of fading.
        if (_sound is not { IsPlaying: true } sound) { Release(); return; }
        StartFade(sound, 0, TimeSpan.FromMilliseconds(300),
            done: Release);
    }

    public void Mute()
    {
        if (!_isRunning || _isMuted) return;
        _isMuted = true;
        // A fetch landing behind the fade must not bring the clip
        // back up to the volume this is taking down.
        _generation++;
        Publish();
        _fade?.Cancel();
        if (_sound is not { IsPlaying: true } sound) return;
        StartFade(sound, 0, TimeSpan.FromMilliseconds(300),
            done: () => sound.Pause());
    }

    public void Unmute()
    {
        if (!_isMuted) return;
        _isMuted = false;
        if (!_isRunning) { Publish(); return; }
        _fade?.Cancel();
        // No clip is held, so go through `Start`, which loads one or waits for a fetch.
        if (_sound is not { } sound) { Start(); return; }
        ApplyOutput(sound);
        // Resuming keeps the position. `Play` is tried only if resuming fails.
        bool resumed = sound.IsPlaying || sound.Resume();
        if (!resumed) resumed = sound.Play();
        _isAudible = resumed;
        Publish();
        if (resumed) StartFade(sound, Volume, TimeSpan.FromMilliseconds(300));
    }

    public void ClearMute()
    {
        if (!_isMuted) return;
        _isMuted = false;
        Publish();
    }

    /// The seam: hand over to the next track the instant the clip
    /// finishes, so nothing ever sits idle. `ended` checks that the
    /// finish was this player's own clip.
    internal void TrackDidEnd(ISoundClip ended)
    {
        // Only the clip this player currently holds counts. A clip already released or replaced, a
        // finish that arrives after `Stop`, or a clip that is playing again is ignored.
        if (!ReferenceEquals(ended, _sound) || !_isRunning || ended.IsPlaying)
        {
            return;
        }
        // The next clip takes over at the level the ended one had, so a handoff in the middle of a
        // fade neither jumps to full volume nor drops to silence.
        double volume = ended.Volume;
        _fade?.Cancel();
        _sound = null;
        (ended as IDisposable)?.Dispose();
        // Counts clips in a row that ended within `ShortestTrack` of starting. Any longer clip
        // sets the count back to 0, so only an unbroken run of short ends gives up.
        _shortEnds = _time.GetUtcNow() - _trackStartedAt < ShortestTrack
            ? _shortEnds + 1
            : 0;
        // Run out of tracks and give up: offline, every file can come
        // up missing, and looping a silent list forever would spend the
        // rest of the call pinging. `Start` begins the run again.
        if (_shortEnds >= Tracks.Count)
        {
            _isAudible = false;
            Publish();
            return;
        }
        // Wraps around, so after the last track comes the first: with four tracks, index 3 goes to
        // 0.
        _track = (_track + 1) % Tracks.Count;
        if (Load(_track) is not { } next)
        {
            _isAudible = false;
            Publish();
            StartWhenFetched(_track, volume);
            return;
        }
        // While muted, the next clip is held at volume 0 and not played, so `Unmute` has something
        // to resume.
        if (_isMuted) { _sound = next; next.Volume = 0; return; }
        Play(next, volume);
    }

    /// The wearables come and go mid-call while the player keeps its
    /// clip, so each swap has to be pushed back in -- the bug being
    /// music that goes on the route list instead of following the
    /// call, or off it for good.
    public void RefreshOutput()
    {
        if (_sound is { } sound)
        {
            ApplyOutput(sound);
        }
    }

    private ISoundClip? Load(int index)
    {
        if (_tracks.Load(Tracks[index]) is not { } clip)
        {
            return null;
        }
        // Without looping the clip finishes, and its `Finished` event drives the handoff to the
        // next track.
        clip.Loops = false;
        clip.Finished += () => OnFinished(clip);
        return clip;
    }

    /// The audio engine calls this off the UI thread; the render
    /// happens back on it, where everything else of this lives.
    private void OnFinished(ISoundClip clip)
    {
        // A player built without a synchronization context runs the handoff on whatever thread
        // reports the finish.
        if (_context is null || SynchronizationContext.Current == _context)
        {
            TrackDidEnd(clip);
            return;
        }
        _context.Post(_ => TrackDidEnd(clip), null);
    }

    private void Play(ISoundClip next, double volume)
    {
        _sound = next;
        ApplyOutput(next);
        next.Volume = volume;
        _isAudible = next.Play();
        _trackStartedAt = _time.GetUtcNow();
        Publish();
        if (_isAudible)
        {
            Prefetch(_track);
        }
    }

    private async void StartWhenFetched(int index, double? volume = null)
    {
        // Any `Start`, `Stop` or `Mute` after this point moves `_generation` on, so a fetch that
        // finishes later can tell it belongs to an earlier state.
        int mine = _generation;
        if (!await _tracks.FetchAsync(Tracks[index]))
        {
            return;
        }
        // The clip plays only if the player is still in the same run and unmuted, holds no clip,
        // and is still on this track.
        if (_generation != mine || !_isRunning || _isMuted
            || _sound is not null || _track != index)
        {
            return;
        }
        if (Load(index) is not { } clip)
        {
            return;
        }
        // A fresh start has no volume to carry, so it begins silent and fades up. A handoff keeps
        // the volume of the clip that ended.
        Play(clip, volume ?? 0);
        if (volume is null && _isAudible)
        {
            StartFade(clip, Volume, TimeSpan.FromSeconds(2));
        }
    }

    private void Prefetch(int index)
    {
        // Fetches the following track ahead of time, wrapping past the end.
        string name = Tracks[(index + 1) % Tracks.Count];
        if (!_tracks.IsCached(name))
        {
            _ = _tracks.FetchAsync(name);
        }
    }

    private void Release()
    {
        if (_sound is { } sound)
        {
            _sound = null;
            sound.Stop();
            (sound as IDisposable)?.Dispose();
        }
        // The next run always begins at the first track, which is the one `Prepare` keeps cached.
        _track = 0;
    }

    private void Publish()
    {
        // Checked in order: off beats muted, and muted beats audible. A muted player therefore
        // reports Muted even while a clip is still fading out.
        MusicStatus status = (_isRunning, _isMuted, _isAudible) switch
        {
            (false, _, _) => MusicStatus.Off,
            (_, true, _) => MusicStatus.Muted,
            (_, _, false) => MusicStatus.Waiting,
            (_, _, true) => MusicStatus.Playing,
        };
        Status = status;
    }

    private void ApplyOutput(ISoundClip sound)
    {
        string? uid = OutputDeviceUID();
        // A device that has gone away falls back to the default output rather than a missing
        // route.
        sound.OutputDeviceId =
            uid is not null && _library.OutputExists(uid) ? uid : null;
    }

    private void StartFade(
        ISoundClip sound,
        float target,
        TimeSpan duration,
        Action? done = null)
    {
        _fade = new(_time, sound, target, duration, done);
    }

    private static readonly TimeSpan FadeStep = TimeSpan.FromMilliseconds(50);
    private sealed class Fade
    {
        private readonly TimeProvider _time;
        private readonly ISoundClip _sound;
        private readonly float _from;
        private readonly float _target;
        private readonly int _steps;
        private readonly Action? _done;
        private UiTimer? _timer;
        private int _index;
        private bool _cancelled;
        public Fade(
            TimeProvider time,
            ISoundClip sound,
            float target,
            TimeSpan duration,
            Action? done)
        {
            _time = time;
            _sound = sound;
            // Starts from the current volume, so a fade that replaces a cancelled one carries on
            // from wherever that one stopped.
            _from = (float)sound.Volume;
            _target = target;
            // Step counts: 2 s / 50 ms = 40 steps, and 300 ms / 50 ms = 6 steps. Any duration
            // under 50 ms still gets one step, straight to the target.
            _steps = Math.Max(1, (int)(duration / FadeStep));
            _done = done;
            Next();
        }
        private void Next() =>
            _timer = UiTimer.Start(_time, FadeStep, Step);
        private void Step()
        {
            // A timer tick that was already queued when `Cancel` ran must not change the volume.
            if (_cancelled) return;
            _index++;
            // Linear ramp. Going from 0 to 0.06 over 40 steps, step 10 sets 0.015.
            _sound.Volume = _from + (_target - _from) * _index / _steps;
            if (_index < _steps) Next();
            else _done?.Invoke();
        }
        public void Cancel()
        {
            _cancelled = true;
            _timer?.Dispose();
        }
    }

    private int _shortEnds;
}
