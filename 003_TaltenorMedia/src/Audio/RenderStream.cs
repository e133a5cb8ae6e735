using System.Diagnostics;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Audio;

/// <summary>
/// Speaker: keeps the endpoint's buffer filled to a few milliseconds past whatever the DAC is
/// about to play, so a dropout upstream is a gap in playback but never a crash here.
/// </summary>
internal sealed class RenderStream : AudioStream
{
    public delegate void FillHandler(Span<float> interleaved, int frames, StreamFormat format, int delayFrames, long streamLatencyTicks);

    private readonly FillHandler OnFill;
    private uint _bufferFrames;
    private long _latency;
    private long _starved;
    private long _written;
    private long _firstWriteAt;

    /// <summary>Times the endpoint ran dry after playback began — the user heard a gap.</summary>
    public long Starved => Interlocked.Read(in _starved);
    public long FramesWritten => Interlocked.Read(in _written);
    /// <summary>Engine timestamp of the first playable frame; 0 until one exists.</summary>
    public long FirstWriteAt => Interlocked.Read(in _firstWriteAt);

    public RenderStream(string label, StreamRequest request, FillHandler fill, Action<string> log, int targetMilliseconds = 20)
        : base(label, DataFlow.Render, request, log)
    {
        OnFill = fill;
        TargetMilliseconds = targetMilliseconds;
    }

    public int TargetMilliseconds { get; }

    protected override Guid ServiceId => Wasapi.IidAudioRenderClient;

    protected override unsafe void Prepare(nint audioClient, nint render)
    {
        _bufferFrames = Wasapi.BufferSize(audioClient);
        _latency = Wasapi.StreamLatency(audioClient);

        // Preroll: 10 ms of silence before the device starts.
        uint preroll = (uint)Math.Min(_bufferFrames, Format!.Value.SampleRate * 10 / 1000);
        // At 48 kHz the preroll is 480 frames, capped at the buffer size. It is released flagged
        // silent, and if the buffer cannot be had the preroll is skipped.
        if (Wasapi.RenderBuffer(render, preroll, out var data) >= 0)
            Wasapi.ReleaseRenderBuffer(render, preroll, Wasapi.BufferSilent);
    }

    protected override unsafe int Service(nint audioClient, nint render)
    {
        int hr = Wasapi.Padding(audioClient, out uint padding);
        if (hr < 0) return hr;
        // An empty buffer counts as starvation only after something was written, so startup is not
        // a gap.
        if (padding == 0 && Interlocked.Read(in _written) > 0) Interlocked.Increment(ref _starved);

        // Keep TargetMilliseconds of audio ahead of the DAC.
        uint target = (uint)Math.Min(_bufferFrames, Format!.Value.SampleRate * (long)TargetMilliseconds / 1000);
        // At 48 kHz and 20 ms the target is 960 frames. If that much is already queued, nothing is
        // written this pass.
        if (padding >= target) return 0;

        uint frames = target - padding;
        hr = Wasapi.RenderBuffer(render, frames, out var data);
        if (hr < 0) return hr;

        var format = Format!.Value;
        var span = new Span<float>(data, (int)frames * format.Channels);
        // delayFrames is what is still queued ahead of this block. Latency arrives in 100 ns units
        // and is converted to Stopwatch ticks.
        try { OnFill(span, (int)frames, format, (int)padding, (long)(_latency * (Stopwatch.Frequency / 10_000_000d))); }
        catch (Exception error)
        {
            // A failing handler leaves the block zeroed, so the device plays silence rather than
            // whatever the buffer held.
            span.Clear();
            Log("render handler failed: " + error.Message);
        }

        hr = Wasapi.ReleaseRenderBuffer(render, frames, 0);
        if (hr < 0) return hr;
        // Add returns exactly frames only on the first write, when the total was 0, so
        // FirstWriteAt is set once.
        if (Interlocked.Add(ref _written, frames) == frames) Interlocked.Exchange(ref _firstWriteAt, Stopwatch.GetTimestamp());
        return 0;
    }
}
