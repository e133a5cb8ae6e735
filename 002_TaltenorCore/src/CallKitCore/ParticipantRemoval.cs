using Taltenor.Core.APIClient;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Explains one rejected removal in the member's own language. The server's
/// message names a person and must not be shown.
/// </summary>
public static class ParticipantRemoval
{
    /// <summary>
    /// Resolved fresh each time the alert appears, so a language change applies
    /// to the alert already open.
    /// </summary>
    public static string? MessageKey(APIError? error) => error is null ? null : error.RefusalCode switch
    {
        "notInRoom" => "room.participantMenu.removeNotAllowed",
        "signInRequired" => "room.participantMenu.removeSignInRequired",
        "cannotRemoveCreator" => "room.participantMenu.removeCreatorProtected",
        _ => "room.participantMenu.removeFailed"
    };
}
