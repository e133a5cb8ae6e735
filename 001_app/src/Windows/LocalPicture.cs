using System.IO;
using Microsoft.UI.Xaml.Media;
using Taltenor.App.DesignSystem;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Windows;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;
using WindowsBitmapImage = Microsoft.UI.Xaml.Media.Imaging.BitmapImage;

namespace Taltenor.App.Windows;

/// A picture on disk as a UI image source, without loading it whole. The
/// attachment tray shows these one per cell, so each one is decoded no larger
/// than the size asked for.
public static class LocalPicture
{
    public static async Task<ImageSource?> ThumbnailAsync(string path, int maxPixels = 1200)
    {
        try
        {
            // Twelve bytes are what IsWebP is given. A shorter file leaves the rest zero, because
            // the end of the stream does not throw here.
            var format = new byte[12];
            using (var header = File.OpenRead(path))
                await header.ReadAtLeastAsync(format, format.Length, throwOnEndOfStream: false);

            if (WebPReader.IsWebP(format))
            {
                // Read whole and converted off the calling thread. A null result means no preview,
                // as for any other failure.
                var readable = await Task.Run(() => WebPReader.Readable(File.ReadAllBytes(path)));
                return readable is null ? null : await RemotePicture.FromBytesAsync(readable, maxPixels);
            }

            var file = await StorageFile.GetFileFromPathAsync(path);
            using IRandomAccessStreamWithContentType stream = await file.OpenReadAsync();

            // Only the header is needed to know which side to limit.
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(stream);
            var pixelWidth = (int)decoder.OrientedPixelWidth;
            var pixelHeight = (int)decoder.OrientedPixelHeight;

            var bitmap = new WindowsBitmapImage();
            // Only the longer side is limited. Math.Min keeps small pictures at their own size:
            // 800×600 stays 800 wide, while 3000×2000 decodes 1200 wide.
            if (pixelWidth >= pixelHeight)
                bitmap.DecodePixelWidth = Math.Min(maxPixels, pixelWidth);
            else
                bitmap.DecodePixelHeight = Math.Min(maxPixels, pixelHeight);

            // Reading the header moved the stream. Without the rewind, SetSourceAsync would start
            // mid-file.
            stream.Seek(0);
            await bitmap.SetSourceAsync(stream);
            return bitmap;
        }
        catch (Exception)
        {
            return null;   // no preview for this one
        }
    }
}
