// Transcripts.cs — wire types for the live transcription endpoints:
// POST .../recording/state, POST .../consent and
// POST .../rooms/:roomId/closing-transcript.

namespace Taltenor.Core.APIClient;

/// <summary>
/// Wire strings live in the JsonStringEnumMemberName attributes and are read through
/// WireEnumConverter, so renaming a C# member leaves the wire alone but editing a string changes
/// the contract.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<RecordingConsentAnswer>))]
public enum RecordingConsentAnswer
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("agreed")]
    Agreed,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("declined")]
    Declined,
}

/// <summary>
/// Same converter pattern as the consent answer: three sources, each with its lowercase wire
/// string.
/// </summary>
[System.Text.Json.Serialization.JsonConverter(typeof(WireEnumConverter<RecordingConsentSource>))]
public enum RecordingConsentSource
{
    [System.Text.Json.Serialization.JsonStringEnumMemberName("window")]
    Window,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("pressed")]
    Pressed,

    [System.Text.Json.Serialization.JsonStringEnumMemberName("island")]
    Island,
}
