using System.Globalization;
using System.Text;

namespace Taltenor.Core.CallKitCore;

// MessageLink, the link this finds, is the record in Taltenor.CallKitCore/CallKitCore/MessageLink.cs.

/// <summary>Finds the links inside message bodies for the conversation views.</summary>
public static class MessageLinks
{
    /// <summary>
    /// Finds the links inside a message body.
    ///
    /// Searching walks text elements, so a decomposed emoji counts as one
    /// character, not two; the ranges returned are in UTF-16 code units.
    /// </summary>
    public static IReadOnlyList<MessageLink> Links(string body)
    {
        var found = new List<MessageLink>();
        var elements = TextElements(body);
        int index = 0;
        while (index < elements.Count)
        {
            int? prefix = PrefixLength(elements, index);
            if (prefix == null || IsAttachedToSomethingElse(elements, index))
            {
                index++;
                continue;
            }

            int end = index + prefix.Value;
            // The candidate runs to the first white space or terminator character; trailing
            // punctuation and unpaired brackets are dropped afterwards.
            while (end < elements.Count && !IsTerminator(elements[end].Text))
            {
                end++;
            }

            var candidate = TrimTrailing(
                elements.GetRange(index, end - index).Select(e => e.Text).ToList());
            string text = string.Concat(candidate);
            if (IsPlausible(candidate) && Url(text) is { } url)
            {
                found.Add(new MessageLink
                {
                    Start = elements[index].Start,
                    Length = text.Length,
                    Text = text,
                    Url = url
                });
            }
            // Scanning resumes after the whole candidate, even a rejected one, so no link is
            // sought inside it; this also keeps links in ascending, non-overlapping order.
            index = end;
        }
        return found;
    }

    private static List<Element> TextElements(string body)
    {
        // Text elements never outnumber UTF-16 code units, so this capacity is an upper bound.
        var result = new List<Element>(body.Length);
        var enumerator = StringInfo.GetTextElementEnumerator(body);
        while (enumerator.MoveNext())
        {
            result.Add(new Element(enumerator.ElementIndex, (string)enumerator.Current));
        }
        return result;
    }

    private static bool IsTerminator(string character) =>
        IsWhitespace(character) || Terminators.Contains(character);

    internal static bool IsWhitespace(string character)
    {
        if (character.Length == 0)
        {
            return false;
        }
        // Only the element's first code point is tested, so a CRLF pair, one text element, is
        // judged by its first character.
        int value = char.ConvertToUtf32(character, 0);
        return value is 32 or 9 or 10 or 11 or 12 or 13 or 133 or 160 or 5760
            || value is >= 8192 and <= 8202 or 8232 or 8233 or 8239 or 8287 or 12288;
    }

    private static int? PrefixLength(List<Element> elements, int index)
    {
        foreach (var prefix in Prefixes)
        {
            if (Matches(elements, index, prefix))
            {
                return prefix.Length;
            }
        }
        return null;
    }

    private static bool Matches(List<Element> elements, int index, string prefix)
    {
        for (int position = 0; position < prefix.Length; position++)
        {
            int at = index + position;
            if (at >= elements.Count)
            {
                return false;
            }
            // Multi-character elements never match a single prefix character, so a letter carrying
            // a combining mark breaks the prefix.
            if (elements[at].Text.ToLowerInvariant() != prefix[position].ToString())
            {
                return false;
            }
        }
        return true;
    }

    private static bool IsAttachedToSomethingElse(List<Element> elements, int index)
    {
        if (index == 0)
        {
            return false;
        }
        string previous = elements[index - 1].Text;
        return Attached.Contains(previous) || IsAsciiAlphanumeric(previous);
    }

    private static bool IsAsciiAlphanumeric(string character) =>
        character.Length == 1 && char.IsAsciiLetterOrDigit(character[0]);

    /// <summary>
    /// &amp;&amp; binds before ||: one code unit under 128, or a CRLF pair, which is two code units
    /// in one element.
    /// </summary>
    private static bool IsAscii(string character) =>
        character.Length == 1 && character[0] < 128 || character == "\r\n";

    /// <summary>
    /// Removes punctuation that ends a sentence rather than the address. A closing
    /// bracket is kept when an opening one inside the address pairs with it.
    /// </summary>
    private static List<string> TrimTrailing(List<string> candidate)
    {
        var result = candidate;
        while (result.Count > 0)
        {
            string last = result[^1];
            if (TrailingPunctuation.Contains(last))
            {
                result.RemoveAt(result.Count - 1);
                continue;
            }
            // FirstOrDefault yields (null, null) when the last element closes no bracket, which
            // ends the trim.
            var pair = Brackets.FirstOrDefault(bracket => bracket.Closing == last);
            if (pair.Closing == null || result.Count(c => c == pair.Closing) <= result.Count(c => c == pair.Opening))
            {
                break;
            }
            result.RemoveAt(result.Count - 1);
        }
        return result;
    }

    private static List<string> Authority(int prefixLength, List<string> candidate)
    {
        var after = candidate.Skip(prefixLength).ToList();
        // The userinfo, port and registered name come before any path, query or fragment.
        int cut = after.FindIndex(c => c is "/" or "?" or "#");
        // With no '/', '?' or '#' the whole remainder is the authority.
        return cut < 0 ? after : after.GetRange(0, cut);
    }

    private static bool IsPlausible(List<string> candidate)
    {
        string text = string.Concat(candidate).ToLowerInvariant();
        foreach (var scheme in new[] { "https://", "http://" })
        {
            if (!text.StartsWith(scheme, StringComparison.Ordinal))
            {
                continue;
            }
            var authority = Authority(scheme.Length, candidate);
            return authority.Count > 0 && IsAsciiAlphanumeric(authority[0])
                && authority.All(IsAscii);
        }
        if (!text.StartsWith("www.", StringComparison.Ordinal))
        {
            return false;
        }
        var host = Authority(4, candidate);
        return host.Count > 0 && IsAsciiAlphanumeric(host[0])
            && host.Contains(".") && host.All(IsAscii);
    }

    private static string Url(string candidate)
    {
        string text = candidate;
        string lowered = candidate.ToLowerInvariant();
        if (lowered.StartsWith("www.", StringComparison.Ordinal))
        {
            text = "https://" + candidate;
        }
        else
        {
            foreach (var scheme in new[] { "https://", "http://" })
            {
                if (lowered.StartsWith(scheme, StringComparison.Ordinal))
                {
                    text = scheme + candidate[scheme.Length..];
                    break;
                }
            }
        }
        if (FoundationUrl.AbsoluteString(text) is { } url)
        {
            return url;
        }

        // The address holds characters a URL does not: percent encode everything
        // after the authority, keeping the characters a URL itself is written with
        var ends = text.IndexOfAny(new[] { '/', '?', '#' });
        if (ends < 0)
        {
            // No path, so there is nothing to encode, which means it is rejected
            return null;
        }
        return FoundationUrl.AbsoluteString(
            text[..ends] + FoundationUrl.AddingPercentEncoding(text[ends..], AllowedInPath));
    }

    /// <summary>Characters a URL is written with, so they survive percent encoding.</summary>
    private const string AllowedInPath = "-._~:/?#[]@!$&'()*+,;=%";

    private static readonly HashSet<string> Terminators = new HashSet<string>(StringComparer.Ordinal)
    {
        "<", ">", "\"", "'", "`"
    };

    private static readonly HashSet<string> Attached = new HashSet<string>(StringComparer.Ordinal)
    {
        "@", ".", "-", "_", "+", "~", "/", "\\", "%", "=", "&", "#", "?"
    };

    private static readonly HashSet<string> TrailingPunctuation = new HashSet<string>(
        StringComparer.Ordinal)
    {
        ".", ",", ";", ":", "!", "?", "…"
    };

    private static readonly (string Opening, string Closing)[] Brackets =
    {
        ("(", ")"), ("[", "]"), ("{", "}")
    };

    private static readonly string[] Prefixes = { "https://", "http://", "www." };

    private readonly record struct Element(int Start, string Text);

    /// <summary>
    /// How a link reads once its scheme, a leading <c>www.</c> and any path are gone:
    /// <c>links.example/abc123</c> becomes <c>links.example…</c>.
    /// </summary>
    public static string Short(string href)
    {
        string text = href;
        foreach (var scheme in new[] { "https://", "http://" })
        {
            // The scheme match ignores case, but the cut keeps the rest as written.
            if (text.ToLowerInvariant().StartsWith(scheme, StringComparison.Ordinal))
            {
                text = text[scheme.Length..];
                break;
            }
        }
        if (text.ToLowerInvariant().StartsWith("www.", StringComparison.Ordinal))
        {
            text = text[4..];
        }

        int cut = text.IndexOfAny(new[] { '/', '?', '#' });
        if (cut < 0)
        {
            return text;
        }
        string host = text[..cut];
        return text[cut..] == "/" ? host : host + "…";
    }

    /// <summary>
    /// The body as it should appear in a bubble: every link reduced to its domain,
    /// with the rest of the address elided with an ellipsis.
    /// </summary>
    public static string Shortened(string body)
    {
        var links = Links(body);
        if (links.Count == 0)
        {
            return body;
        }

        var builder = new StringBuilder();
        int copied = 0;
        foreach (var link in links)
        {
            // Links come in ascending, non-overlapping order, so copied never passes the next
            // Start.
            builder.Append(body, copied, link.Start - copied);
            builder.Append(Short(link.Text));
            copied = link.Start + link.Length;
        }
        builder.Append(body, copied, body.Length - copied);
        return builder.ToString();
    }

    /// <summary>
    /// The body on a single line: runs of white space, including line breaks,
    /// collapse into one space and the ends are trimmed.
    /// </summary>
    public static string OneLine(string body)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        foreach (var element in TextElements(body))
        {
            if (IsWhitespace(element.Text))
            {
                if (word.Length > 0)
                {
                    words.Add(word.ToString());
                }
                word.Clear();
            }
            else
            {
                word.Append(element.Text);
            }
        }
        if (word.Length > 0)
        {
            words.Add(word.ToString());
        }
        // Runs of white space and both ends vanish because only non-empty words are joined; a body
        // of only white space gives an empty result.
        return string.Join(' ', words);
    }
}
