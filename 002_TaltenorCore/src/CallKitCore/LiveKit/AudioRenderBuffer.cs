namespace Taltenor.Core.CallKitCore.LiveKit;

// One render callback's worth of audio, in whichever sample type the platform produced:
// float or Int16. A processor reads Float or Int16, whichever one was filled, and
// nothing is converted here. Frames is the count per channel.
public readonly ref struct AudioRenderBuffer
{
    private readonly ReadOnlySpan<float> float0;
    private readonly ReadOnlySpan<short> int16;

    /// <summary>
    /// Each constructor sets one span and leaves the other at its default, which is empty. A caller
    /// tells the sample type by which span holds data.
    /// </summary>
    public AudioRenderBuffer(ReadOnlySpan<float> floatChannel0, int frames)
    {
        float0 = floatChannel0;
        Frames = frames;
    }

    public AudioRenderBuffer(ReadOnlySpan<short> int16Channel0, int frames)
    {
        int16 = int16Channel0;
        Frames = frames;
    }

    public int Frames { get; }

    public ReadOnlySpan<float> Float => float0;
    public ReadOnlySpan<short> Int16 => int16;
}
