namespace Taltenor.App.DesignSystem;

using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using global::Windows.Graphics.Imaging;
using global::Windows.Storage.Streams;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.Core.DesignSystem;

/// <summary>A network picture as a <see cref="BitmapImage"/>.
/// <para>A source that Windows's WIC codecs refuse — WebP is the shipping case — falls back,
/// once per source, to the shared <see cref="WebPReader"/>: the picture is downloaded over HTTPS
/// (or HTTP on loopback), converted, and handed to the bitmap through a memory stream.
/// <see cref="FromBytesAsync"/> decodes raw bytes, sized to the source's aspect.</para></summary>
public static class RemotePicture
{
    private const long MaximumBytes = 16L * 1024 * 1024;

    /// <summary>
    /// One shared client for every fallback download; each request gives up after 30 seconds.
    /// </summary>
    private static readonly HttpClient s_http = new()
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>The picture, loading; ImageFailed stays subscribable. A non-zero
    /// <c>decodePixelWidth</c> downsamples at decode.</summary>
    public static BitmapImage Load(Uri url, int decodePixelWidth = 0)
    {
        var bitmap = new BitmapImage { DecodePixelWidth = decodePixelWidth };
        // Captured per bitmap, so the fallback runs at most once even if the handed-over stream
        // fails and raises ImageFailed again.
        bool fellBack = false;
        bitmap.ImageFailed += async (_, _) =>
        {
            if (fellBack) return;
            fellBack = true;
            byte[]? bytes = await FetchReadableAsync(url);
            if (bytes is null) return;
            try
            {
                using IRandomAccessStream readable = new MemoryStream(bytes).AsRandomAccessStream();
                await bitmap.SetSourceAsync(readable);
            }
            catch (Exception)
            {
                // The fallback must not break the source's grammar.
            }
        };
        // Set after the handler is attached, so an early failure still reaches the fallback.
        bitmap.UriSource = url;
        return bitmap;
    }

    /// <summary>Decode a picture from raw bytes, the long edge capped at <c>maxPixels</c>, the
    /// short edge scaling with it; null when the bytes don't decode.</summary>
    public static async Task<BitmapImage?> FromBytesAsync(byte[] data, int maxPixels)
    {
        try
        {
            using IRandomAccessStream stream = new MemoryStream(data).AsRandomAccessStream();
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            int width = (int)decoder.OrientedPixelWidth;
            int height = (int)decoder.OrientedPixelHeight;
            var bitmap = new BitmapImage();
            // Only the long edge is set and the short edge follows the aspect. For example,
            // 4000×3000 with maxPixels 1024 decodes at 1024×768.
            if (width >= height) bitmap.DecodePixelWidth = Math.Min(maxPixels, width);
            else bitmap.DecodePixelHeight = Math.Min(maxPixels, height);
            // The decoder has read from the stream, so it is rewound before the bitmap reads it.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            return bitmap;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static async Task<byte[]?> FetchReadableAsync(Uri url)
    {
        if (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
            return null;
        try
        {
            using HttpResponseMessage response = await s_http.GetAsync(
                url, HttpCompletionOption.ResponseHeadersRead);
            // A missing Content-Length compares as false and passes here. The real length is
            // checked after the read.
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > MaximumBytes)
                return null;
            byte[] bytes = await response.Content.ReadAsByteArrayAsync();
            if (bytes.Length > MaximumBytes || !WebPReader.IsWebP(bytes)) return null;
            // The conversion runs off the UI thread.
            return await Task.Run(() => WebPReader.Readable(bytes));
        }
        catch (Exception)
        {
            return null;
        }
    }
}
