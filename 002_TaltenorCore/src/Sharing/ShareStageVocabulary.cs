// ShareStageVocabulary.swift — the screen-share surface and picker
// vocabulary.

using System.Text.Json.Serialization;

namespace Taltenor.Core.Sharing;

/// <summary>
/// Where the share picker starts: the entire screen or a window.
/// </summary>
public enum SharePickerStart
{
    /// <summary>Share the entire screen.</summary>
    EntireScreen,

    /// <summary>Share a window.</summary>
    Window,
}

/// <summary>
/// The kind of surface being shared.
/// </summary>
public enum ShareSurface
{
    /// <summary>
    /// The JSON form is the lowercase string given here, so renaming a member leaves the wire value
    /// alone; changing the attribute changes it.
    /// </summary>
    [JsonStringEnumMemberName("monitor")]
    Monitor,

    [JsonStringEnumMemberName("window")]
    Window,

    [JsonStringEnumMemberName("browser")]
    Browser,
}

/// <summary>
/// A shared video track, identified by its sid.
/// </summary>
public interface IShareVideoTrack
{
    /// <summary>
    /// The track's sid, the only thing by which a shared track is told apart here.
    /// </summary>
    string Sid { get; }
}
