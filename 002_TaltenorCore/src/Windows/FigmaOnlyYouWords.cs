#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// Splits the Figma "not connected" sentence into its pieces and words.
/// Ports <c>FigmaOnlyYouWords</c>.
/// </summary>
public static class FigmaOnlyYouWords
{
    /// <summary>
    /// An invisible separator passed in place of the settings link, so the
    /// translated sentence can be cut where the link goes.
    /// </summary>
    public const string Slot = "\u2063";

    /// <summary>The disconnected sentence cut around the settings link.</summary>
    /// <remarks>
    /// Only the text before and right after the first slot is kept.
    /// </remarks>
    public static (string Before, string Link, string After) NotConnected(Localization l)
    {
        // If the translation lacks the slot, Split yields one piece and After is "". Pieces past
        // the second are dropped.
        var parts = l.Format("chat.figma.notConnected", Slot).Split(Slot);
        return (parts[0], l["chat.figma.settingsLink"], parts.Length > 1 ? parts[1] : "");
    }

    /// <summary>
    /// The sentence broken into words, each keeping the space that followed
    /// it.
    /// </summary>
    /// <remarks>
    /// Keeping the space with its word means the wrap places each pair as one
    /// unit. The last word has no trailing space.
    /// </remarks>
    public static IReadOnlyList<string> Words(string text)
    {
        // An empty text gives an empty list.
        var words = new List<string>();
        var current = new StringBuilder();
        foreach (var ch in text)
        {
            current.Append(ch);
            // A run of spaces gives separate one-space entries: "a  b" becomes ["a ", " ", "b"].
            if (ch == ' ')
            {
                words.Add(current.ToString());
                current.Clear();
            }
        }
        // This flushes the final word, which had no space after it. Text ending in a space leaves
        // nothing here.
        if (current.Length > 0)
            words.Add(current.ToString());
        return words;
    }
}
