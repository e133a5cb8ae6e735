/*
 * Plays one subscribed remote audio track and feeds its renderers. Start launches a single
 * background pump and Stop cancels it; both swap the _pump slot under _lock. The pump opens the
 * native stream at 48 kHz mono and reads frames until it is cancelled or the stream ends. For each
 * frame, Play gives the renderers a first-channel copy and gives the library's current playout a
 * volume-scaled copy. The renderer array is replaced under the lock and read without it.
 */
using System.Runtime.InteropServices;
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>
/// A subscribed remote microphone track. While started, a pump reads the
/// native audio stream, hands the first channel to the attached renderers and
/// the volume-scaled samples to the playout.
/// </summary>
internal sealed class RemoteAudioTrack : IRemoteAudioTrack
{
    private readonly LiveKitLibrary _library;
    private readonly RemotePublication _publication;

    /// <summary>The rate and channel count the native stream is read at.</summary>
    public const uint SampleRate = 48000;
    public const uint Channels = 1;

    private readonly Lock _lock = new();
    /// <summary>
    /// Add and Remove always replace this array rather than change it, so Play can walk a snapshot
    /// without taking the lock.
    /// </summary>
    private IAudioRenderer[] _renderers = [];
    private double _volume = 1.0;
    /// <summary>
    /// Non-null while a pump is running; Start leaves a running pump alone, and Stop clears the
    /// slot before cancelling.
    /// </summary>
    private CancellationTokenSource? _pump;

    public RemoteAudioTrack(LiveKitLibrary library, global::LiveKit.Rtc.RemoteAudioTrack native, RemotePublication publication)
    {
        _library = library;
        _publication = publication;
        Native = native;
    }

    public global::LiveKit.Rtc.RemoteAudioTrack Native { get; }

    public string? Sid => string.IsNullOrEmpty(Native.Sid) ? _publication.Sid : Native.Sid;

    public TrackSource Source => _publication.Source;

    public double Volume
    {
        get => Volatile.Read(ref _volume);
        set => Volatile.Write(ref _volume, value);
    }

    public void Add(IAudioRenderer renderer)
    {
        using var scope = _lock.EnterScope();
        // Adding the same renderer twice keeps one entry.
        if (_renderers.Contains(renderer))
        {
            return;
        }

        _renderers = [.. _renderers, renderer];
    }

    public void Remove(IAudioRenderer renderer)
    {
        using var scope = _lock.EnterScope();
        _renderers = [.. _renderers.Where(existing => existing != renderer)];
    }

    internal void Start()
    {
        CancellationTokenSource source;
        using (var scope = _lock.EnterScope())
        {
            if (_pump is not null)
            {
                return;
            }

            source = new CancellationTokenSource();
            _pump = source;
        }

        _ = Task.Run(() => PumpAsync(source.Token));
    }

    internal void Stop()
    {
        CancellationTokenSource? source;
        using (var scope = _lock.EnterScope())
        {
            source = _pump;
            _pump = null;
        }

        // Cancel runs outside the lock. A second Stop finds the slot empty and does nothing.
        source?.Cancel();
    }

    private async Task PumpAsync(CancellationToken cancellation)
    {
        var sid = Sid ?? "";
        // Read before the stream opens, so the finally block has a playout to end even if
        // FromTrack throws.
        var playout = _library.Playout;
        short[] gained = [];

        try
        {
            using var stream = global::LiveKit.Rtc.AudioStream.FromTrack(
                Native,
                SampleRate,
                Channels);

            while (!cancellation.IsCancellationRequested)
            {
                var next = await stream.ReadAsync(cancellation);
                if (next is null)
                {
                    break;
                }

                // Re-read for each frame so a replaced playout takes over mid-stream; Ended goes
                // to the last one read.
                playout = _library.Playout;
                Play(next.Value.Frame, sid, playout, ref gained);
            }
        }
        catch (OperationCanceledException)
        {
            // A stop, or the room closing the source first.
        }
        catch (Exception ex)
        {
            _library.Log($"remote audio {sid} stopped: {ex.Message}");
        }
        finally
        {
            playout.Ended(sid);
        }
    }

    private void Play(
        global::LiveKit.Rtc.AudioFrame frame,
        string sid,
        IAudioPlayout playout,
        ref short[] gained)
    {
        var data = frame.Data;

        // A frame reporting zero channels is treated as mono.
        var channels = Math.Max(1, frame.NumChannels);
        var frames = frame.SamplesPerChannel;

        // Snapshot once: renderers may be added or removed mid-callback.
        var renderers = Volatile.Read(ref _renderers);
        if (renderers.Length > 0)
        {
            // Example: a stereo frame with 480 samples per channel has 960 interleaved samples,
            // and the renderers get the 480 at even indices.
            var mono = channels == 1 ? data : ChannelZero(data, channels, frames);
            foreach (var renderer in renderers)
            {
                try
                {
                    renderer.Render(new AudioRenderBuffer(mono, frames));
                }
                catch (Exception ex)
                {
                    _library.Log($"audio renderer failed: {ex.Message}");
                }
            }
        }

        // The scratch buffer only grows and is reused; a later, smaller frame uses just its first
        // data.Length samples through the span.
        if (gained.Length < data.Length)
        {
            gained = new short[data.Length];
        }

        var volume = Volume;

        var samples = gained.AsSpan(0, data.Length);
        // At exactly 1.0 the samples are copied unchanged. Otherwise each one is scaled and
        // converted, e.g. volume 0.5 turns 1000 into 500.
        if (volume == 1.0)
        {
            data.CopyTo(samples);
        }
        else
        {
            for (var i = 0; i < data.Length; i++)
            {
                samples[i] = MicrophoneTrack.ToSample((float)(data[i] * volume));
            }
        }

        // The playout gets every interleaved channel at the frame's own rate, not the
        // first-channel copy.
        playout.Play(sid, samples, frame.SampleRate, channels);
    }

    private static short[] ChannelZero(ReadOnlySpan<short> interleaved, int channels, int frames)
    {
        var mono = new short[frames];
        for (var i = 0; i < frames; i++)
        {
            mono[i] = interleaved[i * channels];
        }

        return mono;
    }
}
