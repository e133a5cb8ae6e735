/*
 * Holds a badge's text, colors, shape flag and spoken label; Pill and Ultra build preset badges,
 * and every sizing property is derived from IsCapsule alone.
 */
namespace Taltenor.Core.DesignSystem
{
    public sealed record TaltenorMenuBadge(
        string Text,
        TaltenorColor Foreground,
        TaltenorColor Background,
        bool IsCapsule,
        string AccessibilityLabel)
    {
        public static TaltenorMenuBadge Pill(string text) => new(text, Tokens.Colors.White, Tokens.Colors.Indigo, true, text);

        public static TaltenorMenuBadge Ultra(string accessibilityLabel) =>
            new("Ultra", Tokens.Colors.Ivory, Tokens.Colors.Burgundy, false, accessibilityLabel);

        public double Height => IsCapsule ? 20 : 18;
        public double FontSize => IsCapsule ? 10 : 11;
        public double PaddingX => IsCapsule ? 9 : 7;
        /// <summary>
        /// A capsule's radius is half its height, 20 / 2 = 10, so both ends become full
        /// semicircles.
        /// </summary>
        public double CornerRadius => IsCapsule ? Height / 2 : 6;
    }
}
