using Taltenor.Core.App;
using Taltenor.StandIn.Server;

namespace Taltenor.Tests.Server;

/// <summary>
/// The Taltenor server's stand-in, started once per test run on a free 127.0.0.1 port, with the build values
/// pointing the client at it (the way a build's TALTENORAPIBaseURL / TALTENORWebBaseURL settings do).
/// </summary>
public static class StandIn
{
    public const string AnaEmail = "ana@taltenor.test";
    public const string AnaPassword = "ana-password-1";
    public const string BenEmail = "ben@taltenor.test";
    public const string BenPassword = "ben-password-1";

    /// <summary>
    /// The Lazy starts the server only once per run. Port 0 lets the system pick a free port.
    /// </summary>
    private static readonly Lazy<Task<StandInServer>> Started = new(async () =>
    {
        var server = await StandInServer.StartAsync(0);
        // The build values can only be set after the start, since both URLs carry the port the
        // server got.
        BuildConfig.Use(new BuildValues(
            BundleIdentifier: "co.taltenor.tests",
            UrlSchemes: new HashSet<string> { "taltenor" },
            DefaultsSuiteName: "co.taltenor.tests",
            MarketingVersion: "1.0",
            BuildNumber: "1",
            ApiBaseUrl: server.ApiBaseUrl.AbsoluteUri,
            WebBaseUrl: server.BaseUrl.AbsoluteUri));
        return server;
    });

    /// <summary>
    /// Every caller shares one task. A failed start is cached and seen by all tests.
    /// </summary>
    public static Task<StandInServer> ServerAsync() => Started.Value;
}
