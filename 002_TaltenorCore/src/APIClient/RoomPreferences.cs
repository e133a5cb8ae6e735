// RoomPreferences.cs — the authenticated room's fully resolved presence
// presentation preferences (`GET /api/v1/rooms/current/preferences`).
// NOT Preferences.swift — that is a different resource (app settings).

namespace Taltenor.Core.APIClient;

/// <summary>Where the watermark sits on the shared picture.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<WatermarkPosition>))]
public enum WatermarkPosition
{
    /// <summary>
    /// The set has no middle-centre value, so every position is on an edge or a corner of the
    /// picture.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("TOP_LEFT")]
    TopLeft,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("TOP_CENTER")]
    TopCenter,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("TOP_RIGHT")]
    TopRight,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("MIDDLE_LEFT")]
    MiddleLeft,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("MIDDLE_RIGHT")]
    MiddleRight,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("BOTTOM_LEFT")]
    BottomLeft,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("BOTTOM_CENTER")]
    BottomCenter,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("BOTTOM_RIGHT")]
    BottomRight,
}

/// <summary>The owning workspace's plan.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<WorkspacePlan>))]
public enum WorkspacePlan
{
    /// <summary>
    /// Plan codes are lower case while role codes are upper case; keep each string exactly as the
    /// server spells it.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("free")]
    Free,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("pro")]
    Pro,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("ultra")]
    Ultra,
}

/// <summary>The viewer's role in the owning workspace.</summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<WorkspaceRole>))]
public enum WorkspaceRole
{
    /// <summary>
    /// Numbering starts at 1, so default(WorkspaceRole), which is zero, names no role and an unset
    /// value never reads as Member.
    /// </summary>
    [System.Text.Json.Serialization.JsonStringEnumMemberName("MEMBER")]
    Member = 1,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("ADMIN")]
    Admin,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("OWNER")]
    Owner,
}
