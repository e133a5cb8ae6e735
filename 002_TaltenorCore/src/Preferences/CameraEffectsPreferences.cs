/*
 * Immutable camera-effects settings that default to no background effect, the Natural filter, no
 * custom image and face framing off, serialized through CameraEffectsPreferencesConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core.Preferences;

[JsonConverter(typeof(CameraEffectsPreferencesConverter))]
public sealed record CameraEffectsPreferences
{
    public BackgroundEffect Background { get; init; } = BackgroundEffect.NoneValue;

    public string? CustomBackgroundImage { get; init; }

    public CameraFilter Filter { get; init; } = CameraFilter.Natural;

    public bool AutoFaceFraming { get; init; }
}
