using Taltenor.Core.App;

namespace Taltenor.Core.APIClient;

/// <summary>
/// The servers this build talks to, from the build values <see cref="BuildConfig"/>
/// reads; a blank value means production.
/// </summary>
public static class AppEnvironment
{
    public const string ProductionApiBaseUrl = "https://taltenor.example/api/v1";
    public const string ProductionWebBaseUrl = "https://taltenor.example/";

    /// <summary>The API root every request path is appended to, e.g. `https://host/api/v1`.</summary>
    public static Uri ApiBaseUrl => Resolve(BuildConfig.ApiBaseUrlSetting, ProductionApiBaseUrl);

    /// <summary>The web product's root, ending in `/` so relative pages resolve under it.</summary>
    public static Uri WebBaseUrl
    {
        get
        {
            var url = Resolve(BuildConfig.WebBaseUrlSetting, ProductionWebBaseUrl);
            return url.AbsolutePath.EndsWith('/') ? url : new Uri(url.AbsoluteUri + "/");
        }
    }

    /// <summary>
    /// The setting is trimmed, and a blank, relative or unparseable value falls back to production.
    /// </summary>
    private static Uri Resolve(string setting, string production) =>
        Uri.TryCreate(setting.Trim(), UriKind.Absolute, out var url) ? url : new Uri(production);

    /// <summary>
    /// An avatar, branding or picture key as an address: absolute `https`,
    /// `http` and `data:` URLs stand as they are, and a relative key resolves
    /// against <paramref name="baseUrl"/> (the API root when none is given).
    /// </summary>
    public static Uri? ResolveAvatarUrl(string? key, Uri? baseUrl = null)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        if (Uri.TryCreate(key, UriKind.Absolute, out var absolute) && absolute.Scheme is "https" or "http" or "data")
            return absolute;
        var root = baseUrl ?? ApiBaseUrl;
        var folder = root.AbsoluteUri.EndsWith('/') ? root : new Uri(root.AbsoluteUri + "/");
        return Uri.TryCreate(folder, key, out var resolved) ? resolved : null;
    }
}
