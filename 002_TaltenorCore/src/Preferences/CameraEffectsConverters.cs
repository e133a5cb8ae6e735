/*
 * Converts camera-effect preferences to and from JSON objects through System.Text.Json converters.
 * A background effect is an object whose "kind" field picks the case: "blur", "image" with a
 * "source" string, or anything else, which counts as none. The preferences converter reads its
 * object with SwiftJson helpers and hands the "background" field to JsonSerializer. On write it
 * passes the same options to JsonSerializer for that field.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Taltenor.Core.Preferences;

internal sealed class BackgroundEffectConverter : JsonConverter<BackgroundEffect>
{
    public override BackgroundEffect Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Reading is lenient because TryString gives null for a missing or non-string "kind". Bad
        // input falls to NoneValue rather than throwing, so {"kind":"image"} with no "source" also
        // reads as NoneValue.
        var o = SwiftJson.Object(ref reader, "BackgroundEffect");
        return SwiftJson.TryString(o, "kind") switch
        {
            "blur" => BackgroundEffect.BlurValue,
            "image" => SwiftJson.TryString(o, "source") is { } source
                ? new BackgroundEffect.Image(source)
                : BackgroundEffect.NoneValue,
            _ => BackgroundEffect.NoneValue,
        };
    }

    public override void Write(Utf8JsonWriter writer, BackgroundEffect value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        // The default arm covers the none case and any other subtype, writing "none", which Read
        // maps back to NoneValue through its discard arm.
        switch (value)
        {
            case BackgroundEffect.Blur:
                writer.WriteString("kind", "blur");
                break;
            case BackgroundEffect.Image image:
                writer.WriteString("kind", "image");
                writer.WriteString("source", image.Source);
                break;
            default:
                writer.WriteString("kind", "none");
                break;
        }

        writer.WriteEndObject();
    }
}

internal sealed class CameraEffectsPreferencesConverter : JsonConverter<CameraEffectsPreferences>
{
    public override CameraEffectsPreferences Read(
        ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var o = SwiftJson.Object(ref reader, "CameraEffectsPreferences");
        // Missing fields fall back to defaults: none for background, the filter's default for a
        // missing or unrecognised filter (Known does not throw), and false for autoFaceFraming.
        return new CameraEffectsPreferences
        {
            Background = SwiftJson.Nested<BackgroundEffect>(o, "background") ?? BackgroundEffect.NoneValue,
            CustomBackgroundImage = SwiftJson.String(o, "customBackgroundImage"),
            Filter = SwiftJson.Known<CameraFilter>(o, "filter", PreferenceEnums.CameraFilterFromRawValue) ?? default,
            AutoFaceFraming = SwiftJson.Bool(o, "autoFaceFraming") ?? false,
        };
    }

    public override void Write(Utf8JsonWriter writer, CameraEffectsPreferences value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WritePropertyName("background");
        JsonSerializer.Serialize(writer, value.Background, options);
        // A null CustomBackgroundImage is omitted rather than written as null, so the key is
        // simply absent on the next Read and comes back null.
        if (value.CustomBackgroundImage is { } image) writer.WriteString("customBackgroundImage", image);
        writer.WriteString("filter", value.Filter.RawValue());
        writer.WriteBoolean("autoFaceFraming", value.AutoFaceFraming);
        writer.WriteEndObject();
    }
}
