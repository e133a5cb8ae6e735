using Taltenor.Core.APIClient;
using Taltenor.Core.Presence;
using Taltenor.Core.Preferences;
using Taltenor.StandIn.CredentialManager;
using Taltenor.StandIn.Server;
using ServerStandIn = Taltenor.Tests.Server.StandIn;

namespace Taltenor.Tests.Jobs;

/// <summary>
/// The account, workspace and presence parts joined as AppDelegate.DidFinishLaunching joins them
/// (gaps/app.md A.2, steps 3, 4 and 11), against the server's stand-in. A second instance over the same
/// credential service and defaults file is the app launched again.
/// </summary>
public sealed class AppParts : IAsyncDisposable
{
    public required StandInServer Server { get; init; }
    public required string Service { get; init; }
    public required string DefaultsPath { get; init; }
    public required CredentialVaultStandIn Vault { get; init; }
    public required TaltenorDefaults Defaults { get; init; }
    public required APIClient Client { get; init; }
    public required AuthSession Session { get; init; }
    public required WorkspacesAPI Api { get; init; }
    public required WorkspaceStore Workspaces { get; init; }
    public required PresenceController Presence { get; init; }
    /// <summary>MainWindowModels.AccountSocket: the no-workspace landing's account-scope socket, on the presence token source.</summary>
    public required Func<PresenceSocket> AccountSocket { get; init; }

    /// <summary>What the last sign-in change started (AppDelegate.SignedInStateChangedAsync).</summary>
    public Task Settled { get; private set; } = Task.CompletedTask;

    public static async Task<AppParts> StartAsync(string? service = null, string? defaultsPath = null)
    {
        var server = await ServerStandIn.ServerAsync();
        // Each instance gets its own credential service name by default, so stored tokens never
        // leak between tests running side by side.
        service ??= "co.taltenor.tests.session." + Guid.NewGuid().ToString("N");
        defaultsPath ??= Path.Combine(Path.GetTempPath(), "taltenor-tests", Guid.NewGuid().ToString("N") + ".json");
        var vault = new CredentialVaultStandIn(service);
        var defaults = new TaltenorDefaults(defaultsPath);
        var client = new APIClient();
        var session = new AuthSession(client, new SessionKeychain(vault), defaults);
        var api = new WorkspacesAPI(client, session.AccessTokenForRequestAsync, session.TokenAfterRejectionAsync);
        var workspaces = new WorkspaceStore(api, defaults);
        // When refresh is true, the presence token comes from a full token refresh; when false,
        // the session's current access token is used, the same one requests get.
        Func<bool, Task<string?>> presenceToken = async refresh =>
            refresh ? (await session.RefreshTokensAsync()).AccessToken : await session.AccessTokenForRequestAsync();
        var presence = new PresenceController(presenceToken);
        workspaces.OnWorkspaceChange = ws => presence.Connect(ws.Id);
        workspaces.OnNoWorkspace = presence.Disconnect;
        // The snapshot maps each loaded room's id to its occupant count in the presence store, so
        // a room nobody is in maps to whatever count the store returns for it.
        workspaces.OccupancySnapshot = () => workspaces.Rooms.ToDictionary(r => r.Id, r => presence.Store.OccupantCount(r.Id));
        // The reload task is discarded, so presence never waits for it and a failed reload is not
        // seen here.
        presence.OnRoomsChanged = () => _ = workspaces.ReloadRoomsAsync();
        var parts = new AppParts
        {
            Server = server, Service = service, DefaultsPath = defaultsPath, Vault = vault, Defaults = defaults,
            Client = client, Session = session, Api = api, Workspaces = workspaces, Presence = presence,
            AccountSocket = () => new PresenceSocket(presenceToken),
        };
        // The handler is set only after parts exists because it writes parts.Settled; each change
        // replaces Settled, so it always holds the newest change's task.
        session.OnStateChange = state => parts.Settled = parts.SignedInStateChangedAsync(state);
        return parts;
    }

    /// <summary>
    /// State changes other than signed in and signed out do nothing here.
    /// </summary>
    private async Task SignedInStateChangedAsync(AuthSession.SessionState state)
    {
        switch (state)
        {
            case AuthSession.SessionState.SignedInState:
                await Workspaces.LoadAsync(null);
                break;
            case AuthSession.SessionState.SignedOutState:
                Presence.Disconnect();
                Workspaces.Clear();
                break;
        }
    }

    public async Task SignInAsync(string email, string password)
    {
        await Session.SignInAsync(email, password);
        // Settled is awaited after sign-in so callers see workspaces already loaded; if sign-in
        // raised no state change, this awaits the earlier task.
        await Settled;
    }

    /// <summary>Waits until the condition holds (a pushed event arrived), failing after a few seconds.</summary>
    public static async Task EventuallyAsync(Func<bool> condition)
    {
        // The condition is polled every 25 ms for up to 10 seconds, about 400 checks, and is
        // checked before each wait, so one already true returns at once.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("the awaited change never came");
            await Task.Delay(25);
        }
    }

    /// <summary>
    /// Presence is disconnected before it is disposed, and the defaults file is removed.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        Presence.Disconnect();
        Presence.Dispose();
        File.Delete(DefaultsPath);
        return ValueTask.CompletedTask;
    }
}
