using System.Globalization;
using System.Text;

namespace Taltenor.Core.Windows;

/// <summary>
/// The name a downloaded invitation is saved under, shared by every shell.
/// </summary>
public static class MeetingIcs
{
    /// <summary>
    /// Folds the name, keeps lower-case ASCII letters and digits, joins
    /// the runs between them with single hyphens and caps the result at
    /// sixty characters.
    /// </summary>
    /// <returns>The filename, ending in <c>.ics</c>; "meeting" when nothing is left.</returns>
    public static string Filename(string name)
    {
        StringBuilder cleaned = new();
        bool dashPending = false;
        foreach (Rune rune in Fold(name).EnumerateRunes())
        {
            // Only lower-case ASCII letters and digits are kept, after folding.
            bool keep = rune.Value is >= 'a' and <= 'z' or >= '0' and <= '9';
            if (keep)
            {
                cleaned.Append((char)rune.Value);
                dashPending = false;
            }
            else if (!dashPending && cleaned.Length > 0)
            {
                // Separators before the first kept character are dropped, and each later run
                // becomes a single hyphen.
                cleaned.Append('-');
                dashPending = true;
            }
        }
        string trimmed = cleaned.ToString().TrimEnd('-');
        if (trimmed.Length > 60) trimmed = trimmed[..60];
        // The 60-character cut can end on a hyphen, so the name is trimmed again. For example,
        // "Café Crème!" becomes "cafe-creme.ics".
        trimmed = trimmed.TrimEnd('-');
        return (trimmed.Length == 0 ? "meeting" : trimmed) + ".ics";
    }

    // Decomposes and drops combining marks, spells out ß, long s and the
    // Latin ligatures, then lower-cases.
    private static string Fold(string name)
    {
        // FormD splits accented letters into a base letter and combining marks, so the marks can
        // be filtered out.
        string decomposed = name.Normalize(NormalizationForm.FormD);
        return decomposed
            .Where(character => CharUnicodeInfo.GetUnicodeCategory(character)
                != UnicodeCategory.NonSpacingMark)
            .Select(character => character switch
            {
                'ß' or 'ẞ' => "ss", 'ſ' => "s", 'ﬀ' => "ff",
                'ﬁ' => "fi", 'ﬂ' => "fl", 'ﬃ' => "ffi",
                'ﬄ' => "ffl", 'ﬅ' or 'ﬆ' => "st", 'ŉ' => "ʼn",
                _ => character.ToString(),
            })
            .Aggregate(new StringBuilder(decomposed.Length),
                (builder, fragment) => builder.Append(fragment),
                builder => builder.ToString().ToLowerInvariant());
    }
}
