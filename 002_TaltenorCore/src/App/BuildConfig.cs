using System.Reflection;

namespace Taltenor.Core.App;

/// <summary>
/// What the binary was built as, fixed when it was compiled. One process has one identity: these
/// values name its defaults suite, answer which links it will accept, and carry the servers it
/// signs in against. They do not change while it runs, so they read nothing that can.
/// </summary>
/// <remarks>
/// A host may resolve its configuration before the first access and install it with
/// <see cref="Use"/>; otherwise the entry assembly's build metadata is read.
/// </remarks>
public static class BuildConfig
{
    /// <summary>
    /// When set, this wins on every read. Lazy is then never touched, so the entry assembly is not
    /// read.
    /// </summary>
    private static BuildValues? _override;

    /// <summary>
    /// Installs a configuration resolved by a host. Must run before anything reads this type.
    /// </summary>
    public static void Use(BuildValues values)
    {
        _override = values;
    }

    static BuildValues Values => _override ?? Lazy.Value;

    /// <summary>
    /// A nested holder defers FromEntryAssembly until the first read without an override.
    /// </summary>
    private static class Lazy
    {
        public static readonly BuildValues Value = BuildValues.FromEntryAssembly();
    }

    public static string BundleIdentifier => Values.BundleIdentifier;

    /// <summary>Lower-cased.</summary>
    public static IReadOnlySet<string> UrlSchemes => Values.UrlSchemes;

    public static string DefaultsSuiteName => Values.DefaultsSuiteName;

    public static string MarketingVersion => Values.MarketingVersion;

    public static string BuildNumber => Values.BuildNumber;

    /// <summary>The raw build-time value; blank means production. Server resolution owns the production default.</summary>
    public static string ApiBaseUrlSetting => Values.ApiBaseUrl;

    /// <summary>The raw build-time value; blank means production. Server resolution owns the production default.</summary>
    public static string WebBaseUrlSetting => Values.WebBaseUrl;

    public static bool IsAppUrl(Uri url)
    {
        // The set holds lower-cased schemes with an ordinal comparer, so the scheme is lower-cased
        // before lookup.
        return UrlSchemes.Contains(url.Scheme.ToLowerInvariant());
    }
}

/// <summary>
/// A build's identity and server selection: the values the platform-neutral core reads.
/// </summary>
/// <remarks>
/// Build identity is compile-time data; it must not be sourced from process environment or CLI
/// arguments.
/// </remarks>
public sealed record BuildValues(
    string BundleIdentifier,
    IReadOnlySet<string> UrlSchemes,
    string DefaultsSuiteName,
    string MarketingVersion,
    string BuildNumber,
    string ApiBaseUrl,
    string WebBaseUrl)
{
    /// <summary>
    /// These must match the AssemblyMetadata keys written at build time. A mismatch reads as blank,
    /// not as an error.
    /// </summary>
    public const string BundleIdentifierKey = "TALTENORAppIdentifier";
    public const string UrlSchemesKey = "TALTENORURLSchemes";
    public const string DefaultsSuiteKey = "TALTENORDefaultsSuite";
    public const string MarketingVersionKey = "TALTENORMarketingVersion";
    public const string BuildNumberKey = "TALTENORBuildNumber";
    public const string ApiBaseUrlKey = "TALTENORAPIBaseURL";
    public const string WebBaseUrlKey = "TALTENORWebBaseURL";

    /// <summary>
    /// Reads the running assembly's build metadata. Empty when a value was not supplied, which the
    /// consumers already treat as "use the default".
    /// </summary>
    public static BuildValues FromEntryAssembly()
    {
        // With duplicate keys the last attribute wins, and a null value becomes "". With no entry
        // assembly, every value is blank.
        Dictionary<string, string> metadata = Assembly.GetEntryAssembly()?
                .GetCustomAttributes<AssemblyMetadataAttribute>()
                .GroupBy(attribute => attribute.Key, StringComparer.Ordinal)
                .ToDictionary(group => group.Key, group => group.Last().Value ?? "", StringComparer.Ordinal)
            ?? new Dictionary<string, string>(StringComparer.Ordinal);

        string Read(string key) => metadata.TryGetValue(key, out string? value) ? value : "";

        // Schemes are trimmed and lower-cased; blank entries are dropped.
        HashSet<string> schemes = Read(UrlSchemesKey)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(scheme => scheme.ToLowerInvariant())
            .Where(scheme => scheme.Length > 0)
            .ToHashSet(StringComparer.Ordinal);

        return new BuildValues(
            BundleIdentifier: Read(BundleIdentifierKey),
            UrlSchemes: schemes,
            DefaultsSuiteName: Read(DefaultsSuiteKey),
            MarketingVersion: Read(MarketingVersionKey) is { Length: > 0 } version
                ? version
                : Assembly.GetEntryAssembly()?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "",
            BuildNumber: Read(BuildNumberKey),
            ApiBaseUrl: Read(ApiBaseUrlKey),
            WebBaseUrl: Read(WebBaseUrlKey));
    }
}
