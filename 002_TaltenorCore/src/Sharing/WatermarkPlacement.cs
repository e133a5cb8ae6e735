namespace Taltenor.Core.Sharing;

/// <summary>
/// A watermark position in <b>normalized</b> (0–1) coordinates, so the same
/// placement reads correctly on every platform.
/// </summary>
public readonly record struct WatermarkPlacement(double X, double Y, double Width, double Height)
{
    /// <summary>
    /// True when the placement has no area, including when a size is not a number.
    /// </summary>
    public bool IsEmpty => !(Width > 0) || !(Height > 0);
}
