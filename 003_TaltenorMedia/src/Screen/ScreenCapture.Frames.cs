using System.Diagnostics;
using Windows.Graphics.Capture;
using Taltenor.Core.Sharing;
using Taltenor.Media.Interop;

namespace Taltenor.Media.Screen;

public sealed partial class ScreenCapture
{
    /// <summary>IDirect3DDxgiInterfaceAccess: the D3D texture behind a WinRT surface.</summary>
    private static readonly Guid IidDxgiInterfaceAccess = new("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");

    /// <summary>
    /// One WGC frame, on the pool's thread: counted, throttled where Windows does not, measured (the first frame sets the
    /// surface, a content size that would want another surface arms the resize), and sent. A frame whose content outgrew
    /// the pool recreates the pool at the new size.
    /// </summary>
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        using Direct3D11CaptureFrame? frame = sender.TryGetNextFrame();
        // TryGetNextFrame can return null when nothing is queued.
        if (frame is null) return;

        lock (_gate)
        {
            // Stop may have taken the gate first; frames that were already queued are ignored.
            if (_stopped) return;
            _arrived++;

            long now = Stopwatch.GetTimestamp();
            // _lastSentTicks is 0 until the first send, so the first frame always passes. Only
            // sent frames move the mark, so a throttled frame never delays the next one.
            if (_throttleHere && _lastSentTicks != 0 &&
                Stopwatch.GetElapsedTime(_lastSentTicks, now) < ScreenSharePublisher.MinimumFrameInterval)
            {
                _tooSoon++;
                return;
            }

            var size = frame.ContentSize;
            // A frame bigger than the pool only carries the pool's pixels until the pool is
            // recreated, so content is clamped to the pool size.
            _content = (Math.Min(size.Width, _poolSize.Width), Math.Min(size.Height, _poolSize.Height));
            // Only the very first frame sets the surface directly. Later mismatches wait for the
            // settled resize instead of jumping sizes mid-drag.
            if (!_hasFrame && _surface == default)
            {
                _surface = ScreenSharePublisher.SurfaceForPixels(_content.Width, _content.Height);
            }
            else if (ScreenSharePublisher.SurfaceForPixels(_content.Width, _content.Height) != _surface)
            {
                ScheduleResize();
            }

            if (ScreenSharePublisher.IsResizable(_surface))
            {
                nint texture = Texture(frame);
                try
                {
                    Send(texture, ScreenSharePublisher.DrawSize(_content, _surface),
                        (long)frame.SystemRelativeTime.TotalMicroseconds);
                }
                finally
                {
                    // Texture hands over an owned reference, released even when Send throws.
                    ComCall.Release(texture);
                }
                _lastSentTicks = now;
            }

            // The raw frame size, not the clamped content, decides this. Recreating happens after
            // the send, so the frame just processed came from the old buffers.
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height)
            {
                _poolSize = size;
                sender.Recreate(_device, PoolFormat, PoolBuffers, size);
            }
        }
    }

    /// <summary>The frame's ID3D11Texture2D, with a reference the caller releases.</summary>
    private static unsafe nint Texture(Direct3D11CaptureFrame frame)
    {
        nint access = ComCall.Native(frame.Surface, IidDxgiInterfaceAccess, "Direct3D11CaptureFrame.Surface");
        try
        {
            nint texture = 0;
            Guid iid = Iid.ID3D11Texture2D;
            // Slot 3 is GetInterface, the first method after IUnknown's three.
            ComCall.Check(((delegate* unmanaged[Stdcall]<nint, Guid*, nint*, int>)ComCall.Slot(access, 3))(access, &iid, &texture),
                "IDirect3DDxgiInterfaceAccess.GetInterface");
            return texture;
        }
        finally
        {
            // The texture holds its own reference, so the access interface can go whatever
            // happens.
            ComCall.Release(access);
        }
    }
}
