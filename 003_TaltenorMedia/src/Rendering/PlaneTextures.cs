using System;
using System.Runtime.InteropServices;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Media.Interop;
using static Taltenor.Media.Interop.ComCall;

namespace Taltenor.Media.Rendering;

// One frame in textures the shader samples: the plane textures and the views over them, the layout told
// by the frame.
//
// A plane is one component of the frame: I420 holds the luma at full size and each chroma plane at half,
// NV12 holds the luma at full size and the chroma interleaved at half, RGBA is the whole frame in one.
//
// The set is kept while a frame fits it.
internal sealed class PlaneTextures : IDisposable
{
    private const uint FormatR8 = 61;        // DXGI_FORMAT_R8_UNORM
    private const uint FormatR8G8 = 49;      // DXGI_FORMAT_R8G8_UNORM
    private const uint FormatR8G8B8A8 = 28;  // DXGI_FORMAT_R8G8B8A8_UNORM

    private readonly nint[] _textures;
    private readonly int _width;
    private readonly int _height;
    private readonly VideoFrameFormat _format;

    private PlaneTextures(nint[] textures, nint[] views, int width, int height, VideoFrameFormat format)
    {
        _textures = textures;
        Views = views;
        _width = width;
        _height = height;
        _format = format;
    }

    // The shader resource views, planes in the order the planes of the frame's format come.
    public nint[] Views { get; }
    public int Count => _textures.Length;
    public VideoFrameFormat Format => _format;

    // True when the frame can be written to these textures.
    public bool Fits(VideoFrame frame) =>
        frame.Width == _width && frame.Height == _height && frame.Format == _format;

    // The textures and views for a frame of this shape. Dynamic, so every frame is written into them.
    public static PlaneTextures Create(D3D11Device d3d, VideoFrame frame)
    {
        // Chroma sizes round up, so an odd edge keeps its last sample: 641×481 gives 321×241.
        int w = (frame.Width + 1) / 2;
        int h = (frame.Height + 1) / 2;

        // Each plane's size and format: one component per texel for the luma and the I420 chroma,
        // two for NV12's interleaved chroma, four for a whole RGBA frame.
        (int width, int height, uint format)[] planes = frame.Format switch
        {
            VideoFrameFormat.I420 =>
            [
                (frame.Width, frame.Height, FormatR8), (w, h, FormatR8), (w, h, FormatR8),
            ],
            VideoFrameFormat.NV12 =>
            [
                (frame.Width, frame.Height, FormatR8), (w, h, FormatR8G8),
            ],
            VideoFrameFormat.RGBA =>
            [
                (frame.Width, frame.Height, FormatR8G8B8A8),
            ],
            _ => throw new NotSupportedException($"video frames in {frame.Format} are not drawn"),
        };

        nint[] textures = new nint[planes.Length];
        nint[] views = new nint[planes.Length];
        for (int i = 0; i < planes.Length; i++)
        {
            // Dynamic with CPU write, one mip and no multisampling, so the whole texture can be
            // mapped with write-discard every frame.
            textures[i] = d3d.CreateTexture2D(new Texture2DDesc
            {
                Width = (uint)planes[i].width,
                Height = (uint)planes[i].height,
                MipLevels = 1,
                ArraySize = 1,
                Format = planes[i].format,
                SampleCount = 1,
                Usage = (uint)Usage.Dynamic,
                BindFlags = (uint)BindFlag.ShaderResource,
                CpuAccessFlags = (uint)CpuAccessFlag.Write,
            });
            views[i] = d3d.CreateShaderResourceView(textures[i]);
        }

        return new PlaneTextures(textures, views, frame.Width, frame.Height, frame.Format);
    }

    // The frame's planes into the textures: the planes are the same layout in the frame as in the
    // texture, so a full-width plane row is written as one run.
    public void Write(D3D11Device d3d, VideoFrame frame)
    {
        int w = (frame.Width + 1) / 2;
        int h = (frame.Height + 1) / 2;
        // The data is read as tightly packed planes with no row padding, one after another.
        ReadOnlySpan<byte> data = frame.Data.Span;
        int lumaSize = frame.Width * frame.Height;

        if (frame.Format == VideoFrameFormat.RGBA)
        {
            // The whole frame, four bytes a pixel.
            Copy(d3d, _textures[0], data[..(frame.Width * frame.Height * 4)], frame.Width * 4, frame.Height);
            return;
        }
        if (frame.Format == VideoFrameFormat.I420)
        {
            // The I420 order is Y, then U, then V. At 640×480, U starts at 307200 and V at 307200
            // + 76800 = 384000.
            int chromaSize = w * h;
            Copy(d3d, _textures[0], data[..lumaSize], frame.Width, frame.Height);
            Copy(d3d, _textures[1], data.Slice(lumaSize, chromaSize), w, h);
            Copy(d3d, _textures[2], data.Slice(lumaSize + chromaSize, chromaSize), w, h);
        }
        else
        {
            Copy(d3d, _textures[0], data[..lumaSize], frame.Width, frame.Height);
            // NV12 interleaves U and V, two bytes per chroma sample. At 640×480 that is 240 rows
            // of 640 bytes after the luma.
            Copy(d3d, _textures[1], data.Slice(lumaSize, w * 2 * h), w * 2, h);
        }
    }

    // One plane of the frame into its texture, row by row when the texture's rows are wider than the
    // frame's (the pitch the GPU keeps its rows aligned to).
    private static unsafe void Copy(D3D11Device d3d, nint texture, ReadOnlySpan<byte> plane, int rowBytes, int rows)
    {
        // Write-discard leaves the old contents undefined, so every row is written. The finally
        // unmaps even when a slice throws on short data.
        MappedSubresource mapped = d3d.MapDiscard(texture);
        try
        {
            byte* target = (byte*)mapped.Data;
            // When the pitch equals the row length the plane goes in one copy; otherwise each row
            // starts at its own pitch.
            if (mapped.RowPitch == (uint)rowBytes)
            {
                plane[..(rowBytes * rows)].CopyTo(new Span<byte>(target, rowBytes * rows));
                return;
            }
            for (int row = 0; row < rows; row++)
                plane.Slice(row * rowBytes, rowBytes).CopyTo(new Span<byte>(target + row * (long)mapped.RowPitch, rowBytes));
        }
        finally
        {
            d3d.Unmap(texture);
        }
    }

    public void Dispose()
    {
        // The views are released before the textures they refer to.
        foreach (nint view in Views) Release(view);
        foreach (nint texture in _textures) Release(texture);
    }
}
