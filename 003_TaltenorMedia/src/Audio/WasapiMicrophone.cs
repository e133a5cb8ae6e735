namespace Taltenor.Media.Audio;

using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Interop;

/// <summary>
/// The call's microphone: one Wasapi capture stream at the endpoint's own rate and channels,
/// handed on as 16-bit interleaved samples. A stream that stops on its own reports the device
/// lost; the caller opens another.
/// </summary>
public sealed class WasapiMicrophone : IAudioCaptureSource {

    private readonly System.String? _deviceId;
    private readonly System.Action<System.String> _log;
    private readonly System.Threading.Lock _lock = new();
    private CaptureStream? _stream;
    private MixShape? _format;
    private System.Int16[] _samples = [];

    /// <param name="deviceId">The endpoint, or null for Windows' default microphone.</param>
    public WasapiMicrophone(System.String? deviceId, System.Action<System.String> log) {
        _deviceId = deviceId;
        _log = log;
    }

    /// <summary>The microphone stopped delivering: unplugged, disabled, or taken by Windows.</summary>
    public event System.Action<System.String>? DeviceLost;

    /// <summary>The format Windows presents, once the microphone is open.</summary>
    public OpenedStream? Opened {
        get => System.Threading.Volatile.Read(ref _stream)?.Opened;
    }

    public System.Int32 SampleRate => Format().SampleRate;

    public System.Int32 Channels => Format().Channels;

    public void Start(AudioCaptureSink sink) {
        lock (_lock) {
            if (_stream is not null) throw new System.InvalidOperationException("The microphone is already open.");

            var stream = new CaptureStream("microphone", new StreamRequest(_deviceId, false, null, 40),
                (interleaved, frames, format, _) => Deliver(sink, interleaved, frames), _log, emitSilence: true);

            stream.Ended += OnEnded;
            stream.Start();
            _stream = stream;
        }
    }

    public void Stop() {
        CaptureStream? stream;

        lock (_lock) {
            stream = _stream;
            _stream = null;
        }

        stream?.Stop();
    }

    /// <summary>float32 in [-1, 1] to 16-bit, rounded and clamped; the buffer is reused block after block.</summary>
    private void Deliver(AudioCaptureSink sink, System.ReadOnlySpan<System.Single> interleaved, System.Int32 frames) {
        if (_samples.Length < interleaved.Length) _samples = new System.Int16[interleaved.Length];

        var samples = _samples.AsSpan(0, interleaved.Length);

        for (var i = 0; i < interleaved.Length; i++) {
            samples[i] = (System.Int16)System.Math.Clamp(System.MathF.Round(interleaved[i] * 32768f), System.Int16.MinValue, System.Int16.MaxValue);
        }

        sink(samples, frames);
    }

    private void OnEnded(AudioStream stream, System.Exception? error) {
        lock (_lock) {
            if (!ReferenceEquals(stream, _stream)) return;
            _stream = null;
        }

        DeviceLost?.Invoke(stream.Opened?.DeviceId ?? _deviceId ?? "");
    }

    /// <summary>The endpoint's mix format, which the stream opens at; read once.</summary>
    private unsafe MixShape Format() {
        if (_format is { } known) return known;

        var format = AudioEndpoints.OnMta(() => {
            var device = AudioEndpoints.Shared.Open(DataFlow.Capture, _deviceId);

            if (device == 0) {
                throw new AudioDeviceException(_deviceId is null ? "Windows has no microphone." : $"The device {_deviceId} is not plugged in.",
                    unchecked((System.Int32)0x80070490));
            }

            System.IntPtr client = 0;
            WaveFormat* mix = null;

            try {
                client = Wasapi.Activate(device, Wasapi.IidAudioClient);
                mix = Wasapi.MixFormat(client);
                var read = StreamFormat.Read(mix);

                return new MixShape(read.SampleRate, read.Channels);
            } finally {
                if (mix is not null) System.Runtime.InteropServices.Marshal.FreeCoTaskMem((System.IntPtr)mix);
                ComCall.Release(client);
                ComCall.Release(device);
            }
        });

        _format = format;
        return format;
    }

    private readonly record struct MixShape(System.Int32 SampleRate, System.Int32 Channels);

}
