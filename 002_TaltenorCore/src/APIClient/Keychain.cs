namespace Taltenor.Core.APIClient;

/// <summary>
/// Runs credential-store calls on the thread pool, so a platform store never blocks the calling thread.
/// </summary>
public static class Keychain
{
    public static Task<T> OffMainThreadAsync<T>(Func<T> operation) => Task.Run(operation);

    public static Task OffMainThreadAsync(Action operation) => Task.Run(operation);
}

/// <summary>
/// A credential store held in process memory only. Entries are copied in and out, so a caller never holds the
/// array the store keeps.
/// </summary>
public sealed class MemoryCredentialStore(string service = "memory") : ICredentialStore
{
    private readonly Lock _lock = new();
    private readonly Dictionary<string, byte[]> _items = new(StringComparer.Ordinal);

    public string Service { get; } = service;

    public byte[]? Data(string account)
    {
        lock (_lock)
        {
            // Returning a copy means a caller who edits the result cannot change the stored entry.
            return _items.TryGetValue(account, out var value) ? value.ToArray() : null;
        }
    }

    public void Set(byte[] data, string account)
    {
        lock (_lock)
        {
            // The input is copied as well, so a later change to the caller's array does not reach
            // the store.
            _items[account] = data.ToArray();
        }
    }

    public void Remove(string account)
    {
        lock (_lock)
        {
            _items.Remove(account);
        }
    }
}
