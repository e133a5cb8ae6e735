using Taltenor.Core.CallKitCore;

namespace Taltenor.App.Windows;

/// <summary>
/// What the island column draws from a room event.
/// </summary>
internal interface IIslandContent
{
    /// <summary>Repaint for a room event.</summary>
    bool TryUpdate(RoomEvent roomEvent, IslandViewer viewer);
}
