using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.LiveKit;

/// <summary>A microphone publication. Capture opens lazily on <see cref="StartAsync"/>.</summary>
internal sealed class MicrophoneTrack : ILocalAudioTrack
{
    public const int SampleRate = 48000;
    public const int Channels = 1;
    private const int QueueMilliseconds = 50;

    private readonly Lock _lock = new();
    /// <summary>
    /// Sized for one frame only while Channels is 1; the bridge hands FrameLength(SampleRate) *
    /// Channels samples per frame.
    /// </summary>
    private readonly float[] _planar = new float[AudioProcessing.FrameLength(SampleRate)];
    private readonly LiveKitLibrary _library;
    private readonly global::LiveKit.Rtc.AudioSource _source;
    private readonly AudioProcessing? _processing;
    /// <summary>
    /// Kept in a field so each captured buffer reuses one delegate instead of converting Frame
    /// again.
    /// </summary>
    private readonly CaptureBridge.FrameReady _frameReady;

    private IAudioCaptureSource? _capture;
    private CaptureBridge? _bridge;
    private IAudioPlayout? _listeningTo;
    private string? _sid;
    private volatile bool _isPublished;
    private IAudioCustomProcessing? _initializedFor;
    private short[] _reverse = [];

    public MicrophoneTrack(LiveKitLibrary library, AudioCaptureOptions options)
    {
        _library = library;
        _source = new global::LiveKit.Rtc.AudioSource(SampleRate, Channels, QueueMilliseconds);
        Native = global::LiveKit.Rtc.LocalAudioTrack.Create("microphone", _source);
        _frameReady = Frame;
        // If processing fails to start, audio is still published unprocessed, and Reference
        // ignores the loudspeaker signal.
        try { _processing = new AudioProcessing(options); }
        catch (Exception error) { library.Log($"microphone processing did not start: {error.Message}"); }
    }

    internal global::LiveKit.Rtc.LocalAudioTrack Native { get; }

    /// <summary>Watches every frame that leaves the room.</summary>
    internal Action<short[]>? SentForTesting { get; set; }

    public string? Sid => Volatile.Read(ref _sid);
    public TrackSource Source => TrackSource.Microphone;
    internal bool IsPublished => _isPublished;

    /// <summary>Called once the server has accepted the publication.</summary>
    internal void MarkPublished(string sid)
    {
        Volatile.Write(ref _sid, sid);
        _isPublished = true;
    }

    /// <summary>Called when the server withdraws the publication.</summary>
    internal void MarkUnpublished() => _isPublished = false;

    public Task StartAsync()
    {
        lock (_lock)
        {
            // Already capturing: starting again would open a second capturer and send every sample twice.
            if (_capture is not null) return Task.CompletedTask;
            OpenLocked();
        }
        // Reached only on the first start, so the handler is never added twice.
        _library.PlayoutChanged += ListenToPlayout;
        ListenToPlayout();
        _library.MicrophoneStarted(this);
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        StopCapture();
        return Task.CompletedTask;
    }

    /// <summary>Closes hardware capture without ending the publication.</summary>
    internal void StopCapture()
    {
        lock (_lock)
        {
            // Not capturing: returns before unsubscribing or notifying, so each stop balances one
            // start.
            if (_capture is null) return;
            _capture.Stop();
            _capture = null;
            // Dropping the bridge discards any partly filled frame.
            _bridge = null;
            _initializedFor?.AudioProcessingRelease();
            _initializedFor = null;
        }
        _library.PlayoutChanged -= ListenToPlayout;
        Listen(null);
        _library.MicrophoneStopped(this);
    }

    /// <summary>Reopens the microphone for a device change. Does nothing when capture is not running, so
    /// choosing a device while the microphone is off opens nothing at all.</summary>
    internal void Reopen()
    {
        lock (_lock)
        {
            if (_capture is null) return;
            _capture.Stop();
            _capture = null;
            // Keeps the playout subscription and does not notify MicrophoneStarted again; the new
            // bridge starts with an empty frame.
            OpenLocked();
        }
    }

    private void OpenLocked()
    {
        // The input device is read at open time, so a device change needs Reopen.
        AudioDevice shared = LiveKitAudioManager.ForCapture(_library.AudioManager.InputDevice);
        IAudioCaptureSource capture = _library.Devices.OpenMicrophone(shared);
        var bridge = new CaptureBridge(capture.SampleRate, capture.Channels, SampleRate, Channels);
        _bridge = bridge;
        // The callback holds the local bridge, so audio from a replaced capturer never reaches the
        // new bridge.
        capture.Start(new AudioCaptureSink((interleaved, samplesPerChannel) =>
            bridge.Push(interleaved, samplesPerChannel, _frameReady)));
        _capture = capture;
    }

    private void Frame(Span<short> frame)
    {
        _processing?.ProcessStream(frame, SampleRate, Channels);

        IAudioCustomProcessing? custom = _library.Audio.CapturePostProcessingDelegate;
        // A delegate swapped between frames is released, and the new one initialized before its
        // first frame; null only releases.
        if (!ReferenceEquals(custom, _initializedFor))
        {
            _initializedFor?.AudioProcessingRelease();
            custom?.AudioProcessingInitialize(SampleRate, Channels);
            _initializedFor = custom;
        }
        if (custom is not null)
        {
            // float32 is planar towards the delegate: every channel is contiguous.
            int framesPerChannel = frame.Length / Channels;
            for (int i = 0; i < frame.Length; i++)
                _planar[(i % Channels) * framesPerChannel + i / Channels] = frame[i];
            custom.AudioProcessingProcess(new AudioProcessingBuffer(
                _planar.AsSpan(0, frame.Length), Channels, framesPerChannel));
            for (int i = 0; i < frame.Length; i++)
                frame[i] = ToSample(_planar[(i % Channels) * framesPerChannel + i / Channels]);
        }

        short[] copy = frame.ToArray();          // the frame buffer is reused after this call
        SentForTesting?.Invoke(copy);
        _source.CaptureFrame(new global::LiveKit.Rtc.AudioFrame(copy, SampleRate, Channels, frame.Length / Channels));
    }

    private void ListenToPlayout() => Listen(_library.Playout);

    private void Listen(IAudioPlayout? playout)
    {
        IAudioPlayout? previous;
        lock (_lock)
        {
            previous = _listeningTo;
            // Same playout: re-subscribing would deliver every reference buffer twice.
            if (ReferenceEquals(previous, playout)) return;
            _listeningTo = playout;
        }
        // Events are changed outside the lock so a Rendered callback never runs under _lock.
        if (previous is not null) previous.Rendered -= Reference;
        if (playout is not null) playout.Rendered += Reference;
    }

    /// <summary>Hands the loudspeaker signal to the echo canceller.</summary>
    private void Reference(ReadOnlySpan<short> interleaved, int sampleRate, int channels)
    {
        if (_processing is null) return;
        // Grows only, so after the largest buffer no further allocation happens; the copy gives
        // ProcessReverseStream a writable span.
        if (_reverse.Length < interleaved.Length) _reverse = new short[interleaved.Length];
        Span<short> copy = _reverse.AsSpan(0, interleaved.Length);
        interleaved.CopyTo(copy);
        _processing.ProcessReverseStream(copy, sampleRate, channels);
    }

    /// <summary>Rounds half away from zero and clamps to the 16-bit sample range.</summary>
    internal static short ToSample(float value)
    {
        // Examples: 1.5 gives 2, -1.5 gives -2, 40000.0 gives 32767.
        double rounded = Math.Round(value, MidpointRounding.AwayFromZero);
        return (short)Math.Clamp(rounded, short.MinValue, short.MaxValue);
    }
}

/// <summary>Accumulates captured audio and releases it in output-rate frames of <see cref="AudioProcessing.FrameLength"/> samples per channel.</summary>
internal sealed class CaptureBridge
{
    /// <summary>Called on the capture thread once per full frame. The span is valid only for the duration of the call.</summary>
    public delegate void FrameReady(Span<short> frame);

    private readonly int _inputRate;
    private readonly int _inputChannels;
    private readonly int _outputRate;
    private readonly int _outputChannels;
    private readonly global::LiveKit.Rtc.AudioResampler? _resampler;
    private readonly short[] _frame;
    private int _filled;
    private short[] _mixed = [];

    public CaptureBridge(int inputRate, int inputChannels, int outputRate, int outputChannels)
    {
        _inputRate = inputRate;
        // A zero or negative channel count is treated as mono so the division in Push never
        // divides by zero.
        _inputChannels = Math.Max(1, inputChannels);
        _outputRate = outputRate;
        _outputChannels = outputChannels;
        _frame = new short[AudioProcessing.FrameLength(outputRate) * outputChannels];
        // With equal rates, or an input rate of zero or less, samples are framed without
        // resampling.
        if (inputRate != outputRate && inputRate > 0)
            _resampler = new global::LiveKit.Rtc.AudioResampler((uint)inputRate, (uint)outputRate, (uint)outputChannels, global::LiveKit.Proto.SoxQualityRecipe.SoxrQualityMedium);
    }

    /// <summary>Feeds interleaved samples at the capture rate; <paramref name="ready"/> is called once per complete frame.</summary>
    public void Push(ReadOnlySpan<short> interleaved, int samplesPerChannel, FrameReady ready)
    {
        // Trusts the smaller of the reported count and what the span actually holds; an empty push
        // returns early.
        int frames = Math.Min(samplesPerChannel, interleaved.Length / _inputChannels);
        if (frames <= 0) return;
        int mixedLength = frames * _outputChannels;
        if (_mixed.Length < mixedLength) _mixed = new short[mixedLength];

        for (int frameIndex = 0; frameIndex < frames; frameIndex++)
        {
            if (_outputChannels == 1)
            {
                int sum = 0;
                for (int channel = 0; channel < _inputChannels; channel++)
                    sum += interleaved[frameIndex * _inputChannels + channel];
                // Averages the channels; for example 1000 and -3000 give -1000.
                _mixed[frameIndex] = (short)(sum / _inputChannels);
            }
            else
            {
                for (int channel = 0; channel < _outputChannels; channel++)
                    _mixed[frameIndex * _outputChannels + channel] = interleaved[frameIndex * _inputChannels + Math.Min(channel, _inputChannels - 1)];
            }
        }

        if (_resampler is null) { Append(_mixed.AsSpan(0, mixedLength), ready); return; }
        // Copied because _mixed is reused on the next push.
        var input = new global::LiveKit.Rtc.AudioFrame(_mixed.AsSpan(0, mixedLength).ToArray(), _inputRate, _outputChannels, frames);
        foreach (global::LiveKit.Rtc.AudioFrame resampled in _resampler.Push(input)) Append(resampled.Data, ready);
    }

    private void Append(ReadOnlySpan<short> samples, FrameReady ready)
    {
        while (!samples.IsEmpty)
        {
            // A remainder stays in _frame and is completed by the next push.
            int take = Math.Min(_frame.Length - _filled, samples.Length);
            samples.Slice(0, take).CopyTo(_frame.AsSpan(_filled));
            _filled += take;
            samples = samples.Slice(take);
            if (_filled < _frame.Length) continue;
            // Reset before the callback so the next sample starts a new frame even if ready
            // throws.
            _filled = 0;
            // Handed as a Span so APM needs no managed copy; the span lives only for this synchronous call.
            ready(_frame);
        }
    }
}
