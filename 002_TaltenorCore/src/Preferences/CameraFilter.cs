// Preferences.swift — the camera filter vocabulary and the transport that
// loads and patches the preferences.

using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;
using Taltenor.Core.App;

namespace Taltenor.Core.Preferences;

/// <summary>
/// The camera filter presets.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<CameraFilter>))]
public enum CameraFilter
{
    /// <summary>
    /// This enum uses the standard JsonStringEnumConverter rather than WireEnumConverter; it
    /// rejects a string it does not know, so a preset the client lacks fails the read of the
    /// enclosing value.
    /// </summary>
    [JsonStringEnumMemberName("natural")]
    Natural,

    [JsonStringEnumMemberName("brighten")]
    Brighten,

    [JsonStringEnumMemberName("warm")]
    Warm,

    [JsonStringEnumMemberName("cool")]
    Cool,

    [JsonStringEnumMemberName("softContrast")]
    SoftContrast,

    [JsonStringEnumMemberName("blackAndWhite")]
    BlackAndWhite,

    [JsonStringEnumMemberName("lowLightBoost")]
    LowLightBoost,

    [JsonStringEnumMemberName("neonLounge")]
    NeonLounge,

    [JsonStringEnumMemberName("campfire")]
    Campfire,

    [JsonStringEnumMemberName("aurora")]
    Aurora,

    [JsonStringEnumMemberName("sunset")]
    Sunset,

    [JsonStringEnumMemberName("loFiChill")]
    LoFiChill,

    /// <summary>
    /// Add a new preset's member before the server sends it; these strings are camelCase, unlike
    /// the upper-case room codes.
    /// </summary>
    [JsonStringEnumMemberName("focusDark")]
    FocusDark,
}

/// <summary>
/// Loads and patches the preferences on the server.
/// </summary>
public interface IPreferencesTransport
{
    /// <summary>Fetches the current preferences.</summary>
    Task<Preferences> GetAsync(CancellationToken cancellationToken = default);

    /// <summary>Sends an encoded patch and returns the resulting preferences.</summary>
    Task<Preferences> PatchAsync(byte[] body, CancellationToken cancellationToken = default);

    /// <summary>The server's message for a failed request, if it sent one.</summary>
    string? ServerMessage(Exception error);
}
