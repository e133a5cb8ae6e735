using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// Cleans the microphone signal in 10 ms frames before it is sent, as the capture options ask:
/// a high-pass filter against rumble, echo suppression against the loudspeaker's sound (heard
/// through <see cref="ProcessReverseStream"/>), a noise gate under the noise floor, and gain
/// control towards a steady speech level. Frames are 16-bit, interleaved, changed in place.
/// </summary>
public sealed class AudioProcessing
{
    private const double HighPassHz = 80;
    private const double SpeechTarget = 0.1;      // RMS of full scale, about -20 dBFS
    private const double MaxGain = 8;
    private const double EchoReturn = 0.5;        // the loudest echo expected, relative to the far end
    private const double EchoAttenuation = 0.1;
    private const double GateAttenuation = 0.25;
    private const double FarEndHold = 0.8;        // per frame: the far end's level decays over ~100 ms
    private const double FarEndActive = 0.003;

    private readonly AudioCaptureOptions _options;
    /// <summary>
    /// The capture and loudspeaker paths can call in from different threads and share _farEnd, so
    /// both take this lock.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// It starts at zero so that the first frame always runs Configure.
    /// </summary>
    private int _rate;
    private int _channels;
    /// <summary>
    /// Biquad coefficients, normalised by a0, and below them the last two inputs and outputs of
    /// each channel.
    /// </summary>
    private double _b0, _b1, _b2, _a1, _a2;
    private double[] _x1 = [], _x2 = [], _y1 = [], _y2 = [];
    private double _agc = 1;
    private double _applied = 1;
    private double _noiseFloor = 1e-4;
    private double _farEnd;

    public AudioProcessing(AudioCaptureOptions options) => _options = options;

    /// <summary>Samples per channel in one frame: 10 ms.</summary>
    public static int FrameLength(int sampleRate) => sampleRate / 100;

    /// <summary>Processes one captured frame in place.</summary>
    public void ProcessStream(Span<short> frame, int sampleRate, int channels)
    {
        using (_lock.EnterScope())
        {
            // Coefficients and filter history are rebuilt only when the rate or channel count
            // changes. History carries over between frames otherwise.
            Configure(sampleRate, channels);
            if (_options.HighpassFilter)
                HighPass(frame);

            var level = Level(frame);
            var gain = 1.0;
            // A near end louder than half the far end is treated as speech over the echo and left
            // unsuppressed.
            if (_options.EchoCancellation && _farEnd > FarEndActive && level < _farEnd * EchoReturn)
                gain *= EchoAttenuation;
            // This decays once per captured frame, not per loudspeaker frame.
            _farEnd *= FarEndHold;

            // The floor drops to a quiet frame at once and creeps up 0.5% a frame, about ×1.65 a
            // second at 100 frames a second. The 1e-5 minimum keeps it from sticking at zero.
            _noiseFloor = level < _noiseFloor ? Math.Max(level, 1e-5) : _noiseFloor * 1.005;
            var speech = level > _noiseFloor * 4;
            if (_options.NoiseSuppression && level < _noiseFloor * 2)
                gain *= GateAttenuation;

            if (_options.AutoGainControl && speech && level > 0)
                _agc += (Math.Clamp(SpeechTarget / level, 1 / MaxGain, MaxGain) - _agc) * 0.1;
            if (_options.AutoGainControl)
                gain *= _agc;

            Apply(frame, gain);
        }
    }

    /// <summary>Takes note of what the loudspeaker plays, so its echo in the microphone can be told from speech.</summary>
    public void ProcessReverseStream(Span<short> frame, int sampleRate, int channels)
    {
        using (_lock.EnterScope())
            _farEnd = Math.Max(_farEnd, Level(frame));
    }

    private void Configure(int sampleRate, int channels)
    {
        if (sampleRate == _rate && channels == _channels)
            return;
        _rate = sampleRate;
        _channels = channels;
        _x1 = new double[channels];
        _x2 = new double[channels];
        _y1 = new double[channels];
        _y2 = new double[channels];
        // A second-order Butterworth high-pass (the audio EQ cookbook's).
        var w0 = 2 * Math.PI * HighPassHz / sampleRate;
        // Q = √0.5 gives the Butterworth response.
        var alpha = Math.Sin(w0) / (2 * Math.Sqrt(0.5));
        var cos = Math.Cos(w0);
        var a0 = 1 + alpha;
        _b0 = (1 + cos) / 2 / a0;
        _b1 = -(1 + cos) / a0;
        _b2 = _b0;
        _a1 = -2 * cos / a0;
        _a2 = (1 - alpha) / a0;
    }

    private void HighPass(Span<short> frame)
    {
        for (var i = 0; i < frame.Length; i++)
        {
            // Samples are interleaved, so the position modulo the channel count picks the
            // channel's filter history.
            var c = i % _channels;
            double x = frame[i];
            var y = _b0 * x + _b1 * _x1[c] + _b2 * _x2[c] - _a1 * _y1[c] - _a2 * _y2[c];
            (_x2[c], _x1[c], _y2[c], _y1[c]) = (_x1[c], x, _y1[c], y);
            frame[i] = Clip(y);
        }
    }

    /// <summary>Scales the frame, moving from the last frame's gain to this one's across it so no step is heard.</summary>
    private void Apply(Span<short> frame, double gain)
    {
        if (frame.IsEmpty)
            return;
        for (var i = 0; i < frame.Length; i++)
            frame[i] = Clip(frame[i] * (_applied + (gain - _applied) * (i + 1) / frame.Length));
        _applied = gain;
    }

    private static double Level(ReadOnlySpan<short> frame)
    {
        if (frame.IsEmpty)
            return 0;
        double sum = 0;
        foreach (var sample in frame)
            sum += (double)sample * sample;
        // This is RMS relative to full scale. A frame of short.MinValue reads slightly above 1.
        return Math.Sqrt(sum / frame.Length) / short.MaxValue;
    }

    /// <summary>
    /// Rounds, then clamps, so that an overshoot saturates instead of wrapping around.
    /// </summary>
    private static short Clip(double value) => (short)Math.Clamp(Math.Round(value), short.MinValue, short.MaxValue);
}
