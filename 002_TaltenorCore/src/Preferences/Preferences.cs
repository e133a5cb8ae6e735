/*
 * Defines the user preference records and the JSON field readers that the converters use. The
 * constructors set the starting values a new record carries, and Decode deserializes through the
 * converter attached to Preferences. UpdateBody builds the update body by hand. It always writes
 * the non-optional fields, and writes the optional ones only when they are set. Nested records are
 * encoded with WireJson and parsed back into JSON elements to be embedded. SwiftJson's strict
 * readers return null for a missing key and throw JsonException for a wrong JSON kind, while
 * Known, Try and TryString turn bad values into null instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Preferences;

/// <summary>Smart Room Audio settings, nested inside <see cref="Preferences"/>.</summary>
[JsonConverter(typeof(SmartRoomAudioPreferencesConverter))]
public sealed record SmartRoomAudioPreferences
{
    /// <summary>
    /// OutputDeviceMode and ForceRoomMode are not assigned here, so they keep their type defaults:
    /// the enum's zero value and false.
    /// </summary>
    public SmartRoomAudioPreferences()
    {
        Enabled = true;
        UltrasonicEnabled = true;
        FingerprintEnabled = true;
        VadThresholdOpen = 0.6;
        VadThresholdClose = 0.35;
        ArbitrationWindowMs = 120;
        TokenBroadcastIntervalMs = 8_000;
        FingerprintIntervalMs = 2_500;
        FingerprintCorrelationThreshold = 0.75;
    }

    public bool Enabled { get; init; }
    public bool UltrasonicEnabled { get; init; }
    public bool FingerprintEnabled { get; init; }
    public double VadThresholdOpen { get; init; }
    public double VadThresholdClose { get; init; }
    public int ArbitrationWindowMs { get; init; }
    public int TokenBroadcastIntervalMs { get; init; }
    public int FingerprintIntervalMs { get; init; }
    public double FingerprintCorrelationThreshold { get; init; }
    public OutputDeviceMode OutputDeviceMode { get; init; }
    public bool ForceRoomMode { get; init; }
}

/// <summary>User preferences (`Preferences`).</summary>
/// <remarks>
/// Apple's optional fields are `Encodable`, so they encode with `encodeIfPresent` - a `null`
/// optional is *omitted*, not written as `null`, and these forms preserve that.
/// </remarks>
[JsonConverter(typeof(PreferencesConverter))]
public sealed record Preferences
{
    /// <summary>
    /// Language, TimeZone, Gender, PhraseLanguage and Theme stay null here, so UpdateBody leaves
    /// their keys out until they are set.
    /// </summary>
    public Preferences()
    {
        ProductUpdateEmails = true;
        MeetingNotesEmails = true;
        SlackStatusEnabled = true;
        IdleMusic = true;
        SmartRoomAudio = new SmartRoomAudioPreferences();
        CameraEffects = new CameraEffectsPreferences();
    }

    public AppLanguage? Language { get; init; }
    public string? TimeZone { get; init; }
    public bool ProductUpdateEmails { get; init; }
    public bool MeetingNotesEmails { get; init; }
    public bool SlackStatusEnabled { get; init; }
    public Gender? Gender { get; init; }
    public AppLanguage? PhraseLanguage { get; init; }
    public bool IdleMusic { get; init; }
    public SmartRoomAudioPreferences SmartRoomAudio { get; init; }
    public CameraEffectsPreferences CameraEffects { get; init; }
    public ThemePreference? Theme { get; init; }

    /// <summary>
    /// Deserialize returns null for a literal JSON null body, and that case is turned into a
    /// JsonException so callers always get a record.
    /// </summary>
    public static Preferences Decode(ReadOnlySpan<byte> json) =>
        JsonSerializer.Deserialize<Preferences>(json) ?? throw new JsonException("preferences body was null");

    /// <summary>`encoding(into:isUpdate:true)` - optional fields omitted.</summary>
    public byte[] UpdateBody()
    {
        // The six always-present keys are written first, and the optional keys are appended after
        // them in a fixed order.
        var writer = new AppleJsonSerialization.Writer()
            .BeginObject()
            .Key("productUpdateEmails").Bool(ProductUpdateEmails)
            .Key("meetingNotesEmails").Bool(MeetingNotesEmails)
            .Key("slackStatusEnabled").Bool(SlackStatusEnabled)
            .Key("idleMusic").Bool(IdleMusic)
            .Key("smartRoomAudio").Value(EncodeToObject(SmartRoomAudio))
            .Key("cameraEffects").Value(EncodeToObject(CameraEffects));
        // Each optional is written by its raw value only when non-null; with Theme null, for
        // example, no "theme" key appears at all.
        if (Language is { } language) writer.Key("language").String(language.RawValue());
        if (TimeZone is { } timeZone) writer.Key("timeZone").String(timeZone);
        if (Gender is { } gender) writer.Key("gender").String(gender.RawValue());
        if (PhraseLanguage is { } phraseLanguage) writer.Key("phraseLanguage").String(phraseLanguage.RawValue());
        if (Theme is { } theme) writer.Key("theme").String(theme.RawValue());
        return writer.EndObject().ToBytes();
    }

    /// <summary>
    /// Clone gives an element independent of the parsed document, so this shared "{}" stays usable
    /// for the life of the class.
    /// </summary>
    private static readonly JsonElement EmptyObject = JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// A round trip: the value is encoded to bytes, then parsed into an element for the writer. If
    /// Parse yields null, an empty object is written so the key still holds an object.
    /// </summary>
    private static JsonElement EncodeToObject<T>(T value) =>
        AppleJsonSerialization.Parse(WireJson.Encode(value)) ?? EmptyObject;
}

/// <summary>Reads Apple's synthesised `Codable` shapes off a `JsonObject`.</summary>
internal static class SwiftJson
{
    /// <summary>
    /// JsonNode.Parse consumes the reader's whole current value. Any non-object, such as an array,
    /// a scalar or null, throws with the type name for context.
    /// </summary>
    public static JsonObject Object(ref Utf8JsonReader reader, string type) =>
        JsonNode.Parse(ref reader) as JsonObject ?? throw new JsonException($"{type}: expected an object");

    /// <summary>
    /// TryGetPropertyValue succeeds with a null node for an explicit JSON null. A present null and
    /// a missing key therefore both give null, and the readers treat them alike.
    /// </summary>
    public static JsonNode? Present(JsonObject o, string key) =>
        o.TryGetPropertyValue(key, out var node) ? node : null;

    public static bool? Bool(JsonObject o, string key)
    {
        if (Present(o, key) is not { } node) return null;
        return node is JsonValue value && value.GetValueKind() is JsonValueKind.True or JsonValueKind.False
            ? value.GetValue<bool>()
            : throw new JsonException($"{key}: expected a Bool");
    }

    public static double? Double(JsonObject o, string key)
    {
        if (Present(o, key) is not { } node) return null;
        return node is JsonValue value && value.GetValueKind() == JsonValueKind.Number
            ? value.GetValue<double>()
            : throw new JsonException($"{key}: expected a number");
    }

    public static int? Int(JsonObject o, string key)
    {
        if (Present(o, key) is not { } node) return null;
        // Integral numbers written as decimals are accepted. 3 reads directly, and 3.0 fails the
        // int read, then passes the floor check as 3. A value of 3.5 or 3e10 (outside the int
        // range) falls through to the throw.
        if (node is JsonValue value && value.GetValueKind() == JsonValueKind.Number)
        {
            if (value.TryGetValue<int>(out var exact)) return exact;
            var exactDouble = value.GetValue<double>();
            if (Math.Floor(exactDouble) == exactDouble &&
                exactDouble >= int.MinValue && exactDouble <= int.MaxValue) return (int)exactDouble;
        }

        throw new JsonException($"{key}: expected an Int");
    }

    public static string? String(JsonObject o, string key)
    {
        if (Present(o, key) is not { } node) return null;
        return node is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? value.GetValue<string>()
            : throw new JsonException($"{key}: expected a String");
    }

    /// <remarks>An unrecognised value throws.</remarks>
    public static T? Enum<T>(JsonObject o, string key, Func<string, T?> parse) where T : struct
    {
        // A missing key gives null, but a present string that parse rejects throws. This is the
        // strict counterpart of Known.
        var raw = String(o, key);
        if (raw is null) return null;
        if (parse(raw) is { } value) return value;
        throw new JsonException($"{key}: unknown value \"{raw}\"");
    }

    public static T? Known<T>(JsonObject o, string key, Func<string, T?> parse) where T : struct
    {
        // Unlike Enum, an unrecognised raw value passes through as parse's null instead of
        // throwing.
        var raw = String(o, key);
        return raw is null ? null : parse(raw);
    }

    public static T? Try<T>(Func<T?> read) where T : struct
    {
        // Any strict read can be wrapped here so that a JsonException from a wrong type becomes
        // null.
        try { return read(); }
        catch (JsonException) { return null; }
    }

    public static string? TryString(JsonObject o, string key)
    {
        try { return String(o, key); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// No options are passed, so T's own converter attribute drives the read. A present node that
    /// deserializes to null throws, while a missing key or JSON null returns null.
    /// </summary>
    public static T? Nested<T>(JsonObject o, string key) where T : class =>
        Present(o, key) is { } node
            ? JsonSerializer.Deserialize<T>(node) ?? throw new JsonException($"{key}: expected an object")
            : null;
}
