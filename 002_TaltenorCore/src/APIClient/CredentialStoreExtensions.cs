namespace Taltenor.Core.APIClient;

/// <summary>
/// The reading and writing shapes ride on the byte contract, so every store is also a string store.
/// </summary>
public static class CredentialStoreExtensions
{
    /// <summary>
    /// What the entry holds as UTF-8 text, or <see langword="null"/> when nothing is stored.
    /// </summary>
    /// <exception cref="KeychainFailure">Thrown when the platform store cannot be read.</exception>
    public static string? String(this ICredentialStore store, string account)
    {
        var data = store.Data(account);
        return data is null ? null : System.Text.Encoding.UTF8.GetString(data);
    }

    public static void Set(this ICredentialStore store, string value, string account) =>
        store.Set(System.Text.Encoding.UTF8.GetBytes(value), account);
}

/// <summary>
/// A platform credential store that refused an operation in a way the app could not expect.
/// </summary>
/// <remarks>
/// Shaped to <see cref="IEquatable{T}"/> by the platform status code, so two failures with the same status are equal.
/// </remarks>
/// <param name="unexpectedStatus">The underlying platform error code, kept for logs.</param>
public sealed class KeychainFailure(int unexpectedStatus)
    : Exception($"Platform credential store refused the operation (status {unexpectedStatus})")
    , IEquatable<KeychainFailure>
{
    /// <summary>
    /// The underlying platform error code, kept for logs.
    /// </summary>
    public int UnexpectedStatus { get; } = unexpectedStatus;

    /// <summary>What the platform said about the failure, where it said anything.</summary>
    public string? Detail { get; }

    public KeychainFailure(int unexpectedStatus, string detail) : this(unexpectedStatus) => Detail = detail;

    public override string Message => Detail is null ? base.Message : base.Message + ": " + Detail;

    // Structural equality on the one field that defines this failure, so tests compare exceptions by value rather
    // than by whether two of them happen to be the same reference.
    public bool Equals(KeychainFailure? other) => other is not null && other.UnexpectedStatus == this.UnexpectedStatus;
    public override bool Equals(object? obj) => obj is KeychainFailure other && this.Equals(other);
    public override int GetHashCode() => this.UnexpectedStatus;
}
