using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Sharing;

/// <summary>
/// Share (track) names: the wire name and the on-screen description both
/// derive from one name, sent and received.
/// </summary>
/// <remarks>
/// A name is <c>{prefix}|{meta}</c> once metadata is attached:
/// <c>screen-share-0-pq9a7|{"s":"screen","l":"Xcode"}</c>. <c>meta</c> is one
/// JSON object with short keys, optional as a whole, written through
/// <see cref="Taltenor.Core.APIClient.AppleJsonSerialization" />. A missing
/// or unparseable <c>meta</c> yields no metadata.
/// </remarks>
public static partial class ShareName
{
    /// <summary>
    /// Longest meaningful label, counted in characters (text elements). Cut
    /// one below the threshold to make room for the <c>…</c> suffix.
    /// </summary>
    public const int MaximumLabelLength = 30;

    /// <summary>
    /// Must stay inside the [a-z0-9] class of PrefixPattern, or Parse rejects the names Make
    /// produces. Five draws from 36 characters give 36^5 = 60,466,176 suffixes.
    /// </summary>
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>
    /// Names a locally captured share. <paramref name="randomSuffix" />
    /// replaces the random part when supplied (tests pin it; production
    /// draws a fresh one).
    /// </summary>
    public static string Make(int counter, ShareSourceInfo? info = null, string? randomSuffix = null)
    {
        // The invariant culture keeps the counter in ASCII digits with no group separators, as
        // PrefixPattern's [0-9]+ requires.
        var prefix = "screen-share-" + counter.ToString(CultureInfo.InvariantCulture) + "-" + (randomSuffix ?? RandomSuffix());
        var surface = info?.Surface;
        // Truncating before serializing bounds the wire name. An empty label is still written, and
        // Parse drops it.
        var label = info?.Label is { } raw ? Truncate(raw) : null;
        if (label == null && surface == null)
        {
            return prefix;
        }

        var w = new AppleJsonSerialization.Writer().BeginObject();
        if (surface != null)
        {
            w.Key("s").String(WireEnum.RawValue(surface.Value));
        }

        if (label != null)
        {
            w.Key("l").String(label);
        }
        w.EndObject();
        return prefix + '|' + w;
    }

    /// <summary>
    /// Recovers the metadata from a metadata-bearing name, or null when there
    /// is none: a pure prefix, an unparseable <c>meta</c>, or an object with
    /// neither a recognizable <c>s</c> nor a non-blank label. Parsing is
    /// deliberately pure: no filesystem, no global state, no clocks.
    /// </summary>
    public static ShareSourceInfo? Parse(string? trackName)
    {
        if (trackName == null)
        {
            return null;
        }

        var bar = trackName.IndexOf('|', StringComparison.Ordinal);
        if (bar < 0)
        {
            return null;
        }

        // A bar alone does not make metadata; the part before it must have the exact prefix shape
        // that Make produces.
        if (!PrefixPattern().IsMatch(trackName[..bar]))
        {
            return null;
        }

        var metaText = trackName[(bar + 1)..];
        if (AppleJsonSerialization.Parse(Encoding.UTF8.GetBytes(metaText)) is not { } meta)
        {
            return null;
        }

        var surface = WireEnum.FromRawValue<ShareSurface>(AppleJsonSerialization.String(meta, "s"));
        string? label = AppleJsonSerialization.String(meta, "l") is { } raw ? TrimWhitespaces(raw) : null;
        // A label that is empty or only whitespace counts as absent.
        if (label is { Length: 0 })
        {
            label = null;
        }

        if (surface == null && label == null)
        {
            return null;
        }

        return new ShareSourceInfo(surface, label);
    }

    /// <summary>
    /// Reduces raw frontmost-window text to a meaningful label, or null for
    /// generic surface labels like "Screen 2", numbers, empty text,
    /// whitespace, and URL-shaped text.
    /// </summary>
    public static string? MeaningfulCaptureLabel(string? raw)
    {
        if (raw == null)
        {
            return null;
        }

        // Every \s run, newlines included, becomes one space before trimming, so "  Screen\n 2 "
        // reduces to "Screen 2" and the generic check rejects it. Zero-width spaces are not \s and
        // survive in the interior.
        var collapsed = TrimWhitespaces(Whitespace().Replace(raw, " "));
        if (collapsed.Length == 0)
        {
            return null;
        }

        if (UrlScheme().IsMatch(collapsed))
        {
            return null;
        }

        // Matches forms like "Display 1", "window#3" and "Tab 2-1".
        if (GenericSurface().IsMatch(collapsed))
        {
            return null;
        }

        if (Digits().IsMatch(collapsed))
        {
            return null;
        }

        return Truncate(collapsed);
    }

    /// <summary>
    /// Explains the place of one of your own shares in the room.
    /// </summary>
    public abstract record Descriptor
    {
        private Descriptor()
        {
        }

        /// <summary>
        /// Returned when there is at most one own share.
        /// </summary>
        public sealed record Single : Descriptor;

        /// <summary>
        /// The share's own label, shown as spelled.
        /// </summary>
        public sealed record Label(string Text) : Descriptor;

        /// <summary>
        /// Nameless, the <paramref name="Index" />-th share (1-based) of its
        /// surface among yours.
        /// </summary>
        public sealed record Surface(ShareSurface Kind, int Index) : Descriptor;

        /// <summary>
        /// No recognized identity, or a position outside the list;
        /// <paramref name="Index" /> is the 1-based position.
        /// </summary>
        public sealed record Indexed(int Index) : Descriptor;
    }

    /// <summary>
    /// <b>The one rule:</b> a Label wins, a recognized Surface shows that
    /// surface with its ordinal among your shares of it, and every other
    /// name reads as Indexed, exactly what a name without metadata is.
    /// Fewer than two own shares returns <see cref="Descriptor.Single" />
    /// without parsing anything.
    /// </summary>
    public static Descriptor Describe(IReadOnlyList<string> ownTrackNames, int position)
    {
        // This check comes before the range check, so a single name returns Single even for an
        // out-of-range position.
        if (ownTrackNames.Count <= 1)
        {
            return new Descriptor.Single();
        }

        if (position < 0 || position >= ownTrackNames.Count)
        {
            // A negative position yields an index of zero or below.
            return new Descriptor.Indexed(position + 1);
        }

        var info = Parse(ownTrackNames[position]);
        if (info?.Label is { } label)
        {
            return new Descriptor.Label(label);
        }

        if (info?.Surface is { } surface)
        {
            var index = 0;
            // The loop includes position itself, so the ordinal is at least 1. Each call parses
            // every earlier name again.
            for (var i = 0; i <= position; i++)
            {
                if (Parse(ownTrackNames[i]) is { } peer && peer.Surface == surface)
                {
                    index++;
                }
            }

            return new Descriptor.Surface(surface, index);
        }

        return new Descriptor.Indexed(position + 1);
    }

    public static string AudioName(string shareName)
    {
        // Everything after the first bar is dropped, so one share keeps the same audio name
        // whatever metadata it carries: "screen-share-0-pq9a7|{…}" becomes
        // "screen-share-0-pq9a7-audio".
        var bar = shareName.IndexOf('|');
        var audio = bar < 0 ? shareName : shareName[..bar];
        return audio + "-audio";
    }

    /// <summary>
    /// The share id behind a captured audio name, a linear reverse lookup:
    /// the share whose derived audio name is the argument. Null when none
    /// matches. The pictures tuple is <c>(ShareId, TrackName)</c>.
    /// </summary>
    public static string? ShareIdForAudioName(string audioName, IEnumerable<(string ShareId, string TrackName)> pictures)
    {
        foreach (var (shareId, trackName) in pictures)
        {
            // The first match wins when several names map to the same audio name.
            if (AudioName(trackName) == audioName)
            {
                return shareId;
            }
        }

        return null;
    }

    public static string Truncate(string label)
    {
        var text = new StringInfo(label);
        if (text.LengthInTextElements <= MaximumLabelLength)
        {
            return label;
        }

        // Keeps 29 text elements and appends the ellipsis, so the result is exactly
        // MaximumLabelLength elements: a 40-element label becomes 29 plus "…". Counting text
        // elements keeps surrogate pairs and combining sequences whole.
        return text.SubstringByTextElements(0, MaximumLabelLength - 1) + '…';
    }

    /// <summary>
    /// Tab, the zero-width space, or a Unicode space separator (Zs).
    /// </summary>
    private static bool IsSwiftWhitespace(char c) => c switch
    {
        '\t' or '\u200B' => true,
        _ => CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.SpaceSeparator,
    };

    private static string TrimWhitespaces(string text)
    {
        var start = 0;
        var end = text.Length;
        // Only tabs, zero-width spaces and Zs separators are trimmed; line breaks are kept at both
        // ends.
        while (start < end && IsSwiftWhitespace(text[start]))
        {
            start++;
        }

        while (end > start && IsSwiftWhitespace(text[end - 1]))
        {
            end--;
        }

        return text[start..end];
    }

    private static string RandomSuffix()
    {
        var chars = new char[5];
        for (var i = 0; i < chars.Length; i++)
        {
            chars[i] = Alphabet[RandomNumberGenerator.GetInt32(Alphabet.Length)];
        }

        return new string(chars);
    }

    [GeneratedRegex(@"^screen-share-[0-9]+-[a-z0-9]+\z", RegexOptions.CultureInvariant)]
    private static partial Regex PrefixPattern();

    [GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
    private static partial Regex Whitespace();

    [GeneratedRegex(@"^[a-z][a-z0-9+.-]*://", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UrlScheme();

    [GeneratedRegex(@"^(screen|window|monitor|display|tab)[\s:#-]*\d+([:#-]\d+)*\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex GenericSurface();

    [GeneratedRegex(@"^\d+\z", RegexOptions.CultureInvariant)]
    private static partial Regex Digits();
}
