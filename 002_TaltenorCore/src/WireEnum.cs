using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core;

/// <summary>
/// A Swift raw-value enum on the wire: each case is the string its
/// <see cref="JsonStringEnumMemberNameAttribute"/> names, or the case name in
/// lower camel case where it names none.
/// </summary>
public static class WireEnum
{
    /// <summary>
    /// One pair of tables per enum type, built on first use and reused afterwards.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, (Dictionary<string, object> ByRaw, Dictionary<object, string> ByValue)> Tables = new();

    private static (Dictionary<string, object> ByRaw, Dictionary<object, string> ByValue) Table(Type type) =>
        Tables.GetOrAdd(type, static type =>
        {
            // Ordinal: raw values match case-sensitively.
            var byRaw = new Dictionary<string, object>(StringComparer.Ordinal);
            var byValue = new Dictionary<object, string>();
            foreach (var field in type.GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                // The attribute's name wins; otherwise the name is camel-cased, e.g. BottomCentre
                // becomes "bottomCentre".
                var raw = field.GetCustomAttribute<JsonStringEnumMemberNameAttribute>()?.Name
                    ?? JsonNamingPolicy.CamelCase.ConvertName(field.Name);
                var value = field.GetValue(null)!;
                // TryAdd keeps the first field met. Aliases sharing a value therefore encode to a
                // single raw string, while every alias name still decodes.
                byRaw.TryAdd(raw, value);
                byValue.TryAdd(value, raw);
            }
            return (byRaw, byValue);
        });

    /// <summary>
    /// A value with no named field, such as a cast number, falls back to ToString.
    /// </summary>
    public static string RawValue<T>(this T value) where T : struct, Enum =>
        Table(typeof(T)).ByValue.TryGetValue(value, out var raw) ? raw : value.ToString();

    /// <summary>The case whose raw value is exactly <paramref name="raw"/>; null for anything else.</summary>
    public static T? FromRawValue<T>(string? raw) where T : struct, Enum =>
        raw is not null && Table(typeof(T)).ByRaw.TryGetValue(raw, out var value) ? (T)value : null;
}

/// <summary>
/// Encodes an enum as its <see cref="WireEnum"/> raw value; an unknown string
/// or a number fails to decode, as a Swift raw-value enum does.
/// </summary>
public sealed class WireEnumConverter<T> : JsonConverter<T> where T : struct, Enum
{
    public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // A JSON null or a number is rejected here rather than mapped to a default case.
        if (reader.TokenType != JsonTokenType.String)
            throw new JsonException($"{typeof(T).Name}: expected a string");
        return WireEnum.FromRawValue<T>(reader.GetString())
            ?? throw new JsonException($"{typeof(T).Name}: unknown value '{reader.GetString()}'");
    }

    public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WriteStringValue(WireEnum.RawValue(value));

    /// <summary>
    /// Dictionary keys decode with the same exact-match rule and fail the same way.
    /// </summary>
    public override T ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
        WireEnum.FromRawValue<T>(reader.GetString())
            ?? throw new JsonException($"{typeof(T).Name}: unknown key '{reader.GetString()}'");

    public override void WriteAsPropertyName(Utf8JsonWriter writer, T value, JsonSerializerOptions options) =>
        writer.WritePropertyName(WireEnum.RawValue(value));
}
