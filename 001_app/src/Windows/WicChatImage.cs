using System.IO;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;
using Windows.Graphics.Imaging;

namespace Taltenor.App.Windows;

/// One lookup into WIC for how big a chat picture is, however it is packed.
public sealed class WicChatImageDecoder : IChatImageDecoder
{
    /// <summary>
    /// Holds no state, so one instance serves every caller.
    /// </summary>
    public static readonly WicChatImageDecoder Instance = new();

    public IChatImage? Decode(byte[] data, int maximumPixelSide)
    {
        // WebP is not a format WIC ships a codec for, so the bytes are first
        // turned into ones it can read; what cannot be turned is not shown.
        var readable = WebPReader.Readable(data);
        if (readable is null)
            return null;
        // The picture keeps the converted bytes, so drawing later needs no second conversion.
        data = readable;

        try
        {
            // Only the header and frame count are read here; the frames are
            // not decoded.
            using var stream = new MemoryStream(data).AsRandomAccessStream();
            // Decode is synchronous, so the call blocks until the header has been read.
            var decoder = BitmapDecoder.CreateAsync(stream).AsTask().GetAwaiter().GetResult();

            var pixelWidth = (int)decoder.OrientedPixelWidth;
            var pixelHeight = (int)decoder.OrientedPixelHeight;
            // A picture with no area has nothing to lay out or draw.
            if (pixelWidth <= 0 || pixelHeight <= 0)
                return null;

            // The frame count decides whether it counts as animated. That in turn decides whether
            // it plays and whether its decode size is limited.
            return ChatPicture.FromBytes(data, pixelWidth, pixelHeight, maximumPixelSide,
                ChatImageDecoding.KeepsFrames((int)decoder.FrameCount));
        }
        catch (Exception)
        {
            // Not an image WIC can read.
            return null;
        }
    }
}
