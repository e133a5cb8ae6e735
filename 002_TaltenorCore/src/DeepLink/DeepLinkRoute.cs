/*
 * Models each deep-link destination as one of a fixed set of immutable records, with workspaces
 * and rooms addressable either by slug or by identifier.
 */
namespace Taltenor.Core.DeepLink;

public abstract record DeepLinkRoute
{
    /// <summary>
    /// Private, so only the records nested here can derive, which keeps the set of routes closed.
    /// </summary>
    private DeepLinkRoute() { }

    public sealed record Home : DeepLinkRoute;

    public sealed record Settings : DeepLinkRoute;

    public sealed record Workspace(string Slug) : DeepLinkRoute;

    public sealed record WorkspaceById(string Id) : DeepLinkRoute;

    public sealed record Room(string WorkspaceSlug, string RoomSlug) : DeepLinkRoute;

    public sealed record RoomById(string WorkspaceId, string RoomId) : DeepLinkRoute;

    public sealed record Instant(string Code) : DeepLinkRoute;

    public sealed record Web(string Path) : DeepLinkRoute;
}
