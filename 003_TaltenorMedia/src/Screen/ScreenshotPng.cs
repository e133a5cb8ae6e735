using Windows.Graphics.Imaging;
using Windows.Storage.Streams;

namespace Taltenor.Media.Screen;

/// <summary>Encodes a captured frame as a PNG via the built-in Windows encoder.</summary>
public static class ScreenshotPng
{
    /// <summary>
    /// Encodes a BGRA frame as a PNG. WinRT has no synchronous encoder path, so the async
    /// operations are awaited; the caller runs this off the UI thread. The frame's alpha
    /// channel is ignored, which the encoder is told.
    /// </summary>
    public static async Task<byte[]> EncodeAsync(byte[] bgra, int width, int height)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream);
        // bgra must hold width*height*4 bytes, e.g. 1920x1080 needs 8,294,400; 96 DPI is only
        // metadata.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            (uint)width, (uint)height, 96, 96, bgra);
        await encoder.FlushAsync();

        var buffer = new byte[stream.Size];
        // FlushAsync leaves the stream position at the end, so rewind before reading or the reader
        // gets no bytes.
        stream.Seek(0);
        using var reader = new DataReader(stream);
        await reader.LoadAsync((uint)stream.Size);
        reader.ReadBytes(buffer);
        return buffer;
    }
}
