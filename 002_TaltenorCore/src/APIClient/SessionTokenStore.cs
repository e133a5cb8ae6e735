namespace Taltenor.Core.APIClient;

/// <summary>Stores and migrates the session token. The Apple UI can move a
/// value stored before the shared JSON envelope existed; Windows has no prior
/// release and implements the same boundary with its Windows stores.</summary>
public interface ISessionTokenStore
{
    Task<string?> GetStringAsync(string account);

    Task SetAsync(string value, string account);

    Task RemoveAsync(string account);

    /// <summary>
    /// On Apple this moves values stored before the shared JSON envelope; Windows has no prior
    /// release.
    /// </summary>
    Task MigrateAsync(IReadOnlyList<string> accounts);
}
