/*
 * Holds a room's edited name and slug next to the room as it is now. It reports what changed after
 * trimming and whether saving is allowed.
 */
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Windows;

public sealed record RoomSettingsDraft(string Name, string Slug, Room Current)
{
    public string TrimmedName => Name.TrimmingWhitespaces();
    public string TrimmedSlug => Slug.TrimmingWhitespaces();

    public bool NameChanged => TrimmedName != Current.Name;
    public bool SlugChanged => TrimmedSlug != Current.Slug;

    /// <summary>
    /// Saving needs at least one real change, and neither trimmed field may be empty.
    /// </summary>
    public bool CanSave => (NameChanged || SlugChanged) &&
        TrimmedName.Length > 0 && TrimmedSlug.Length > 0;

    /// <summary>
    /// The URL preview uses the untrimmed slug and falls back to the current slug while the field
    /// is empty.
    /// </summary>
    public string? Helper(string? workspaceSlug) => workspaceSlug is null
        ? null
        : $"/r/{workspaceSlug}/{(Slug.Length == 0 ? Current.Slug : Slug)}";

    /// <summary>
    /// Fields that did not change are null.
    /// </summary>
    public (string? Name, string? Slug) Changes =>
        (NameChanged ? TrimmedName : null, SlugChanged ? TrimmedSlug : null);

    /// <summary>
    /// Prefers the store's copy with the same Id, falling back to the room that was opened.
    /// </summary>
    public static Room CurrentRoom(WorkspaceStore workspaces, Room opened) =>
        workspaces.Rooms.FirstOrDefault(room => room.Id == opened.Id) ?? opened;
}
