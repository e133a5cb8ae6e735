/*
 * Describes a workspace and its memberships, and derives a role from the first membership that is
 * left out of JSON.
 */
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

public sealed record WorkspaceDetail
{
    [JsonIgnore]
    public WorkspaceRole? Role {
        get {
            // With no memberships the role is null instead of an out-of-range index.
            if (Members.Count > 0) {
                return Members[0].Role;
            }
            return null;
        }
    }
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Slug { get; init; }
    public required ValueList<Membership> Members { get; init; }
    public sealed record Membership
    {
        public required WorkspaceRole Role { get; init; }
    }
}
