/*
 * Translates between Windows' wave-format headers and a small managed description of a stream's
 * samples. StreamFormat.Read turns a native header, plain or extensible, into a rate, channel
 * count, sample width, float flag and channel mask. StreamFormat.Float builds the extensible
 * header for 32-bit float samples. AudioDeviceException carries a failing HRESULT and reports
 * whether it means the device went away.
 */
namespace Taltenor.Media.Audio;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// The fields stay in declaration order, a format GUID then a 32-bit id, which is the layout of the
/// native property key.
/// </summary>
internal struct PropertyKey {

    public Guid Format;
    public UInt32 Id;

    public PropertyKey(Guid format, UInt32 id) {
        Format = format;
        Id = id;
    }

}

/// <summary>The shape of a stream's samples, as Windows presents it.</summary>
internal readonly record struct StreamFormat(Int32 SampleRate, Int32 Channels, Int32 BitsPerSample, Boolean IsFloat, UInt32 ChannelMask) {

    private const UInt16 WaveFormatIeeeFloat = 3;
    private const UInt16 WaveFormatExtensibleTag = 0xFFFE;
    private const UInt16 ExtensibleExtraSize = 22;

    /// <summary>
    /// Bytes in one sample across all channels: for example, 2 channels at 32 bits give 2 × 32 / 8
    /// = 8.
    /// </summary>
    public Int32 BytesPerFrame => Channels * BitsPerSample / 8;

    public override String ToString() => $"{SampleRate} Hz, {Channels} ch, {(IsFloat ? "float" : "int")}{BitsPerSample}";

    public static unsafe StreamFormat Read(WaveFormat* format) {
        var tag = format->FormatTag;
        var isFloat = tag == WaveFormatIeeeFloat;
        var channelMask = 0u;

        // The extensible fields are read only when the tag says so and the header declares enough
        // extra bytes to hold them. Otherwise the float flag comes from the plain tag alone and
        // the mask stays 0.
        if (tag == WaveFormatExtensibleTag && format->ExtraSize >= ExtensibleExtraSize) {
            var extensible = (WaveFormatExtensible*)format;
            isFloat = extensible->SubFormat == Wasapi.SubtypeIeeeFloat;
            channelMask = extensible->ChannelMask;
        }

        return new StreamFormat((Int32)format->SamplesPerSec, format->Channels, format->BitsPerSample, isFloat, channelMask);
    }

    /// <summary>32-bit float samples; without a mask, mono is front center and stereo front left and right.</summary>
    public static WaveFormatExtensible Float(Int32 sampleRate, Int32 channels, UInt32 channelMask) {
        // For 48000 Hz stereo, the block align is 2 × 4 = 8 bytes and the average is 48000 × 8 =
        // 384000 bytes per second.
        var blockAlign = (UInt16)(channels * sizeof(Single));

        return new WaveFormatExtensible {
            Format = new WaveFormat {
                FormatTag = WaveFormatExtensibleTag,
                Channels = (UInt16)channels,
                SamplesPerSec = (UInt32)sampleRate,
                AvgBytesPerSec = (UInt32)(sampleRate * blockAlign),
                BlockAlign = blockAlign,
                BitsPerSample = 32,
                ExtraSize = ExtensibleExtraSize
            },
            ValidBitsPerSample = 32,
            ChannelMask = channelMask != 0 ? channelMask : channels switch {
                2 => 3u,
                1 => 4u,
                _ => 0u
            },
            SubFormat = Wasapi.SubtypeIeeeFloat
        };
    }

}

internal sealed class AudioDeviceException : COMException {

    public AudioDeviceException(String message, Int32 hresult) : base(message, hresult) {
    }

    public Boolean IsDeviceGone => Wasapi.IsDeviceGone(HResult);

}
