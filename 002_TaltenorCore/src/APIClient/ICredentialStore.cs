// CredentialStore.cs — the storage contract the authentication code needs.

namespace Taltenor.Core.APIClient;

/// <summary>Owns Taltenor's one generic-password item on the platform secret
/// store. Apple keeps one item across reinstall and updates and passes a fixed
/// account; the Windows implementation scopes the Vault item to the current
/// Windows user. Tests can inject an in-memory store.</summary>
public interface ICredentialStore
{
    /// <summary>
    /// The service name the single generic-password item is filed under.
    /// </summary>
    string Service { get; }

    byte[] Data(string account);

    /// <summary>
    /// Keyed by account, as Data and Remove are; the Apple store passes a fixed one.
    /// </summary>
    void Set(byte[] data, string account);

    void Remove(string account);
}
