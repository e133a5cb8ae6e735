/*
 * Turns a captured D3D11 texture into an I420 VideoFrame on the GPU. The texture is copied into
 * the held _source texture. It is then composed with the watermark onto a surface-sized target,
 * split into luma and chroma planes by two shader passes, copied to staging textures and read into
 * a rotating byte buffer. Snapshot reuses _source and the compose pass to give BGRA at the
 * content's own size, so both methods depend on Process having copied a frame in. Pass sets every
 * pipeline binding for one draw and unbinds inputs and targets afterwards.
 */
using System.Diagnostics;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Sharing;
using Taltenor.Media.Rendering;
using static Taltenor.Media.Interop.ComCall;

namespace Taltenor.Media.Screen;

internal sealed partial class ScreenFramePipeline
{
    /// <summary>
    /// One frame: the captured texture (0 repaints the last one, as after a resize) copied in, composed on to the surface with
    /// the watermark, and read back as I420. Null when the frame could not be made; the next one starts afresh.
    /// </summary>
    public unsafe VideoFrame? Process(nint texture, (int Width, int Height) content, (int Width, int Height) surface,
        (double Width, double Height) drawSize, ScreenWatermark? watermark, long timestampUs)
    {
        long started = Stopwatch.GetTimestamp();
        try
        {
            // A zero texture skips the copy, so the frame already held in _source is composed
            // again; before any copy _source.Resource is 0 and the next check returns null.
            if (texture != 0)
            {
                EnsureSource(texture);
                _d3d.CopyResource(_source.Resource, texture);
            }
            // A side below 2 would give a chroma plane of zero pixels, since the chroma size is
            // half the surface, rounded down.
            if (_source.Resource == 0 || surface.Width < 2 || surface.Height < 2) return null;

            EnsureSurface(surface);
            var mark = EnsureLogo(watermark!, ((int)drawSize.Width, (int)drawSize.Height));
            WriteConstants(content, drawSize, mark);
            Compose(_composed.Target, surface);

            // Odd sizes round the chroma planes down: a 1281x721 surface gives 640x360 U and V
            // planes.
            int width = surface.Width, height = surface.Height, chromaWidth = width / 2, chromaHeight = height / 2;
            Pass(_lumaShader, surface, [_composed.View], _y.Target);
            // One draw at half size writes both the U and V targets.
            Pass(_chromaShader, (chromaWidth, chromaHeight), [_composed.View], _u.Target, _v.Target);
            _d3d.CopyResource(_stagingY, _y.Resource);
            _d3d.CopyResource(_stagingU, _u.Resource);
            _d3d.CopyResource(_stagingV, _v.Resource);

            // At 1280x720 the luma plane is 921600 bytes and each chroma plane 230400, so the
            // buffer is 1382400 bytes. Slots rotate, so a returned frame's array is written again
            // after _buffers.Length more frames; a slot is reallocated only when the size changes.
            int lumaSize = width * height, chromaSize = chromaWidth * chromaHeight;
            int slot = _next;
            _next = (_next + 1) % _buffers.Length;
            byte[] buffer = _buffers[slot];
            if (buffer.Length != lumaSize + 2 * chromaSize) buffer = _buffers[slot] = new byte[lumaSize + 2 * chromaSize];
            fixed (byte* planes = buffer)
            {
                ReadPlane(_stagingY, planes, width, height);
                ReadPlane(_stagingU, planes + lumaSize, chromaWidth, chromaHeight);
                ReadPlane(_stagingV, planes + lumaSize + chromaSize, chromaWidth, chromaHeight);
            }
            Produced++;
            return new VideoFrame(width, height, VideoFrameFormat.I420, buffer, timestampUs);
        }
        catch (Exception error)
        {
            // Failed counts every failure, but only the first one is logged.
            if (++Failed == 1) _log($"screen frame failed: {error.GetType().Name} (0x{error.HResult:X8}) {error.Message}");
            return null;
        }
        finally
        {
            // Set in finally, so failed and null-returning frames are timed as well.
            ProcessTime = Stopwatch.GetElapsedTime(started);
        }
    }

    /// <summary>The last frame's content at its own size with the watermark on it, as BGRA; null before the first frame.</summary>
    public unsafe (int Width, int Height, byte[] Bgra)? Snapshot((int Width, int Height) content, ScreenWatermark? watermark)
    {
        if (_source.Resource == 0 || content.Width <= 0 || content.Height <= 0) return null;
        uint width = (uint)content.Width, height = (uint)content.Height;
        // A fresh target and staging texture are made on each call and released in the finally
        // block.
        var target = Texture.Create(_d3d, width, height, format: Dxgi.B8G8R8A8Unorm, bind: D3D11Device.BindRenderTarget);
        nint staging = Staging(width, height, Dxgi.B8G8R8A8Unorm);
        try
        {
            var mark = EnsureLogo(watermark!, content);
            // Drawing at the content's own size leaves no margin.
            WriteConstants(content, content, mark);
            Compose(target.Target, content);
            _d3d.CopyResource(staging, target.Resource);
            byte[] bgra = new byte[content.Width * content.Height * 4];
            // The row length is passed in bytes, four per BGRA pixel.
            fixed (byte* pixels = bgra) ReadPlane(staging, pixels, content.Width * 4, content.Height);
            return (content.Width, content.Height, bgra);
        }
        finally
        {
            Release(staging);
            target.Dispose();
        }
    }

    /// <summary>The compose pass into one target: the source scaled into its drawn size, the margin black, the logo blended.</summary>
    private void Compose(nint target, (int Width, int Height) size)
    {
        _d3d.SetPixelSampler(_linearClamp, _linearBorder);
        Pass(_compose, size, [_source.View, _logo.View], target);
    }

    private void Pass(nint shader, (int Width, int Height) size, ReadOnlySpan<nint> inputs, params ReadOnlySpan<nint> targets)
    {
        _d3d.SetFullScreenTriangleInput();
        _d3d.SetRenderTarget(targets);
        _d3d.SetViewport(new Viewport { Width = size.Width, Height = size.Height, MaxDepth = 1 });
        _d3d.SetShaders(_vertexShader, shader);
        _d3d.SetPixelConstantBuffer(_constants);
        _d3d.SetPixelShaderResources(inputs);
        // Three vertices make the full-screen triangle that the input set above describes.
        _d3d.Draw(3);
        // Unbinding after the draw lets one pass's target be read as the next pass's input, as
        // _composed is. Direct3D does not allow a resource to be bound as a render target and a
        // shader input at the same time.
        _d3d.ClearPixelShaderResources();
        _d3d.ClearRenderTarget();
    }
}
