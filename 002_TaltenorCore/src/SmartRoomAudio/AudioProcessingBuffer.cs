namespace Taltenor.Core.SmartRoomAudio;

// Planar float32 frames: `Channels * Frames` samples, channel `c` occupying
// `[c * Frames .. (c + 1) * Frames)`.
//
// A `ref struct` over a span: a `Span<float>` built over an already-owned array copies nothing,
// so the samples are read and written through it in place.
public readonly ref struct AudioProcessingBuffer
{
    private readonly Span<float> _planar;

    public AudioProcessingBuffer(Span<float> planar, int channels, int frames)
    {
        // Spans longer than channels × frames are accepted, with the extra samples never
        // addressed; zero channels or frames is allowed.
        if (channels < 0 || frames < 0 || planar.Length < channels * frames)
            throw new ArgumentException("the buffer holds fewer samples than channels × frames", nameof(planar));
        _planar = planar;
        Channels = channels;
        Frames = frames;
    }

    public int Channels { get; }
    public int Frames { get; }

    /// <summary>
    /// With 480 frames, channel 1 occupies samples 480 through 959.
    /// </summary>
    public Span<float> Channel(int index) => _planar.Slice(index * Frames, Frames);
}
