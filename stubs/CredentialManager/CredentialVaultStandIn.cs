// Stands in for Windows' Credential Manager (advapi32 CredReadW / CredWriteW / CredDeleteW), which can't run here:
// one vault for the whole process, so what one store writes survives into the next store of the same service,
// as generic credentials survive an app's restart.
using System.Collections.Concurrent;
using Taltenor.Core.APIClient;

namespace Taltenor.StandIn.CredentialManager;

public sealed class CredentialVaultStandIn(string service) : ICredentialStore
{
    /// <summary>CRED_MAX_CREDENTIAL_BLOB_SIZE: the largest blob a generic credential holds.</summary>
    public const int MaximumBlobBytes = 5 * 512;
    private const int ErrorInvalidParameter = 87;

    private static readonly ConcurrentDictionary<string, byte[]> Vault = new(StringComparer.OrdinalIgnoreCase);

    public string Service { get; } = service;

    // Targets are "service:account" and, like Credential Manager's, compared without case.
    private string Target(string account) => Service + ":" + account;

    public byte[]? Data(string account) => Vault.TryGetValue(Target(account), out var blob) ? blob.ToArray() : null;

    public void Set(byte[] data, string account)
    {
        if (data.Length > MaximumBlobBytes) throw new KeychainFailure(ErrorInvalidParameter);
        Vault[Target(account)] = data.ToArray();
    }

    public void Remove(string account) => Vault.TryRemove(Target(account), out _);
}
