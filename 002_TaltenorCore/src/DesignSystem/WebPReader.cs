/*
 * Recognizes WebP data by its RIFF/WEBP header and decodes it with SkiaSharp into unpremultiplied
 * sRGB BGRA pixels; Readable re-encodes those pixels as PNG. Readable returns non-WebP bytes
 * unchanged. Both methods return null for rejected input and for any caught exception.
 */
using SkiaSharp;
namespace Taltenor.Core.DesignSystem;
public static class WebPReader
{
    /// <summary>
    /// At 4 bytes per pixel, this cap limits the pixel buffer to 200,000,000 bytes.
    /// </summary>
    public const long MaximumPixels = 50_000_000L;
    /// <summary>
    /// Only bytes 0–3 ("RIFF") and 8–11 ("WEBP") are compared; the size field in bytes 4–7 is not
    /// checked.
    /// </summary>
    public static bool IsWebP(ReadOnlySpan<byte> data) =>
        data.Length >= 12 && data[..4].SequenceEqual("RIFF"u8) && data[8..12].SequenceEqual("WEBP"u8);
    public static unsafe DecodedPicture? Decode(byte[] data)
    {
        if (!IsWebP(data))
        {
            return null;
        }
        try
        {
            using SKData encoded = SKData.CreateCopy(data);
            using SKCodec codec = SKCodec.Create(encoded);
            // A null codec also fails this comparison, so data SkiaSharp cannot open returns null
            // here.
            if (codec?.EncodedFormat != SKEncodedImageFormat.Webp)
            {
                return null;
            }
            int width = codec.Info.Width, height = codec.Info.Height;
            // The multiplication is done in long, because 50,000 × 50,000 would overflow int
            // before reaching the cap.
            if (width <= 0 || height <= 0 || (long)width * height > MaximumPixels)
            {
                return null;
            }
            using SKColorSpace srgb = SKColorSpace.CreateSrgb();
            SKImageInfo info = new(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul, srgb);
            byte[] pixels = new byte[info.BytesSize];
            // Pinning keeps the garbage collector from moving the array while native code writes
            // into it.
            fixed (byte* destination = pixels)
            {
                SKCodecResult result = codec.GetPixels(info, (nint)destination);
                // IncompleteInput is accepted, so a truncated file yields a picture whose
                // undecoded bytes stay zero from the new array.
                if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
                {
                    return null;
                }
            }
            return new DecodedPicture(width, height, pixels);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static byte[]? Readable(byte[] data)
    {
        if (!IsWebP(data))
        {
            // The same array instance is returned, not a copy.
            return data;
        }
        DecodedPicture? decoded = Decode(data);
        if (decoded is null)
        {
            return null;
        }
        try
        {
            using SKImage image = SKImage.FromPixelCopy(
                new SKImageInfo(decoded.Width, decoded.Height, SKColorType.Bgra8888, SKAlphaType.Unpremul, SKColorSpace.CreateSrgb()),
                decoded.Bgra)!;
            using SKData? encoded = image?.Encode(SKEncodedImageFormat.Png, 100);
            return encoded?.ToArray();
        }
        catch (Exception)
        {
            return null;
        }
    }
}
