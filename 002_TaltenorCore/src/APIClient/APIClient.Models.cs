namespace Taltenor.Core.APIClient;

public sealed record KnockResult(bool Delivered);

public sealed record RecordingResult(bool Recording);

public sealed record SendMessageRequest(string Body)
{
    /// <summary>
    /// How many characters one message may carry.
    /// </summary>
    public const int MaximumLength = 4_000;
}

public sealed record UpdateRoomRequest(string Name, string Slug, bool? Pinned);

public sealed record ProfileRequest(string Name);

/// <summary>
/// The account's chosen picture, as a data url.
/// </summary>
public sealed record AvatarRequest(string DataUrl)
{
    public const int MaximumLength = 1_400_000;
}

public sealed record CreateRoomRequest(string Name, string Slug, bool IsPersistent);

public sealed record RoomLockRequest(bool Locked);

public sealed record AnswerKnockRequest(string UserId, bool Approved);

/// <summary>
/// A room's lock metadata as the server holds it.
/// </summary>
public sealed record RoomLockMetadata
{
    public bool? Locked { get; init; }

    public string? LockedByName { get; init; }

    /// <summary>
    /// Reads the lock state and the name of whoever locked the room from its
    /// metadata; missing or unreadable metadata counts as unlocked.
    /// </summary>
    public static (bool Locked, string? LockedByName) Parse(string? metadata)
    {
        // Null metadata returns early and never reaches the decoder.
        if (metadata is null)
        {
            return (false, null);
        }

        // The decoder takes bytes, so the metadata string is encoded as UTF-8 before decoding.
        var value = WireJson.TryDecode<RoomLockMetadata>(
            System.Text.Encoding.UTF8.GetBytes(metadata), WireJson.Plain);

        return value is null
            ? (false, null)
            : (value.Locked == true, value.LockedByName);
    }
}
