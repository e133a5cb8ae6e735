namespace Taltenor.Core.CallKitCore;

using Taltenor.Core.CallKitCore.LiveKit;

public sealed class FarEndMeter : IAudioRenderer
{
    public FarEndMeter(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    // Fires at most once per heartbeat while the far end is heard.
    // Fires from the audio render thread.
    public Action? OnHeard
    {
        get
        {
            lock (_lock) return _onHeard;
        }
        set
        {
            lock (_lock) _onHeard = value;
        }
    }

    /// <summary>
    /// The negated comparison also drops a NaN level, which a NaN sample would produce.
    /// </summary>
    public void Render(AudioRenderBuffer buffer)
    {
        // Gate on the level first: silence must not open or close
        // the rate-limit window.
        if (!(LevelDbFs(buffer) >= ThresholdDbFs)) return;
        var now = _time.GetUtcNow();
        Action? heard;
        lock (_lock)
        {
            if (now - _lastReport < ReportInterval) return;
            _lastReport = now;
            heard = _onHeard;
        }
        // Invoked outside the lock so a slow handler doesn't hold up the OnHeard setter.
        heard?.Invoke();
    }

    // Buffer speech level in dBFS (float preferred); -inf when no
    // usable channel data is present.
    public static double LevelDbFs(AudioRenderBuffer buffer)
    {
        int frames = buffer.Frames;
        if (frames <= 0) return double.NegativeInfinity;
        double sum = 0;
        if (buffer.Float.Length >= frames)
        {
            for (int i = 0; i < frames; i++)
            {
                double s = buffer.Float[i];
                sum += s * s;
            }
        }
        else if (buffer.Int16.Length >= frames)
        {
            for (int i = 0; i < frames; i++)
            {
                // Dividing by 32768 maps -32768 to exactly -1.0.
                double s = buffer.Int16[i] / 32768.0;
                sum += s * s;
            }
        }
        else return double.NegativeInfinity;
        // Mean square to dB: a constant amplitude of 0.01 gives 1e-4, which is -40 dB and just
        // passes the threshold. The 1e-12 floor makes all-zero samples -120 dB rather than -inf.
        return 10 * Math.Log10(sum / frames + 1e-12);
    }

    private const double ThresholdDbFs = -40;

    // The 0.05 heartbeat — the first report is always due.
    private static readonly TimeSpan ReportInterval = TimeSpan.FromSeconds(0.05);

    private readonly TimeProvider _time;
    // Guards OnHeard and the rate-limit state; Render runs on the
    // audio render thread.
    private readonly System.Threading.Lock _lock = new();
    private Action? _onHeard;
    private DateTimeOffset _lastReport = DateTimeOffset.MinValue;
}
