/*
 * Maps a number to a plural category name for a language, and picks the matching form from a
 * bundle entry, falling back through the other forms it has written.
 */
using Taltenor.Core.Resources;
using System;

namespace Taltenor.Core.Preferences;

/// <summary>The plural categories the bundles' "stringsdict" entries are keyed by.</summary>
public static class PluralRules
{
    public static String Category(String language, Int64 number)
    {
        // Only the magnitude matters, so -3 is treated as 3.
        UInt64 integer = (UInt64)(number < 0 ? -(number + 1) + 1 : number);
        switch (language)
        {
            case "ru":
                UInt64 tens = integer % 10UL;
                UInt64 hundreds = integer % 100UL;
                // tens holds the last digit and hundreds the last two: 21 gives one, 11 gives
                // many, 23 gives few, 13 gives many, 25 gives many.
                if (tens == 1 && hundreds != 11)
                {
                    return "one";
                }


                if ((tens >= 2 && tens <= 4) && (hundreds < 12 || hundreds > 14))
                {
                    return "few";
                }


                return "many";
            case "fr":
                // French counts both 0 and 1 as one; 1000000 and 2000000 give many, and other
                // counts give other.
                if (integer <= 1)
                {
                    return "one";
                }


                return IsMillionMultiple(integer) ? "many" : "other";
            case "es":
            case "it":
                if (integer == 1)
                {
                    return "one";
                }


                return IsMillionMultiple(integer) ? "many" : "other";
            default:
                return integer == 1 ? "one" : "other";
        }
    }


    private static Boolean IsMillionMultiple(UInt64 i)
    {
        return i != 0 && (i % 1000000) == 0;
    }



    /// <summary>Serves the plural the number names, falling through to a form it has written.</summary>
    public static String Choose(Strings.PluralForms forms, String language, Int64 number)
    {
        // An explicit zero form wins for 0 before any category rule, even where the language's
        // rule would say other.
        if ((number == 0) && forms.Zero != null)
        {
            return forms.Zero;
        }


        return forms.Form(Category(language, number)) ?? forms.Other ?? forms.One ?? forms.Few ?? forms.Many ?? forms.Two ?? forms.Zero;
    }
}
