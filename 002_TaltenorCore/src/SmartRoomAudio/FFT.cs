/*
 * Computes the magnitude and decibel spectrum of one windowed real frame with an iterative radix-2
 * transform. The private constructor precomputes, for one power-of-two size, the bit-reversal
 * permutation and twiddle tables; a locked per-size cache builds each size once and hands every
 * caller the same instance. Magnitudes scatters the windowed input into bit-reversed order, runs
 * the butterfly stages in place and keeps bins 0 to n/2; Decibels rescales those bins by the Hann
 * window's gain.
 */
namespace Taltenor.Core.SmartRoomAudio;

using System;
using System.Collections.Generic;
using System.Threading;

public sealed class FFT
{
    private readonly int _size;
    private readonly int[] _reversed;
    private readonly double[] _cosTable;
    private readonly double[] _sinTable;

    // The bit-reversal permutation and twiddle tables depend only on the size; `Shared` builds
    // one transform per size on first use and shares it across threads.
    public static FFT Shared(int size) => _sharedCache.Instance(size);

    private FFT(int size)
    {
        // size & (size - 1) clears the lowest set bit, so it is zero only when exactly one bit is
        // set: 512 passes, 500 fails.
        if (size <= 0 || (size & (size - 1)) != 0)
            throw new ArgumentException("FFT size must be a power of two", nameof(size));

        _size = size;

        int log2n = (int)Math.Log2(size);
        _reversed = new int[size];
        for (int i = 0; i < size; i++)
        {
            int x = i, r = 0;
            // Reverses the low log2n bits of i; for size 8, i = 1 (001) maps to 4 (100).
            for (int b = 0; b < log2n; b++) { r = (r << 1) | (x & 1); x >>= 1; }
            _reversed[i] = r;
        }

        _cosTable = new double[size / 2];
        _sinTable = new double[size / 2];
        for (int i = 0; i < size / 2; i++)
        {
            _cosTable[i] = Math.Cos(2 * Math.PI * i / size);
            _sinTable[i] = Math.Sin(2 * Math.PI * i / size);
        }
    }

    private static readonly Cache _sharedCache = new();

    /// <summary>The per-size cache + its construction, shared across threads.</summary>
    private sealed class Cache
    {
        public FFT Instance(int size)
        {
            // The lock spans both lookup and build, so two threads asking for a new size receive
            // the same instance.
            using var _ = _lock.EnterScope();
            if (_instances.TryGetValue(size, out var existing)) return existing;
            var fresh = new FFT(size);
            _instances[size] = fresh;
            return fresh;
        }
        private readonly Dictionary<int, FFT> _instances = [];
        private readonly Lock _lock = new();
    }

    /// <summary>Magnitude spectrum of <paramref name="samples"/> × <paramref name="window"/>.
    /// <c>n/2 + 1</c> bins, ordered by frequency.</summary>
    public float[] Magnitudes(ReadOnlySpan<float> samples, ReadOnlySpan<float> window)
    {
        if (samples.Length != _size)
            throw new ArgumentException($"expected {_size} samples", nameof(samples));

        int n = _size;
        var re = new double[n];
        var im = new double[n];

        // Bit-reversed placement lets each stage combine adjacent halves in place; window is read
        // at indices 0 to n - 1.
        for (int i = 0; i < n; i++)
            re[_reversed[i]] = samples[i] * window[i];

        for (int len = 2; len <= n; len <<= 1)
        {
            int half = len >> 1;
            // Stride into the half-size tables: a stage of length len needs angles 2πj/len, which
            // are entries j·n/len.
            int table = n / len;

            for (int start = 0; start < n; start += len)
            {
                int tw = 0;
                for (int k = start; k < start + half; k++)
                {
                    int l = k + half;
                    double cos = _cosTable[tw];
                    double sin = _sinTable[tw];

                    // Multiplies the odd element by cos − i·sin, the forward-transform twiddle.
                    double tr = re[l] * cos + im[l] * sin;
                    double ti = -re[l] * sin + im[l] * cos;

                    re[l] = re[k] - tr;
                    im[l] = im[k] - ti;
                    re[k] += tr;
                    im[k] += ti;

                    tw += table;
                }
            }
        }

        // Real input gives mirrored upper bins, so only n/2 + 1 are kept: 257 for 512.
        var magnitudes = new float[n / 2 + 1];
        for (int i = 0; i <= n / 2; i++)
            magnitudes[i] = (float)Math.Sqrt(re[i] * re[i] + im[i] * im[i]);

        return magnitudes;
    }

    /// <summary>Decibel spectrum, normalised to the window's gain: a full-scale sine through a
    /// Hann window peaks at n/4.</summary>
    public float[] Decibels(ReadOnlySpan<float> samples, ReadOnlySpan<float> window)
    {
        var mags = Magnitudes(samples, window);
        // A unit sine gives magnitude n/2 times the Hann mean 0.5, so n/4 (128 for 512) maps it to
        // 0 dB.
        float coherentGain = _size / 4;
        for (int i = 0; i < mags.Length; i++)
        {
            float a = mags[i] / coherentGain;
            // The floor turns silence into -180 dB instead of negative infinity.
            mags[i] = 20f * MathF.Log10(SwiftMath.Max(a, 1e-9f));
        }
        return mags;
    }
}
