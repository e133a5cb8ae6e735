namespace Taltenor.Core.SmartRoomAudio;

using System;

/// <summary>
/// Carries a short device token on four ultrasonic sinusoids, near 18 to 20kHz, where few listeners
/// hear them at low volume. <para/>
/// The 4096 tokens are every 12 bit value, each given three hexadecimal digits and a fourth check
/// digit, the count of its set bits modulo 16, to catch a single misread symbol. Every token
/// carries a 12 bit hash of the stable hardware identity, rather than the identity itself, which must
/// never travel as sound.
/// </summary>
public static class UltrasonicToken {
    /// <summary>Count of tonal subbands in the ultrasonic carrier.</summary>
    public const int Subbands = 4;

    /// <summary>Count of glyph choices carried by each ultrasonic subband.</summary>
    public const int SymbolsPerBand = 16;

    const double SymbolSpacing = 35.0;
    const double SubbandGuard = 60.0;

    /// <summary>
    /// The center frequency assigned to one subband symbol, spaced above 18kHz.
    /// </summary>
    public static double Frequency(int band, int symbol) {
        // 35 * 15 + 60 = 585 Hz per band. Band 3 runs from 19755 to 20280 Hz, which is
        // HighestFrequency.
        var subbandSpan = SymbolSpacing * (SymbolsPerBand - 1) + SubbandGuard;
        return 18000.0 + (band * subbandSpan) + (symbol * SymbolSpacing);
    }

    /// <summary>
    /// The twelve bit token for a hardware identity.
    /// </summary>
    public static int Token(string identity) {
        // Each step computes hash * 33 + scalar and wraps it to 32 bits.
        var hash = 5381L;
        foreach (var scalar in identity.EnumerateRunes()) {
            hash = unchecked((int) ((int) (hash << 5) + hash + scalar.Value));
        }

        // Keeps the low 12 bits, giving 0 to 4095.
        return (int) (Math.Abs(hash) & 4095);
    }

    static int Parity(int token) {
        var ones = 0;
        for (var bit = 0; bit < 12; bit++) {
            if (((token >> bit) & 1) == 1) {
                ones++;
            }
        }

        // At most 12 bits are set, so the check digit is 0 to 12.
        return ones & 15;
    }

    /// <summary>
    /// The four ultrasonic tones, in hertz, that the transmitter starts.
    /// </summary>
    public static double[] Tones(string identity) {
        // Bits 0 to 11 carry the token and 12 to 15 the parity. Band b sends nibble b. For example
        // token 0x0A3 has 4 set bits, giving frame 0x40A3 and tones 18105, 18935, 19170 and 19895
        // Hz.
        var frame = (Parity(Token(identity)) << 12) | Token(identity);
        var tones = new double[Subbands];
        for (var band = 0; band < Subbands; band++) {
            tones[band] = Frequency(band, (frame >> (band * 4)) & 15);
        }

        return tones;
    }

    /// <summary>
    /// The token for a whole magnitude spectrum, in decibels, at
    /// <paramref name="sampleRate"/> per second and the given <paramref name="fftSize"/>, or null if
    /// any band is missing its tone or the parity check fails.
    /// </summary>
    public static int? Decode(ReadOnlySpan<float> spectrum, double sampleRate, int fftSize,
        float minimumPeakDb = -80f) {
        var binWidth = sampleRate / fftSize;
        var frame = 0;
        for (var band = 0; band < Subbands; band++) {
            var bestSymbol = -1;
            var bestPeak = Single.NegativeInfinity;
            for (var symbol = 0; symbol < SymbolsPerBand; symbol++) {
                var bin = (long) SwiftMath.Rounded(Frequency(band, symbol) / binWidth);
                // A spectrum too short to reach a symbol's bin yields null rather than a clamped
                // bin.
                if (bin < 0 || bin >= spectrum.Length) {
                    return null;
                }

                // Strict comparison: ties keep the lower symbol and NaN never wins.
                if (spectrum[(int) bin] > bestPeak) {
                    bestPeak = spectrum[(int) bin];
                    bestSymbol = symbol;
                }
            }

            if (bestSymbol < 0 || !(bestPeak >= minimumPeakDb)) {
                return null;
            }

            frame |= bestSymbol << (band * 4);
        }

        var token = frame & 4095;
        // Only misreads that change the count of set bits are caught.
        return ((frame >> 12) & 15) == Parity(token) ? token : null;
    }

    /// <summary>The last of the four bands' carrier tones, in hertz.</summary>
    public static readonly double HighestFrequency = Frequency(Subbands - 1, SymbolsPerBand - 1);
}
