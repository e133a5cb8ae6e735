#nullable enable

using System.Linq;
using Taltenor.Core.CallKitCore;

namespace Taltenor.Core.Windows;

/// <summary>
/// Rewrites a Figma link for Figma Desktop. Ports <c>FigmaAppLink</c>.
///
/// <list type="bullet">
///   <item>every query item survives, in order;</item>
///   <item>the percent-encoding is kept byte for byte, so the rewrite never
///       decodes or re-encodes and only ever changes the prefix.</item>
/// </list>
/// </summary>
public static class FigmaAppLink
{
    /// <summary>
    /// The app links' scheme, which hands control to the desktop app rather
    /// than the web page.
    /// </summary>
    public const string Scheme = "figma";

    /// <summary>
    /// Characters besides ASCII letters and digits that may appear in the
    /// rewritten path.
    /// </summary>
    private const string Safe = "-._~:/?#@!$&()*+,;=%";

    /// <summary>
    /// <paramref name="url"/> rewritten for the desktop app, or <c>null</c>
    /// when there is nothing to rewrite or something in it is outside the
    /// safe set.
    /// </summary>
    public static string? AppUrl(string url)
    {
        // Not a link we would have opened at all - nothing to convert.
        if (FigmaLinks.Parse(url) is not { } link)
            return null;

        // The rewrite operates on the URL that comes back out of the parser.
        var lowered = link.Url;
        // A URL without a scheme separator has no host to strip, so there is nothing to rewrite.
        var host = lowered.IndexOf("://", System.StringComparison.Ordinal);
        if (host < 0)
            return null;

        var rest = lowered[(host + 3)..];
        var slash = rest.IndexOf('/');
        if (slash < 0)
            return null; // bare domain, no path to swap

        // The tail keeps its leading slash, query and fragment untouched. In the example above it
        // is "/file/abc?x=1", and the host is dropped.
        var tail = rest[slash..];

        // A character outside the safe set means a stray space or newline got
        // in, and rewriting around it would carry a broken URL onward.
        if (tail.Any(c => !(char.IsAsciiLetterOrDigit(c) || Safe.Contains(c))))
            return null;

        return Scheme + ":/" + tail;
    }
}
