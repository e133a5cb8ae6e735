namespace Taltenor.Core.APIClient;

/// <summary>What a call asks the server while it rejoins after a drop.</summary>
public static class RejoinAPI
{
    /// <summary>
    /// Whether the room the call was in still stands (GET /rooms/:id, the
    /// LiveKit room being named by the room's ID). Only "not found" says no:
    /// an answer that cannot be had, or one a guest may not read, leaves the
    /// reconnect to try.
    /// </summary>
    public static async Task<bool> ConfirmRoomAsync(this WorkspacesAPI api, string roomName)
    {
        try
        {
            await api.RoomAsync(roomName);
            return true;
        }
        catch (APIError e) when (e.Status == 404) { return false; }
        catch (Exception e) when (e is APIError || APIError.IsTransportFailure(e)) { return true; }
    }

    /// <summary>
    /// The screen shares the server still lets this person publish after a
    /// reconnect (GET /me/publishing-tickets, a plain array of share IDs);
    /// null where the server has no such route, which keeps every share.
    /// </summary>
    public static async Task<ValueList<string>?> PublishingTicketsAsync(this WorkspacesAPI api)
    {
        try { return await api.Api.Send<ValueList<string>>("GET", "/me/publishing-tickets", null, await api.AccessToken()); }
        catch (APIError e) when (e.Status == 404) { return null; }
    }
}
