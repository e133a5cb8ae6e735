/*
 * Splits a consent template into the text before the policy link, the link text, and the text
 * after it. For example, "Read <policy>terms</policy>." gives "Read ", "terms" and ".". Without a
 * complete tag pair, the whole template is returned as Before and Link is null.
 */
using System;

namespace Taltenor.Core.Windows;

public static class RecordingConsentText
{
    public readonly record struct Parts(string Before, string? Link, string After);

    public static Parts Body(string template)
    {
        // If the template holds several opening tags, the last one is used.
        var open = template.LastIndexOf("<policy>", StringComparison.Ordinal);
        if (open < 0)
        {
            return new Parts(template, null, "");
        }
        var from = open + "<policy>".Length;
        var close = template.IndexOf("</policy>", from, StringComparison.Ordinal);
        if (close < 0)
        {
            return new Parts(template, null, "");
        }
        return new Parts(
            template[..open],
            template[from..close],
            template[(close + "</policy>".Length)..]);
    }
}
