using Taltenor.Core.APIClient;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Windows;

/// <summary>What a refused room deletion says in the confirmation, over the
/// "workspace.deleteRoom.*" catalog namespace.</summary>
public static class DeleteRoomFailure
{
    /// <summary>The copy for a failed room deletion: a 403 forbidden, a 404 gone, a 409 in use,
    /// any other failure the generic text.</summary>
    public static string Text(Exception error, Localization l) => error is APIError { Status: 403 }
        ? l["workspace.deleteRoom.errorForbidden"]
        : error is APIError { Status: 404 }
        ? l["workspace.deleteRoom.errorGone"]
        : error is APIError { Status: 409 }
        ? l["workspace.deleteRoom.errorInUse"]
        : l["workspace.deleteRoom.errorGeneric"];

    /// <summary>The headcount the dialog's sentence carries - the room's occupant count, or 0 when
    /// the occupants have no entry for this room.</summary>
    public static int Headcount(IReadOnlyDictionary<string, ValueList<string>>? occupants, Room room) =>
        occupants is not null && occupants.TryGetValue(room.Id, out var people) ? people.Count : 0;
}
