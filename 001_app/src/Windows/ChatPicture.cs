using System.IO;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.Core.CallKitCore;

namespace Taltenor.App.Windows;

/// A picture the chat screen can show: what it measured, plus what WinUI needs to
/// draw it.
///
/// The source is not built until it is shown. WinUI builds its images on the
/// thread that owns the window. Measuring does not need that thread, so the size
/// is available to all threads while the pixels are only produced in one.
public sealed class ChatPicture : IChatImage
{
    /// <summary>
    /// Called at most once per picture, on the first read of Source.
    /// </summary>
    readonly Func<ImageSource> _make;
    ImageSource? _source;

    public ChatPicture(int pixelWidth, int pixelHeight, Func<ImageSource> make, bool isAnimated = false)
    {
        PixelWidth = pixelWidth;
        PixelHeight = pixelHeight;
        IsAnimated = isAnimated;
        _make = make;
    }

    public int PixelWidth { get; }
    public int PixelHeight { get; }
    public bool IsAnimated { get; }

    /// <summary>
    /// Built on first read and kept, so later reads return the same source rather than decoding
    /// again.
    /// </summary>
    public ImageSource Source => _source ??= _make();

    /// One set of bytes as both things a picture can be: the size the flow layout
    /// works from, and the thing that draws it.
    public static ChatPicture FromBytes(byte[] data, int pixelWidth,
        int pixelHeight, int maximumPixelSide, bool isAnimated = false)
        => new(pixelWidth, pixelHeight, () =>
        {
            // Animation keeps its own clock: the image plays its own frames.
            var bitmap = new BitmapImage { AutoPlay = true };

            // An animation is decoded at its whole size; a still is decoded no
            // larger than the longest side allowed.
            if (!isAnimated && Math.Max(pixelWidth, pixelHeight) > maximumPixelSide)
            {
                // Setting only one side keeps the aspect ratio. For example, 4000×3000 with a
                // limit of 1200 decodes at 1200×900, and 3000×4000 at 900×1200. A square takes the
                // width branch.
                if (pixelWidth >= pixelHeight)
                    bitmap.DecodePixelWidth = maximumPixelSide;
                else
                    bitmap.DecodePixelHeight = maximumPixelSide;
            }

            // The bytes are wrapped, not copied, so the caller's array has to stay unchanged once
            // the picture exists.
            using var stream = new MemoryStream(data).AsRandomAccessStream();
            bitmap.SetSource(stream);
            return bitmap;
        }, isAnimated);
}
