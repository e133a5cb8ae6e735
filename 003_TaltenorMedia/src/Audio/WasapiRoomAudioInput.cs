/*
 * Opens one capture stream on a chosen or default microphone and hands each block of interleaved
 * samples to a tap, along with its rate and channel count. Format probes the device's mix format
 * without streaming and returns 0 Hz and 0 channels when it cannot. Start and Stop guard the
 * current stream with _lock. A stream that ends, or a change of Windows' default capture device
 * while it is followed, raises ConfigurationChanged outside the lock.
 */
namespace Taltenor.Media.Audio;

using Taltenor.Core.SmartRoomAudio;
using Taltenor.Media.Interop;

/// <summary>
/// The room's ears: one Wasapi capture stream, delivered to a <see cref="RoomAudioTap"/>. When the
/// stream ends, or Windows' default microphone changes while it is followed,
/// <see cref="ConfigurationChanged"/> lets the listener start over.
/// </summary>
public sealed class WasapiRoomAudioInput : IRoomAudioInput {

    private readonly System.Action<System.String> _log;
    private readonly System.Threading.Lock _lock = new();
    private CaptureStream? _stream;
    private System.Boolean _followsDefault;

    public WasapiRoomAudioInput(System.Action<System.String>? log = null) {
        _log = log ?? (_ => { });
    }

    /// <summary>
    /// The capture stream ended, or the followed default microphone changed. The listener asks
    /// again for a fresh reading.
    /// </summary>
    public event System.Action? ConfigurationChanged;

    /// <summary>The format Windows presents, if the room's ears are open.</summary>
    public OpenedStream? Opened {
        // Read without the lock; Volatile gives the latest stream reference, or null once stopped.
        get => System.Threading.Volatile.Read(ref _stream)?.Opened;
    }

    public System.Boolean IsRunning {
        get {
            lock (_lock) return _stream is not null;
        }
    }

    public unsafe RoomAudioFormat Format(RoomAudioInputRequest request) {
        return AudioEndpoints.OnMta(() => {
            var device = AudioEndpoints.Shared.Open(DataFlow.Capture, request.DeviceId);

            if (device == 0) return new RoomAudioFormat(0, 0);

            System.IntPtr client = 0, client2 = 0;
            WaveFormat* mixFormat = null;

            try {
                client = Wasapi.Activate(device, Wasapi.IidAudioClient);
                client2 = ComCall.Query(client, Wasapi.IidAudioClient2);

                // Raw processing is asked for only when the request wants it and the device
                // reports support. A device without the newer client interface gets no properties
                // set.
                var raw = Wasapi.BoolProperty(device, Wasapi.RawProcessingSupported) is true;

                if (client2 != 0) {
                    Wasapi.SetClientProperties(client2, request.Raw && raw);
                }

                mixFormat = Wasapi.MixFormat(client);
                var format = StreamFormat.Read(mixFormat);

                return new RoomAudioFormat(format.SampleRate, format.Channels);
            } catch (AudioDeviceException) {
                return new RoomAudioFormat(0, 0);
            } finally {
                // The mix format is allocated by COM, so it is freed with the task allocator. The
                // interfaces are released in the reverse order of their acquisition.
                if (mixFormat is not null) System.Runtime.InteropServices.Marshal.FreeCoTaskMem((System.IntPtr)mixFormat);
                ComCall.Release(client2);
                ComCall.Release(client);
                ComCall.Release(device);
            }
        });
    }

    public void Start(RoomAudioInputRequest request, RoomAudioTap tap) {
        lock (_lock) {
            if (_stream is not null) throw new System.InvalidOperationException("The ears' microphone is already open.");

            var stream = new CaptureStream("room-ears", new StreamRequest(request.DeviceId, request.Raw, null, 40), (interleaved, _, format, _) => {
                tap(interleaved, new RoomAudioFormat(format.SampleRate, format.Channels));
            }, _log, emitSilence: false);

            // Ended is hooked before Start. An end raised on another thread while this lock is
            // held waits in OnEnded until _stream names the new stream.
            stream.Ended += OnEnded;
            stream.Start();

            _stream = stream;
            _followsDefault = request.DeviceId is null;

            AudioEndpoints.Shared.Changed += OnEndpointsChanged;
        }
    }

    public void Stop() {
        CaptureStream? stream;

        lock (_lock) {
            stream = _stream;
            _stream = null;
            AudioEndpoints.Shared.Changed -= OnEndpointsChanged;
        }

        // The stream is stopped outside the lock and after _stream is cleared. An Ended raised by
        // this stop therefore fails OnEnded's identity check and triggers no restart.
        stream?.Stop();
    }

    private void OnEnded(AudioStream stream, System.Exception? error) {
        lock (_lock) {
            // Ends from a stream that was already replaced or stopped are ignored.
            if (!ReferenceEquals(stream, _stream)) return;
        }

        ConfigurationChanged?.Invoke();
    }

    private void OnEndpointsChanged(AudioEndpointChange change, DataFlow? flow, System.String? id) {
        System.Boolean followed;

        lock (_lock) followed = _stream is not null && _followsDefault;

        if (change == AudioEndpointChange.DefaultChanged && flow == DataFlow.Capture && followed) {
            ConfigurationChanged?.Invoke();
        }
    }

}
