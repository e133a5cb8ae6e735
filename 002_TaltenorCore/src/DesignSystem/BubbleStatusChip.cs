namespace Taltenor.Core.DesignSystem;

/// <summary>
/// The chip behind a reaction or a short prose line, hung above a speaker orb.
///
/// <para>
/// The chip pads its icon by 6 horizontally and 4 vertically on each side.
/// </para>
/// </summary>
public sealed record BubbleStatusChip(
    TaltenorIcon Icon,
    double IconSize,
    TaltenorColor Background,
    TaltenorColor Foreground)
{
    /// <summary>
    /// The icon's layout box once the chip's padding is added on.
    /// </summary>
    public CGSize Size => new(IconSize + 2 * 6, IconSize + 2 * 4);
}
