using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;
using Taltenor.StandIn.CredentialManager;
using Xunit;
using Local = Taltenor.Tests.Server.StandIn;

namespace Taltenor.Tests.CoreApi;

/// <summary>The account's preferences over PreferencesAPI, against the server's stand-in.</summary>
public class SessionTests
{
    private static AuthSession NewSession(APIClient api) => new(api,
        new SessionKeychain(new CredentialVaultStandIn("coreapi.tests." + Guid.NewGuid().ToString("N"))),
        new TaltenorDefaults(Path.Combine(Path.GetTempPath(), "coreapi-" + Guid.NewGuid().ToString("N") + ".json")));

    [Fact]
    public async Task Preferences_load_and_a_change_is_saved_on_the_server()
    {
        await Local.ServerAsync();
        var api = new APIClient();
        var session = NewSession(api);
        await session.SignInAsync(Local.BenEmail, Local.BenPassword);
        var store = new PreferencesStore(new PreferencesAPI(api, session.AccessTokenForRequestAsync));

        await store.LoadAsync();
        Assert.True(store.IsLoaded);
        var idleMusic = store.Preferences.IdleMusic;
        await store.UpdateAsync(p => p with { IdleMusic = !idleMusic });

        Assert.Null(store.LastError);
        var reloaded = new PreferencesStore(new PreferencesAPI(api, session.AccessTokenForRequestAsync));
        await reloaded.LoadAsync();
        Assert.Equal(!idleMusic, reloaded.Preferences.IdleMusic);
    }
}
