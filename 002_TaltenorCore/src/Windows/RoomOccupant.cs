/*
 * A person present in a room: an identity, a display name and an optional avatar key.
 */
namespace Taltenor.Core.Windows;

public sealed record RoomOccupant(string Id, string Name, string? AvatarKey);
