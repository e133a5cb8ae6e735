using Taltenor.Core;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.DeepLink;

// Turns browser URLs (room links, workspace invites, handoff) into navigation.
// Scheme → history path (1:1, exactly what Universal Links hand the app), then
// path → route. The path is what the server minted, so room ids are opaque.
public sealed record DeepLink(DeepLinkRoute Route, string? HandoffTicket);

public static class DeepLinkTimingRule
{
    // A link received while booting must wait for the session to settle; otherwise
    // WorkspacesRoute would be copied with zero memberships and the route would be
    // lost to the empty-membership fallback.
    public static DeepLinkTiming Decide(Taltenor.Core.APIClient.AuthSession.SessionState sessionState) => sessionState is Taltenor.Core.APIClient.AuthSession.SessionState.RestoringState
        ? DeepLinkTiming.HoldUntilSessionSettles
        : DeepLinkTiming.Follow;
}

public static class DeepLinkParser
{
    /// <summary>
    /// A recognised scheme always yields a link; paths that match no known shape become Web rather
    /// than null.
    /// </summary>
    public static DeepLink? Parse(string rawUrl, IReadOnlySet<string>? schemes = null)
    {
        string lowered = rawUrl.ToLowerInvariant();
        // Schemes are compared against the lowercased URL, so entries in the set must be lowercase
        // or they never match.
        string? prefix = (from scheme in (schemes ?? BuildConfig.UrlSchemes) select scheme + "://")
            .FirstOrDefault(candidate => lowered.StartsWith(candidate, System.StringComparison.Ordinal));
        if (prefix == null) return null;

        // Slicing the original string keeps the case of ids and slugs; only the scheme match
        // ignores case.
        string afterPrefix = rawUrl[prefix.Length..];
        if (afterPrefix.StartsWith('#')) return null; // nothing after the scheme

        // The route is everything before the first '#'.
        string fragment = SwiftText.SwiftSplit(afterPrefix, '#', 1).FirstOrDefault() ?? "";
        string path = "/" + fragment.TrimStart('/');
        if (path.StartsWith("//", System.StringComparison.Ordinal) || path.Contains("://", System.StringComparison.Ordinal)) return null; // double scheme (taltenor://https://…)

        string route = path;
        string query = "";
        int queryStart = route.IndexOf('?');
        if (queryStart >= 0)
        {
            query = route[(queryStart + 1)..];
            route = route[..queryStart];
        }

        return new DeepLink(Classify(route), Value("handoff", query));
    }

    // Just the room route carried by the text — for sharing, where a workspace
    // invite or the handoff would be noise. Deliberately narrower than what the
    // app opens: pasting a workspace invite still joins on open, it just isn't
    // something to share.
    public static DeepLinkRoute? RoomRoute(string text, IReadOnlySet<string>? schemes = null)
    {
        string trimmed = SwiftText.TrimmingWhitespacesAndNewlines(text);
        if (trimmed.Length == 0) return null;

        var parsed = Parse(trimmed, schemes);
        // A custom-scheme link that is not a room yields null here, without trying the https
        // branch.
        if (parsed != null) return RoomOnly(parsed.Route);

        // The app's own Universal Link, or a pasted path.
        string? route;
        int colon = trimmed.IndexOf(':');
        string? scheme = colon > 0 ? trimmed[..colon] : null;
        if (scheme is "https" or "http")
        {
            var url = SwiftUrl.Absolute(trimmed);
            if (url == null) return null;
            // The host is not checked; whatever path the URL has is classified.
            route = SwiftUrl.Path(url);
        }
        else if (trimmed.StartsWith('/'))
        {
            route = trimmed;
        }
        else return null;

        return RoomOnly(Classify(route));
    }

    /// <summary>
    /// Workspace and WorkspaceById are left out, so sharing a workspace link yields null.
    /// </summary>
    private static DeepLinkRoute? RoomOnly(DeepLinkRoute route) => route switch
    {
        DeepLinkRoute.Instant or DeepLinkRoute.Room or DeepLinkRoute.RoomById => route,
        _ => null,
    };

    // v1 slugs (/i/<s>, /r/<w>/<r>) go through the server's /api/resolve-share, which
    // validates and decodes them server-side — the client never parses the encrypted
    // slug itself.
    private static DeepLinkRoute Classify(string route)
    {
        // Every segment decoded, not just the first: slugs are base64url and never
        // contain /, ?, or #, so Web, Clipboard and ResolveAndCopy all open the same
        // route for the same link.
        var segments = SwiftText.SwiftSplit(route, '/', int.MaxValue).Select(s => PercentEncoding.Decode(s) ?? s).ToList();
        switch (segments.FirstOrDefault())
        {
            case null:
            case "home": return new DeepLinkRoute.Home();
            case "settings": return new DeepLinkRoute.Settings();
            // Segment counts are exact: "/i/x/extra" is not Instant and falls through to Web.
            case "i" when segments.Count == 2: return new DeepLinkRoute.Instant(segments[1]);
            case "r" when segments.Count == 3: return new DeepLinkRoute.Room(segments[1], segments[2]);
            case "w" when segments.Count == 2: return new DeepLinkRoute.Workspace(segments[1]);
            case "workspaces" when segments.Count == 2: return new DeepLinkRoute.WorkspaceById(segments[1]);
            case "workspaces" when segments.Count == 4 && segments[2] == "rooms": return new DeepLinkRoute.RoomById(segments[1], segments[3]);
            // Web carries the route as received, still percent-encoded, not the decoded segments.
            default: return new DeepLinkRoute.Web(route);
        }
    }

    // Value of one query parameter, percent-decoded (form-encoded '+' means space)
    private static string? Value(string name, string query)
    {
        foreach (var pair in SwiftText.SwiftSplit(query, '&', int.MaxValue))
        {
            // Split only once, so a value may itself contain '=': "handoff=a=b" gives "a=b".
            var kv = SwiftText.SwiftSplit(pair, '=', 1);
            if (kv.Count != 2 || kv[0] != name) continue;
            // '+' becomes a space before percent-decoding, so an encoded "%2B" still ends up as a
            // literal '+'.
            var raw = kv[1].Replace('+', ' ');
            var decoded = PercentEncoding.Decode(raw) ?? raw;
            // The first pair with the name decides, even when its value is empty:
            // "handoff=&handoff=x" gives null.
            return decoded.Length == 0 ? null : decoded;
        }
        return null;
    }
}
