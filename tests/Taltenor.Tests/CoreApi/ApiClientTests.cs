/*
 * Drives APIClient against the local server used by the test suite. Each signed-in test first
 * starts that server, logs in with its known account and keeps the returned access token. The
 * tests cover the single retry after a refused bearer token and the error raised when no fresh
 * token comes. They also cover how an unreachable server is reported and how WorkspacesAPI
 * confirms a room.
 */
using System.Net.Http;
using Taltenor.Core.APIClient;
using Local = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.CoreApi;

/// <summary>The request layer against the server's stand-in on 127.0.0.1.</summary>
public class ApiClientTests
{
    /// <summary>
    /// ServerAsync is awaited before the first request so the client has a server to reach. The
    /// login token is the good token that later tests swap in for a stale one.
    /// </summary>
    private static async Task<(APIClient Api, string Token)> SignedInAsync()
    {
        await Local.ServerAsync();
        var api = new APIClient();
        var signIn = await api.Send<AuthResponse>("POST", "/auth/login",
            new LoginRequest(Local.AnaEmail, Local.AnaPassword));
        return (api, signIn.AccessToken);
    }

    [Fact]
    public async Task A_refused_bearer_is_retried_once_with_the_token_given_after_the_rejection()
    {
        var (api, token) = await SignedInAsync();
        var rejected = new List<string?>();
        // The callback receives the rejected token. Recording it shows the callback ran once, for
        // the stale bearer, before the retried request succeeded.
        api.TokenAfterRejection = stale =>
        {
            rejected.Add(stale);
            return Task.FromResult<string?>(token);
        };

        var me = await api.Send<User>("GET", "/me", null, "stale-token");

        Assert.Equal(Local.AnaEmail, me.Email);
        Assert.Equal(["stale-token"], rejected);
    }

    [Fact]
    public async Task A_401_with_no_fresh_token_surfaces_as_the_servers_refusal()
    {
        var (api, _) = await SignedInAsync();
        var asked = 0;
        // Returning null gives no token to retry with. So the 401 reaches the caller as an
        // APIError after exactly one call to the callback.
        api.TokenAfterRejection = _ => { asked++; return Task.FromResult<string?>(null); };

        var error = await Assert.ThrowsAsync<APIError>(() => api.Send<User>("GET", "/me", null, "stale-token"));

        Assert.Equal(401, error.Status);
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task A_server_that_cannot_be_reached_is_a_transport_failure_with_status_0()
    {
        // Binding to port 0 lets the OS pick a free port. Stopping the listener at once leaves a
        // port nothing listens on, so the connection attempt fails.
        using var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var api = new APIClient { BaseUrl = new Uri($"http://127.0.0.1:{port}/api/v1") };

        var failure = await Assert.ThrowsAnyAsync<Exception>(() => api.Send<User>("GET", "/me", null, "token"));

        // The thrown failure stays a raw HttpRequestException. Transport turns it into a status-0
        // error whose message names the host.
        Assert.True(APIError.IsTransportFailure(failure));
        var shown = APIError.Transport(failure, api.BaseUrl);
        Assert.Equal(0, shown.Status);
        Assert.Contains("127.0.0.1", shown.Message);
        Assert.IsType<HttpRequestException>(failure);
    }

    [Fact]
    public async Task A_rejoin_goes_ahead_unless_the_room_is_gone()
    {
        var (api, token) = await SignedInAsync();
        var workspaces = new WorkspacesAPI(api, () => Task.FromResult(token));
        var workspace = (await workspaces.ListWorkspacesAsync())[0];
        var room = (await workspaces.ListRoomsAsync(workspace.Id))[0];

        // A listed room confirms as true, and an unknown id gives false rather than throwing.
        Assert.True(await workspaces.ConfirmRoomAsync(room.Id));
        Assert.False(await workspaces.ConfirmRoomAsync("no-such-room"));
    }
}
