using System.Globalization;
using System.Text;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// URL handling kept to what the message links need: scheme parsing,
/// component validation and percent encoding.
/// </summary>
internal static class FoundationUrl
{
    /// <summary>
    /// Parses <paramref name="text"/> as an absolute URL and returns the string
    /// rebuilt from its parts, or null when it is not one.
    ///
    /// The authority has to hold to its RFC rules; path, query and fragment are
    /// percent encoded where they do not, so that checking the input and building
    /// the result describe the same URL.
    /// </summary>
    public static string AbsoluteString(string text)
    {
        int colon = text.IndexOf(':');
        // colon <= 0 rejects both a missing ':' and an empty scheme, and text[0] then always
        // exists.
        if (colon <= 0 || !char.IsAsciiLetter(text[0]))
        {
            return null;
        }
        for (int i = 1; i < colon; i++)
        {
            if (!char.IsAsciiLetterOrDigit(text[i]) && text[i] is not ('+' or '-' or '.'))
            {
                return null;
            }
        }
        string scheme = text[..colon];
        string afterScheme = text[(colon + 1)..];
        // Only URLs with an authority are accepted, so "mailto:x" yields null.
        if (!afterScheme.StartsWith("//", StringComparison.Ordinal))
        {
            return null;
        }

        string part = afterScheme[2..];
        // The authority runs up to the first '/', '?' or '#', or to the end when none occurs.
        int cut = part.IndexOfAny(new[] { '/', '?', '#' });
        string authority = cut < 0 ? part : part[..cut];
        string tail = cut < 0 ? "" : part[cut..];

        string normalizedAuthority = Authority(authority);
        if (normalizedAuthority == null)
        {
            return null;
        }

        // The fragment is split off before the query, so a '?' after '#' belongs to the fragment:
        // "/p#x?y" has fragment "x?y" and no query.
        int fragment = tail.IndexOf('#');
        string beforeFragment = fragment < 0 ? tail : tail[..fragment];
        string? normalizedFragment = fragment < 0 ? null : tail[(fragment + 1)..];

        int question = beforeFragment.IndexOf('?');
        string path = question < 0 ? beforeFragment : beforeFragment[..question];
        string? normalizedQuery = question < 0 ? null : beforeFragment[(question + 1)..];

        var result = new StringBuilder();
        result.Append(scheme).Append("://").Append(normalizedAuthority);
        result.Append(Encode(path, ":@/"));
        if (normalizedQuery != null)
        {
            result.Append('?').Append(Encode(normalizedQuery, ":@/?"));
        }
        if (normalizedFragment != null)
        {
            result.Append('#').Append(Encode(normalizedFragment, ":@/?"));
        }
        return result.ToString();
    }

    /// <summary>userinfo@host:port with the userinfo encoded and the port checked.</summary>
    private static string Authority(string authority)
    {
        // The last '@' ends the userinfo, so an earlier '@' stays in it and gets encoded:
        // "a@b@host" gives userinfo "a@b", written as "a%40b".
        int at = authority.LastIndexOf('@');
        string? userinfo = at < 0 ? null : authority[..at];
        string rest = at < 0 ? authority : authority[(at + 1)..];

        string host;
        string? port;
        if (rest.StartsWith('['))
        {
            int close = rest.IndexOf(']');
            string? literal = close < 0 ? null : IpLiteral(rest[1..close]);
            if (literal == null)
            {
                return null;
            }
            host = "[" + literal + "]";
            string afterClose = rest[(close + 1)..];
            if (afterClose.Length == 0)
            {
                port = null;
            }
            else if (afterClose[0] == ':')
            {
                port = afterClose[1..];
            }
            else
            {
                return null;
            }
        }
        else
        {
            // A reg-name cannot hold ':', so the first colon starts the port, and any later colon
            // fails the digit check.
            int colon2 = rest.IndexOf(':');
            host = colon2 < 0 ? rest : rest[..colon2];
            port = colon2 < 0 ? null : rest[(colon2 + 1)..];
            if (!IsRegName(host))
            {
                return null;
            }
        }

        // The port must be ASCII digits only; an empty port passes and is written back as a
        // trailing colon.
        if (port != null && !port.All(char.IsAsciiDigit))
        {
            return null;
        }

        var result = new StringBuilder();
        if (userinfo != null)
        {
            // The first colon splits user from password, so only the password may keep further
            // colons unescaped.
            int colon = userinfo.IndexOf(':');
            result.Append(colon < 0 ? Encode(userinfo, "") : Encode(userinfo[..colon], "") + ":" + Encode(userinfo[(colon + 1)..], ":"));
            result.Append('@');
        }
        result.Append(host);
        if (port != null)
        {
            result.Append(':').Append(port);
        }
        return result.ToString();
    }

    /// <summary>A registered name of unreserved characters, sub-delims and valid percent escapes.</summary>
    private static bool IsRegName(string host)
    {
        for (int i = 0; i < host.Length; i++)
        {
            char character = host[i];
            if (character == '%')
            {
                // A '%' must be followed by two hex digits inside the string, so a trailing "%4"
                // is rejected.
                if (i + 2 >= host.Length || !char.IsAsciiHexDigit(host[i + 1]) || !char.IsAsciiHexDigit(host[i + 2]))
                {
                    return false;
                }
                i += 2;
            }
            else if (!IsUnreservedOrSubDelim(character))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>A bracketed IPv6 or IPvFuture literal; the brackets are re-added by the caller.</summary>
    private static string? IpLiteral(string inside)
    {
        if (!inside.All(c => IsUnreservedOrSubDelim(c) || c is '%' or ':'))
        {
            return null;
        }
        int zoneSeparator = inside.IndexOf('%');
        if (zoneSeparator < 0)
        {
            return inside;
        }

        // %25 is the correctly escaped zone separator; a lone % would
        // be ambiguous once the URL's own %-escapes are applied later
        if (inside.AsSpan(zoneSeparator).StartsWith("%25") && IsValidComponent(inside[(zoneSeparator + 3)..], ""))
        {
            return inside;
        }
        // A lone or unescaped zone separator is escaped: "fe80::1%eth0" becomes "fe80::1%25eth0".
        return inside.Replace("%", "%25", StringComparison.Ordinal);
    }

    private static bool IsUnreservedOrSubDelim(char c) =>
        char.IsAsciiLetterOrDigit(c) || Unreserved.Contains(c) || SubDelims.Contains(c);

    private static string Encode(string part, string extra)
    {
        // A part that is already valid is kept as is, escapes included; otherwise the whole part
        // is re-encoded, so "a%20b c" becomes "a%2520b%20c".
        if (IsValidComponent(part, extra))
        {
            return part;
        }
        // Characters that do not fit into the component are encoded byte by byte
        // as UTF-8, escapes already present are encoded again
        var result = new StringBuilder(part.Length);
        // Each UTF-8 byte is handled on its own; the cast to char only matters below 128, and "é"
        // becomes "%C3%A9".
        foreach (byte value in Encoding.UTF8.GetBytes(part))
        {
            char character = (char)value;
            if (value < 128 && value != '%' &&
                (IsUnreservedOrSubDelim(character) || extra.Contains(character)))
            {
                result.Append(character);
            }
            else
            {
                result.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return result.ToString();
    }

    private static bool IsValidComponent(string part, string extra)
    {
        for (int i = 0; i < part.Length; i++)
        {
            char character = part[i];
            if (character == '%')
            {
                if (i + 2 >= part.Length || !char.IsAsciiHexDigit(part[i + 1]) || !char.IsAsciiHexDigit(part[i + 2]))
                {
                    return false;
                }
                i += 2;
            }
            else if (character >= 128 || (!IsUnreservedOrSubDelim(character) && !extra.Contains(character)))
            {
                return false;
            }
        }
        return true;
    }

    private const string Unreserved = "-._~";

    private const string SubDelims = "!$&'()*+,;=";

    /// <summary>
    /// Percent encodes <paramref name="text"/> for a URL, keeping ASCII letters and
    /// digits and <paramref name="allowed"/>; applied to the rest even when the
    /// result is not valid, so rejection is left to the parse that follows and
    /// not done here.
    /// </summary>
    public static string AddingPercentEncoding(string text, string allowed)
    {
        var result = new StringBuilder(text.Length);
        foreach (byte value in Encoding.UTF8.GetBytes(text))
        {
            char character = (char)value;
            // Unlike Encode, '%' is kept when it is in allowed, and no validity check is made
            // first: with allowed "", "a b" gives "a%20b".
            if (value < 128 && (char.IsAsciiLetterOrDigit(character) || allowed.Contains(character)))
            {
                result.Append(character);
            }
            else
            {
                result.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
            }
        }
        return result.ToString();
    }
}
