/*
 * Drains a capture endpoint's pending packets and turns each one into interleaved float32 samples,
 * which go to the block handler with a Stopwatch timestamp. Service loops while Running: it asks
 * for the next packet size, takes the buffer, converts it into a scratch array reused across
 * packets, and releases the buffer. It returns 0 once no packet is pending, and a negative HRESULT
 * from any failed call. The frame and discontinuity counters change through Interlocked, so other
 * threads can read them through the properties.
 */
using System.Diagnostics;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Audio;

/// <summary>
/// Microphone: drains the capture endpoint into interleaved float32 blocks handed to the
/// block handler.
/// </summary>
internal sealed class CaptureStream : AudioStream
{
    /// <summary>
    /// The interleaved span points into a buffer that the next packet overwrites, so a handler that
    /// keeps samples must copy them during the call.
    /// </summary>
    public delegate void BlockHandler(ReadOnlySpan<float> interleaved, int frames, StreamFormat format, long capturedAt);

    private readonly BlockHandler OnBlock;
    private readonly bool _communications;
    private readonly bool _emitSilence;
    private float[] _scratch = [];
    private long _discontinuities;
    private long _frames;

    /// <summary>Packets the endpoint flagged as discontinuous — a dropout upstream of this process.</summary>
    public long Discontinuities => Interlocked.Read(in _discontinuities);
    public long Frames => Interlocked.Read(in _frames);

    /// <param name="emitSilence">Whether packets the endpoint flags as silent still reach the handler, as zeros.</param>
    public CaptureStream(string label, StreamRequest request, BlockHandler onBlock, Action<string> log, bool emitSilence)
        : base(label, DataFlow.Capture, request, log)
    {
        OnBlock = onBlock;
        _emitSilence = emitSilence;
    }

    protected override Guid ServiceId => Wasapi.IidAudioCaptureClient;
    protected override uint ExtraFlags => _communications ? 0x00020000u : 0;

    protected override unsafe int Service(nint audioClient, nint capture)
    {
        var format = Format!.Value;
        while (Running)
        {
            int hr = Wasapi.NextPacketSize(capture, out uint packet);
            if (hr < 0) return hr;
            if (packet == 0) return 0;

            hr = Wasapi.CaptureBuffer(capture, out var data, out uint frames, out uint flags, out ulong position);
            if (hr < 0) return hr;
            // BufferEmpty is a success code, so it passes the negative check above, and the buffer
            // is still released with zero frames.
            if (hr == (int)AudioClientErrors.BufferEmpty || frames == 0)
            {
                Wasapi.ReleaseCaptureBuffer(capture, 0);
                return 0;
            }

            // The flag is counted only after at least one frame has been taken, so a flag on the
            // stream's opening packet does not add to the total.
            if ((flags & Wasapi.BufferDataDiscontinuity) != 0 && Interlocked.Read(in _frames) > 0)
                Interlocked.Increment(ref _discontinuities);

            int samples = (int)frames * format.Channels;
            // The scratch array only grows: 480 stereo frames need 960 floats, and a later,
            // smaller packet reuses the same array.
            if (_scratch.Length < samples) _scratch = new float[samples];
            var block = _scratch.AsSpan(0, samples);
            // Silent packets that are not emitted still add to the frame count, so Frames keeps
            // pace with what the device produced.
            if ((flags & Wasapi.BufferSilent) != 0 && !_emitSilence)
            {
                Interlocked.Add(ref _frames, (long)frames);
                hr = Wasapi.ReleaseCaptureBuffer(capture, frames);
                if (hr < 0) return hr;
                continue;
            }
            if ((flags & Wasapi.BufferSilent) != 0) block.Clear();
            else Convert(data, block, format);

            // Position is in 100 ns units; it is mapped to Stopwatch ticks. A device that
            // reports no position gets the current time.
            long heardAt = (flags & Wasapi.BufferTimestampError) == 0 && position != 0
                ? (long)(position * (Stopwatch.Frequency / 10_000_000d))
                : Stopwatch.GetTimestamp();

            Interlocked.Add(ref _frames, (long)frames);
            // If the handler throws, the error is logged and the packet is still released, so
            // draining goes on.
            try { OnBlock(block, (int)frames, format, heardAt); }
            catch (Exception error) { Log("capture handler failed: " + error.Message); }

            hr = Wasapi.ReleaseCaptureBuffer(capture, frames);
            if (hr < 0) return hr;
        }
        return 0;
    }

    /// <summary>
    /// float32 / 16-, 24- or 32-bit integer PCM → float32 in [-1, 1]. Unknown containers come
    /// back silent rather than corrupting the stream.
    /// </summary>
    private static unsafe void Convert(byte* data, Span<float> samples, StreamFormat format)
    {
        if (format.IsFloat && format.BitsPerSample == 32)
        {
            new ReadOnlySpan<float>(data, samples.Length).CopyTo(samples);
            return;
        }
        switch (format.BitsPerSample)
        {
            case 16:
            {
                var p = (short*)data;
                // -32768 maps to exactly -1, and 32767 maps to about 0.99997.
                for (int i = 0; i < samples.Length; i++) samples[i] = p[i] / 32768f;
                break;
            }
            case 24:
                for (int i = 0; i < samples.Length; i++)
                {
                    byte* p = data + i * 3;
                    // The three little-endian bytes fill the top 24 bits of an int, which puts the
                    // sign bit in place. For example, 00 00 80 gives int.MinValue and -1.0, and FF
                    // FF 7F gives just under 1.0.
                    int value = p[0] << 8 | p[1] << 16 | p[2] << 24;
                    samples[i] = value / 2147483648f;
                }
                break;
            case 32:
            {
                var p = (int*)data;
                for (int i = 0; i < samples.Length; i++) samples[i] = p[i] / 2147483648f;
                break;
            }
            default:
                // Any bit depth other than 16, 24 or 32 yields a zeroed block.
                samples.Clear();
                break;
        }
    }
}
