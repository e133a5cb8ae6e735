/*
 * Maps avatar sizes and statuses to design values and builds text monograms. Each size switch
 * sends any value outside the four named ones to its largest entry, and any status other than
 * Online, Offline or Speaking gets the danger colour. Monogram trims tabs and space separators,
 * keeps the first text elements of the whole string rather than word initials, and uppercases
 * them.
 */
using System;
using System.Text;

namespace Taltenor.Core.DesignSystem
{
    public static class WebAvatarMetrics
    {
        public static double Diameter(this WebAvatarSize size)
        {
            return size switch
            {
                WebAvatarSize.Xs => 24,
                WebAvatarSize.Sm => 32,
                WebAvatarSize.Md => 40,
                WebAvatarSize.Lg => 56,
                _ => 80,
            };
        }

        public static double FontSize(this WebAvatarSize size)
        {
            return size switch
            {
                WebAvatarSize.Xs => 10,
                WebAvatarSize.Sm => 12,
                WebAvatarSize.Md => 14,
                WebAvatarSize.Lg => 16,
                _ => 18,
            };
        }

        public static double DotDiameter(this WebAvatarSize size)
        {
            return size switch
            {
                WebAvatarSize.Xs => 6,
                WebAvatarSize.Sm => 8,
                WebAvatarSize.Md => 10,
                WebAvatarSize.Lg => 12,
                _ => 14,
            };
        }

        public static TaltenorColor Colour(this WebAvatarStatus status)
        {
            return status switch
            {
                WebAvatarStatus.Online => Tokens.Colors.Success,
                WebAvatarStatus.Offline => Tokens.Colors.Text.Disabled,
                WebAvatarStatus.Speaking => Tokens.Colors.Accent,
                _ => Tokens.Colors.Danger,
            };
        }

        /// <summary>
        /// Example: "  anna maria" gives "AN"; "ßa" gives "SSA", because invariant uppercasing
        /// keeps ß and the replace expands it, so the result can be longer than maxInitials
        /// characters.
        /// </summary>
        public static string Monogram(string name, int maxInitials = 2)
        {
            string trimmed = TrimWhitespaces(name ?? "");
            if (maxInitials <= 0 || trimmed.Length == 0)
            {
                return "";
            }
            return Upper(FirstGraphemes(trimmed, maxInitials));
        }

        /// <summary>
        /// Walks StringInfo text elements, so a combining sequence or surrogate pair counts as one;
        /// a count of zero or less gives "", and a shorter text is returned whole.
        /// </summary>
        public static string FirstGraphemes(string text, int count)
        {
            var builder = new StringBuilder();
            var walker = System.Globalization.StringInfo.GetTextElementEnumerator(text);
            for (int index = 0; index < count && walker.MoveNext(); index++)
            {
                builder.Append(walker.GetTextElement());
            }
            return builder.ToString();
        }

        private static string Upper(string text)
        {
            return text.ToUpperInvariant().Replace("ß", "SS", StringComparison.Ordinal);
        }

        /// <summary>
        /// Only tab and SpaceSeparator characters are trimmed; line breaks and other control
        /// characters stay.
        /// </summary>
        private static string TrimWhitespaces(string text)
        {
            static bool IsWhitespace(char value)
            {
                return value == '\t'
                       || System.Globalization.CharUnicodeInfo.GetUnicodeCategory(value)
                       == System.Globalization.UnicodeCategory.SpaceSeparator;
            }

            int start = 0;
            int end = text.Length;
            while (start < end && IsWhitespace(text[start]))
            {
                start++;
            }
            while (end > start && IsWhitespace(text[end - 1]))
            {
                end--;
            }
            return text.Substring(start, end - start);
        }
    }
}
