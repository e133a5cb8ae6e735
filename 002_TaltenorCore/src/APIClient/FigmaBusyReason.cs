// Figma.swift — wire types for the browser-share shuttle (`/api/v1/figma/*`).
//
// Whether a room may use the service is the owning workspace's call, so every
// failure the interface can show is declared here rather than left to the
// transport. Parsing is tolerant by contract: an unknown value drops exactly
// what it cannot read, and the verdict travels by status code.

namespace Taltenor.Core.APIClient;

/// <summary>Why the server could not open a Figma browser. The wire codes are
/// pinned by the service's contract suite; <see cref="SeatLimit"/> is
/// reserved, today's open conflict is <see cref="Busy"/>.</summary>
public enum FigmaBusyReason
{
    /// <summary>The seat capacity of the plan is reached.</summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("seatLimit")]
    SeatLimit,

    /// <summary>A foreign browser holds the room's virtual desktop — another
    /// opener, or the workspace's own recovery object.</summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("busy")]
    Busy,

    /// <summary>With the shuttle enabled, the browser target itself does not
    /// answer.</summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("unreachable")]
    Unreachable,
}
