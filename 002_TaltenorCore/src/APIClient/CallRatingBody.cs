/*
 * Holds a call's star rating with its workspace and room; workspace, room name and stars must be
 * set, and IsoTimestamp formats dates through IsoDate.
 */
using System;

namespace Taltenor.Core.APIClient;

public sealed record CallRatingBody
{
    public required String WorkspaceId { get; init; }
    public String RoomId { get; init; }
    public required String RoomName { get; init; }
    public String LivekitRoomSid { get; init; }
    public String ConnectedAt { get; init; }
    public required int Stars { get; init; }
    public static string IsoTimestamp(DateTimeOffset date)
    {
        return IsoDate.Format(date);
    }
}
