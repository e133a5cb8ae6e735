namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Connection quality of a remote participant, as surfaced by the conference
/// signaling layer (mirrors the SDK's quality transport enum).
/// </summary>
public enum CallConnectionQuality
{
    /// <summary>Unknown or missing quality signal.</summary>
    Unknown,

    /// <summary>Excellent quality.</summary>
    Excellent,

    /// <summary>Good quality.</summary>
    Good,

    /// <summary>Poor quality.</summary>
    Poor,

    /// <summary>Connection lost or not receiving this participant.</summary>
    Lost,
}
