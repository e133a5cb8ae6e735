using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Screen;

namespace Taltenor.App.Windows;

/// <summary>
/// The workspace's pictures for a call (grant.branding: the camera backdrop, the share logo): the bytes
/// <see cref="BrandingPictures"/> fetches, decoded as the camera effect and the share watermark read them.
/// </summary>
sealed class BrandingImages(Action<string>? log = null) : IBrandingImages
{
    public async Task<object?> ImageAsync(string key)
    {
        // Missing bytes and pictures that fail to decode both give null. Decode failures are
        // logged, never thrown.
        if (await BrandingPictures.BytesAsync(key) is not { } bytes) return null;
        try
        {
            return await WatermarkImage.DecodeAsync(bytes);
        }
        catch (Exception error)
        {
            log?.Invoke($"branding: the picture would not decode ({error.GetType().Name}: {error.Message})");
            return null;
        }
    }
}
