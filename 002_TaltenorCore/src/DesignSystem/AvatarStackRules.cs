using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Taltenor.Core.DesignSystem;

/// <summary>The avatar stack's reading rules — what it shows, and on what kind of surface.</summary>
public static class AvatarStackRules
{
    /// <summary>Operational cap: six faces at most. Anything beyond collapses into the sixth as "+N".</summary>
    public const int Maximum = 6;

    /// <summary>This many names are read out before the rest are counted.</summary>
    public const int Names = 10;

    /// <summary>At and beyond this count the stack is the wide form, not the compact form.</summary>
    public const int WideFrom = 10;

    /// <summary>How much each face after the first slides under the one before it, in points.</summary>
    public const double Overlap = 4.0;

    /// <summary>Each face's ring — the edge between the faces that lets the stack read as a stack.</summary>
    public const double Ring = 2.0;

    /// <summary>The faces the stack draws of <paramref name="count"/> people, with the cap applied.</summary>
    public static int VisibleCount(int count, int maximum = AvatarStackRules.Maximum) =>
        count > maximum ? Math.Max(0, maximum - 1) : count;

    /// <summary>The names a stack reads — its accessibility value.</summary>
    public static string JoinNames(IReadOnlyList<string> names, Func<int, string> more)
    {
        // Take passes a list of ten or fewer names through whole.
        var shown = names.Take(Names).ToList();
        // Never negative, since shown is a prefix of names. For example, 13 names give 10 shown
        // and 3 hidden.
        var hidden = names.Count - shown.Count;
        var listed = string.Join(", ", shown);
        // The more callback runs only when names beyond the first ten remain. An empty list reads
        // as "".
        return hidden <= 0 ? listed : listed + " " + more(hidden);
    }

    /// <summary>One person's initial — the first character of their name, capitalized once, whole.</summary>
    public static string Initial(string name)
    {
        // Trimmed so leading whitespace never becomes the initial. A blank or all-space name
        // yields "".
        var trimmed = name.Trim();
        // GetNextTextElement takes a whole text element, so a base letter with its combining marks
        // is capitalized as one unit. For example, "  ana" gives "A".
        return trimmed.Length == 0
            ? ""
            : StringInfo.GetNextTextElement(trimmed).ToUpperInvariant();
    }
}
