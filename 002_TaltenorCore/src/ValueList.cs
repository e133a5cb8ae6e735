using System.Collections;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Taltenor.Core;

/// <summary>
/// An immutable list compared by its elements, the way a Swift array is:
/// two lists are equal when they hold equal elements in the same order, so a
/// record holding one keeps value equality.
/// </summary>
[JsonConverter(typeof(ValueListJsonConverter))]
public sealed class ValueList<T> : IReadOnlyList<T>, IEquatable<ValueList<T>>
{
    public static readonly ValueList<T> Empty = new(System.Array.Empty<T>());

    /// <summary>
    /// A private copy made by ToArray, so later changes to the source sequence never reach this
    /// list.
    /// </summary>
    private readonly T[] _items;

    public ValueList(IEnumerable<T> items)
    {
        _items = items.ToArray();
    }

    public int Count => _items.Length;

    public bool IsEmpty => _items.Length == 0;

    public T this[int index] => _items[index];

    public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();

    /// <summary>
    /// The same instance counts as equal without a walk; otherwise elements are compared in order
    /// with the default comparer, so two nulls at the same place match.
    /// </summary>
    public bool Equals(ValueList<T>? other) =>
        other is not null && (ReferenceEquals(this, other) || _items.AsSpan().SequenceEqual(other._items, EqualityComparer<T>.Default));

    public override bool Equals(object? obj) => obj is ValueList<T> other && Equals(other);

    /// <summary>
    /// Elements are hashed in order, matching Equals, so lists with equal elements always share a
    /// hash.
    /// </summary>
    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in _items) hash.Add(item);
        return hash.ToHashCode();
    }

    /// <summary>
    /// A null on the left is handled here, so two null references compare equal.
    /// </summary>
    public static bool operator ==(ValueList<T>? left, ValueList<T>? right) =>
        left is null ? right is null : left.Equals(right);

    public static bool operator !=(ValueList<T>? left, ValueList<T>? right) => !(left == right);

    public override string ToString() => "[" + string.Join(", ", _items) + "]";
}

public static class ValueList
{
    /// <summary>
    /// An existing ValueList is returned as is, not copied; the list is immutable, so sharing it is
    /// harmless.
    /// </summary>
    public static ValueList<T> ToValueList<T>(this IEnumerable<T> items) =>
        items as ValueList<T> ?? new ValueList<T>(items);

    public static ValueList<T> Of<T>(params T[] items) => new(items);
}

/// <summary>Reads and writes a <see cref="ValueList{T}"/> as a JSON array.</summary>
internal sealed class ValueListJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert.IsGenericType && typeToConvert.GetGenericTypeDefinition() == typeof(ValueList<>);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(
            typeof(Converter<>).MakeGenericType(typeToConvert.GetGenericArguments()[0]))!;

    private sealed class Converter<T> : JsonConverter<ValueList<T>>
    {
        /// <summary>
        /// A JSON null throws instead of producing a null list.
        /// </summary>
        public override ValueList<T> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            new(JsonSerializer.Deserialize<List<T>>(ref reader, options) ?? throw new JsonException("expected an array"));

        /// <summary>
        /// Written as IEnumerable&lt;T&gt; so the serializer emits a plain array rather than coming
        /// back into this converter.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, ValueList<T> value, JsonSerializerOptions options) =>
            JsonSerializer.Serialize<IEnumerable<T>>(writer, value, options);
    }
}
