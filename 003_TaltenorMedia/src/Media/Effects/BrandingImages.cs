using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Screen;

namespace Taltenor.Media.Effects;

/// <summary>
/// The workspace's own pictures for a call (grant.branding): the camera backdrop and the share logo, fetched from the
/// address the key resolves to (https, http on loopback, or a data: URL) and decoded; nothing when they will not load.
/// </summary>
public sealed class BrandingImages(Action<string>? log = null) : IBrandingImages
{
    private static readonly HttpClient Client = new();

    public async Task<object?> ImageAsync(string key)
    {
        if (AppEnvironment.ResolveAvatarUrl(key) is not { } url) return null;
        try
        {
            byte[] bytes;
            if (url.Scheme == "data")
            {
                var raw = url.OriginalString;
                bytes = Convert.FromBase64String(raw[(raw.IndexOf(',') + 1)..]);
            }
            else if (url.Scheme == Uri.UriSchemeHttps || (url.Scheme == Uri.UriSchemeHttp && url.IsLoopback))
                bytes = await Client.GetByteArrayAsync(url);
            else return null;
            return await WatermarkImage.DecodeAsync(bytes);
        }
        catch (Exception error)
        {
            log?.Invoke($"branding: the picture would not load ({error.GetType().Name}: {error.Message})");
            return null;
        }
    }
}
