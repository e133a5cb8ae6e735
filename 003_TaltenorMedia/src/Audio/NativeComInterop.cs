using System;
using System.Runtime.InteropServices;

namespace Taltenor.Media.Audio;

/// <summary>The direction of an audio endpoint.</summary>
public enum DataFlow
{
    Render,
    Capture,
    All,
}

internal enum DeviceRole
{
    Console,
    Multimedia,
    Communications,
}

/// <summary>A change in the endpoint list, as Windows reports it.</summary>
public enum AudioEndpointChange
{
    Added,
    Removed,
    StateChanged,
    DefaultChanged,
}

/// <summary>WAVEFORMATEX, fields in order of declaration, byte-packed.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WaveFormat
{
    /// <summary>
    /// Pack = 1 keeps the native 18-byte size (2+2+4+4+2+2+2). Default packing would pad it to 20
    /// and shift whatever follows.
    /// </summary>
    public ushort FormatTag;
    public ushort Channels;
    public uint SamplesPerSec;
    public uint AvgBytesPerSec;
    public ushort BlockAlign;
    public ushort BitsPerSample;
    public ushort ExtraSize;
}

/// <summary>WAVEFORMATEXTENSIBLE, the tail of it: valid bits, speaker mask, and the sub-format.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct WaveFormatExtensible
{
    /// <summary>
    /// Format must stay first so that a pointer to this struct also reads as a WaveFormat. With
    /// Pack = 1 the whole struct is 18+2+4+16 = 40 bytes.
    /// </summary>
    public WaveFormat Format;
    public ushort ValidBitsPerSample;
    public uint ChannelMask;
    public Guid SubFormat;
}

/// <summary>AUDIOCLIENT_PROPERTIES, the parameter SetClientProperties takes.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct AudioClientProperties
{
    /// <summary>
    /// Size holds this struct's byte count, 16 for four 4-byte fields.
    /// </summary>
    public uint Size;
    public int IsOffload;

    /// <summary>AUDIO_STREAM_CATEGORY: what the stream is for.</summary>
    public int Category;

    /// <summary>AUDCLNT_STREAMOPTIONS.</summary>
    public int Options;
}
