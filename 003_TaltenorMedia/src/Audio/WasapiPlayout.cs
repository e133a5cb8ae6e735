using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Devices;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace Taltenor.Media.Audio;

/// <summary>
/// Plays everything the peers say out of one render stream on the speaker
/// Windows has chosen, sample-exact with the echo reference.
///
/// Each peer's track decodes at its own pace into its own queue of 48 kHz
/// mono; every 10 ms block mixes the live queues and renders the result.
/// The sum of what reached the speaker is what the echo canceller's render
/// input sees.
/// </summary>
public sealed class WasapiPlayout : IAudioPlayout, IDisposable
{
    /// <summary>Rate: the call's own, so nothing resamples on the way out.</summary>
    public const int Rate = 48000;

    /// <summary>10 ms blocks — APM's frame and the mixing unit.</summary>
    private const int BlockLength = 480;

    /// <summary>Frames held before a track's first block plays: library jitter.</summary>
    private const int StartFrames = BlockLength * 3;

    /// <summary>A queue above this has fallen behind and is trimmed at once.</summary>
    private const int MostFrames = BlockLength * 15;

    /// <summary>A queue above this for a second is trimmed back to StartFrames.</summary>
    private const int HighFrames = BlockLength * 6;

    private readonly Lock _lock = new();
    private readonly Dictionary<string, TrackQueue> _tracks = new(StringComparer.Ordinal);
    private readonly short[] _mixed = new short[BlockLength];
    private readonly int[] _sum = new int[BlockLength];
    private readonly float[] _pending = new float[BlockLength];
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly AudioStreamRecovery _recovery = new();
    private readonly Action<string> _log;
    /// <summary>
    /// Starting at BlockLength makes the first Fill mix a block before it reads any sample.
    /// </summary>
    private int _pendingOffset = BlockLength;
    /// <summary>
    /// A count, not a flag, because a Reopen and an idle close can both be stopping a stream at
    /// once.
    /// </summary>
    private int _stopping;
    private RenderStream? _stream;
    private string? _chosenId;
    private bool _onDefault = true;
    private bool _disposed;
    private long _lastTrackAt;
    private long _blocks;
    private long _starvedBefore;
    private readonly List<double> _delays = [];
    private long _switchAskedAt;
    private double _lastSwitchMilliseconds = double.NaN;
    private string? _lastSwitchDevice;
    private int _switches;
    private Timer? _idleTimer;

    public WasapiPlayout(Action<string>? log = null)
    {
        _log = log ?? (_ => { });
        AudioEndpoints.Shared.Changed += OnEndpointsChanged;
    }

    public event AudioRenderedHandler? Rendered;

    /// <summary>The speaker lost without a choice to move to — the caller asks again.</summary>
    public event Action<string>? DeviceLost;

    /// <summary>The stream rendering now, null while idle.</summary>
    public OpenedStream? Opened => System.Threading.Volatile.Read(ref _stream)?.Opened;

    /// <summary>Point the speaker at a chosen endpoint, null for whatever Windows plays through.</summary>
    public void SwitchTo(string? deviceId)
    {
        bool open;
        lock (_lock)
        {
            // The id compares case-insensitively. After a fallback, _onDefault is true while
            // _chosenId keeps the old name, so picking that name again is not a no-op and retries
            // it.
            if (string.Equals(_chosenId, deviceId, StringComparison.OrdinalIgnoreCase) &&
                _onDefault == (deviceId is null)) return;
            _chosenId = deviceId;
            _onDefault = deviceId is null;
            open = _stream is not null;
            // Timed from the pick to the first block out of the new stream.
            if (open) _switchAskedAt = Stopwatch.GetTimestamp();
        }
        // With no stream open, only the choice is recorded and the next Play opens on it.
        if (open) Reopen("speaker chosen");
    }

    public void Play(string trackSid, ReadOnlySpan<short> interleaved, int sampleRate, int channels)
    {
        // The connection always delivers 48 kHz; anything else is declined, not resampled.
        if (sampleRate != Rate || channels <= 0) return;
        // A trailing partial frame is dropped: 961 stereo samples give 480 frames.
        int frames = interleaved.Length / channels;
        bool open;
        lock (_lock)
        {
            if (_disposed) return;
            if (!_tracks.TryGetValue(trackSid, out var queue))
                _tracks[trackSid] = queue = new TrackQueue();
            queue.Write(interleaved, frames, channels);
            _lastTrackAt = _clock.ElapsedTicks;
            open = _stream is not null;
        }
        // Every Play while closed queues a work item. OpenIfNeeded rechecks under _lock, so only
        // the first one opens.
        if (!open) EnsureOpen();
    }

    public void Ended(string trackSid)
    {
        lock (_lock)
        {
            if (_tracks.Remove(trackSid, out var queue))
                _log($"playout: {trackSid} ended ({queue.Describe()})");
            // Refreshed on end as well, so the idle close counts its three seconds from the last
            // track ending.
            _lastTrackAt = _clock.ElapsedTicks;
        }
    }

    /// <summary>Queue depths and delays over the window since ResetStats.</summary>
    public PlayoutStats Stats
    {
        get
        {
            lock (_lock)
            {
                // A sorted copy. With 20 delays the median is index 10 and the 95th percentile
                // index 19; (int)(n * 0.95) always stays below n.
                var d = _delays.Order().ToArray();
                var tracks = _tracks.ToDictionary(pair => pair.Key, pair => pair.Value.Counters);
                return new PlayoutStats(
                    Interlocked.Read(ref _blocks),
                    _starvedBefore + (_stream?.Starved ?? 0),
                    d.Length == 0 ? double.NaN : d[d.Length / 2],
                    d.Length == 0 ? double.NaN : d[(int)(d.Length * 0.95)],
                    tracks,
                    _lastSwitchMilliseconds, _lastSwitchDevice, _switches);
            }
        }
    }

    /// <summary>Zero the window counts and delays; the queues themselves are untouched.</summary>
    public void ResetStats()
    {
        lock (_lock)
        {
            _delays.Clear();
            // Negative so the sum in Stats starts at zero: a stream that has already starved 7
            // times gives -7 + 7.
            _starvedBefore = -(_stream?.Starved ?? 0);
            foreach (var queue in _tracks.Values) queue.ResetCounters();
        }
    }

    public void Dispose()
    {
        RenderStream? stream;
        lock (_lock)
        {
            _disposed = true;
            stream = _stream;
            _stream = null;
            _tracks.Clear();
            _idleTimer?.Dispose();
        }
        // Stop runs outside _lock because the stream's Fill takes _lock in MixBlock.
        AudioEndpoints.Shared.Changed -= OnEndpointsChanged;
        stream?.Stop();
    }

    /// <summary>Open the speaker off the caller's thread.</summary>
    private void EnsureOpen()
        => ThreadPool.UnsafeQueueUserWorkItem(_ => OpenIfNeeded(), null);

    private void OpenIfNeeded()
    {
        string? lost = null;
        lock (_lock)
        {
            // _stopping > 0 means an old stream is still stopping, and whoever stopped it calls
            // OpenIfNeeded afterwards. With no tracks, nothing opens until the next Play.
            if (_disposed || _stream is not null || _stopping > 0 || _tracks.Count == 0) return;
            string? deviceId = _onDefault ? null : _chosenId;
            try
            {
                OpenLocked(deviceId);
            }
            catch (Exception ex) when (deviceId is not null)
            {
                // A chosen endpoint that will not open falls back to the one Windows plays through.
                _log($"playout: {deviceId} would not open ({ex.Message}); the default plays");
                // _chosenId is kept, so a later SwitchTo with the same id tries it again.
                _onDefault = true;
                try { OpenLocked(null); }
                catch (Exception ex2) { _log($"playout: no speaker opens ({ex2.Message})"); }
                // Raised after _lock is released, so a handler may call back into SwitchTo.
                lost = deviceId;
            }
            catch (Exception ex) { _log($"playout: no speaker opens ({ex.Message})"); }
            // Created once, on the first open, and fires every three seconds for the player's
            // lifetime.
            _idleTimer ??= new Timer(_ => CloseIfIdle(), null, IdleClose, IdleClose);
        }
        if (lost is not null) DeviceLost?.Invoke(lost);
    }

    /// <summary>Open the stream; the caller holds _lock.</summary>
    private void OpenLocked(string? deviceId)
    {
        // The new stream starts on a fresh block, and the old stream's unplayed remainder is
        // dropped.
        _pendingOffset = BlockLength;
        // A backlog built while closed would become added delay, so each queue starts from at most
        // 1440 frames (30 ms).
        foreach (var queue in _tracks.Values) queue.TrimTo(StartFrames);
        var stream = new RenderStream(
            "playout", new StreamRequest(deviceId, false, Rate, 40), Fill, _log, 20);
        // OnEnded takes _lock, which is held here, so an end reported during Start is only checked
        // once _stream is set.
        stream.Ended += OnEnded;
        stream.Start();
        _stream = stream;
        // Only SwitchTo sets the stamp, so idle and default-change reopens are not timed.
        if (_switchAskedAt != 0)
        {
            long asked = _switchAskedAt, frequency = Stopwatch.Frequency;
            string? switchedTo = stream.Opened?.DeviceName;
            _switchAskedAt = 0;
            ThreadPool.UnsafeQueueUserWorkItem(_ =>
            {
                // Time the first block out of the new stream, giving up after a second.
                long give_up = Stopwatch.GetTimestamp() + Stopwatch.Frequency;
                while (stream.FirstWriteAt == 0 && Stopwatch.GetTimestamp() < give_up)
                    Thread.Sleep(1);
                lock (_lock)
                {
                    // No first write within the second leaves NaN, but the switch is still
                    // counted. For example, 480,000 ticks at a 10 MHz frequency give 48 ms.
                    _lastSwitchMilliseconds = stream.FirstWriteAt == 0
                        ? double.NaN
                        : (stream.FirstWriteAt - asked) * 1000.0 / frequency;
                    _lastSwitchDevice = switchedTo;
                    _switches++;
                }
            }, null);
        }
    }

    /// <summary>Close and open; queues survive. Off the lock — OpenIfNeeded takes it itself.</summary>
    private void Reopen(string reason)
        => ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            RenderStream? old;
            lock (_lock)
            {
                old = _stream;
                _stream = null;
                // Folded in before the stream is dropped, so Stats keeps its starvation count.
                if (old is not null) _starvedBefore += old.Starved;
                _stopping++;
            }
            try { old?.Stop(); }
            finally { lock (_lock) _stopping--; }
            // This opens only while tracks remain; otherwise the next Play opens.
            OpenIfNeeded();
            _log($"playout: {reason}, now on {Opened?.DeviceName}");
        }, null);

    /// <summary>Close the speaker if nothing has played for a while. Timer thread.</summary>
    private void CloseIfIdle()
    {
        RenderStream? stream;
        lock (_lock)
        {
            // Takes _lock so a block cannot open the speaker while it is being closed.
            if (_stream is null || _tracks.Count > 0) return;
            // Converts Stopwatch ticks to TimeSpan's 100 ns ticks as elapsed × 10,000,000 /
            // Frequency. With Frequency at 10 MHz the value is unchanged.
            if (TimeSpan.FromTicks((long)((_clock.ElapsedTicks - _lastTrackAt) * 10_000_000.0 / Stopwatch.Frequency)) < IdleClose)
                return;
            stream = _stream;
            _stream = null;
            _starvedBefore += stream.Starved;
            _stopping++;
        }
        try { stream.Stop(); }
        finally { lock (_lock) _stopping--; }
        _log("playout: idle, speaker closed");
        // OpenIfNeeded refused while _stopping was set, so it is retried here.
        OpenIfNeeded();   // a track that arrived while the speaker was closing
    }

    /// <summary>The stream's thread stopped on its own: reopen, retry or fall back to the default.</summary>
    private void OnEnded(AudioStream stream, Exception? error)
    {
        string? chosen;
        lock (_lock)
        {
            if (!ReferenceEquals(stream, _stream)) return;   // already replaced or Dispose
            chosen = _onDefault ? null : _chosenId;
        }
        if (chosen is null)
        {
            // Following the default: open whatever Windows plays through now.
            Reopen("the default speaker stopped");
            return;
        }
        // A stop with the endpoint still present may be worth a retry on the same name.
        ThreadPool.UnsafeQueueUserWorkItem(_ =>
        {
            bool atHand = AudioEndpoints.Shared.Outputs().Any(endpoint =>
                string.Equals(endpoint.Id, chosen, StringComparison.OrdinalIgnoreCase));
            if (_recovery.Decide(atHand) == AudioStreamRecovery.Decision.ReopenChosen)
            {
                Thread.Sleep(AudioStreamRecovery.SettleDelay);
                lock (_lock)
                {
                    // The user may have moved on while this slept.
                    if (_onDefault || !string.Equals(_chosenId, chosen, StringComparison.OrdinalIgnoreCase)) return;
                }
                Reopen("the chosen speaker's stream stopped while it is still connected");
                return;
            }
            lock (_lock)
            {
                // A different name means the user moved on. The same name with _onDefault already
                // true just repeats the fallback.
                if (!string.Equals(_chosenId, chosen, StringComparison.OrdinalIgnoreCase)) return;
                _onDefault = true;   // drop to Windows' default, the record stays on the old name
            }
            Reopen(atHand ? "the chosen speaker kept stopping" : "the chosen speaker went away");
            DeviceLost?.Invoke(chosen);
        }, null);
    }

    /// <summary>Reopen when Windows' own default output changes under an open speaker.</summary>
    private void OnEndpointsChanged(AudioEndpointChange change, DataFlow? flow, string id)
    {
        bool follows;
        // Read under _lock, because the Reopen itself must run without it.
        lock (_lock) follows = _onDefault && _stream is not null;
        if (change == AudioEndpointChange.DefaultChanged && flow == DataFlow.Render && follows)
            Reopen("Windows' default speaker changed");
    }

    // ---- the render callback and the mix ---------------------------------

    private void Fill(Span<float> interleaved, int frames, StreamFormat format, int delayFrames, long streamLatencyTicks)
    {
        int channels = format.Channels;
        // Delay of the first of these frames: the frames queued ahead of it plus the
        // stream's own latency.
        double delayMilliseconds = delayFrames * 1000.0 / format.SampleRate
            + streamLatencyTicks * 1000.0 / Stopwatch.Frequency;
        for (int i = 0; i < frames; i++)
        {
            if (_pendingOffset == BlockLength)
            {
                // Each block is stamped with its own first frame's delay: one starting 240 frames
                // into this buffer adds 5 ms.
                MixBlock(delayMilliseconds + i * 1000.0 / format.SampleRate);
                _pendingOffset = 0;
            }
            // _pending and _pendingOffset belong to the render thread. Only OpenLocked touches
            // them otherwise, and it does so before Start.
            float sample = _pending[_pendingOffset++];
            // Mono into the first two channels; an endpoint that renders more
            // than two has its extras zeroed.
            var frame = interleaved.Slice(i * channels, channels);
            frame.Clear();
            frame[0] = sample;
            if (channels > 1) frame[1] = sample;
        }
    }

    /// <summary>
    /// Pull one block from every queue, sum, clamp, hand the sum to the echo
    /// canceller. A queue with less than a block in it contributes what it has
    /// and re-arms its start margin; its underrun count is the trouble report.
    /// </summary>
    private void MixBlock(double delayMilliseconds)
    {
        // _sum, _mixed and _pending are used only from this callback, so they are cleared outside
        // the lock.
        Array.Clear(_sum);
        lock (_lock)
        {
            foreach (var queue in _tracks.Values) queue.MixInto(_sum);
            // Every hundredth block: the delay window for the stats.
            if (Interlocked.Read(ref _blocks) % 100 == 0 && _delays.Count < 100_000)
                _delays.Add(delayMilliseconds);
        }
        for (int i = 0; i < BlockLength; i++)
        {
            // Peers can sum past 16 bits: two at 20000 give 40000, which is clamped to 32767.
            short sample = (short)Math.Clamp(_sum[i], short.MinValue, short.MaxValue);
            _mixed[i] = sample;
            // Scaled to [-1, 1): -32768 maps to -1 and 32767 to about 0.99997.
            _pending[i] = sample / 32768f;
        }
        Interlocked.Increment(ref _blocks);
        // Raised outside _lock. A throwing handler is only logged, so the render callback keeps
        // running.
        try { Rendered?.Invoke(_mixed, Rate, 1); }
        catch (Exception ex) { _log($"playout: echo reference failed: {ex.Message}"); }
    }

    private static readonly TimeSpan IdleClose = TimeSpan.FromSeconds(3);

    /// <summary>
    /// One track: a one-second ring of 48 kHz mono and the state of reading it.
    /// Written by a decode thread, read by the mix, both under the player lock.
    /// </summary>
    private sealed class TrackQueue
    {
        /// <summary>
        /// Rate samples of mono is one second at 48 kHz.
        /// </summary>
        private readonly short[] _ring = new short[Rate];
        private int _read;
        private int _count;
        private bool _playing;
        private long _underruns;
        private long _trimmed;
        private long _received;
        private int _highBlocks;

        /// <summary>
        /// Queued time, e.g. 1440 frames read as 30 ms.
        /// </summary>
        public TrackCounters Counters =>
            new(_received, _underruns, _trimmed, _count * 1000.0 / Rate);

        /// <summary>
        /// _received is not reset, so Describe and FramesReceived count from the track's first
        /// write.
        /// </summary>
        public void ResetCounters() => _underruns = _trimmed = 0;

        public string Describe() => $"{_received} frames, {_underruns} underruns, {_trimmed} trims";

        public void Write(ReadOnlySpan<short> interleaved, int frames, int channels)
        {
            _received += frames;
            for (int f = 0; f < frames; f++)
            {
                // Downmix by averaging: a two-channel stream summed would clip.
                int mono;
                if (channels == 1) mono = interleaved[f];
                else
                {
                    int sum = 0;
                    for (int c = 0; c < channels; c++) sum += interleaved[f * channels + c];
                    // Integer division truncates toward zero: -3 over two channels gives -1.
                    mono = sum / channels;
                }
                if (_count == _ring.Length)
                {
                    // Full: the oldest sample goes.
                    _read = (_read + 1) % _ring.Length;
                    _count--;
                }
                _ring[(_read + _count) % _ring.Length] = (short)mono;
                _count++;
            }
            // MostFrames is 7200 frames (150 ms). The trim leaves StartFrames, 1440 frames (30
            // ms).
            if (_count > MostFrames)
            {
                // Fallen behind by more than 150 ms: join it back up at once.
                int drop = _count - StartFrames;
                _read = (_read + drop) % _ring.Length;
                _count -= drop;
                _trimmed++;
            }
        }

        /// <summary>Drop frames down to a target, oldest first. Caller holds the player lock.</summary>
        public void TrimTo(int frames)
        {
            if (_count <= frames) return;
            int drop = _count - frames;
            _read = (_read + drop) % _ring.Length;
            _count -= drop;
            _trimmed++;
        }

        /// <summary>
        /// Add one block into the sum; with fewer frames than a block, add what
        /// there is and count an underrun. Underrun means the decoder has fallen
        /// behind: re-prebuffer before resuming. Caller holds the player lock.
        /// </summary>
        public void MixInto(int[] sum)
        {
            // HighFrames is 2880 frames (60 ms). The counter runs only over consecutive blocks
            // above it, and 100 of them is one second.
            _highBlocks = _count > HighFrames ? _highBlocks + 1 : 0;
            if (_highBlocks >= 100)
            {
                TrimTo(StartFrames);
                _highBlocks = 0;
            }
            if (!_playing)
            {
                // Nothing plays until 1440 frames (30 ms) are queued, both at start and after
                // every underrun.
                if (_count < StartFrames) return;
                _playing = true;
            }
            int n = Math.Min(_count, sum.Length);
            for (int i = 0; i < n; i++) sum[i] += _ring[(_read + i) % _ring.Length];
            _read = (_read + n) % _ring.Length;
            _count -= n;
            // A short queue adds nothing for its missing frames, so that track is silent for the
            // rest of the block.
            if (n < sum.Length)
            {
                _underruns++;
                _playing = false;
            }
        }
    }
}

/// <summary>What happened to one peer's track's queue since the window began.</summary>
public readonly record struct TrackCounters(
    long FramesReceived, long Underruns, long Trims, double QueuedMilliseconds);

/// <summary>What the speaker path has been doing since the stats were last cleared.</summary>
/// <param name="BlocksMixed">Blocks mixed so far.</param>
/// <param name="EndpointStarved">Times the endpoint pulled before a block was ready: audible silence.</param>
/// <param name="OutputDelayMedianMilliseconds">Median wait from a block being mixed to the sample reaching the speaker.</param>
/// <param name="OutputDelay95Milliseconds">The slowest 5%: what the echo canceller is working against.</param>
/// <param name="Tracks">Queue underruns and trims: frames lost to late decodes, per track.</param>
/// <param name="LastSwitchMilliseconds">How long the last output change took: <c>NaN</c> when nothing changed yet.</param>
/// <param name="LastSwitchDevice">Endpoint the last output change went to.</param>
/// <param name="Switches">Output changes so far.</param>
public sealed record PlayoutStats(
    long BlocksMixed,
    long EndpointStarved,
    double OutputDelayMedianMilliseconds,
    double OutputDelay95Milliseconds,
    IReadOnlyDictionary<string, TrackCounters> Tracks,
    double LastSwitchMilliseconds,
    string? LastSwitchDevice,
    int Switches);
