/*
 * Holds the colour matrices that stand in for the Mac materials. Each row maps red, green and
 * blue, plus an offset, to one output channel. MacMaterial applies a matrix to a 0 to 255 colour
 * or repacks it into the 20-float layout of the Direct2D colour-matrix effect. MacMaterials
 * defines the measured presets. It derives BareLightMatrix by taking a 0.78-opacity fill back out
 * of GlassPillLight, and LightUnder composites a chosen fill and opacity over that bare matrix
 * again.
 */
using System.Globalization;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Matrix holds 12 values, three rows of four: red, green and blue coefficients, then an offset
/// that Apply scales by 255.
/// </summary>
public sealed record MacMaterial(
    string Name,
    string Sources,
    double[] Matrix,
    double MeanError,
    double WorstError,
    double VideoWorstError)
{
    public const double BlurSigma = 58.5;

    public (double, double, double) Apply(double red, double green, double blue)
    {
        // For ChatFrost on white (255, 255, 255), red is (0.13992 - 0.03453 - 0.00230 + 0.06746) *
        // 255 ≈ 43.5. Each result is clamped to 0 to 255.
        double Channel(int row) =>
            Math.Clamp(
                Matrix[row * 4] * red + Matrix[row * 4 + 1] * green + Matrix[row * 4 + 2] * blue
                + Matrix[row * 4 + 3] * 255,
                0,
                255);
        return (Channel(0), Channel(1), Channel(2));
    }

    public float[] Direct2DMatrix()
    {
        // The 5x4 layout stores input channels as rows and output channels as columns, so each row
        // of Matrix becomes a column. Offsets go in the fifth row, indices 16 to 18, unscaled
        // because Direct2D works in 0 to 1.
        var match = new float[20];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
                match[column * 4 + row] = (float)Matrix[row * 4 + column];
            match[16 + row] = (float)Matrix[row * 4 + 3];
        }
        // Input alpha passes straight to output alpha, with no alpha offset.
        match[15] = 1;

        return match;
    }
}

public static class MacMaterials
{
    public static readonly MacMaterial ChatFrost = new(
        "chat-frost",
        "Windows/ChatSheet.swift ChatSheetFrost; Windows/FloatingQuickField.swift",
        [
            0.13992,
            -0.03453,
            -0.00230,
            0.06746,
            -0.00647,
            0.11326,
            -0.00143,
            0.07013,
            -0.00963,
            -0.03160,
            0.14351,
            0.09326,
        ],
        2.19,
        5.63,
        3.18);

    public static readonly MacMaterial GlassPillLight = new(
        "glass-pill-light",
        "DesignSystem/GlassControls.swift GlassPill (the dock pills, in call and floating); Windows/KnockCard.swift (the same fill)",
        [
            0.16897,
            -0.03627,
            -0.00268,
            0.11769,
            -0.00595,
            0.14601,
            -0.00413,
            0.11735,
            -0.01114,
            -0.03959,
            0.17494,
            0.13477,
        ],
        3.11,
        9.04,
        4.60);

    public static readonly MacMaterial GlassPillDark = new(
        "glass-pill-dark",
        "DesignSystem/GlassControls.swift GlassPill",
        [
            0.17392,
            -0.04267,
            -0.00245,
            0.05666,
            -0.00946,
            0.14123,
            -0.00309,
            0.05637,
            -0.01125,
            -0.04183,
            0.17778,
            0.07924,
        ],
        2.30,
        6.33,
        2.52);

    public static readonly MacMaterial GlassPopoverLight = new(
        "glass-popover-light",
        "DesignSystem/GlassControls.swift GlassPopover",
        [
            0.05980,
            -0.01300,
            -0.00029,
            0.07423,
            0.00016,
            0.05176,
            -0.00252,
            0.07466,
            -0.00363,
            -0.01194,
            0.05964,
            0.09528,
        ],
        1.22,
        3.87,
        2.27);

    public static readonly MacMaterial EventsTrayLight = new(
        "events-tray-light",
        "Windows/Events/EventsTray.swift",
        [
            0.10638,
            -0.02188,
            -0.00189,
            0.09210,
            -0.00297,
            0.09216,
            -0.00278,
            0.09320,
            -0.00680,
            -0.02400,
            0.10900,
            0.11169,
        ],
        2.13,
        6.57,
        2.99);

    public static readonly MacMaterial NoticeLight = new(
        "notice-light",
        "DesignSystem/NoticeBanner.swift; DesignSystem/ReconnectingBanner.swift",
        [
            0.03883,
            -0.00877,
            -0.00053,
            0.10507,
            -0.00003,
            0.03104,
            -0.00085,
            0.11456,
            -0.00177,
            -0.00685,
            0.03872,
            0.13974,
        ],
        0.97,
        2.41,
        1.36);

    public static readonly MacMaterial ShareStageLight = new(
        "share-stage-light",
        "Windows/ScreenShareStage.swift; Windows/ShareScreenshotButton.swift",
        [
            0.23599,
            -0.05112,
            -0.00393,
            0.17098,
            -0.00708,
            0.19820,
            -0.00561,
            0.17700,
            -0.01422,
            -0.05297,
            0.23473,
            0.19815,
        ],
        4.20,
        12.43,
        7.35);

    public static readonly MacMaterial DropOverlay = new(
        "drop-overlay",
        "DesignSystem/FileDropOverlay.swift",
        [
            0.15887,
            -0.03842,
            -0.00222,
            0.06527,
            -0.00787,
            0.12631,
            -0.00276,
            0.07025,
            -0.01070,
            -0.03779,
            0.15934,
            0.08901,
        ],
        2.45,
        5.67,
        3.01);

    /// <summary>
    /// Lists only the eight measured presets. Materials built by LightUnder are not included.
    /// </summary>
    public static IReadOnlyList<MacMaterial> All { get; } =
        [
            ChatFrost,
            GlassPillLight,
            GlassPillDark,
            GlassPopoverLight,
            EventsTrayLight,
            NoticeLight,
            ShareStageLight,
            DropOverlay,
        ];

    /// <summary>
    /// Static initializers run in text order, so this must stay below GlassPillLight, or it would
    /// read a null Matrix.
    /// </summary>
    public static double[] BareLightMatrix { get; } = Bare(
        GlassPillLight.Matrix,
        Web.RoomCard.DarkValue,
        opacity: 0.78);

    /// <summary>
    /// Undoes an over-composite at this opacity: measured = (1 - opacity) * bare, plus opacity *
    /// fill in the offset. At 0.78 the first coefficient becomes 0.16897 / 0.22 ≈ 0.768. An opacity
    /// of 1 would divide by zero.
    /// </summary>
    private static double[] Bare(double[] measured, TaltenorColor surface, double opacity)
    {
        double[] fill = [surface.Red, surface.Green, surface.Blue];
        var bare = new double[12];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
                bare[row * 4 + column] = measured[row * 4 + column] / (1 - opacity);
            bare[row * 4 + 3] = (measured[row * 4 + 3] - opacity * fill[row]) / (1 - opacity);
        }
        return bare;
    }

    public static MacMaterial GlassPill(bool systemIsDark) => systemIsDark ? GlassPillDark : GlassPillLight;

    /// <summary>Solid content drawn under glass, derived rather than measured.</summary>
    public static MacMaterial LightUnder(TaltenorColor fill, double opacity)
    {
        // Reverses Bare with the given fill's light value. An opacity of 0 returns BareLightMatrix
        // unchanged, and 1 gives zero coefficients with the fill as the offset.
        var bare = fill.LightValue;
        double[] fillOver = [bare.Red, bare.Green, bare.Blue];
        var derived = new double[12];
        for (var row = 0; row < 3; row++)
        {
            for (var column = 0; column < 3; column++)
                derived[row * 4 + column] = (1 - opacity) * BareLightMatrix[row * 4 + column];
            derived[row * 4 + 3] = (1 - opacity) * BareLightMatrix[row * 4 + 3] + opacity * fillOver[row];
        }
        return new MacMaterial(
            string.Create(CultureInfo.InvariantCulture, $"light-under-{bare.Hex}-{opacity}"),
            "derived from glass-pill-light (95265adf's light surfaces)",
            derived,
            double.NaN,
            double.NaN,
            double.NaN);
    }
}
