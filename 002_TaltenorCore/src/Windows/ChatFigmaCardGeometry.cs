using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Windows;

/// <summary>
/// The picture frame's size for a width and a natural image, shared by the cells and every
/// fitting-size query.
/// </summary>
public static class FigmaCardGeometry
{
    public const double Border = 1;
    public const double MaxHeight = 500;
    public const double MinSide = 48; // the card must fit its own text

    /// <summary>The card's width: the image's own when it is known, capped by the column,
    /// capped again so a portrait frame never grows past the height ceiling.</summary>
    public static double Width(ChatImageSize image, bool cut, double available)
    {
        // A cut image or one with an unknown side has no usable aspect, so the card takes the
        // whole column.
        if (cut || image.Width <= 0 || image.Height <= 0) return available;
        var aspect = (double)image.Width / image.Height;
        var desired = Math.Min(Math.Min(available, image.Width + 2 * Border),
            MaxHeight * aspect + 2 * Border);
        return Math.Max(MinSide, desired);
    }

    /// <summary>The picture's height at a given card width; unknown shapes get the ceiling
    /// so the row keeps a placeholder to load into.</summary>
    public static double PictureHeight(ChatImageSize image, bool cut, double width)
    {
        if (cut || image.Width <= 0 || image.Height <= 0) return MaxHeight;
        var aspect = (double)image.Width / image.Height;
        // Borders come off before dividing. Example: width 202 at aspect 0.4 gives 200 / 0.4 =
        // 500.
        return Math.Min(MaxHeight, (width - 2 * Border) / aspect);
    }
}
