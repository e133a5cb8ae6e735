/*
 * Turns a decoded video frame into a tightly packed, upright BGRA buffer. ToBgra checks the
 * frame's size against the byte count its format needs and converts each pixel into a scratch
 * buffer: YUV through Write, BGRA copied, and any other format with its first and third bytes
 * swapped. That buffer then goes to Orient, which writes the rotated and optionally mirrored
 * result into a new array. Orient is public and works on any packed BGRA buffer.
 */
using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.Core.Effects;

/// <summary>
/// Converts a received <see cref="VideoFrame"/> into packed BGRA pixels for an image effect.
/// </summary>
public static class VideoFramePixels
{
    /// <summary>
    /// The frame as upright BGRA, flipped horizontally when <paramref name="mirrored"/> is set;
    /// null when the frame is empty or its data is too short for its format.
    /// </summary>
    public static (int Width, int Height, byte[] Bgra)? ToBgra(VideoFrame frame, bool mirrored)
    {
        if (frame.Width <= 0 || frame.Height <= 0)
        {
            return null;
        }
        var data = frame.Data.Span;
        // Chroma is subsampled by two in each direction, rounding up so odd sizes keep their last
        // column and row; e.g. a 5x3 frame has 3x2 chroma sites.
        var chromaWidth = (frame.Width + 1) / 2;
        var chromaHeight = (frame.Height + 1) / 2;
        // Both YUV layouts hold the full luma plane plus two chroma bytes per chroma site; e.g.
        // 4x2 needs 8 + 2*1*2 = 12 bytes. Every other format is treated as four bytes per pixel.
        var minimum = frame.Format switch
        {
            VideoFrameFormat.I420 => frame.Width * frame.Height + chromaWidth * chromaHeight * 2,
            VideoFrameFormat.NV12 => frame.Width * frame.Height + chromaWidth * chromaHeight * 2,
            _ => frame.Width * frame.Height * 4,
        };
        if (data.Length < minimum)
        {
            return null;
        }

        var bgra = new byte[frame.Width * frame.Height * 4];
        for (var row = 0; row < frame.Height; row++)
        {
            for (var column = 0; column < frame.Width; column++)
            {
                var target = (row * frame.Width + column) * 4;
                switch (frame.Format)
                {
                    case VideoFrameFormat.NV12:
                        // NV12 interleaves U and V after the luma plane, so each chroma row is
                        // chromaWidth*2 bytes long and the pair for this pixel sits at column/2*2
                        // within chroma row row/2.
                        var interleaved = frame.Width * frame.Height
                            + row / 2 * chromaWidth * 2 + column / 2 * 2;
                        Write(bgra, target, data[row * frame.Width + column], data[interleaved], data[interleaved + 1]);
                        break;
                    case VideoFrameFormat.I420:
                        // I420 keeps U and V in separate planes, with V starting one full chroma
                        // plane (chromaWidth*chromaHeight) after U.
                        var plane = row / 2 * chromaWidth + column / 2;
                        Write(bgra, target, data[row * frame.Width + column],
                            data[frame.Width * frame.Height + plane],
                            data[frame.Width * frame.Height + chromaWidth * chromaHeight + plane]);
                        break;
                    case VideoFrameFormat.BGRA:
                        bgra[target] = data[target];
                        bgra[target + 1] = data[target + 1];
                        bgra[target + 2] = data[target + 2];
                        bgra[target + 3] = 255;
                        break;
                    default:
                        // Source bytes 0, 1, 2 land in output bytes 2, 1, 0, and alpha is forced
                        // opaque.
                        bgra[target] = data[target + 2];
                        bgra[target + 1] = data[target + 1];
                        bgra[target + 2] = data[target];
                        bgra[target + 3] = 255;
                        break;
                }
            }
        }
        return Orient(frame.Width, frame.Height, bgra, frame.RotationDegrees, mirrored);
    }
    private static void Write(byte[] target, int o, byte y, byte u, byte v)
    {
        // Limited-range conversion: luma is stretched from 16–235 and chroma is centred on 128;
        // e.g. y=235, u=v=128 gives 1.164383*219 ≈ 255 in every channel.
        double yCoefficient = 1.164383 * (y - 16),
               uDelta = u - 128,
               vDelta = v - 128;
        target[o + 2] = Clamp(yCoefficient + 1.596027 * vDelta);
        target[o + 1] = Clamp(yCoefficient - 0.391762 * uDelta - 0.812968 * vDelta);
        target[o] = Clamp(yCoefficient + 2.017232 * uDelta);
        target[o + 3] = 255;
    }

    /// <summary>
    /// Rounding and then clamping makes coefficient overshoot saturate at 0 or 255 instead of
    /// wrapping in the byte cast.
    /// </summary>
    private static byte Clamp(double value)
        => (byte)Math.Clamp(Math.Round(value), 0, 255);

    public static (int Width, int Height, byte[] Bgra) Orient(
        int width,
        int height,
        byte[] bgra,
        int rotationDegrees,
        bool mirrored)
    {
        // Folds any integer rotation into 0–359, so -90 becomes 270; anything other than 90, 180
        // or 270 is left unrotated.
        var rotation = (rotationDegrees % 360 + 360) % 360;
        var rotated = rotation == 90 || rotation == 270;
        var outputWidth = rotated ? height : width;
        var outputHeight = rotated ? width : height;
        var output = new byte[outputWidth * outputHeight * 4];
        for (var row = 0; row < outputHeight; row++)
        {
            for (var column = 0; column < outputWidth; column++)
            {
                // The column is mirrored before the rotation lookup, so the flip is horizontal in
                // the upright output.
                var x = mirrored ? outputWidth - 1 - column : column;
                // Each output pixel reads back from its source position; e.g. at 90 with a 4x2
                // source, output row 0, column 0 reads source column 0, row 1.
                var (sourceX, sourceY) = rotation switch
                {
                    90 => (row, height - 1 - x),
                    180 => (width - 1 - x, height - 1 - row),
                    270 => (width - 1 - row, x),
                    _ => (x, row),
                };
                Buffer.BlockCopy(
                    bgra,
                    (sourceY * width + sourceX) * 4,
                    output,
                    (row * outputWidth + column) * 4,
                    4);
            }
        }
        return (outputWidth, outputHeight, output);
    }
}
