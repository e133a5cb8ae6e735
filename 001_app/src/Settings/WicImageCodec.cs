/*
 * Implements the core avatar codec interface with Windows Imaging. Each call decodes the raw bytes
 * afresh through an in-memory stream, then either reports the EXIF-oriented size or renders a
 * square crop as JPEG. Exceptions of the types listed in IsCodecFailure become null. Every WinRT
 * call is awaited synchronously, so callers block until it finishes.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Settings;

namespace Taltenor.App.Settings;

internal sealed class WicImageCodec : IAvatarImageCodec
{
    public static readonly WicImageCodec Instance = new();

    public (int Width, int Height)? PixelSize(byte[] data)
    {
        try
        {
            var decoder = Decode(data);
            // Oriented sizes swap width and height for rotated EXIF orientations, and unchecked
            // means the uint-to-int cast never throws here.
            return (unchecked((int)decoder.OrientedPixelWidth), unchecked((int)decoder.OrientedPixelHeight));
        }
        catch (Exception e) when (IsCodecFailure(e))
        {
            return null;
        }
    }

    public byte[]? SquareJpeg(byte[] data, Taltenor.Core.Settings.AvatarPicker.Crop crop, int side, double quality)
    {
        try
        {
            var decoder = Decode(data);
            // The whole picture is scaled so the crop side becomes side, and Bounds then cuts the
            // square from the scaled image. With side 256 and crop.Side 1024, scale is 0.25, a
            // 4000x3000 picture becomes 1000x750, and a crop at (800, 400) is taken from (200,
            // 100).
            double scale = (double)side / crop.Side;
            var transform = new BitmapTransform
            {
                ScaledWidth = (uint)Math.Round(decoder.OrientedPixelWidth * scale),
                ScaledHeight = (uint)Math.Round(decoder.OrientedPixelHeight * scale),
                InterpolationMode = BitmapInterpolationMode.Fant,
                Bounds = new BitmapBounds
                {
                    X = (uint)Math.Round(crop.X * scale),
                    Y = (uint)Math.Round(crop.Y * scale),
                    Width = (uint)side,
                    Height = (uint)side,
                },
            };
            // Pixels come back as side-by-side premultiplied BGRA, colour-managed to sRGB with
            // EXIF orientation applied, which is the buffer Encode expects.
            var pixels = decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
                ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb).AsTask().GetAwaiter().GetResult();
            return Encode(BitmapEncoder.JpegEncoderId, pixels.DetachPixelData(), (uint)side, (uint)side,
                new BitmapPropertySet { ["ImageQuality"] = new BitmapTypedValue((float)quality, PropertyType.Single) });
        }
        catch (Exception e) when (IsCodecFailure(e))
        {
            return null;
        }
    }

    // The bytes are copied into an in-memory stream for the decoder.
    private static BitmapDecoder Decode(byte[] data)
    {
        // InvalidDataException is not one of the IsCodecFailure types, so an unreadable WebP
        // escapes PixelSize and SquareJpeg rather than becoming null.
        data = WebPReader.Readable(data) ?? throw new InvalidDataException("A WebP picture that does not decode.");
        var stream = new InMemoryRandomAccessStream();
        using (var writer = new DataWriter(stream.GetOutputStreamAt(0)))
        {
            writer.WriteBytes(data);
            writer.StoreAsync().AsTask().GetAwaiter().GetResult();
            writer.FlushAsync().AsTask().GetAwaiter().GetResult();
            // Detaching stops the writer's disposal from closing the stream the decoder reads
            // next.
            writer.DetachStream();
        }
        // Rewinds so the decoder reads from the first byte.
        stream.Seek(0);
        return BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();
    }

    // Encodes into an in-memory stream, then reads the whole stream back as bytes.
    private static byte[] Encode(Guid encoderId, byte[] bgra, uint width, uint height, BitmapPropertySet? options)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = (options == null
            ? BitmapEncoder.CreateAsync(encoderId, stream)
            : BitmapEncoder.CreateAsync(encoderId, stream, options))
            .AsTask().GetAwaiter().GetResult();
        // JPEG has no alpha channel, so alpha is ignored, and 96 DPI is written on both axes.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, width, height, 96, 96, bgra);
        encoder.FlushAsync().AsTask().GetAwaiter().GetResult();

        var buffer = new byte[stream.Size];
        stream.Seek(0);
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        reader.LoadAsync((uint)stream.Size).AsTask().GetAwaiter().GetResult();
        reader.ReadBytes(buffer);
        return buffer;
    }

    private static bool IsCodecFailure(Exception error) => error is COMException or ArgumentException
        or InvalidOperationException or UnauthorizedAccessException or OverflowException;
}
