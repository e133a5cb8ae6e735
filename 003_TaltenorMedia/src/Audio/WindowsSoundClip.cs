namespace Taltenor.Media.Audio;

using Windows.Devices.Enumeration;
using Windows.Media.Core;
using Windows.Media.Playback;
using Taltenor.Core.CallKitCore;

/// <summary>
/// One clip on a Windows MediaPlayer, optionally routed to a chosen output. <see cref="Finished"/>
/// is raised when the clip ends, on Stop while playing, and on a failure before playback got going.
/// </summary>
public sealed class WindowsSoundClip : ISoundClip, System.IDisposable {

    public System.Double Volume {
        get => _player.Volume;
        set => _player.Volume = System.Math.Clamp(value, 0, 1);
    }
    public System.Boolean Loops {
        get => _player.IsLoopingEnabled;
        set => _player.IsLoopingEnabled = value;
    }
    public System.Boolean IsPlaying {
        get {
            lock (_lock) return _playing;
        }
    }
    public System.TimeSpan CurrentTime {
        get => _opened ? _player.PlaybackSession.Position : System.TimeSpan.Zero;
        set { if (_opened) _player.PlaybackSession.Position = value < System.TimeSpan.Zero ? System.TimeSpan.Zero : value; }
    }
    private System.String? _outputDeviceId;
    public System.String? OutputDeviceId {
        get => _outputDeviceId;
        set {
            if (_outputDeviceId == value) return;
            _outputDeviceId = value;
            _route = RouteAsync(value);
        }
    }

    public event System.Action? Finished;

    public System.Boolean Play() {
        lock (_lock) {
            if (_playing) return false;

            _playing = true;
        }

        StartWhenRouted();
        return true;
    }

    public System.Boolean Pause() {
        System.Boolean was;

        lock (_lock) {
            was = _playing;
            _playing = false;
        }

        _player.Pause();
        return was;
    }

    public System.Boolean Resume() {
        lock (_lock) {
            if (_playing) return false;

            _playing = true;
        }

        StartWhenRouted();
        return true;
    }

    /// <summary>
    /// Opens and starts once the route has been set; a clip paused or stopped while the route was
    /// being set stays silent.
    /// </summary>
    private void StartWhenRouted() {
        if (_route.IsCompleted) {
            OpenAndPlay();
            return;
        }

        _route.ContinueWith(_ => {
            lock (_lock) {
                if (!_playing) return;
            }

            OpenAndPlay();
        }, System.Threading.Tasks.TaskScheduler.Default);
    }

    private void OpenAndPlay() {
        if (!_opened) {
            _opened = true;
            _player.Source = MediaSource.CreateFromUri(new System.Uri(_path));
        }

        _player.Play();
    }

    public void Stop() {
        System.Boolean was;

        lock (_lock) {
            was = _playing;
            _playing = false;
        }

        _player.Pause();

        if (_opened) _player.PlaybackSession.Position = System.TimeSpan.Zero;

        if (was) Finished?.Invoke();
    }

    public void Dispose() => _player.Dispose();

    /// <summary>
    /// The player's output is a device interface id, not an endpoint id.
    /// </summary>
    public static System.String DeviceInterfaceId(System.String endpointId) =>
        "\\\\?\\SWD#MMDEVAPI#" + endpointId + "#" + RenderInterface;
    private const System.String RenderInterface = "{e6327cad-dcec-4949-ae8a-991e976a79d2}";

    /// <summary>Points the player at the endpoint, or back at Windows' default.</summary>
    private async System.Threading.Tasks.Task RouteAsync(System.String? endpointId) {
        if (endpointId is null) {
            // Best-effort: a player that cannot be reset keeps playing where it is.
            try {
                _player.AudioDevice = null;
                WindowsSoundLibrary.Log?.Invoke("sound output: Windows' default");
            } catch (System.Exception resetError) {
                WindowsSoundLibrary.Log?.Invoke("sound output not reset to the default (" + resetError.GetType().Name + ")");
            }
            return;
        }

        try {
            var route = await DeviceInformation.CreateFromIdAsync(DeviceInterfaceId(endpointId));

            // The clip may have been pointed at another device while the route was creating.
            if (_outputDeviceId == endpointId) _player.AudioDevice = route;
            WindowsSoundLibrary.Log?.Invoke("sound output: " + route.Name);
        } catch (System.Exception error) {
            WindowsSoundLibrary.Log?.Invoke("sound output not set (" + error.GetType().Name + "): plays on the default");
        }
    }

    private readonly MediaPlayer _player;
    private System.Threading.Tasks.Task _route = System.Threading.Tasks.Task.CompletedTask;

    private readonly System.Threading.Lock _lock = new();
    private System.Boolean _playing;
    private readonly System.String _path;
    private System.Boolean _opened;

    public WindowsSoundClip(System.String path) {
        _player = new MediaPlayer {
            AutoPlay = false,
            AudioCategory = MediaPlayerAudioCategory.SoundEffects
        };
        _path = path;

        // The system transport controls are off.
        _player.CommandManager.IsEnabled = false;

        _player.MediaEnded += (_, _) => {
            lock (_lock) {
                if (Loops) return;
                _playing = false;
            }

            Finished?.Invoke();
        };

        // A failure while the clip is buffering or playing is only logged; any other
        // ends the clip.
        _player.MediaFailed += (_, args) => {
            var playbackState = _player.PlaybackSession.PlaybackState;
            var played = playbackState == MediaPlaybackState.Buffering
                     || playbackState == MediaPlaybackState.Playing;

            WindowsSoundLibrary.Log?.Invoke(
                $"sound failed: {System.IO.Path.GetFileName(path)}: {args.Error}{(played ? ", playing on" : "")}");

            if (played) return;

            lock (_lock) _playing = false;
            Finished?.Invoke();
        };
    }
}
