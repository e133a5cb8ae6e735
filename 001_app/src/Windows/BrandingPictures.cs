/*
 * Turns a branding key into image bytes and then into XAML image objects. BytesAsync resolves the
 * key to a URL and reuses cached bytes if it can. Otherwise it shares one Fetch task among callers
 * asking for the same URL, then runs the download through WebPReader.Readable on the thread pool
 * before caching it. PictureAsync and SurfaceAsync wrap the bytes as a BitmapImage or
 * LoadedImageSurface, and return null whenever a step fails.
 */
using System.Net.Http;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

using Taltenor.Core.APIClient;

namespace Taltenor.App.Windows;

// Branding pictures, downloaded once per run and kept in memory only.
static class BrandingPictures
{
    private static readonly HttpClient Client = new HttpClient();

    /// <summary>
    /// Holds only successful results; a failed fetch or conversion is never stored, so the next
    /// call for that URL tries again.
    /// </summary>
    private static readonly Dictionary<Uri, byte[]?> Cache = new Dictionary<Uri, byte[]?>();

    /// <summary>
    /// Lets concurrent requests for one URL await the same download; the first caller to resume
    /// removes the entry.
    /// </summary>
    private static readonly Dictionary<Uri, System.Threading.Tasks.Task<byte[]?>> InFlight =
        new Dictionary<Uri, System.Threading.Tasks.Task<byte[]?>>();

    public static async System.Threading.Tasks.Task<ImageSource?> PictureAsync(string key)
    {
        var bytes = await BytesAsync(key);
        if (bytes is null) return null;
        try
        {
            var image = new BitmapImage();
            using var stream = new MemoryStream(bytes).AsRandomAccessStream();
            await image.SetSourceAsync(stream);
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static async System.Threading.Tasks.Task<Microsoft.UI.Xaml.Media.LoadedImageSurface?> SurfaceAsync(string key)
    {
        var bytes = await BytesAsync(key);
        if (bytes is null) return null;
        try
        {
            return LoadedImageSurface.StartLoadFromStream(new MemoryStream(bytes).AsRandomAccessStream());
        }
        catch (Exception) { return null; }
    }

    internal static async System.Threading.Tasks.Task<byte[]?> BytesAsync(string key)
    {
        byte[]? bytes;
        var url = AppEnvironment.ResolveAvatarUrl(key);
        if (url is null) return null;
        if (!Cache.TryGetValue(url, out bytes))
        {
            if (!InFlight.TryGetValue(url, out var task))
            {
                task = Fetch(url);
                InFlight[url] = task;
            }
            bytes = await task;
            InFlight.Remove(url);

            if (bytes is not null)
                bytes = await System.Threading.Tasks.Task.Run(() => Taltenor.Core.DesignSystem.WebPReader.Readable(bytes!));
            if (bytes is null) return null;
            Cache[url] = bytes;
        }
        return bytes;
    }

    private static async System.Threading.Tasks.Task<byte[]?> Fetch(Uri url)
    {
        try
        {
            if (url.Scheme == "data")
            {
                var raw = url.OriginalString;
                var comma = raw.IndexOf(',');
                // Only base64 data URIs are accepted: the text before the first comma must end in
                // ;base64, compared case-insensitively.
                if (comma < 0 || !raw[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
                var decoded = Convert.FromBase64String(raw[(comma + 1)..]);
                return decoded.Length > 16_777_216L ? null : decoded;
            }
            // Plain HTTP is allowed only for loopback hosts; any other non-HTTPS scheme gives
            // null.
            if (url.Scheme != Uri.UriSchemeHttps && !(url.Scheme == Uri.UriSchemeHttp && url.IsLoopback)) return null;
            // Reading headers first lets a declared Content-Length over 16 MiB be refused before
            // the body is downloaded; when no length is declared, the size is checked after
            // reading.
            using var response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            if (!response.IsSuccessStatusCode || response.Content.Headers.ContentLength > 16_777_216L) return null;
            var b = await response.Content.ReadAsByteArrayAsync();
            return b.Length > 16_777_216L ? null : b;
        }
        catch (Exception) { return null; }
    }
}
