namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Why the media server ended the connection.
/// </summary>
public enum LiveKitDisconnect
{
    DuplicateIdentity,
    ParticipantRemoved,
    RoomDeleted,
    InsufficientPermissions,
    /// <summary>
    /// Every other server reason lands here, so switches stay total.
    /// </summary>
    Other,
}
