/*
 * Runs a room pin toggle or a meeting load through delegates the caller supplies, and turns any
 * exception or unconfirmed result into a RoomActionFailure. Title maps each failure kind to its
 * words. TogglePinAsync reads the rooms delegate only after setPinned completes.
 */
using Taltenor.Core.APIClient;
using Taltenor.Core.App;

namespace Taltenor.Core.Windows;

public static class RoomActionFailures
{
    /// <summary>
    /// Every failure other than Pin or Unpin, including MeetingLoad, gets the meeting-load title.
    /// </summary>
    public static WindowsWords Title(this RoomActionFailure failure) => failure switch
    {
        RoomActionFailure.Pin => PinFailed,
        RoomActionFailure.Unpin => UnpinFailed,
        _ => MeetingLoadFailed,
    };

    /// <returns>
    /// The failure, if the request failed or the refreshed room does not show
    /// the wanted pin state; null otherwise.
    /// </returns>
    public static async Task<RoomActionFailure?> TogglePinAsync(Room room, Func<bool, Task> setPinned, Func<IEnumerable<Room>> rooms)
    {
        // Read before the request: for an unpinned room this asks for true, and a failure reports
        // Pin.
        var wanted = !room.IsPinned;
        var failure = wanted ? RoomActionFailure.Pin : RoomActionFailure.Unpin;
        try
        {
            await setPinned(wanted);
        }
        catch (Exception)
        {
            return failure;
        }

        // A room missing from the refreshed list counts as success. Only a room that is present
        // with the opposite flag reports the failure.
        var current = rooms().FirstOrDefault(candidate => candidate.Id == room.Id);
        return current is null || current.IsPinned == wanted ? null : failure;
    }

    public static async Task<(T?, RoomActionFailure?)> LoadMeetingAsync<T>(Func<Task<T>> load)
        where T : class
    {
        try
        {
            return (await load(), null);
        }
        catch (Exception)
        {
            // Any exception from load becomes MeetingLoad with a null result.
            return (null, RoomActionFailure.MeetingLoad);
        }
    }

    public static readonly WindowsWords PinFailed = new("windowsApp.rooms.pinFailed", "Could not pin that room.");
    public static readonly WindowsWords UnpinFailed = new("windowsApp.rooms.unpinFailed", "Could not unpin that room.");
    public static readonly WindowsWords MeetingLoadFailed = new("windowsApp.rooms.meetingLoadFailed", "Could not open that meeting for editing.");
    public static readonly WindowsWords TryAgain = new("windowsApp.rooms.tryAgain", "Check your connection and try again.");
}
