using System.Text.RegularExpressions;

namespace Taltenor.Core.App;

/// <summary>
/// The single place secrets are masked before a line is <i>written</i>. Deliberately conservative: a masked value is visible; a leaked
/// one is forever.
/// </summary>
public static partial class Redaction
{
    public const string Mask = "[redacted]";

    public static string Scrub(string message)
    {
        // Order matters. Bearer, JSON and query values are masked first, and the labelled pattern
        // then skips any value already reading [redacted].
        var value = BearerPattern().Replace(message, "Bearer " + Mask);
        // Group 1 keeps the key and colon, so the JSON stays readable with only the value masked.
        value = JsonSecretPattern().Replace(value, match => match.Groups[1].Value + "\"" + Mask + "\"");
        value = QuerySecretPattern().Replace(value, match => match.Groups[1].Value + "=" + Mask);
        value = NamedSecretPattern().Replace(value, match => match.Groups[1].Value + Mask);
        // Runs last so that tokens with no label are still caught. The pattern is eyJ plus three
        // dot-separated segments, and the third may be empty.
        value = JwtPattern().Replace(value, Mask);
        return value;
    }

    /// <summary>
    /// The token ends at whitespace, a comma, a semicolon or a quote, so surrounding punctuation
    /// survives.
    /// </summary>
    [GeneratedRegex(@"Bearer\s+[^\s,;""']+", RegexOptions.IgnoreCase)]
    private static partial Regex BearerPattern();

    /// <summary>
    /// <c>"accessToken":"secret"</c> and the other secret keys of a JSON object.
    /// </summary>
    [GeneratedRegex(@"(""(?:accessToken|refreshToken|token|chatToken|ticket|handoff|password)""\s*:\s*)""[^""]*""", RegexOptions.IgnoreCase)]
    private static partial Regex JsonSecretPattern();

    // MARK: Urls and query strings

    [GeneratedRegex(@"\b(handoff|ticket|accessToken|refreshToken|token|access_token|refresh_token|password)=[^&\s#""']+", RegexOptions.IgnoreCase)]
    private static partial Regex QuerySecretPattern();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*")]
    private static partial Regex JwtPattern();

    // MARK: Labelled secrets

    /// <summary>
    /// Secrets written as <c>label=value</c> or <c>label: value</c>, skipping values already masked.
    /// </summary>
    [GeneratedRegex(@"\b((?:handoffTicket|ticket|accessToken|refreshToken|chatToken|password)\s*[=:]\s*)(?!\[redacted\])[^\s,;}""')\]]+", RegexOptions.IgnoreCase)]
    private static partial Regex NamedSecretPattern();
}
