/*
 * Wraps the per-workspace integration endpoints for Slack, Notion, Google and Figma as extension
 * methods on WorkspacesAPI, along with the records they send and receive. Each call first awaits
 * an access token from the api and then sends the request through api.Api. Start methods return
 * the authorize URL from the server, made absolute with SwiftUrl.Absolute so the caller can open
 * it. Disconnect and target calls discard the response data. Notion, Google and Figma status calls
 * turn a 404 into null.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Settings;

public sealed record GoogleStatus
{
    /// <summary>
    /// Being required, this must be set whenever the record is built in code. The nullable members
    /// stay null when not given.
    /// </summary>
    public required bool Connected { get; init; }
    public string? Email { get; init; }
    public string? LastError { get; init; }
    /// <summary>
    /// Nullable, so "not reported" (null) stays distinct from an explicit false.
    /// </summary>
    public bool? PickerAvailable { get; init; }
}

public sealed record FigmaStatus
{
    public required bool Connected { get; init; }
    public string? Email { get; init; }
    public string? LastError { get; init; }

    /// Authorization has been revoked — reconnect required.
    [System.Text.Json.Serialization.JsonIgnore]
    public bool AccessLost => Connected && (LastError?.StartsWith("unauthorized", StringComparison.Ordinal) ?? false);
}

public sealed record FigmaStartRequest
{
    /// <summary>
    /// This is computed on every read rather than stored, so each FigmaStartRequest carries the
    /// same value and nothing can set it.
    /// </summary>
    public string? Via => "system-browser";
}

/// <summary>
/// This is the shape of every start response; its string is handed to SwiftUrl.Absolute before it
/// is returned.
/// </summary>
public sealed record AuthorizeURL(string AuthorizeUrl);

/// A Notion page from GET pages — `current`=true when it is the configured hub.
public sealed record NotionPage(string Id, string Title)
{
    public bool Current { get; init; }
}

public sealed record NotionTargetRequest(string PageId);

/// Per-workspace integrations: connect/disconnect + status.
public static class IntegrationsAPI
{
    /// <summary>
    /// Unlike the other status calls, there is no 404 catch here, so any APIError reaches the
    /// caller instead of becoming null.
    /// </summary>
    public static async Task<SlackStatus> SlackStatusAsync(this WorkspacesAPI api) =>
        await api.Api.Send<SlackStatus>("GET", "/integrations/slack/oauth/status", null, await api.AccessToken());

    public static async Task<Uri> StartSlackConnectAsync(this WorkspacesAPI api)
    {
        var start = await api.Api.Send<AuthorizeURL>("POST", "/integrations/slack/oauth/start", null, await api.AccessToken());
        return SwiftUrl.Absolute(start.AuthorizeUrl);
    }

    public static async Task DisconnectSlackAsync(this WorkspacesAPI api) =>
        await api.Api.SendReturningData("POST", "/integrations/slack/oauth/disconnect", null, await api.AccessToken());

    public static async Task<NotionStatus?> NotionStatusAsync(this WorkspacesAPI api)
    {
        // The filter catches only APIError with Status 404 and returns null. Other statuses and
        // other exception types propagate.
        try { return await api.Api.Send<NotionStatus>("GET", "/integrations/notion/oauth/status", null, await api.AccessToken()); }
        catch (APIError e) when (e.Status == 404) { return null; }
    }

    public static async Task<Uri> StartNotionConnectAsync(this WorkspacesAPI api)
    {
        var start = await api.Api.Send<AuthorizeURL>("POST", "/integrations/notion/oauth/start", null, await api.AccessToken());
        return SwiftUrl.Absolute(start.AuthorizeUrl);
    }

    public static async Task DisconnectNotionAsync(this WorkspacesAPI api) =>
        await api.Api.SendReturningData("POST", "/integrations/notion/oauth/disconnect", null, await api.AccessToken());

    public static async Task<ValueList<NotionPage>> NotionPagesAsync(this WorkspacesAPI api) =>
        await api.Api.Send<ValueList<NotionPage>>("GET", "/integrations/notion/oauth/pages", null, await api.AccessToken());

    /// <summary>
    /// The page id is wrapped in NotionTargetRequest to form the request body; the response data is
    /// not read.
    /// </summary>
    public static async Task SetNotionTargetAsync(this WorkspacesAPI api, string pageId) =>
        await api.Api.SendReturningData("POST", "/integrations/notion/oauth/target", new NotionTargetRequest(pageId), await api.AccessToken());

    public static async Task<GoogleStatus?> GoogleStatusAsync(this WorkspacesAPI api)
    {
        try { return await api.Api.Send<GoogleStatus>("GET", "/integrations/google/oauth/status", null, await api.AccessToken()); }
        catch (APIError e) when (e.Status == 404) { return null; }
    }

    public static async Task<Uri> StartGoogleConnectAsync(this WorkspacesAPI api)
    {
        var start = await api.Api.Send<AuthorizeURL>("POST", "/integrations/google/oauth/start", null, await api.AccessToken());
        return SwiftUrl.Absolute(start.AuthorizeUrl);
    }

    public static async Task DisconnectGoogleAsync(this WorkspacesAPI api) =>
        await api.Api.SendReturningData("POST", "/integrations/google/oauth/disconnect", null, await api.AccessToken());

    public static async Task<FigmaStatus?> FigmaStatusAsync(this WorkspacesAPI api)
    {
        try { return await api.Api.Send<FigmaStatus>("GET", "/integrations/figma/oauth/status", null, await api.AccessToken()); }
        catch (APIError e) when (e.Status == 404) { return null; }
    }

    public static async Task<Uri> StartFigmaConnectAsync(this WorkspacesAPI api)
    {
        // This is the only start call that sends a body, a FigmaStartRequest carrying its fixed
        // Via value; the other providers send null.
        var start = await api.Api.Send<AuthorizeURL>("POST", "/integrations/figma/oauth/start", new FigmaStartRequest(), await api.AccessToken());
        return SwiftUrl.Absolute(start.AuthorizeUrl);
    }

    public static async Task DisconnectFigmaAsync(this WorkspacesAPI api) =>
        await api.Api.SendReturningData("POST", "/integrations/figma/oauth/disconnect", null, await api.AccessToken());
}
