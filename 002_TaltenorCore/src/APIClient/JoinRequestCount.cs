using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core.APIClient;

/// <summary>
/// How many people are waiting to get in, and whether this person may say yes.
/// <para>
/// <c>GET /room-access/:roomId/join-requests</c> returns a row for every person waiting plus <c>canAnswer</c>.
/// Only the count matters here: the notification only knows WHETHER someone is waiting, never who.
/// </para>
/// </summary>
[JsonConverter(typeof(JoinRequestCountConverter))]
public sealed record JoinRequestCount(bool CanAnswer, int Waiting)
{
}

/// <summary>
/// Decodes the endpoint by extracting the two fields rather than binding the whole body: the rows are never
/// decoded, so the type is unchanged whatever a row holds, and <c>Waiting</c> is the number of object entries in
/// <c>requests</c>, never read back off the wire.
/// <para>
/// <c>requests</c> missing or not an array reads as 0, <c>canAnswer</c> missing reads as false, and the count is
/// reported only while <c>canAnswer</c> holds. Writing emits <c>canAnswer</c> and an empty <c>requests</c> array.
/// </para>
/// </summary>
internal sealed class JoinRequestCountConverter : JsonConverter<JoinRequestCount>
{
    public override JoinRequestCount Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        var container = KeyedContainer.Read(ref reader, options);
        var canAnswer = container.TryDecodeValueIfPresent<bool>("canAnswer") ?? false;

        int waiting;
        // Only object rows are counted, so [{}, null, 1] gives 1. Strings, numbers and nulls in
        // the array are skipped.
        if (container.Element("requests") is { ValueKind: JsonValueKind.Array } requests)
            waiting = requests.EnumerateArray().Count(row => row.ValueKind == JsonValueKind.Object);
        else
            waiting = 0;

        // A caller who cannot answer always sees 0, even when rows are present, so the
        // notification reveals nothing to them.
        return new JoinRequestCount(canAnswer, canAnswer ? waiting : 0);
    }

    public override void Write(
        Utf8JsonWriter writer,
        JoinRequestCount value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteBoolean("canAnswer", value.CanAnswer);
        // The array is always written empty, so reading this output back yields Waiting 0 whatever
        // the value held.
        writer.WriteStartArray("requests");
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
