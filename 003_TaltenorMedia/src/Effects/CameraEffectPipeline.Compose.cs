namespace Taltenor.Media.Effects;

using System;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Effects;
using Taltenor.Media.Rendering;
using Taltenor.Media.Screen;

internal sealed partial class CameraEffectPipeline
{
    /// <summary>The blur reaches this many deviations either side of a pixel.</summary>
    private const double BlurReach = 3;

    /// <summary>Writes a whole subresource from memory, rows <paramref name="rowPitch"/> bytes apart.</summary>
    private unsafe void UpdateSubresource(IntPtr resource, byte* data, uint rowPitch) => _d3d.UpdateSubresource(resource, data, rowPitch);

    /// <summary>
    /// The decoded frame (see <see cref="Decode"/>) to the picture the others see: the backdrop (the frame blurred, or a picture)
    /// behind the person where <paramref name="mask"/> is given, then sepia and the grade, read back as NV12.
    /// </summary>
    public unsafe VideoFrame Compose(bool blur, WatermarkImage? picture, ReadOnlySpan<float> mask, RenderedGrade grade, long timestampUs)
    {
        var (w, h) = _surface;
        IntPtr backdrop = 0;
        bool isPicture = false;
        (double Width, double Height, double X, double Y) fill = (1, 1, 0, 0);
        // The blur wins when both blur and a picture are asked for. With an empty mask there is no
        // backdrop at all, and the frame is only toned and graded.
        if (!mask.IsEmpty && blur)
        {
            double deviation = CameraBackgroundMaths.BlurDeviation(w);
            // The kernel reaches three deviations either side. A deviation of 4 gives a radius of
            // 12, so each pass takes 25 taps.
            float radius = (float)Math.Ceiling(BlurReach * deviation);
            // The blur is separable: across here, then down. WriteParams zeroes the buffer first,
            // so the step is (1/w, 0) here and (0, 1/h) in the second pass.
            WriteParams(p => { p[0] = 1f / w; p[2] = (float)deviation; p[3] = radius; });
            Pass(_blur, _blurA.Target, w, h, [_linear.View]);
            WriteParams(p => { p[1] = 1f / h; p[2] = (float)deviation; p[3] = radius; });
            Pass(_blur, _blurB.Target, w, h, [_blurA.View]);
            backdrop = _blurB.View;
        }
        else if (!mask.IsEmpty && picture is not null)
        {
            EnsurePicture(picture);
            fill = CameraBackgroundMaths.AspectFill(w, h, _pictureSize.w, _pictureSize.h);
            backdrop = _picture.View;
            isPicture = true;
        }
        // The mask is uploaded, and bound below, only when a backdrop is drawn.
        if (backdrop != 0) UploadMask(mask);

        WriteParams(p =>
        {
            p[4] = backdrop != 0 ? 1 : 0;
            p[5] = (float)grade.Sepia;
            p[6] = isPicture ? 1 : 0;
            p[8] = (float)fill.Width; p[9] = (float)fill.Height; p[10] = (float)fill.X; p[11] = (float)fill.Y;
            var m = grade.Matrix;
            ReadOnlySpan<double> rows = [m.R0, m.R1, m.R2, m.R3, m.G0, m.G1, m.G2, m.G3, m.B0, m.B1, m.B2, m.B3];
            for (int i = 0; i < rows.Length; i++) p[12 + i] = (float)rows[i];
            // The constant buffer holds 33 curve points; any further points are dropped.
            for (int i = 0; i < CameraGradeMaths.SepiaCurve.Count && i < 33; i++)
            {
                var (r, g, b) = CameraGradeMaths.SepiaCurve[i];
                // Each point fills one float4 starting at float 24. Its fourth float stays 0.
                p[24 + 4 * i] = r; p[25 + 4 * i] = g; p[26 + 4 * i] = b;
            }
        });
        Pass(_compose, _composed.Target, w, h, [_linear.View, backdrop, backdrop != 0 ? _mask.View : 0]);
        Pass(_luma, _y.Target, w, h, [_composed.View]);
        Pass(_chroma, _uv.Target, w / 2, h / 2, [_composed.View]);
        _d3d.CopyResource(_stagingY, _y.Resource);
        _d3d.CopyResource(_stagingUV, _uv.Resource);

        int slot = _next;
        // Three buffers rotate, so a returned frame's bytes are overwritten three Compose calls
        // later.
        _next = (_next + 1) % _buffers.Length;
        byte[] buffer = _buffers[slot];
        // NV12 is the full-size luma plus half as much CbCr: 640×480 needs 460800 bytes.
        if (buffer.Length != w * h * 3 / 2) buffer = _buffers[slot] = new byte[w * h * 3 / 2];
        fixed (byte* planes = buffer)
        {
            ReadPlane(_stagingY, planes, w, h);
            ReadPlane(_stagingUV, planes + w * h, w, h / 2); // the interleaved CbCr rows are as wide as the luma's
        }
        return new VideoFrame(w, h, VideoFrameFormat.NV12, buffer, timestampUs, 0);
    }
}
