using System;

namespace Taltenor.Core.CallKitCore.LiveKit;

// Repacks a captured camera buffer into contiguous I420 or NV12, or into contiguous
// four-byte pixels for any other format. Each row copies only its pixels and drops
// the padding the capture's pitch adds.
public static class CameraFramePacking
{
    // Bytes one frame occupies once packed. For I420 and NV12 this is the luma plane at
    // full size, then the chroma at half width and half height, rounded up. Any other
    // format takes four bytes a pixel.
    public static int PackedSize(VideoFrameFormat format, int width, int height)
    {
        // Odd sizes round the chroma up. For I420 at 5 by 3, the chroma is 3 by 2, so the frame
        // takes 15 + 2 * 6 = 27 bytes.
        var chromaRows = (height + 1) / 2;
        var chroma = ((width + 1) / 2) * chromaRows;
        if (format == VideoFrameFormat.I420 || format == VideoFrameFormat.NV12)
        {
            return width * height + chroma * 2;
        }
        return width * height * 4;
    }

    // The luma row count of an I420 or NV12 buffer, measured from its length. The
    // measured count is used when it is at least the declared height and less than 32
    // rows above it. Otherwise the declared height stands.
    public static int LumaRows(
        VideoFrameFormat format,
        long bufferLength,
        int pitch,
        int height)
    {
        const int correctableRows = 32;
        bool semiPlanar = format == VideoFrameFormat.I420 || format == VideoFrameFormat.NV12;
        if (semiPlanar && pitch > 0)
        {
            // A 4:2:0 buffer holds pitch * rows * 3/2 bytes. With pitch 640 and length 1044480
            // this gives 1088 rows, which are used for a declared height of 1080. The long product
            // keeps large buffers from overflowing int.
            var rows = (int)(bufferLength * 2 / (3L * pitch));
            if (rows >= height && rows - height < correctableRows)
            {
                return rows;
            }
        }
        return height;
    }

    /// <summary>
    /// The destination needs PackedSize bytes, and the source must reach every row that is read. A
    /// short span throws from Slice.
    /// </summary>
    public static void Pack(
        VideoFrameFormat format,
        ReadOnlySpan<byte> source,
        int scanline0,
        int pitch,
        int lumaRows,
        int width,
        int height,
        Span<byte> destination)
    {
        var chromaW = (width + 1) / 2;
        var chromaH = (height + 1) / 2;
        if (format != VideoFrameFormat.I420 && format != VideoFrameFormat.NV12)
        {
            // Rows copy only the pixels they hold. The part of the pitch past width*4 is
            // padding and is not copied.
            CopyRows(source, scanline0, pitch, width * 4, height, destination);
            return;
        }
        if (format == VideoFrameFormat.NV12)
        {
            // NV12: the luma plane, then one interleaved chroma plane at half height.
            CopyRows(source, scanline0, pitch, width, height, destination);
            // Chroma starts after lumaRows rows, not after height, because the capture may pad the
            // luma plane with extra rows.
            CopyRows(source, scanline0 + lumaRows * pitch, pitch, chromaW * 2, chromaH, destination[(width * height)..]);
            return;
        }

        // I420: the luma plane, then the U and V planes at half the pitch.
        var chromaPitch = pitch / 2;
        var chromaU = scanline0 + lumaRows * pitch;
        // V follows U after half the luma rows, rounded up.
        var chromaV = chromaU + ((lumaRows + 1) / 2) * chromaPitch;
        CopyRows(source, scanline0, pitch, width, height, destination);
        CopyRows(source, chromaU, chromaPitch, chromaW, chromaH, destination[(width * height)..]);
        CopyRows(source, chromaV, chromaPitch, chromaW, chromaH, destination[(width * height + chromaW * chromaH)..]);
    }

    // Copies rowBytes from each source row, where the rows lie pitch apart. The packed
    // rows sit back to back in the destination. A contiguous source goes in one call.
    private static void CopyRows(ReadOnlySpan<byte> source, int start, int pitch, int rowBytes, int rows, Span<byte> destination)
    {
        if (pitch == rowBytes)
        {
            source.Slice(start, rowBytes * rows).CopyTo(destination);
            return;
        }
        for (var row = 0; row < rows; row++)
        {
            source.Slice(start + row * pitch, rowBytes).CopyTo(destination.Slice(row * rowBytes, rowBytes));
        }
    }
}
