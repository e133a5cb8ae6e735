using Taltenor.Core.APIClient;
using Taltenor.Core.DeepLink;
using ServerStandIn = Taltenor.Tests.Server.StandIn;
using Xunit;

namespace Taltenor.Tests.Jobs;

/// <summary>The account session against the server's stand-in.</summary>
public class AccountJobsTests
{
    [Fact]
    public async Task Sign_in_keeps_the_pair_in_the_credential_store_and_a_wrong_password_shows_the_servers_message()
    {
        await using var app = await AppParts.StartAsync();

        // A wrong password surfaces the server's own message and sets no user.
        await app.Session.SignInAsync(ServerStandIn.BenEmail, "not-the-password");
        Assert.Equal("Invalid email or password.", app.Session.SignInError);
        Assert.Null(app.Session.User);

        await app.SignInAsync(ServerStandIn.BenEmail, ServerStandIn.BenPassword);
        Assert.Null(app.Session.SignInError);
        Assert.Equal(ServerStandIn.BenEmail, app.Session.User?.Email);
        Assert.NotNull(app.Vault.String(AuthSession.RefreshAccount));
        // The stored access token's subject must be the signed-in user's id.
        Assert.Equal(app.Session.User!.Id, AccessToken.Parse(app.Vault.String(AuthSession.AccessAccount))?.Subject);
    }

    [Fact]
    public async Task A_relaunch_restores_the_session_and_a_refresh_rotates_the_pair()
    {
        await using var first = await AppParts.StartAsync();
        await first.SignInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);

        // Sharing the service and defaults path makes this a relaunch over the same stored state.
        await using var relaunch = await AppParts.StartAsync(first.Service, first.DefaultsPath);
        await relaunch.Session.RestoreAsync();
        Assert.IsType<AuthSession.SessionState.SignedInState>(relaunch.Session.State);
        Assert.Equal(ServerStandIn.AnaEmail, relaunch.Session.User?.Email);

        // Refreshing rotates the pair and stores the new refresh token. The spent one is then
        // refused with 401.
        var spent = relaunch.Vault.String(AuthSession.RefreshAccount)!;
        var pair = await relaunch.Session.RefreshTokensAsync();
        Assert.NotEqual(spent, pair.RefreshToken);
        Assert.Equal(pair.RefreshToken, relaunch.Vault.String(AuthSession.RefreshAccount));
        var reused = await Assert.ThrowsAsync<APIError>(() =>
            relaunch.Client.Send<TokenPair>("POST", "/auth/refresh", new RefreshRequest(spent)));
        Assert.Equal(401, reused.Status);
    }

    [Fact]
    public async Task A_handoff_link_signs_in_and_opens_its_workspace()
    {
        await using var app = await AppParts.StartAsync();
        await app.Session.RestoreAsync();
        // Starts signed out, so only the handoff ticket can sign Ana in.
        Assert.IsType<AuthSession.SessionState.SignedOutState>(app.Session.State);

        // The web site, signed in as Ana, mints the ticket it puts in the link.
        var web = await app.Client.Send<AuthResponse>("POST", "/auth/login", new LoginRequest(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword));
        var ticket = await app.Client.Send<HandoffTicket>("POST", "/auth/desktop-handoff", null, web.AccessToken);
        var links = new DeepLinkFollower(app.Session, app.Workspaces, app.Api, new LinkNotices(), new DeepLinkSurfaces
        {
            ShowMainWindow = () => { }, OpenWeb = _ => { },
            JoinRoom = _ => Task.FromResult(true), JoinInstantRoom = (_, _) => Task.FromResult(true),
        });

        // Handle reports the outcome at once. The sign-in and workspace load finish on followed
        // and Settled.
        var (outcome, _, followed) = links.Handle("taltenor://w/acme?handoff=" + ticket.Ticket);
        await followed;
        await app.Settled;

        Assert.Equal(DeepLinkFollower.Outcome.Followed, outcome);
        Assert.Equal(ServerStandIn.AnaEmail, app.Session.User?.Email);
        Assert.Equal("acme", app.Workspaces.Selected?.Slug);
    }

    [Fact]
    public async Task Sign_out_revokes_the_session_on_the_server_and_clears_the_store()
    {
        await using var app = await AppParts.StartAsync();
        await app.SignInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        var refresh = app.Vault.String(AuthSession.RefreshAccount)!;

        await app.Session.SignOutAsync();
        // Waits for the server revoke before the store and server are checked.
        await app.Session.SettleAsync(TimeSpan.FromSeconds(5));
        await app.Settled;

        Assert.IsType<AuthSession.SessionState.SignedOutState>(app.Session.State);
        Assert.Null(app.Vault.String(AuthSession.RefreshAccount));
        Assert.Empty(app.Workspaces.Workspaces);
        var revoked = await Assert.ThrowsAsync<APIError>(() =>
            app.Client.Send<TokenPair>("POST", "/auth/refresh", new RefreshRequest(refresh)));
        Assert.Equal(401, revoked.Status);
    }

    // The session rules the jobs rest on.

    [Fact]
    public async Task A_token_too_short_lived_to_refresh_ahead_is_refreshed_after_its_401_and_the_request_retried()
    {
        await using var app = await AppParts.StartAsync();
        await app.SignInAsync("fay@taltenor.test", "fay-password-1"); // her access tokens live 2 s
        var spent = app.Vault.String(AuthSession.RefreshAccount);

        // Past the 2 s expiry. The first request gets a 401, then the client refreshes and
        // retries; the rotated refresh token shows a refresh happened.
        await Task.Delay(TimeSpan.FromSeconds(2.5));
        await app.Workspaces.LoadAsync();

        Assert.Null(app.Workspaces.LoadError);
        Assert.Equal("acme", app.Workspaces.Selected?.Slug);
        Assert.NotEqual(spent, app.Vault.String(AuthSession.RefreshAccount));
    }

    [Fact]
    public async Task A_session_the_server_ended_is_signed_out_at_the_next_launch()
    {
        await using var first = await AppParts.StartAsync();
        await first.SignInAsync(ServerStandIn.AnaEmail, ServerStandIn.AnaPassword);
        // Signed out elsewhere: the web revokes the same session.
        await first.Client.SendReturningData("POST", "/auth/logout",
            new RefreshRequest(first.Vault.String(AuthSession.RefreshAccount)!), null, null);

        // The relaunch restores from storage, finds the session revoked, signs out and clears the
        // stored refresh token.
        await using var relaunch = await AppParts.StartAsync(first.Service, first.DefaultsPath);
        await relaunch.Session.RestoreAsync();
        await relaunch.Session.SettleAsync(TimeSpan.FromSeconds(5));

        Assert.IsType<AuthSession.SessionState.SignedOutState>(relaunch.Session.State);
        Assert.Null(relaunch.Vault.String(AuthSession.RefreshAccount));
    }

    /// <summary>
    /// Only the ticket field of the handoff response is read.
    /// </summary>
    private sealed record HandoffTicket(string Ticket);
}
