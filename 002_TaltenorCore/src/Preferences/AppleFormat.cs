/*
 * Substitutes arguments into printf-style templates by scanning left to right, copying plain
 * characters, turning "%%" into "%", and replacing each recognised conversion with the invariant
 * text of its argument. Conversions without an "n$" position take arguments in turn through a
 * counter that positional ones leave untouched, so "%2$@ %@" renders arguments[1] then
 * arguments[0]. Unrecognised sequences and out-of-range positions stay in the output as written.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Globalization;

namespace Taltenor.Core.Preferences;

/// <summary>The argument substitution the bundles are written for.</summary>
public static class AppleFormat
{
    private static readonly String[] Specifiers = { "lld", "llu", "ld", "lu", "@", "d", "i", "u" };

    public static String Format(String template, IReadOnlyList<Object> arguments)
    {
        // Most templates hold no conversion, and a first pass keeps them from copying.
        if (!template.Contains('%'))
        {
            return template;
        }


        StringBuilder output = new(template.Length + 16);
        int sequentialIndex = 0;
        int i = 0;
        while (i < template.Length)
        {
            char character = template[i];
            if (character != '%')
            {
                output.Append(character);
                i += 1;
                continue;
            }


            // "%%" is the literal sign of the percent.
            if (i + 1 < template.Length && template[i + 1] == '%')
            {
                output.Append('%');
                i += 2;
                continue;
            }


            int specifierStart = i;
            int cursor = i + 1;
            // "%2$@" names the position outright instead of taking the next in turn.
            int? explicitIndex = null;
            int digitsStart = cursor;
            int digits = digitsStart;
            while ((digits < template.Length) && char.IsAsciiDigit(template[digits]))
            {
                digits += 1;
            }


            // Digits count as a position only when a "$" follows them; in "%5d" they are left
            // alone, ReadSpecifier then fails on "5d", and the "%" is copied as plain text.
            if ((digits > digitsStart) && ((digits < template.Length) && template[digits] == '$'))
            {
                explicitIndex = int.Parse(template.AsSpan(digitsStart, (digits - digitsStart)), NumberStyles.None, CultureInfo.InvariantCulture);
                cursor = digits + 1;
            }


            // Longest first, so "%lld" is never taken for "%ld".
            String conversion = ReadSpecifier(template, cursor);
            if (conversion == null)
            {
                output.Append(character);
                i += 1;
                continue;
            }


            int index;
            if (explicitIndex.HasValue)
            {
                // Positions are one-based, so "%1$@" reads arguments[0], while "%0$@" gives -1,
                // which the range check below leaves as written.
                index = explicitIndex.GetValueOrDefault() - 1;
            }
            else
            {
                int unnamed = sequentialIndex;
                sequentialIndex = unnamed + 1;
                index = unnamed;
            }


            String specifier = template.Substring(specifierStart, ((cursor + conversion.Length) - specifierStart));
            // A missing argument keeps the whole specifier, position included, so with two
            // arguments "%3$@" stays "%3$@" in the result.
            if ((index < 0) || (index >= arguments.Count))
            {
                output.Append(specifier);
            }
            else
            {
                output.Append(Text(arguments[index]));
            }


            // Scanning resumes after the conversion letters, past the "%", any position and the
            // specifier.
            i = cursor + conversion.Length;
        }


        return output.ToString();
    }


    /// <summary>
    /// Returns the first entry of Specifiers that matches at the given offset, or null; the order
    /// of that array decides which of two overlapping specifiers wins.
    /// </summary>
    private static String ReadSpecifier(String template, int at)
    {
        foreach (String specifier in Specifiers)
        {
            if (String.CompareOrdinal(template, at, specifier, 0, specifier.Length) == 0)
            {
                return specifier;
            }
        }


        return null;
    }


    /// <summary>Renders one argument as invariant text.</summary>
    private static String Text(Object argument)
    {
        return argument switch
            {
                String text => text,
                Int64 wide => wide.ToString(CultureInfo.InvariantCulture),
                Int32 narrow => narrow.ToString(CultureInfo.InvariantCulture),
                IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
                _ => argument.ToString() ?? String.Empty,
            };
    }


}
