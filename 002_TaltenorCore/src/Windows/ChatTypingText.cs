using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>
/// Who is writing, spoken out, for every platform's chat. Only the
/// wording per count lives in the platform string files.
/// </summary>
public static class ChatTypingText
{
    /// <summary>
    /// Names are sorted ordinally first, so the same set of people reads
    /// the same everywhere. Empty when no one is typing; up to three
    /// names are spelled out, beyond that two names and a count.
    /// </summary>
    public static string Text(IEnumerable<string> typingNames, Localization l)
    {
        // Duplicate names are kept and counted.
        List<string> names = [.. typingNames.Order(StringComparer.Ordinal)];
        // From four names on, two are named and the rest counted: five typists give the first two
        // names and a count of 3.
        return names.Count switch
        {
            0 => "",
            1 => l.Format("chat.typingOne", names[0]),
            2 => l.Format("chat.typingTwo", names[0], names[1]),
            3 => l.Format("chat.typingThree", names[0], names[1], names[2]),
            _ => l.FormatCount("chat.typingMany", names.Count - 2, names[0], names[1]),
        };
    }
}
