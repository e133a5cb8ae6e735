// Stands in for LiveKit's SDK and server: audio and video frames, the sources a local track is fed
// through and the streams a remote track is read from. Frames go from a source to every track made
// from it and from there, through the in-process server, to each subscriber's streams.
using System.Threading.Channels;
using LiveKit.Proto;
using LiveKit.Rtc.Internal;

namespace LiveKit.Rtc;

/// <summary>Something frames are handed to: a stream, or the server's forwarding of a publication.</summary>
internal interface IFrameSink
{
    void Write(object frame);

    void Complete();
}

/// <summary>Hands each frame to every sink attached; once completed, every sink (and any added
/// later) is told the frames have ended.</summary>
internal sealed class FrameFanout
{
    private readonly Lock _lock = new();
    private IFrameSink[] _sinks = [];
    private bool _completed;

    public void Add(IFrameSink sink)
    {
        using (_lock.EnterScope())
        {
            if (!_completed)
            {
                _sinks = [.. _sinks, sink];
                return;
            }
        }
        sink.Complete();
    }

    public void Remove(IFrameSink sink)
    {
        using (_lock.EnterScope())
            _sinks = [.. _sinks.Where(existing => !ReferenceEquals(existing, sink))];
    }

    public void Send(object frame)
    {
        foreach (var sink in Volatile.Read(ref _sinks))
            sink.Write(frame);
    }

    public void Complete()
    {
        IFrameSink[] sinks;
        using (_lock.EnterScope())
        {
            _completed = true;
            sinks = _sinks;
            _sinks = [];
        }
        foreach (var sink in sinks)
            sink.Complete();
    }
}

/// <summary>Interleaved 16-bit PCM.</summary>
public sealed class AudioFrame
{
    private readonly short[] _data;

    public AudioFrame(short[] data, int sampleRate, int numChannels, int samplesPerChannel)
    {
        if (sampleRate <= 0 || numChannels <= 0 || samplesPerChannel < 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "The format must be positive.");
        if (data.Length < numChannels * samplesPerChannel)
            throw new ArgumentException("The data is shorter than the frame.", nameof(data));
        _data = data;
        SampleRate = sampleRate;
        NumChannels = numChannels;
        SamplesPerChannel = samplesPerChannel;
    }

    public int SampleRate { get; }
    public int NumChannels { get; }
    public int SamplesPerChannel { get; }
    public ReadOnlySpan<short> Data => _data.AsSpan(0, NumChannels * SamplesPerChannel);

    /// <summary>This frame with <paramref name="channels"/> channels at <paramref name="rate"/>: channels are
    /// averaged down to mono or the last one repeated, and the rate is changed by linear interpolation.</summary>
    internal AudioFrame Convert(int rate, int channels)
    {
        if (rate == SampleRate && channels == NumChannels)
            return this;
        var frames = SamplesPerChannel;
        var mixed = new short[frames * channels];
        var data = Data;
        for (var i = 0; i < frames; i++)
        {
            if (channels == 1)
            {
                var sum = 0;
                for (var c = 0; c < NumChannels; c++)
                    sum += data[i * NumChannels + c];
                mixed[i] = (short)(sum / NumChannels);
            }
            else
            {
                for (var c = 0; c < channels; c++)
                    mixed[i * channels + c] = data[i * NumChannels + Math.Min(c, NumChannels - 1)];
            }
        }
        if (rate == SampleRate)
            return new AudioFrame(mixed, rate, channels, frames);

        var outFrames = (int)Math.Round((double)frames * rate / SampleRate);
        var resampled = new short[outFrames * channels];
        for (var i = 0; i < outFrames; i++)
        {
            var position = (double)i * SampleRate / rate;
            var left = Math.Min((int)position, frames - 1);
            var right = Math.Min(left + 1, frames - 1);
            var fraction = position - left;
            for (var c = 0; c < channels; c++)
                resampled[i * channels + c] = (short)Math.Round(
                    mixed[left * channels + c] * (1 - fraction) + mixed[right * channels + c] * fraction);
        }
        return new AudioFrame(resampled, rate, channels, outFrames);
    }
}

public readonly struct AudioFrameEvent(AudioFrame frame)
{
    public AudioFrame Frame { get; } = frame;
}

/// <summary>Changes the sample rate of frames of a fixed channel count.</summary>
public sealed class AudioResampler(uint inputRate, uint outputRate, uint numChannels = 1, SoxQualityRecipe quality = SoxQualityRecipe.SoxrQualityMedium)
{
    /// <summary>
    /// The quality argument is ignored here, and each frame is resampled on its own by linear
    /// interpolation, so a frame with samples always gives exactly one frame back; LiveKit's
    /// resampler runs soxr at the chosen quality and can hold samples back between pushes,
    /// returning fewer or more frames.
    /// </summary>
    public List<AudioFrame> Push(AudioFrame frame)
    {
        if (frame.SampleRate != inputRate || frame.NumChannels != numChannels)
            throw new ArgumentException("The frame's format is not the resampler's input.", nameof(frame));
        return frame.SamplesPerChannel == 0 ? [] : [frame.Convert((int)outputRate, (int)numChannels)];
    }
}

/// <summary>Where a local audio track's samples are captured.</summary>
public sealed class AudioSource(int sampleRate, int numChannels, int queueSizeMs = 1000)
{
    public int SampleRate { get; } = sampleRate;
    public int NumChannels { get; } = numChannels;

    internal FrameFanout Frames { get; } = new();

    /// <summary>
    /// queueSizeMs is ignored here: nothing is buffered, and the frame is handed to every attached
    /// sink on the caller's thread before this returns, whereas LiveKit queues captured audio
    /// natively up to that many milliseconds.
    /// </summary>
    public void CaptureFrame(AudioFrame frame)
    {
        if (frame.SampleRate != SampleRate || frame.NumChannels != NumChannels)
            throw new ArgumentException("The frame's format is not the source's.", nameof(frame));
        Frames.Send(frame);
    }
}

/// <summary>The frames of an audio track, in the rate and channel count asked for.</summary>
public sealed class AudioStream : IDisposable, IFrameSink
{
    private readonly Track _track;
    private readonly int _sampleRate;
    private readonly int _numChannels;
    private readonly Channel<AudioFrameEvent> _frames;

    private AudioStream(Track track, int sampleRate, int numChannels, int capacity)
    {
        _track = track;
        _sampleRate = sampleRate;
        _numChannels = numChannels;
        _frames = capacity > 0
            ? Channel.CreateBounded<AudioFrameEvent>(new BoundedChannelOptions(capacity) { FullMode = BoundedChannelFullMode.DropOldest })
            : Channel.CreateUnbounded<AudioFrameEvent>();
    }

    public static AudioStream FromTrack(Track track, uint sampleRate = 48000, uint numChannels = 1, int capacity = 0)
    {
        if (track.Kind != TrackKind.KindAudio)
            throw new ArgumentException("Not an audio track.", nameof(track));
        var stream = new AudioStream(track, (int)sampleRate, (int)numChannels, capacity);
        track.Frames.Add(stream);
        return stream;
    }

    /// <summary>The next frame, or null once the track has ended.</summary>
    public async ValueTask<AudioFrameEvent?> ReadAsync(CancellationToken cancellationToken = default)
    {
        while (await _frames.Reader.WaitToReadAsync(cancellationToken))
            if (_frames.Reader.TryRead(out var next))
                return next;
        return null;
    }

    void IFrameSink.Write(object frame)
    {
        if (frame is AudioFrame audio)
            _frames.Writer.TryWrite(new AudioFrameEvent(audio.Convert(_sampleRate, _numChannels)));
    }

    void IFrameSink.Complete() => _frames.Writer.TryComplete();

    public void Dispose()
    {
        _track.Frames.Remove(this);
        _frames.Writer.TryComplete();
    }
}

/// <summary>One picture in one of the buffer layouts.</summary>
public sealed class VideoFrame
{
    public VideoFrame(int width, int height, VideoBufferType type, byte[] data)
    {
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "The size must be positive.");
        if (data.Length < Size(width, height, type))
            throw new ArgumentException($"The data is shorter than a {width}x{height} {type} frame.", nameof(data));
        Width = width;
        Height = height;
        Type = type;
        DataBytes = data;
    }

    public int Width { get; }
    public int Height { get; }
    public VideoBufferType Type { get; }
    public byte[] DataBytes { get; }

    private static int Size(int width, int height, VideoBufferType type) => type switch
    {
        VideoBufferType.Rgba or VideoBufferType.Bgra => width * height * 4,
        _ => width * height + 2 * ((width + 1) / 2) * ((height + 1) / 2),
    };

    /// <summary>This frame in <paramref name="type"/>; any of the four layouts converts to I420 (BT.601).</summary>
    internal VideoFrame Convert(VideoBufferType type)
    {
        if (type == Type)
            return this;
        // Only I420 is produced here and any other target throws NotSupportedException; LiveKit's
        // converter also turns frames into other layouts such as RGBA or BGRA.
        if (type != VideoBufferType.I420)
            throw new NotSupportedException($"{Type} to {type} is not converted.");
        int w = Width, h = Height, cw = (w + 1) / 2, ch = (h + 1) / 2;
        var i420 = new byte[w * h + 2 * cw * ch];
        var src = DataBytes;
        if (Type == VideoBufferType.Nv12)
        {
            Array.Copy(src, i420, w * h);
            for (var i = 0; i < cw * ch; i++)
            {
                i420[w * h + i] = src[w * h + 2 * i];
                i420[w * h + cw * ch + i] = src[w * h + 2 * i + 1];
            }
            return new VideoFrame(w, h, VideoBufferType.I420, i420);
        }
        var (r, b) = Type == VideoBufferType.Rgba ? (0, 2) : (2, 0);
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var p = (y * w + x) * 4;
                int red = src[p + r], green = src[p + 1], blue = src[p + b];
                i420[y * w + x] = (byte)(((66 * red + 129 * green + 25 * blue + 128) >> 8) + 16);
                if (x % 2 == 0 && y % 2 == 0)
                {
                    var c = (y / 2) * cw + x / 2;
                    i420[w * h + c] = (byte)(((-38 * red - 74 * green + 112 * blue + 128) >> 8) + 128);
                    i420[w * h + cw * ch + c] = (byte)(((112 * red - 94 * green - 18 * blue + 128) >> 8) + 128);
                }
            }
        return new VideoFrame(w, h, VideoBufferType.I420, i420);
    }
}

public readonly struct VideoFrameEvent(VideoFrame frame, long timestampUs, VideoRotation rotation)
{
    public VideoFrame Frame { get; } = frame;
    public long TimestampUs { get; } = timestampUs;
    public VideoRotation Rotation { get; } = rotation;
}

/// <summary>Where a local video track's pictures are captured. Its state lives behind a native handle,
/// so a source made without its constructor but with these three fields set works as well.</summary>
public sealed class VideoSource : IDisposable
{
    private int _width;
    private int _height;
    private FfiHandle _handle;

    public VideoSource(int width, int height)
    {
        _width = width;
        _height = height;
        var response = FfiClient.Instance.SendRequest(new FfiRequest
        {
            NewVideoSource = new NewVideoSourceRequest
            {
                Type = VideoSourceType.VideoSourceNative,
                Resolution = new VideoSourceResolution { Width = (uint)width, Height = (uint)height },
            },
        });
        _handle = FfiHandle.FromId(response.NewVideoSource!.Source!.Handle!.Id);
    }

    internal VideoSourceState State =>
        FfiClient.Instance.Owned<VideoSourceState>(_handle.Id) ?? throw new ObjectDisposedException(nameof(VideoSource));

    public void CaptureFrame(VideoFrame frame, long timestampUs = 0, VideoRotation rotation = VideoRotation._0) =>
        State.Frames.Send(new VideoFrameEvent(frame, timestampUs, rotation));

    public void Dispose()
    {
        FfiClient.Instance.Owned<VideoSourceState>(_handle.Id)?.Frames.Complete();
        _handle.Dispose();
    }
}

/// <summary>The pictures of a video track, converted to the layout asked for.</summary>
public sealed class VideoStream : IDisposable, IFrameSink
{
    private readonly Track _track;
    private readonly VideoBufferType? _format;
    private readonly Channel<VideoFrameEvent> _frames;

    private VideoStream(Track track, VideoBufferType? format, int capacity)
    {
        _track = track;
        _format = format;
        _frames = capacity > 0
            ? Channel.CreateBounded<VideoFrameEvent>(new BoundedChannelOptions(capacity) { FullMode = BoundedChannelFullMode.DropOldest })
            : Channel.CreateUnbounded<VideoFrameEvent>();
    }

    public static VideoStream FromTrack(Track track, VideoBufferType? format = null, int capacity = 0)
    {
        if (track.Kind != TrackKind.KindVideo)
            throw new ArgumentException("Not a video track.", nameof(track));
        var stream = new VideoStream(track, format, capacity);
        track.Frames.Add(stream);
        return stream;
    }

    /// <summary>The next picture, or null once the track has ended.</summary>
    public async ValueTask<VideoFrameEvent?> ReadAsync(CancellationToken cancellationToken = default)
    {
        while (await _frames.Reader.WaitToReadAsync(cancellationToken))
            if (_frames.Reader.TryRead(out var next))
                return next;
        return null;
    }

    void IFrameSink.Write(object frame)
    {
        if (frame is not VideoFrameEvent video)
            return;
        if (_format is { } format && format != video.Frame.Type)
            video = new VideoFrameEvent(video.Frame.Convert(format), video.TimestampUs, video.Rotation);
        _frames.Writer.TryWrite(video);
    }

    void IFrameSink.Complete() => _frames.Writer.TryComplete();

    public void Dispose()
    {
        _track.Frames.Remove(this);
        _frames.Writer.TryComplete();
    }
}
