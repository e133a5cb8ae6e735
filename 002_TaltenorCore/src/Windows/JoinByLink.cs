namespace Taltenor.Core.Windows;

using System.Threading.Tasks;
using APIClient;
using DeepLink;
using DesignSystem;
using Preferences;

/// <summary>The surfaces the host window provides: room resolution, room entry, the display name and instant-room join.</summary>
public sealed class JoinByLinkSurfaces
{
    public required Func<string, string, Task<Room>> RoomBySlug { get; init; }
    public required Func<string, Task<Room>> RoomById { get; init; }
    public required Action<Room> OpenRoom { get; init; }
    public required Func<string> DisplayName { get; init; }
    // find-or-join the workspace instant-room by invite code
    public required Func<string, string, Task<bool>> JoinInstantRoom { get; init; }
}

/// <summary>The shared rule of the join-by-link flow.</summary>
public static class JoinByLink
{
    /// <summary>
    /// The Join By Link sheet content for prefill paste: a clipboard holding a room link -> the link trimmed of whitespace and newlines.
    /// </summary>
    public static string? Prefill(string? clipboard, IReadOnlySet<string>? schemes = null)
    {
        // The parser sees the untrimmed clipboard, but the trimmed text is what gets returned.
        if (clipboard is null || DeepLinkParser.RoomRoute(clipboard, schemes) is null)
        {
            return null;
        }
        return SwiftText.TrimmingWhitespacesAndNewlines(clipboard);
    }

    /// <summary>
    /// Sheet submission under the one resolution rule.
    /// </summary>
    /// <returns>
    /// The recognized route, or the not-a-room-link error text; neither when the text is blank
    /// or an open is already under way.
    /// </returns>
    public static (DeepLinkRoute? Route, string? Error) Read(string? text, bool isOpening, Localization l, IReadOnlySet<string>? schemes = null)
    {
        var trimmed = SwiftText.TrimmingWhitespaces(text);
        // A submit while an open is under way returns neither route nor error, so no error text
        // replaces the pending open.
        if (trimmed.Length == 0 || isOpening)
        {
            return (null, null);
        }
        if (DeepLinkParser.RoomRoute(trimmed, schemes) is { } route)
        {
            return (route, null);
        }
        return (null, l["workspace.joinByLink.errorNotLink"]);
    }

    /// <summary>
    /// Room route → resolve by slug or id and open that room.
    /// Instant-room route → find-or-join the workspace instant-room by invite code.
    /// </summary>
    /// <returns>
    /// Null when the room was opened or joined; otherwise the error text to show inside the sheet.
    /// </returns>
    public static async Task<string?> OpenAsync(DeepLinkRoute route, JoinByLinkSurfaces surfaces, Localization l)
    {
        // The flag is set before any await in the instant branch. An APIError from the join is
        // then mapped as an instant-room failure, and room failures are not.
        var isInstantRoom = false;
        try
        {
            switch (route)
            {
                case DeepLinkRoute.Room room:
                    surfaces.OpenRoom(await surfaces.RoomBySlug(room.WorkspaceSlug, room.RoomSlug));
                    break;
                case DeepLinkRoute.RoomById room:
                    surfaces.OpenRoom(await surfaces.RoomById(room.RoomId));
                    break;
                case DeepLinkRoute.Instant instant:
                    isInstantRoom = true;
                    var displayName = surfaces.DisplayName();
                    // Without a display name the join is never attempted.
                    if (displayName is null)
                    {
                        return new DeepLinkFailure.SignInRequired().Text(l);
                    }

                    // A false result from the join is shown as already in a call.
                    if (!await surfaces.JoinInstantRoom(instant.Code, displayName))
                    {
                        return new DeepLinkFailure.AlreadyInCall().Text(l);
                    }
                    break;
                default:
                    // Route kinds other than the three room routes are reported as not a room
                    // link.
                    return new DeepLinkFailure.NotARoomLink().Text(l);
            }
            return null;
        }
        catch (APIError apiError)
        {
            return DeepLinkFailure.From(apiError, isInstantRoom).Text(l);
        }
        catch (Exception)
        {
            return l["workspace.joinByLink.errorOpenFailed"];
        }
    }
}
