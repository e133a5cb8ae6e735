using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Foundation;
using Color = Windows.UI.Color;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// A box shadow as a bitmap: a rounded rectangle of the shadow's colour, offset and blurred as CSS blurs
/// (a Gaussian with half the blur radius as its deviation), with room around it for the falloff.
/// </summary>
public static class BoxShadow
{
    /// <summary>
    /// The shadow of a <paramref name="width"/> × <paramref name="height"/> box, in pixels at
    /// <paramref name="scale"/>; <paramref name="origin"/> is where its top left goes relative to the box, in DIPs.
    /// </summary>
    public static WriteableBitmap Render(double width, double height, double cornerRadius, double offsetY, double blur,
        Color rgba, double scale, out Point origin)
    {
        // The CSS blur radius is twice the deviation, here converted to pixels; e.g. blur 8 at
        // scale 1.5 gives sigma 6 and a pad of 19.
        double sigma = blur / 2 * scale;
        int pad = (int)Math.Ceiling(3 * sigma) + 1;
        int w = (int)Math.Ceiling(width * scale) + pad * 2;
        int h = (int)Math.Ceiling(height * scale) + pad * 2;
        var alpha = new float[w * h];
        // The radius is clamped to half the shorter side, so opposite corners never overlap.
        double radius = Math.Min(cornerRadius * scale, Math.Min(width, height) * scale / 2);
        double left = pad, top = pad, right = w - pad, bottom = h - pad;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                // Pixel centres are tested, so the shape is hard-edged until the blur softens it.
                double px = x + 0.5, py = y + 0.5;
                if (px < left || px > right || py < top || py > bottom) continue;
                // dx and dy are zero along the straight edges and grow only inside a corner's
                // square, so only corners are rounded.
                double dx = Math.Max(0, Math.Max(left + radius - px, px - (right - radius)));
                double dy = Math.Max(0, Math.Max(top + radius - py, py - (bottom - radius)));
                if (dx * dx + dy * dy <= radius * radius) alpha[y * w + x] = 1;
            }
        }
        if (sigma > 0) Blur(alpha, w, h, sigma);

        var pixels = new byte[w * h * 4];
        for (int i = 0; i < alpha.Length; i++)
        {
            // Premultiplied BGRA, the byte order the bitmap's pixel buffer takes.
            double a = alpha[i] * rgba.A / 255.0;
            pixels[i * 4] = (byte)Math.Round(rgba.B * a);
            pixels[i * 4 + 1] = (byte)Math.Round(rgba.G * a);
            pixels[i * 4 + 2] = (byte)Math.Round(rgba.R * a);
            pixels[i * 4 + 3] = (byte)Math.Round(255 * a);
        }
        var bitmap = new WriteableBitmap(w, h);
        using (var stream = bitmap.PixelBuffer.AsStream()) stream.Write(pixels, 0, pixels.Length);
        bitmap.Invalidate();
        // The pad is undone in DIPs; only a vertical offset is applied.
        origin = new Point(-pad / scale, -pad / scale + offsetY);
        return bitmap;
    }

    /// <summary>A separable Gaussian blur of the alpha plane, in place.</summary>
    private static void Blur(float[] plane, int w, int h, double sigma)
    {
        // The kernel reaches three sigma each side and sums to 1; samples past the plane's edges
        // are dropped, which the pad keeps away from the shape.
        int reach = (int)Math.Ceiling(3 * sigma);
        var kernel = new float[reach * 2 + 1];
        double sum = 0;
        for (int i = -reach; i <= reach; i++) sum += kernel[i + reach] = (float)Math.Exp(-(i * i) / (2 * sigma * sigma));
        for (int i = 0; i < kernel.Length; i++) kernel[i] /= (float)sum;
        // One scratch line serves both passes; each row or column is finished before it is written
        // back, so a pass never reads its own output.
        var line = new float[Math.Max(w, h)];
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                float v = 0;
                for (int k = -reach; k <= reach; k++) { int s = x + k; if (s >= 0 && s < w) v += plane[y * w + s] * kernel[k + reach]; }
                line[x] = v;
            }
            Array.Copy(line, 0, plane, y * w, w);
        }
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++)
            {
                float v = 0;
                for (int k = -reach; k <= reach; k++) { int s = y + k; if (s >= 0 && s < h) v += plane[s * w + x] * kernel[k + reach]; }
                line[y] = v;
            }
            for (int y = 0; y < h; y++) plane[y * w + x] = line[y];
        }
    }
}
