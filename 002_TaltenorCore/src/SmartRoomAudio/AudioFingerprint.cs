namespace Taltenor.Core.SmartRoomAudio;

using System;
using System.Collections.Generic;
using System.Threading;

/// <summary>
/// Fingerprints the room as the microphone hears it: the spectral shape of what reaches it after
/// the air, walls and furnishings between the speakers and the microphone. Two machines in the
/// same room hear the same shape; machines in different rooms do not.
/// </summary>
public static class AudioFingerprint
{
    /// <summary>
    /// Must stay a power of two, since FFT.Shared rejects any other size; 512 samples give 257
    /// magnitude bins.
    /// </summary>
    public const int FftSize = 512;
    public const int MelCount = 26;
    public const int CepstralCount = 13; // coefficient 0 is overall level; the shape follows
    /// <summary>
    /// Twelve values per fingerprint: the thirteen coefficients less the level coefficient.
    /// </summary>
    public const int Dimension = CepstralCount - 1;
    /// <summary>
    /// Encode multiplies by this and Decode divides by it, so changing it changes the meaning of
    /// every string already encoded. At 1.0 each coefficient is kept to whole units.
    /// </summary>
    public const float QuantScale = 1.0f;
    private const float PreEmphasis = 0.97f;
    private static readonly float[] Hann = BuildHann();

    /// <summary>One frame of audio → its cepstrum without the level coefficient:
    /// level-independent.</summary>
    public static float[] Frame(ReadOnlySpan<float> samples, double sampleRate)
    {
        if (samples.Length != FftSize) throw new ArgumentException($"a frame is {FftSize} samples", nameof(samples));

        var emphasised = new float[FftSize];
        // Pre-emphasis computes y[i] = x[i] − 0.97·x[i−1]. The first sample has no predecessor, so
        // it passes through as it is.
        emphasised[0] = samples[0];
        for (var i = 1; i < FftSize; i++) emphasised[i] = samples[i] - PreEmphasis * samples[i - 1];

        var magnitudes = FFT.Shared(FftSize).Magnitudes(emphasised, Hann);
        var power = new float[magnitudes.Length];
        for (var i = 0; i < magnitudes.Length; i++) power[i] = magnitudes[i] * magnitudes[i];

        var filters = MelFilterbank(sampleRate);
        var energies = new float[MelCount];
        for (var melIndex = 0; melIndex < MelCount; melIndex++)
        {
            float energy = 0;
            var weights = filters[melIndex];
            for (var bin = 0; bin < power.Length; bin++) energy += power[bin] * weights[bin];
            // The 1e-10 floor keeps the log finite when a band is silent: log(1e-10) is about −23
            // rather than −∞.
            energies[melIndex] = MathF.Log(energy + 1e-10f);
        }

        // The cepstrum, minus its 0th coefficient: overall level changes with how loud the speaker
        // plays and how close you sit; the shape of the spectrum is the room's.
        var cepstrum = Dct(energies, CepstralCount);
        // The slice keeps indices 1 to 12, which gives Dimension values.
        return cepstrum[1..CepstralCount];
    }

    /// <summary>A room fingerprint rests on MANY frames: it is the AVERAGE cepstrum, whose
    /// noise falls as 1/√n.</summary>
    public static float[] Summarise(IReadOnlyList<float[]> frames)
    {
        // No frames gives a zero vector. Correlate returns 0 for it, because its variance is zero.
        if (frames.Count == 0) return new float[Dimension];
        // The length comes from the first frame, so every frame must be at least that long; a
        // shorter later frame throws.
        var sum = new float[frames[0].Length];
        foreach (var frame in frames)
            for (var i = 0; i < frame.Length; i++) sum[i] += frame[i];
        var n = frames.Count;
        for (var i = 0; i < sum.Length; i++) sum[i] /= n;
        return sum;
    }

    /// <summary>
    /// Pearson correlation in [−1, 1]. Unequal or empty inputs return 0, and so does a constant
    /// input, where the denominator is near zero.
    /// </summary>
    public static double Correlate(ReadOnlySpan<float> a, ReadOnlySpan<float> b)
    {
        if (a.Length != b.Length || a.Length == 0) return 0;
        float meanA = 0, meanB = 0;
        foreach (var v in a) meanA += v;
        foreach (var v in b) meanB += v;
        meanA /= a.Length;
        meanB /= b.Length;
        float dot = 0, na = 0, nb = 0;
        for (var i = 0; i < a.Length; i++)
        {
            var x = a[i] - meanA;
            var y = b[i] - meanB;
            dot += x * y;
            na += x * x;
            nb += y * y;
        }
        var denom = MathF.Sqrt(na * nb);
        return denom < 1e-9f ? 0 : dot / denom;
    }

    public static string Encode(IReadOnlyList<float> fingerprint)
    {
        var bytes = new byte[fingerprint.Count];
        for (var i = 0; i < fingerprint.Count; i++)
        {
            // Values are rounded, then saturated to ±127; −128 is never produced. For example,
            // −5.4 becomes −5, stored as byte 251 through sbyte.
            var q = (long)SwiftMath.Rounded(fingerprint[i] * QuantScale);
            bytes[i] = (byte)(sbyte)Math.Clamp(q, -127L, 127L);
        }
        // URL-safe base64 with no padding: 12 bytes become 16 characters.
        return Convert.ToBase64String(bytes).Replace('+', '-').Replace('/', '_').Replace("=", "", StringComparison.Ordinal);
    }

    public static float[] Decode(string encoded)
    {
        // Restores the standard alphabet and padding. A length of 1 mod 4 gets three '='
        // characters, which TryFromBase64String rejects, so the result is null.
        var base64 = encoded.Replace('-', '+').Replace('_', '/');
        var remainder = base64.Length % 4;
        if (remainder > 0) base64 = base64 + new string('=', 4 - remainder);
        // Swift's Data(base64Encoded:) rejects any character outside the base64 alphabet;
        // .NET quietly skips it. Honour Swift's contract explicitly.
        foreach (var character in base64)
            if (!(character is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '+' or '/' or '='))
                return null;
        // Three bytes per four characters is an upper bound; `written` holds the real count once
        // the padding is removed.
        var bytes = new byte[base64.Length / 4 * 3];
        if (!Convert.TryFromBase64String(base64, bytes, out var written)) return null;
        var result = new float[written];
        // The sbyte cast undoes the two's-complement store in Encode, so 251 reads back as −5.
        for (var i = 0; i < written; i++) result[i] = (sbyte)bytes![i] / QuantScale;
        return result;
    }

    private static float[] BuildHann()
    {
        var window = new float[FftSize];
        for (var i = 0; i < FftSize; i++)
            window[i] = 0.5f * (1 - MathF.Cos(2 * SwiftMath.FloatPi * i / (FftSize - 1)));
        return window;
    }

    // ==================================================================================
    // The mel filterbank: MelCount triangular filters between 80 Hz and 8 kHz (or Nyquist),
    // each weighting the FftSize / 2 + 1 magnitude bins.
    private static float[][] BuildFilterbank(double sampleRate)
    {
        var lowMel = Mel(80);
        // The top edge is capped at Nyquist. At 11025 Hz the filters end at 5512.5 Hz, not 8 kHz.
        var highMel = Mel(SwiftMath.Min(8000, sampleRate / 2));
        // Filter m spans edges m−1, m and m+1, so 26 filters need 28 evenly spaced mel points.
        var edges = new double[MelCount + 2];
        for (var i = 0; i < edges.Length; i++)
            edges[i] = lowMel + (highMel - lowMel) * i / (MelCount + 1);

        var binHz = new double[FftSize / 2 + 1];
        for (var i = 0; i < binHz.Length; i++) binHz[i] = i * sampleRate / FftSize;

        var filters = new float[MelCount][];
        for (var melIndex = 1; melIndex <= MelCount; melIndex++)
        {
            var weights = new float[FftSize / 2 + 1];
            var (lo, mid, hi) = (Hz(edges[melIndex - 1]), Hz(edges[melIndex]), Hz(edges[melIndex + 1]));
            for (var bin = 0; bin < binHz.Length; bin++)
            {
                var f = binHz[bin];
                if (f < lo || f > hi) continue;
                // A triangle rising from lo to a peak of 1 at mid, then falling to hi. The 1e-9
                // floor guards against a filter narrower than zero width.
                weights[bin] = f <= mid
                    ? (float)((f - lo) / SwiftMath.Max(1e-9, mid - lo))
                    : (float)((hi - f) / SwiftMath.Max(1e-9, hi - mid));
            }
            filters[melIndex - 1] = weights;
        }
        return filters;
    }

    /// <summary>
    /// Mel and Hz are exact inverses; the edges are spaced in mel and mapped back to Hz.
    /// </summary>
    private static double Mel(double fromHz) => 2595 * Math.Log10(1 + fromHz / 700);
    private static double Hz(double fromMel) => 700 * (Math.Pow(10, fromMel / 2595) - 1);

    /// <summary>The filterbank depends only on the sample rate, so it is built once per rate and
    /// memoised: thread-safe, and keyed on the rate alone.</summary>
    private static readonly FilterbankCache Filterbanks = new();

    private static float[][] MelFilterbank(double sampleRate) => Filterbanks.Filters(sampleRate);

    private sealed class FilterbankCache
    {
        public float[][] Filters(double sampleRate)
        {
            // The lock is held while building, so concurrent callers at one rate build once. The
            // returned arrays are shared and must not be modified.
            using var _ = _lock.EnterScope();
            if (_cache.TryGetValue(sampleRate, out var existing)) return existing;
            var fresh = BuildFilterbank(sampleRate);
            _cache[sampleRate] = fresh;
            return fresh;
        }
        private readonly Dictionary<double, float[][]> _cache = new();
        private readonly Lock _lock = new();
    }

    // ==================================================================================
    // A DCT-II: the cepstrum. The input holds the log energies of the 26 filters; this is the
    // transform that turns those into the thirteen cepstral coefficients of a frame.

    private static readonly DctCache DctBases = new();

    private static float[] Dct(float[] input, int count)
    {
        var basis = DctBases.Basis(input.Length, count);
        var result = new float[count];
        for (var k = 0; k < count; k++)
        {
            float sum = 0;
            var row = basis[k];
            for (var n = 0; n < input.Length; n++)
                sum += input[n] * row[n];
            result[k] = sum;
        }
        return result;
    }

    /// <summary>The cosine basis of the DCT, built once per input and output size.</summary>
    private sealed class DctCache
    {
        public float[][] Basis(int inputCount, int outputCount)
        {
            using var _ = _lock.EnterScope();
            if (_cache.TryGetValue((inputCount, outputCount), out var existing)) return existing;
            var basis = new float[outputCount][];
            for (var k = 0; k < outputCount; k++)
            {
                var row = new float[inputCount];
                for (var n = 0; n < inputCount; n++)
                    row[n] = (float)Math.Cos(Math.PI * k * (2.0 * n + 1) / (2.0 * inputCount));
                basis[k] = row;
            }
            _cache[(inputCount, outputCount)] = basis;
            return basis;
        }
        private readonly Dictionary<(int, int), float[][]> _cache = new();
        private readonly Lock _lock = new();
    }

}
