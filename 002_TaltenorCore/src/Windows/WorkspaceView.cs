/*
 * Static helpers that turn presence, call-session and room data into what a workspace view shows.
 * They build occupant rows from the presence store, a room's knock state from the session state,
 * and links into the web workspace. They also give a corner offset and the rooms that belong in
 * the grid.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Presence;

namespace Taltenor.Core.Windows;

public static class WorkspaceView
{
    public static IReadOnlyList<RoomOccupant> Occupants(PresenceStore store, string roomId, string guest, string unknown)
    {
        // A room with no presence entry yields an empty list, not null.
        if (!store.Occupants.TryGetValue(roomId, out var identities))
        {
            return [];
        }

        // Keeps the store's identity order. A person with no People entry gets a null avatar key.
        return identities
            .Select(identity => new RoomOccupant(
                identity,
                store.DisplayName(identity, null, guest, unknown),
                store.People.TryGetValue(identity, out var person) ? person.AvatarKey : null))
            .ToList();
    }

    public static RoomKnockState? KnockState(CallSession.State state, string roomId)
    {
        // Only a knock on this same room yields a state. Any other session state, or a knock on
        // another room, gives null.
        if (state is not CallSession.State.Knocking knocking || knocking.RoomId != roomId)
        {
            return null;
        }

        // Any answer other than Asking, Unanswered or Admitted maps to Denied.
        return knocking.Answer switch
        {
            CallSession.KnockAnswer.Asking => RoomKnockState.Waiting,
            CallSession.KnockAnswer.Unanswered => RoomKnockState.Unanswered,
            CallSession.KnockAnswer.Admitted => RoomKnockState.Admitted,
            _ => RoomKnockState.Denied,
        };
    }

    public static Uri? WebWorkspacePage(string? workspaceSlug, string page, Uri? webBaseUrl = null)
    {
        if (string.IsNullOrEmpty(workspaceSlug))
        {
            return null;
        }

        // Trailing slashes are trimmed so the path joins with one slash. The slug is escaped and
        // page is not.
        var baseUrl = (webBaseUrl ?? AppEnvironment.WebBaseUrl).AbsoluteUri.TrimEnd('/');
        return new Uri($"{baseUrl}/w/{Uri.EscapeDataString(workspaceSlug)}/{page}");
    }

    public static double FeedbackCornerBottom(int pageCount) => pageCount > 1 ? 68 : 24;

    /// <summary>
    /// Drops rooms whose start is still after now.
    /// </summary>
    public static IReadOnlyList<Room> GridRooms(IEnumerable<Room> rooms, DateTimeOffset now) =>
        rooms.Where(room => !room.IsBeforeItsStart(now)).ToList();
}
