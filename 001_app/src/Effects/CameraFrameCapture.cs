/*
 * Takes one frame from a live video track and returns it as a PNG data URL plus an optional
 * preview bitmap. A temporary renderer is attached to the track, and its first frame races a
 * timeout. The renderer is detached in a finally block, so the race leaves no renderer attached
 * whatever its outcome. Pixel conversion and encoding run on the thread pool. A missing or
 * unencodable frame yields null, while a failed preview only drops the preview.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Taltenor.App.Settings;
using Taltenor.Core.App;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Effects;
using Taltenor.Core.Settings;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using AvatarPicker = Taltenor.Core.Settings.AvatarPicker;

namespace Taltenor.App.Effects;

/// <summary>Takes one still from the camera the bubble has open.</summary>
internal sealed class CameraFrameCapture : ICameraFrameCapture
{
    /// <inheritdoc />
    public async Task<CameraSnapshot?> FirstFrameAsync(ILocalVideoTrack track, bool mirrored, TimeSpan timeout)
    {
        long started = Stopwatch.GetTimestamp();
        FrameSink sink = new FrameSink();
        track.Add(sink);

        VideoFrame? frame;
        try
        {
            // Comparing the WhenAny winner with sink.First tells which task finished, and Result
            // cannot block here because First has already completed.
            frame = await Task.WhenAny(sink.First, Task.Delay(timeout)) == sink.First
                        ? sink.First.Result
                        : null;
        }
        finally
        {
            track.Remove(sink);
            // GiveUp completes First with null if no frame arrived. A frame that arrives late is
            // ignored because Render checks IsCompleted first.
            sink.GiveUp();
        }

        if (frame == null)
        {
            Log.Call($"bubble photo: no frame within {timeout.TotalMilliseconds:F0} ms");
            return null;
        }

        // Encode blocks on WinRT async calls, so Task.Run keeps that work off the calling thread.
        var encoded = await Task.Run(() => Encode(frame, mirrored));
        if (encoded == null)
        {
            Log.Call("bubble photo: the frame would not encode");
            return null;
        }

        BitmapImage? preview = null;
        try
        {
            var image = new BitmapImage();
            using var src = new InMemoryRandomAccessStream();
            // The preview is decoded from the same PNG bytes whose base64 form is returned.
            await src.WriteAsync(encoded.Value.png.AsBuffer());
            src.Seek(0);
            await image.SetSourceAsync(src);
            preview = image;
        }
        catch (Exception ex)
        {
            // The value is good; the preview is cosmetic.
            Log.Call($"bubble photo: no preview ({ex.GetType().Name})");
        }

        Log.Call($"bubble photo: {frame.Width}x{frame.Height} {frame.Format} frame taken in " +
                 $"{Stopwatch.GetElapsedTime(started).TotalMilliseconds:F0} ms");
        return new CameraSnapshot(encoded.Value.dataUrl, preview);
    }

    private static (string dataUrl, byte[] png)? Encode(VideoFrame frame, bool mirrored)
    {
        var rgba = VideoFramePixels.ToBgra(frame, mirrored);
        if (rgba == null)
            return null;
        var (width, height, pixels) = rgba.Value;

        try
        {
            var png = Png(pixels, width, height);
            string dataUrl = AvatarPicker.Encode(png, WicImageCodec.Instance);
            // For a URL of the form data:type;base64,payload, only the text after the first comma
            // is base64-decoded.
            byte[] bytes = Convert.FromBase64String(dataUrl[(dataUrl.IndexOf(',', StringComparison.Ordinal) + 1)..]);
            return (dataUrl, bytes);
        }
        catch (AvatarPicker.FailureException)
        {
            return null;
        }
    }

    private static byte[] Png(byte[] bgra, int width, int height)
    {
        using var stream = new InMemoryRandomAccessStream();
        BitmapEncoder encoder = BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, stream).AsTask().GetAwaiter().GetResult();
        // With BitmapAlphaMode.Ignore, the fourth byte of each pixel is not kept as transparency,
        // and 96 is the DPI written for both axes.
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)width, (uint)height, 96, 96, bgra);
        encoder.FlushAsync().AsTask().GetAwaiter().GetResult();

        var bytes = new byte[stream.Size];
        stream.Seek(0);
        using var reader = new DataReader(stream);
        reader.LoadAsync((uint)stream.Size).AsTask().GetAwaiter().GetResult();
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>Answers the first frame it is shown.</summary>
    private sealed class FrameSink : IVideoRenderer
    {
        /// <summary>
        /// Asynchronous continuations keep the awaiting code from running inline inside Render on
        /// the track's thread.
        /// </summary>
        private readonly TaskCompletionSource<VideoFrame?> _first =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<VideoFrame?> First => _first.Task;
        public bool IsAdaptiveStreamEnabled => false;
        public VideoDimensions AdaptiveStreamSize => default;

        public void Render(VideoFrame frame)
        {
            // Only the first frame is kept, so every later call returns at once.
            if (_first.Task.IsCompleted)
                return;

            // The track reuses this frame's buffer for the next one.
            _first.TrySetResult(frame with { Data = frame.Data.ToArray() });
        }

        public void GiveUp() => _first.TrySetResult(null);
    }
}
