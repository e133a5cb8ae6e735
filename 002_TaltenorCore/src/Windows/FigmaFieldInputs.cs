using System.Globalization;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Windows;

/// <summary>
/// What an edit to the popover's field means, so the field's rule for turning it into a
/// chip-or-not decision is one value and unit-tested; the window only reports the edit it
/// received.
/// </summary>
public static class FigmaFieldInputs
{
    /// <summary>One added character or fewer is typing; more is a paste, with or without Figma links.</summary>
    public static FigmaFieldInput Change(string previous, string next)
    {
        // Only the net change in length counts. Deleting, or pasting over a selection so the text
        // gets shorter or grows by one, reads as typing.
        var added = CharacterCount(next) - CharacterCount(previous);
        if (added <= 1) return FigmaFieldInput.Typed;
        // Links are searched in the whole new text, not only the added part.
        return FigmaLinks.Find(next).Count > 0 ? FigmaFieldInput.PastedLinks : FigmaFieldInput.PastedOther;
    }

    /// <summary>Grapheme clusters, the way the user counts characters.</summary>
    private static int CharacterCount(string text) => new StringInfo(text).LengthInTextElements;
}
