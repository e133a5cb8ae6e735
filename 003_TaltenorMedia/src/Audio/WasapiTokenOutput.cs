/*
 * Plays queued mono sample arrays through one render stream on a chosen or default speaker. Attach
 * reads the device's mix rate without opening anything. Play then opens the stream at that rate,
 * and its Fill callback pulls arrays from a concurrent queue on the audio thread while Schedule
 * adds them from any thread. Detach stops the stream and discards the arrays not yet played. A
 * stream end, or a change of Windows' default speaker while it is followed, raises
 * ConfigurationChanged.
 */
namespace Taltenor.Media.Audio;

using System.Collections.Concurrent;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.Media.Interop;

/// <summary>
/// The room's tokens: one Wasapi render stream on the chosen output, into which the queued mono
/// tokens are written at the device's mix rate.
/// </summary>
public sealed class WasapiTokenOutput : IRoomTokenOutput {

    private readonly System.Action<System.String> _log;
    private readonly System.Threading.Lock _lock = new();

    /// <summary>The tokens, mono, until played.</summary>
    private readonly ConcurrentQueue<System.Single[]> _queue = new();
    /// <summary>
    /// The array being played and the next index into it. They are kept between Fill calls so one
    /// array can span several buffers. Only Fill moves them; Detach also clears _current.
    /// </summary>
    private System.Single[]? _current;
    private System.Int32 _offset;

    private System.String? _deviceId;
    private System.Boolean _attached;
    private RenderStream? _stream;
    /// <summary>
    /// Counts finished arrays; the audio thread bumps it and readers use Interlocked.
    /// </summary>
    private System.Int64 _played;

    public event System.Action? ConfigurationChanged;

    /// <summary>The device's mix rate, once attached.</summary>
    public System.Double SampleRate { get; private set; }

    /// <summary>The format Windows presents, if playback is up.</summary>
    public OpenedStream? Opened {
        get => System.Threading.Volatile.Read(ref _stream)?.Opened;
    }

    /// <summary>Tokens played through.</summary>
    public System.Int64 Played => System.Threading.Interlocked.Read(ref _played);

    public System.Boolean IsPlaying {
        get {
            lock (_lock) return _stream is not null;
        }
    }

    public WasapiTokenOutput(System.Action<System.String>? log = null) {
        _log = log ?? (_ => { });
    }

    public unsafe System.Boolean Attach(System.Double sampleRate, System.String? deviceId) {
        return AudioEndpoints.OnMta(() => {
            var device = AudioEndpoints.Shared.Open(DataFlow.Render, deviceId);

            if (device == 0) return false;

            System.IntPtr client = 0;
            WaveFormat* mixFormat = null;

            try {
                client = Wasapi.Activate(device, Wasapi.IidAudioClient);
                mixFormat = Wasapi.MixFormat(client);

                lock (_lock) {
                    // Stored as a double; Play casts it back to an integer rate for the stream.
                    SampleRate = (*mixFormat).SamplesPerSec;
                    _deviceId = deviceId;
                    _attached = true;
                }

                return true;
            } catch (AudioDeviceException exception) {
                _log("token output: " + exception.Message);
                return false;
            } finally {
                if (mixFormat is not null) System.Runtime.InteropServices.Marshal.FreeCoTaskMem((System.IntPtr)mixFormat);
                ComCall.Release(client);
                ComCall.Release(device);
            }
        });
    }

    public void Play() {
        lock (_lock) {
            // Does nothing before Attach or while a stream is up, so repeated calls open only one
            // stream.
            if (!_attached || _stream is not null) return;

            var stream = new RenderStream("token-output", new StreamRequest(_deviceId, Raw: true,
                    SampleRate: (System.Int32)SampleRate,
                    BufferMilliseconds: 100),
                Fill, _log, 40);

            stream.Ended += (_, _) => {
                ConfigurationChanged?.Invoke();
            };

            try {
                stream.Start();
                // Set only after Start succeeds, so a failed start leaves _stream null and Play
                // can be tried again.
                _stream = stream;

                if (_deviceId is null) AudioEndpoints.Shared.Changed += OnEndpointsChanged;
            } catch (System.Exception exception) {
                _log("token output would not start: " + exception.Message);
            }
        }
    }

    public void Schedule(System.Single[] mono) {
        _queue.Enqueue(mono);
    }

    public void Detach() {
        RenderStream? stream;

        lock (_lock) {
            stream = _stream;
            _stream = null;
            _attached = false;

            AudioEndpoints.Shared.Changed -= OnEndpointsChanged;
        }

        // The stream is stopped outside the lock. The queue and the current array are then
        // dropped, so a later Play begins with nothing left over.
        stream?.Stop();

        while (_queue.TryDequeue(out _)) { }
        _current = null;
    }

    private void OnEndpointsChanged(AudioEndpointChange change, DataFlow? flow, System.String? id) {
        System.Boolean followed;

        lock (_lock) followed = _stream is not null && _deviceId is null;

        if (change == AudioEndpointChange.DefaultChanged && flow == DataFlow.Render && followed) {
            _log("token output: Windows' default speaker changed");
            ConfigurationChanged?.Invoke();
        }
    }

    /// <summary>
    /// Mono tokens on the device's first two channels, silence after them. Runs on the audio
    /// thread; the queue is the only memory shared with the caller's.
    /// </summary>
    private void Fill(System.Span<System.Single> interleaved, System.Int32 frames, StreamFormat format,
                     System.Int32 delayFrames, System.Int64 latencyTicks) {
        var channels = format.Channels;

        // Clearing first makes every channel past the second silent, along with every frame after
        // the queue runs dry.
        interleaved.Clear();

        for (var frame = 0; frame < frames; frame++) {
            if (_current is null || _offset >= _current.Length) {
                // An array counts as played when a later frame finds it exhausted. Trace with 2
                // channels, 4 frames and one queued array of 3 samples: frames 0 to 2 carry it, at
                // frame 3 Played rises by one, the queue is empty, and frame 3 stays silent.
                if (_current is not null) System.Threading.Interlocked.Increment(ref _played);
                if (_queue.TryDequeue(out var mono)) {
                    _current = mono;
                } else {
                    _current = null;
                }
                _offset = 0;

                if (_current is null) return;
            }

            var sample = _current[_offset++];

            interleaved[frame * channels] = sample;
            if (channels > 1) interleaved[frame * channels + 1] = sample;
        }
    }

}
