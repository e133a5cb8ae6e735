namespace Taltenor.Core.Windows;

/// <summary>
/// Rules for the chat message being written: when it can be sent, how a line break goes in,
/// and how its body goes over the wire.
/// </summary>
public static class ChatDraft
{
    /// <summary>
    /// True if the draft can become a message: something left after trimming, and at most 4000
    /// characters as the user sees them (text elements, so an emoji or a ligature counts once).
    /// </summary>
    public static bool CanSend(string draft)
    {
        var text = draft.Trim();
        // The 4000 limit applies to the trimmed text, so leading and trailing whitespace never
        // counts against it.
        return text.Length > 0 && new System.Globalization.StringInfo(text).LengthInTextElements <= 4000;
    }

    /// <summary>
    /// The draft with a line break in place of the current selection, and the caret position
    /// just after the break.
    /// </summary>
    public static (string Text, int Caret) WithLineBreak(string text, int selectionStart, int selectionLength)
    {
        // An out-of-range start is clamped to the text, and the length is cut to what follows. For
        // "abc" with start 5 the result is "abc\r" with the caret at 4.
        int at = Math.Clamp(selectionStart, 0, text.Length), end = Math.Clamp(selectionLength, 0, text.Length - at);
        // The break is a lone "\r". Body turns it into "\n" on the wire.
        return (text[..at] + "\r" + text[(at + end)..], at + 1);
    }

    /// <summary>
    /// Body as it goes over the wire: every line break (<c>\r\n</c> or <c>\r</c>) becomes <c>\n</c>.
    /// </summary>
    public static string Body(string draft)
        => draft.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n');
}
