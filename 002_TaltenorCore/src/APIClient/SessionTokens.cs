namespace Taltenor.Core.APIClient;

/// <summary>
/// The active session token store, plus an optional older store whose entries are moved into it.
/// <para>
/// Reads try the current store first and fall back to the legacy one, treating a legacy store that refuses the
/// read as holding nothing. Writes go to the current store and then remove the legacy copy; a legacy removal that
/// fails is logged and left. Deletes try both stores and rethrow the first failure.
/// </para>
/// </summary>
public sealed class SessionKeychain(ICredentialStore current, ICredentialStore? legacy = null) : ISessionTokenStore
{
    public ICredentialStore Current { get; } = current;

    public ICredentialStore? Legacy { get; } = legacy;

    /// <summary>
    /// The app's own session store: Credential Manager where the OS has one and memory where it does not.
    /// </summary>
    public static SessionKeychain Session => LazySession.Value;

    public string? ReadString(string account)
    {
        // A KeychainFailure from the current store is not caught here. It reaches the caller, and
        // the legacy store is not tried.
        var current = Current.String(account);
        if (current is not null) return current;
        try
        {
            return Legacy?.String(account);
        }
        catch (KeychainFailure)
        {
            return null;
        }
    }

    public void Write(string value, string account)
    {
        Current.Set(value, account);
        if (Legacy is null) return;
        // The current store holds the value now, so a legacy copy that will not go is only logged.
        try { Legacy.Remove(account); }
        catch (KeychainFailure failure) { App.Log.Auth($"keychain: could not delete the old copy of {account}: {failure.Message}"); }
    }

    public void Delete(string account)
    {
        KeychainFailure? current = null;
        try { Current.Remove(account); } catch (KeychainFailure failure) { current = failure; }
        // The legacy removal runs even when the current one failed. The ??= keeps the current
        // store's failure ahead of the legacy one.
        try { Legacy?.Remove(account); } catch (KeychainFailure failure) { current ??= failure; }
        if (current is not null) throw current;
    }

    /// <summary>
    /// Moves any entry the legacy store still holds into <see cref="Current"/>.
    /// </summary>
    public void MigrateNow(IReadOnlyList<string> accounts)
    {
        if (Legacy is null) return;

        foreach (var account in accounts)
        {
            try
            {
                var value = Legacy.String(account);
                if (value is null) continue;
                // A value already in the current store wins: the legacy copy is removed without
                // overwriting it.
                if (Current.String(account) is null)
                {
                    Current.Set(value, account);
                    // The legacy copy goes only once the current store returns the same string. A
                    // write that did not stick therefore never loses the token, and the next run
                    // tries the move again.
                    if (Current.String(account) != value)
                    {
                        App.Log.Auth($"keychain: {account} did not read back after the move, old copy kept");
                        continue;
                    }
                }
                // Any KeychainFailure from here on is logged per account, so one account's failure
                // does not stop the others.
                Legacy.Remove(account);
                App.Log.Auth($"keychain: moved {account} to the current store");
            }
            catch (KeychainFailure failure)
            {
                App.Log.Auth($"keychain: could not move {account}: {failure.Message}");
            }
        }
    }

    // Each call onto the platform store moves to the thread pool, so it never blocks the caller's thread.

    public Task<string?> GetStringAsync(string account) => Keychain.OffMainThreadAsync(() => ReadString(account));
    public Task SetAsync(string value, string account) => Keychain.OffMainThreadAsync(() => Write(value, account));
    public Task RemoveAsync(string account) => Keychain.OffMainThreadAsync(() => Delete(account));

    /// <summary>
    /// Moves the legacy copies off the caller's thread; a failure is logged, never thrown.
    /// </summary>
    public async Task MigrateAsync(IReadOnlyList<string> accounts)
    {
        try
        {
            await Keychain.OffMainThreadAsync(() => MigrateNow(accounts));
        }
        catch (Exception failure)
        {
            App.Log.Auth($"keychain: migration failed: {failure.Message}");
        }
    }

    // The store differs per platform, so the choice of store is made here once, where the platform is known.
    private static readonly Lazy<SessionKeychain> LazySession = new(() =>
    {
        // The service name is the build's defaults suite with a '.session' suffix.
        var service = $"{App.BuildConfig.DefaultsSuiteName}.session";

        if (OperatingSystem.IsWindows())
        {
            // No legacy store is passed, so MigrateNow returns at once on this instance.
            return new SessionKeychain(new CredentialManagerStore(service));
        }

        // No OS store here: tokens are kept in memory.
        App.Log.Auth($"keychain: no Credential Manager on this system, tokens are kept in memory");
        // With this store, tokens do not outlive the process.
        return new SessionKeychain(new MemoryCredentialStore(service));
    });
}
