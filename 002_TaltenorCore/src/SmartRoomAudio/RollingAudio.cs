using System;
using System.Runtime.CompilerServices;
using System.Threading;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>
/// The last few seconds of mono audio, for voice detection and matching of the token.
/// Access is behind one lock, since audio is appended from one thread and read from others.
/// </summary>
public sealed class RollingAudio
{
    private readonly Lock _lock = new();
    private readonly float[] _samples;
    private int _writeIndex;
    private long _written;

    public double SampleRate { get; }

    public RollingAudio(double sampleRate, double seconds = 3.0)
    {
        SampleRate = sampleRate;
        // At least one slot, so the modulo in Append never divides by zero. For example, 48000 Hz
        // for 3 s gives 144000 samples.
        _samples = new float[Math.Max(1, (int)(sampleRate * seconds))];
    }

    public void Append(ReadOnlySpan<float> incoming)
    {
        using var scope = _lock.EnterScope();
        var capacity = _samples.Length;
        foreach (var value in incoming)
        {
            // Input longer than the ring overwrites itself, leaving only its last capacity
            // samples.
            _samples[_writeIndex] = value;
            _writeIndex = (_writeIndex + 1) % capacity;
        }

        // Counts every sample ever appended, not capped by capacity, so HasHeard stays true once
        // the ring wraps.
        _written += incoming.Length;
    }

    /// <summary>Enough audio has been heard to fill the given number of seconds.</summary>
    public bool HasHeard(double seconds)
    {
        using var scope = _lock.EnterScope();
        return _written >= (long)(SampleRate * seconds);
    }

    /// <summary>The last <paramref name="seconds"/> of audio, in time order.</summary>
    public float[] Recent(double seconds) => Range(0, seconds);

    /// <summary>From <paramref name="from"/> to <paramref name="to"/> seconds ago, in time order.</summary>
    public float[] Range(double from, double to)
    {
        using var scope = _lock.EnterScope();
        // Bounds may come in either order and are clamped to the ring's length. Before the ring
        // fills, stretches past what was written come back as zeros.
        var end = Math.Min(_samples.Length, (int)(SampleRate * SwiftMath.Max(from, to)));
        var start = Math.Min(end, (int)(SampleRate * SwiftMath.Min(from, to)));
        var length = end - start;
        // For example, Range(0.5, 1.0) at 16000 Hz gives end 16000 and start 8000: 8000 samples
        // ending half a second ago.
        return length <= 0 ? [] : Unwrapped(end, length);
    }

    /// <summary>A copy of the last <paramref name="seconds"/>, taken quickly.</summary>
    public Snapshot TakeSnapshot(double seconds)
    {
        using var scope = _lock.EnterScope();
        var length = Math.Min(_samples.Length, (int)(SampleRate * SwiftMath.Max(0, seconds)));
        // End equals length, so the copy ends at the newest sample.
        return new Snapshot(Unwrapped(length, length), SampleRate);
    }

    private float[] Unwrapped(int end, int length)
    {
        if (length <= 0)
        {
            return [];
        }

        var capacity = _samples.Length;
        // Start of the requested stretch, wrapping around the ring.
        var start = (_writeIndex - end + capacity) % capacity;
        // Copies up to the array's end, then the remainder from index 0.
        var first = Math.Min(length, capacity - start);
        var result = new float[length];
        Array.Copy(_samples, start, result, 0, first);
        if (first < length)
        {
            Array.Copy(_samples, 0, result, first, length - first);
        }

        return result;
    }

    public double LevelDbFs(double seconds) => LevelDbFs(Recent(seconds));

    public static double LevelDbFs(ReadOnlySpan<float> window)
    {
        if (window.IsEmpty)
        {
            return double.NegativeInfinity;
        }

        double sum = 0;
        foreach (var sample in window)
        {
            sum += sample * (double)sample;
        }

        var rms = Math.Sqrt(sum / window.Length);
        // The negated test also turns zero and NaN into negative infinity. An RMS of 0.1 gives -20
        // dBFS.
        return !(rms > 0) ? double.NegativeInfinity : 20.0 * Math.Log10(rms);
    }

    /// <summary>A stable copy of recently-heard audio.</summary>
    public sealed class Snapshot(float[] samples, double sampleRate)
    {
        public float[] Samples { get; } = samples;
        public double SampleRate { get; } = sampleRate;

        public float[] Range(double from, double to)
        {
            var end = Math.Min(Samples.Length, (int)(SampleRate * SwiftMath.Max(from, to)));
            var start = Math.Min(end, (int)(SampleRate * SwiftMath.Min(from, to)));
            // Counts back from the snapshot's own end. The samples are a private copy, so no lock
            // is needed.
            return end <= start ? [] : Samples[(Samples.Length - end)..(Samples.Length - start)];
        }
    }
}
