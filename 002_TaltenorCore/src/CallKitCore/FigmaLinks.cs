namespace Taltenor.Core.CallKitCore;

using System.Globalization;
using Taltenor.Core.APIClient;

public sealed record FigmaLink
{
    public enum LinkKind { Node, File }

    public required string Url { get; init; } // As typed.
    public required string Editor { get; init; } // The lower-cased editor word.
    public required string FileKey { get; init; } // After /design/, /file/, etc.

    // Normalized "12:34"; null for a whole-file link.
    public string? NodeId { get; init; }

    public LinkKind Kind => NodeId is null ? LinkKind.File : LinkKind.Node;

    // The file name from the URL's slug, decoded.
    public string? FileNameFromUrl { get; init; }

    // File key plus node (or "file"): one entry per file+node.
    public string Identity => FileKey + ":" + (NodeId ?? "file");
}

public static class FigmaLinks
{
    // Longer text is never parsed as a link.
    public const int MaximumLength = 2048;

    public static FigmaLink? Parse(string raw)
    {
        string text = SwiftText.TrimmingWhitespacesAndNewlines(raw);
        if (text.Length == 0 || text.Length > MaximumLength) return null;

        string expanded = text.ToLowerInvariant().StartsWith("www.", StringComparison.Ordinal)
            ? "https://" + text : text;
        string lowered = expanded.ToLowerInvariant();
        int rest;
        if (lowered.StartsWith("https://", StringComparison.Ordinal)) rest = 8;
        else if (lowered.StartsWith("http://", StringComparison.Ordinal)) rest = 7;
        else return null;

        string afterScheme = expanded[rest..];
        int pathStart = afterScheme.IndexOfAny(['/', '?', '#']);
        string host = (pathStart < 0 ? afterScheme : afterScheme[..pathStart])
            .ToLowerInvariant();
        // Exact match, so a port, userinfo or other subdomain, e.g. "figma.com:443", fails.
        if (host != "figma.com" && host != "www.figma.com") return null;

        string remainder = pathStart < 0 ? "" : afterScheme[pathStart..];
        int fragment = remainder.IndexOf('#');
        string noFragment = fragment < 0 ? remainder : remainder[..fragment];
        int question = noFragment.IndexOf('?');
        string path = question < 0 ? noFragment : noFragment[..question];
        // Percent-decoded only AFTER the split, so an encoded / or & inside
        // a value can't forge a segment or a parameter.
        string query = question < 0 ? "" : noFragment[(question + 1)..];

        // Empty segments are dropped, so "//design//KEY" parses like "/design/KEY".
        string[] segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length == 0) return null;
        string editor = segments[0].ToLowerInvariant();
        if (!Editors.Contains(editor)) return null;
        if (segments.Length <= 1 || !IsFileKey(segments[1])) return null;
        string key = segments[1];
        string? slug = segments.Length > 2 ? segments[2] : null;
        // Branch rule: /<editor>/branch/<BRANCH-KEY>/<slug>.
        if (segments.Length > 2 && segments[2].ToLowerInvariant() == "branch")
        {
            // A branch link takes the branch key as the file key and shifts the slug one segment
            // on.
            if (segments.Length <= 3 || !IsFileKey(segments[3])) return null;
            key = segments[3];
            slug = segments.Length > 4 ? segments[4] : null;
        }

        // Exact name match required, not "begins with"; the first
        // node-id wins.
        string? nodeId = null;
        foreach (var pair in query.Split('&'))
        {
            int equals = pair.IndexOf('=');
            if (equals < 0) continue;
            if (pair[..equals].ToLowerInvariant() != "node-id") continue;
            string value = pair[(equals + 1)..];
            // Even an invalid first node-id ends the search, leaving a whole-file link. "12-34"
            // becomes "12:34", and undecodable values are used raw.
            nodeId = NodeId(PercentEncoding.Decode(value) ?? value);
            break;
        }
        // A 0:1 node counts as the whole file.
        if (nodeId == "0:1") nodeId = null;

        return new FigmaLink
        {
            Url = expanded,
            Editor = editor,
            FileKey = key,
            NodeId = nodeId,
            FileNameFromUrl = DecodeName(slug)
        };
    }

    public static IReadOnlyList<FigmaLink> Find(string body)
    {
        var links = new List<FigmaLink>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var found in MessageLinks.Links(body))
        {
            var parsed = Parse(found.Text);
            // Deduplicated on Identity, so links that differ only in slug or other query
            // parameters collapse to one.
            if (parsed is not null && seen.Add(parsed.Identity))
                links.Add(parsed); // First mention of a file+node wins.
        }
        return links;
    }

    private static bool IsFileKey(string text) =>
        text.Length is >= 22 and <= 128 && text.All(char.IsAsciiLetterOrDigit);

    // A digits:digits identity (hyphen normalized to colon).
    private static string? NodeId(string value)
    {
        bool Digits(string part) =>
            part.Length is >= 1 and <= 10 && part.All(char.IsAsciiDigit);
        // Split at the first - or :, so "1-2-3" fails because its second part isn't all digits.
        int separator = value.IndexOfAny(['-', ':']);
        if (separator < 0) return null;
        string first = value[..separator];
        string second = value[(separator + 1)..];
        return Digits(first) && Digits(second) ? first + ":" + second : null;
    }

    // The slug: percent-decoded, dashes as spaces, whitespace
    // collapsed, capped at 200.
    private static string? DecodeName(string? segment)
    {
        if (string.IsNullOrEmpty(segment)) return null;
        string decoded = PercentEncoding.Decode(segment) ?? segment;
        string spaced = decoded.Replace('-', ' ');
        // Any Unicode whitespace, ideographic and nbsp included.
        var words = spaced.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        string joined = string.Join(' ', words);
        return joined.Length == 0 ? null : PrefixCharacters(joined, 200);
    }

    private static string PrefixCharacters(string text, int count)
    {
        // Up to `count` text elements.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        int taken = 0, length = 0;
        while (taken < count && enumerator.MoveNext())
        {
            // Length runs to the end of the last whole element, so a combining sequence or
            // surrogate pair is never cut; 250 elements keep the first 200.
            length = enumerator.ElementIndex + ((string)enumerator.Current).Length;
            taken++;
        }
        return text[..length];
    }

    // Editor words, matched exactly.
    private static readonly HashSet<string> Editors = new(StringComparer.Ordinal)
    {
        "design", "file", "proto", "board", "slides", "site", "make", "buzz"
    };
}
