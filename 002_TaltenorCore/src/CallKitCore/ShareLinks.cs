using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.CallKitCore;

/// <summary>The web links the app hands out: a room's invite link and the privacy policy.</summary>
public static class ShareLinks
{
    /// <summary>
    /// A room's link on the web site. With a room slug, the workspace room <c>/r/{workspace}/{room}</c>;
    /// without one, <paramref name="pathOrWorkspace"/> is the share path the server gave (<c>/i/{code}</c>).
    /// Null when the result is not a link.
    /// </summary>
    public static Uri? Room(string pathOrWorkspace, string? roomSlug = null, Uri? webBaseUrl = null)
    {
        // Without a slug, leading slashes collapse to one, so "i/x" and "/i/x" give the same path.
        // With a slug, both parts are escaped, so a slash inside one cannot add a path segment.
        var path = roomSlug is null
            ? "/" + pathOrWorkspace.TrimStart('/')
            : $"/r/{Uri.EscapeDataString(pathOrWorkspace)}/{Uri.EscapeDataString(roomSlug)}";
        var baseText = (webBaseUrl ?? AppEnvironment.WebBaseUrl).GetLeftPart(UriPartial.Path).TrimEnd('/');
        // Returns null instead of throwing when the join is not an absolute URI.
        return Uri.TryCreate(baseText + path, UriKind.Absolute, out var link) ? link : null;
    }

    /// <summary>A link as it is shown: no scheme, no trailing slash.</summary>
    public static string Display(Uri url)
    {
        // The scheme is left out, and escaped characters are shown readably.
        var text = url.GetComponents(UriComponents.Host | UriComponents.Port | UriComponents.PathAndQuery | UriComponents.Fragment,
            UriFormat.Unescaped);
        return text.TrimEnd('/');
    }

    /// <summary>The privacy policy in the app's language.</summary>
    public static Uri PrivacyPolicy(AppLanguage language, Uri? webBaseUrl = null)
    {
        var baseText = (webBaseUrl ?? AppEnvironment.WebBaseUrl).GetLeftPart(UriPartial.Path).TrimEnd('/');
        return new Uri($"{baseText}/{language.RawValue()}/privacy");
    }
}
