/*
 * Removes credentials from log text in four passes, each applied to the previous result: URLs lose
 * their user info, query and fragment; then secret query parameters, then secret key=value or key:
 * value assignments, and finally JWT-shaped tokens are replaced with redaction markers.
 */
using System.Text.RegularExpressions;

namespace Taltenor.Core.Diagnostics;

internal static class CoreLogSanitizer
{
    private static readonly Regex UrlRegex = new(
        """\bhttps?://[^\s"'<>]+""",
        RegexOptions.Compiled);

    private static readonly Regex UrlSecretQueryRegex = new(
        """\b(handoff|ticket|accessToken|refreshToken|token|access_token|refresh_token|password)=[^&\s#"']+""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// The lookahead skips values the query pass has already turned into [redacted], so
    /// "ticket=abc" stays "ticket=[redacted]" and is not altered a second time.
    /// </summary>
    private static readonly Regex AssignmentSecretRegex = new(
        """\b((?:handoffTicket|ticket|accessToken|refreshToken|chatToken|password)\s*[=:]\s*)(?!\[redacted\])[^\s,;}"')\]]+""",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    private static readonly Regex JwtRegex = new(
        """\beyJ[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]{8,}\.[A-Za-z0-9_-]*""",
        RegexOptions.Compiled);

    internal static string? Sanitize(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return value;
        }

        var sanitized = UrlRegex.Replace(value, match => SanitizeUrl(match.Value));
        sanitized = UrlSecretQueryRegex.Replace(sanitized, "$1=[redacted]");
        sanitized = AssignmentSecretRegex.Replace(sanitized, "$1[redacted]");
        return JwtRegex.Replace(sanitized, "[redacted-jwt]");
    }

    private static string SanitizeUrl(string rawUrl)
    {
        // A match that does not parse as an absolute URI is returned unchanged; the later passes
        // still scan it for secrets.
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
        {
            return rawUrl;
        }

        var builder = new UriBuilder(uri)
        {
            UserName = "",
            Password = "",
            Query = "",
            Fragment = "",
        };
        return builder.Uri.ToString();
    }
}
