/*
 * Maps the two preference records to and from JSON objects with fixed camelCase keys. Reading goes
 * through SwiftJson helpers on the parsed object, and a key for which a helper returns null falls
 * back to a built-in default, so a partial stored object still yields a complete record.
 * SmartRoomAudioPreferences is written field by field, while Preferences is written by copying its
 * update body, the same body PreferencesStore sends when saving.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Taltenor.Core.Preferences;

internal sealed class SmartRoomAudioPreferencesConverter : JsonConverter<SmartRoomAudioPreferences>
{
    public override SmartRoomAudioPreferences Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var o = SwiftJson.Object(ref reader, nameof(SmartRoomAudioPreferences));
        // These defaults apply only when a key yields null: a stored object without
        // "arbitrationWindowMs" reads as 120, while one holding 200 keeps 200.
        return new SmartRoomAudioPreferences
        {
            Enabled = SwiftJson.Bool(o, "enabled") ?? true,
            UltrasonicEnabled = SwiftJson.Bool(o, "ultrasonicEnabled") ?? true,
            FingerprintEnabled = SwiftJson.Bool(o, "fingerprintEnabled") ?? true,
            VadThresholdOpen = SwiftJson.Double(o, "vadThresholdOpen") ?? 0.6,
            VadThresholdClose = SwiftJson.Double(o, "vadThresholdClose") ?? 0.35,
            ArbitrationWindowMs = SwiftJson.Int(o, "arbitrationWindowMs") ?? 120,
            TokenBroadcastIntervalMs = SwiftJson.Int(o, "tokenBroadcastIntervalMs") ?? 8000,
            FingerprintIntervalMs = SwiftJson.Int(o, "fingerprintIntervalMs") ?? 2500,
            FingerprintCorrelationThreshold = SwiftJson.Double(o, "fingerprintCorrelationThreshold") ?? 0.75,
            OutputDeviceMode = SwiftJson.Known(o, "outputDeviceMode", PreferenceEnums.OutputDeviceModeFromRawValue) ?? default,
            ForceRoomMode = SwiftJson.Bool(o, "forceRoomMode") ?? false,
        };
    }

    /// <summary>
    /// Every field is always written, under the same keys Read looks for.
    /// </summary>
    public override void Write(Utf8JsonWriter writer, SmartRoomAudioPreferences value, JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteBoolean("enabled", value.Enabled);
        writer.WriteBoolean("ultrasonicEnabled", value.UltrasonicEnabled);
        writer.WriteBoolean("fingerprintEnabled", value.FingerprintEnabled);
        writer.WriteNumber("vadThresholdOpen", value.VadThresholdOpen);
        writer.WriteNumber("vadThresholdClose", value.VadThresholdClose);
        writer.WriteNumber("arbitrationWindowMs", value.ArbitrationWindowMs);
        writer.WriteNumber("tokenBroadcastIntervalMs", value.TokenBroadcastIntervalMs);
        writer.WriteNumber("fingerprintIntervalMs", value.FingerprintIntervalMs);
        writer.WriteNumber("fingerprintCorrelationThreshold", value.FingerprintCorrelationThreshold);
        // The mode is stored as its raw string and read back through OutputDeviceModeFromRawValue;
        // if that read yields null, Read falls back to the enum's default.
        writer.WriteString("outputDeviceMode", PreferenceEnums.RawValue(value.OutputDeviceMode));
        writer.WriteBoolean("forceRoomMode", value.ForceRoomMode);
        writer.WriteEndObject();
    }
}

internal sealed class PreferencesConverter : JsonConverter<Preferences>
{
    public override Preferences Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        var o = SwiftJson.Object(ref reader, nameof(Preferences));
        // Language and TimeZone have no fallback and stay null when they yield nothing; a nested
        // section that yields null becomes a freshly constructed default record.
        return new Preferences
        {
            Language = SwiftJson.Known(o, "language", AppLanguageExtensions.FromRawValue),
            TimeZone = SwiftJson.TryString(o, "timeZone"),
            ProductUpdateEmails = SwiftJson.Bool(o, "productUpdateEmails") ?? true,
            MeetingNotesEmails = SwiftJson.Bool(o, "meetingNotesEmails") ?? true,
            SlackStatusEnabled = SwiftJson.Bool(o, "slackStatusEnabled") ?? true,
            Gender = SwiftJson.Try(() => SwiftJson.Enum(o, "gender", PreferenceEnums.GenderFromRawValue)),
            PhraseLanguage = SwiftJson.Try(() => SwiftJson.Enum(o, "phraseLanguage", AppLanguageExtensions.FromRawValue)),
            IdleMusic = SwiftJson.Bool(o, "idleMusic") ?? true,
            SmartRoomAudio = SwiftJson.Nested<SmartRoomAudioPreferences>(o, "smartRoomAudio") ?? new SmartRoomAudioPreferences(),
            CameraEffects = SwiftJson.Nested<CameraEffectsPreferences>(o, "cameraEffects") ?? new CameraEffectsPreferences(),
            Theme = SwiftJson.Try(() => SwiftJson.Enum(o, "theme", PreferenceEnums.ThemeFromRawValue)),
        };
    }

    public override void Write(Utf8JsonWriter writer, Preferences value, JsonSerializerOptions options)
    {
        // The written JSON is whatever UpdateBody produces, the same body PreferencesStore passes
        // to PatchAsync, so changing that body changes this stored format too.
        using var document = JsonDocument.Parse(value.UpdateBody());
        document.WriteTo(writer);
    }
}
