namespace Taltenor.Core.App;
using System;

/// Recovers a translucent window's alpha from two captures of it, one composed over black and one over white.
public static class SnapshotMatte
{
    /// Whether the two-capture division is required: a background that is not fully opaque, or a translucent background or view.
    public static bool NeedsMatte(byte? backgroundAlpha, double backgroundOpacity, double viewOpacity)
    {
        // A missing background alpha counts as zero, so an unknown background always takes the
        // two-capture path.
        return (backgroundAlpha ?? 0) != 255 || backgroundOpacity < 1 || viewOpacity < 1;
    }

    /// The function of one pixel from two of its captures: over black (the cast) and over white (= cast + (1−alpha)).
    public static byte[] Unmatte(byte[] overBlack, byte[] overWhite)
    {
        if (overBlack.Length != overWhite.Length)
            throw new ArgumentException("the two captures differ in size", nameof(overWhite));
        var shape = new byte[overBlack.Length];
        // Each pixel is four bytes: three colour channels first, then alpha.
        for (var p = 0; p < overBlack.Length; p += 4)
        {
            // How much of the white shows through, averaged over the three colour channels, gives the transparency.
            var cast = 0;
            // A channel that is darker over white than over black adds nothing rather than
            // lowering the sum. For example, a difference of 51 on each channel sums to 153 and
            // averages 51, which gives alpha 204.
            for (var c = 0; c < 3; c++) cast += Math.Max(0, overWhite[p + c] - overBlack[p + c]);
            var a = (byte)Math.Clamp(255 - (int)Math.Round(cast / 3d), 0, 255);
            for (var c = 0; c < 3; c++)
                // The black capture is the premultiplied colour; it may not exceed the alpha.
                shape[p + c] = Math.Min(overBlack[p + c], a);
            shape[p + 3] = a;
        }
        return shape;
    }
}
