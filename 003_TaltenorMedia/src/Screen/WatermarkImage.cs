using System;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Media.Screen;

/// <summary>
/// A decoded watermark, as BGRA pixels with oriented dimensions.
/// </summary>
public sealed class WatermarkImage(int width, int height, byte[] bgra)
{
    public int Width { get; } = width;
    public int Height { get; } = height;

    public byte[] Bgra { get; } = bgra;

    /// <summary>Decodes WebP in process and other formats through WIC. Throws on bytes that do not decode.</summary>
    public static async Task<WatermarkImage?> DecodeAsync(byte[] encoded)
    {
        // The design system's own loader, in process.
        if (WebPReader.IsWebP(encoded))
        {
            // Bytes that do not decode throw rather than return null.
            DecodedPicture picture = WebPReader.Decode(encoded)
                ?? throw new InvalidDataException("A WebP picture that does not decode.");
            return new WatermarkImage(picture.Width, picture.Height, picture.Bgra);
        }

        using InMemoryRandomAccessStream stream = new();
        using (DataWriter writer = new(stream))
        {
            writer.WriteBytes(encoded);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detach before the writer is disposed, since disposing a DataWriter closes its
            // stream, which the decoder still reads.
            writer.DetachStream();
        }

        // Writing left the position at the end; the decoder must read from the first byte.
        stream.Seek(0);
        BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
        // Oriented dimensions: an image with an EXIF rotation must not be stretched to the
        // stored ones.
        PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Straight,
            new BitmapTransform(),
            ExifOrientationMode.RespectExifOrientation,
            ColorManagementMode.ColorManageToSRgb);
        // These match the pixel data, which has EXIF orientation applied, so its length is Width *
        // Height * 4.
        return new WatermarkImage((int)decoder.OrientedPixelWidth, (int)decoder.OrientedPixelHeight,
            pixels.DetachPixelData());
    }
}
