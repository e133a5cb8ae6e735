/*
 * Exception that says why a token refresh failed, created only through its static members.
 * Equality uses only Kind and Status, so two separately created failures compare equal. The
 * message reads like "Token refresh failed: Rejected (401)".
 */
namespace Taltenor.Core.APIClient;

public sealed partial class RefreshFailure : Exception, IEquatable<RefreshFailure>
{
    public enum FailureKind
    {
        NoRefreshToken,
        Rejected,
        Transient,
    }

    public FailureKind Kind { get; }
    public int? Status { get; }

    private RefreshFailure(FailureKind kind, int? status) : base($"Token refresh failed: {kind}{(status is { } s ? $" ({s})" : "")}")
    {
        Kind = kind;
        Status = status;
    }

    public static RefreshFailure NoRefreshToken => new(FailureKind.NoRefreshToken, null);
    public static RefreshFailure Rejected(int status) => new(FailureKind.Rejected, status);
    public static RefreshFailure Transient => new(FailureKind.Transient, null);

    /// <summary>
    /// Only a missing refresh token or a 401/403 rejection clears the session. Rejected created
    /// directly with another status, such as 500, does not.
    /// </summary>
    public bool ClearsSession => Kind switch
    {
        FailureKind.NoRefreshToken => true,
        FailureKind.Rejected => Status is 401 or 403,
        _ => false,
    };

    /// <summary>
    /// Any status other than 401 or 403 becomes Transient, and the status is dropped.
    /// </summary>
    public static RefreshFailure ForStatus(int status)
        => status is 401 or 403 ? Rejected(status) : Transient;

    public bool Equals(RefreshFailure? other)
        => other is not null && Kind == other.Kind && Status == other.Status;

    public override bool Equals(object? obj) => obj is RefreshFailure failure && Equals(failure);

    public override int GetHashCode() => HashCode.Combine(Kind, Status);
}
