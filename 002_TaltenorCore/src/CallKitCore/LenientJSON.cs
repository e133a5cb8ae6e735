/*
 * Models a JSON value as six nested case classes under one abstract base, and converts that model
 * to and from System.Text.Json. To read, LenientJsonConverter.Read turns the current token into a
 * JsonElement, and From walks it recursively, building a case for each node and rejecting numbers
 * that are not finite. To write, the converter matches the cases with positional patterns built on
 * each case's Deconstruct, emits the matching tokens and recurses into arrays and objects.
 * Equality goes by shape: a case first checks that the other side is the same case type, then
 * compares its payload, and objects compare key by key in any order.
 */
namespace Taltenor.Core.CallKitCore;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Taltenor.Core.APIClient;

// MARK: - LenientJSON

/// <summary>
/// A dynamic JSON value: null, boolean, number, string, array or object, each case carrying its payload.
/// <see cref="LenientJsonConverter"/> routes every <see cref="LenientJSON"/> through <see cref="From"/> when
/// reading and writes it back in the same shape. A number that cannot be read as a finite
/// <see cref="double"/> makes <see cref="From"/> throw a <see cref="JsonException"/>.
/// </summary>
[JsonConverter(typeof(LenientJsonConverter))]
public abstract class LenientJSON : IEquatable<LenientJSON>
{
    /// <summary>Returns a copy of this value.</summary>
    public abstract LenientJSON Clone();

    /// <summary>
    /// Type identity used by equality and hashing. Each case overrides it with its own type, so a
    /// Bool and a Number never compare equal, even before their payloads are looked at.
    /// </summary>
    protected virtual Type EqualityContract => typeof(LenientJSON);

    /// <summary>
    /// Private, so only the nested cases can use this parameterless constructor; each case's public
    /// constructor chains to it implicitly.
    /// </summary>
    private LenientJSON() { }

    // MARK: The one accessor

    /// <summary>
    /// <c>json["id"]</c> — a member of an OBJECT, or <c>null</c> when this is not one / the key is absent.
    /// </summary>
    public LenientJSON this[string key]
    {
        // Only an Object case can answer; any other case, or a missing key, gives a C# null rather
        // than the Null case. For objects built by From, a present key whose JSON value is null
        // returns Null.Value, so callers can tell a missing key from an explicit null.
        get => this is Object o && o.Fields.TryGetValue(key, out var v) ? v : null;
    }

    // MARK: The scalar shapes the SERVER wrote

    /// <summary>The value's text when it carries a STRING, else <c>null</c>.</summary>
    public string StringValue
    {
        // No conversion between cases happens here: a Number holding 5 gives null, not "5".
        get => this is String s ? s.Value : null;
    }

    /// <summary>The value when it carries a finite NUMBER, else <c>null</c>.</summary>
    public double? NumberValue
    {
        // The IsFinite test only matters for Numbers built through the public constructor, since
        // From never stores NaN or infinity; new Number(double.NaN).NumberValue is null while its
        // Value stays NaN.
        get => this is Number n && double.IsFinite(n.Value) ? n.Value : null;
    }

    // MARK: Reading one JSON DOCUMENT

    /// <summary>
    /// Walks ONE document off <paramref name="element"/>. A number that is not readable as a finite
    /// <see cref="double"/>, or an element of no JSON value kind, throws a <see cref="JsonException"/>.
    /// </summary>
    public static LenientJSON From(JsonElement element)
    {
        // Each case builds a fresh node, except JSON null, which always maps to the shared
        // Null.Value instance.
        switch (element.ValueKind)
        {
            case JsonValueKind.Null:
                return Null.Value;
            case JsonValueKind.True:
                return new Bool(true);
            case JsonValueKind.False:
                return new Bool(false);
            // Both failure paths end in the throw, whether TryGetDouble fails or yields an
            // infinity, so a literal such as 1e400 rejects the whole document instead of storing
            // an infinite value.
            case JsonValueKind.Number:
            {
                return element.TryGetDouble(out var d) && double.IsFinite(d)
                    ? new Number(d) : throw new JsonException("dataCorrupted: not a number Swift can read.");
            }
            case JsonValueKind.String:
                return new String(element.GetString());
            case JsonValueKind.Array:
                // Recurses through From for each element in document order; one bad number
                // anywhere inside aborts with the same JsonException.
                return new Array(new ValueList<LenientJSON>(element.EnumerateArray().Select(From)));
            case JsonValueKind.Object:
                return new Object(ObjectFields(element));
            // Reached for JsonValueKind.Undefined, the kind of a default JsonElement that holds no
            // parsed value.
            default:
                throw new JsonException("dataCorrupted: not a JSON value.");
        }
    }

    private static Dictionary<string, LenientJSON> ObjectFields(JsonElement element)
    {
        // The ordinal comparer makes "Id" and "id" distinct keys, so lookups through the indexer
        // are case-sensitive.
        var fields = new Dictionary<string, LenientJSON>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // A SECOND property of the same key REPLACES the first.
            fields[property.Name] = From(property.Value);
        }
        return fields;
    }

    /// <summary>
    /// The case name followed by its members, e.g. <c>Number { StringValue = , NumberValue = 5, Value = 5 }</c>.
    /// </summary>
    public override string ToString()
    {
        // Record-style layout: the case name, then PrintMembers fills the braces. The trailing
        // space is appended only when PrintMembers reports that it wrote something, which every
        // shown override does.
        StringBuilder builder = new();
        // Seen only for a case that does not override ToString; each of the six nested cases
        // writes its own name instead.
        builder.Append("LenientJSON");
        builder.Append(" { ");
        if (PrintMembers(builder))
        {
            builder.Append(' ');
        }
        builder.Append('}');
        return builder.ToString();
    }

    protected virtual bool PrintMembers(StringBuilder builder)
    {
        // Throws InsufficientExecutionStackException, rather than overflowing the stack, when too
        // little stack remains for printing to go deeper.
        RuntimeHelpers.EnsureSufficientExecutionStack();
        builder.Append("StringValue = ");
        // A null StringValue appends nothing, so every non-String case prints "StringValue = "
        // with empty text.
        builder.Append(StringValue);
        builder.Append(", NumberValue = ");
        // An empty nullable's ToString returns an empty string, while a present number is
        // formatted with the current culture, so 1.5 may print as 1,5.
        builder.Append(NumberValue.ToString());
        return true;
    }

    // MARK: Equality

    /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
    public static bool operator !=(LenientJSON left, LenientJSON right)
    {
        return !(left == right);
    }

    /// <summary>Equality follows SHAPE on both sides.</summary>
    public static bool operator ==(LenientJSON left, LenientJSON right)
        => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

    /// <summary>
    /// Hashes only the case type; each subclass folds this into its own hash, and every Null
    /// instance shares it.
    /// </summary>
    public override int GetHashCode()
    {
        return EqualityComparer<Type>.Default.GetHashCode(EqualityContract);
    }

    public override bool Equals(object obj)
    {
        // Any argument that is not a LenientJSON becomes null here and so compares unequal.
        return Equals(obj as LenientJSON);
    }

    public virtual bool Equals(LenientJSON other)
    {
        // Base rung of the ladder: the same reference, or a non-null other of the same case type.
        // The scalar and array cases call this first and then compare their payload.
        return ReferenceEquals(this, other) || (other is not null && EqualityContract == other.EqualityContract);
    }

    /// <summary>Protected clone constructor.</summary>
    protected LenientJSON(LenientJSON original)
    {
    }

    /// <summary>A JSON null.</summary>
    public sealed class Null : LenientJSON, IEquatable<Null>
    {
        protected override Type EqualityContract => typeof(Null);

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("Null");
            builder.Append(" { ");
            // Null adds no members of its own, so it prints "Null { StringValue = , NumberValue =
            // }".
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            return base.PrintMembers(builder);
        }

        /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
        public static bool operator !=(Null left, Null right)
        {
            return !(left == right);
        }

        /// <summary>Equality defers to <see cref="LenientJSON"/> comparison ladder.</summary>
        public static bool operator ==(Null left, Null right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Null);
        }

        /// <summary>
        /// Routes calls typed as the base through Equals(object) and the "as Null" cast, so
        /// comparing with any other case passes a null Null and returns false. The other cases
        /// route the same way.
        /// </summary>
        public sealed override bool Equals(LenientJSON other)
        {
            return Equals((object)other);
        }

        public bool Equals(Null other)
        {
            // With no payload, any two Null instances are equal through the shared case-type
            // check, including clones and separately constructed ones, not just the shared Value.
            return ReferenceEquals(this, other) || base.Equals(other);
        }

        /// <summary>
        /// Returns a new instance rather than Value; it still equals every other Null.
        /// </summary>
        public override Null Clone()
        {
            return new Null(this);
        }

        private Null(Null original)
            : base(original)
        {
        }

        public Null()
        {
        }

        /// <summary>
        /// Shared instance that From returns for every JSON null, so all parsed nulls are
        /// reference-equal.
        /// </summary>
        public static readonly Null Value = new Null();
    }

    /// <summary>A JSON boolean.</summary>
    public sealed class Bool : LenientJSON, IEquatable<Bool>
    {
        /// <summary>
        /// Readonly backing field written by the public constructor, the init accessor and the copy
        /// constructor; Equals and GetHashCode read it directly.
        /// </summary>
        private readonly bool value;

        public Bool(bool Value)
        {
            value = Value;
        }

        protected override Type EqualityContract => typeof(Bool);

        public bool Value
        {
            get => value;
            // An object initializer runs after the constructor, so new Bool(true) { Value = false
            // } ends up holding false.
            init => this.value = value;
        }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("Bool");
            builder.Append(" { ");
            // Example output: Bool { StringValue = , NumberValue = , Value = True }, with the
            // bool's own capitalised text.
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Value = ");
            builder.Append(Value.ToString());
            return true;
        }

        /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
        public static bool operator !=(Bool left, Bool right)
        {
            return !(left == right);
        }

        /// <summary>Equality defers to <see cref="LenientJSON"/> comparison ladder.</summary>
        public static bool operator ==(Bool left, Bool right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            // Mixes the case-type hash with the payload hash through a fixed multiplier, so a true
            // Bool and a false Bool, or a Bool and a Number, usually land in different buckets.
            return base.GetHashCode() * -1521134295 + EqualityComparer<bool>.Default.GetHashCode(this.value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Bool);
        }

        public sealed override bool Equals(LenientJSON other)
        {
            return Equals((object)other);
        }

        public bool Equals(Bool other)
        {
            // Payload comparison only runs once the base check has confirmed that other is a
            // non-null Bool.
            return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<bool>.Default.Equals(this.value, other.value));
        }

        public override Bool Clone()
        {
            // Copies the payload through the private copy constructor.
            return new Bool(this);
        }

        private Bool(Bool original)
            : base(original)
        {
            value = original.value;
        }

        /// <summary>
        /// Enables the positional pattern LenientJSON.Bool(var v) in the converter's Write switch.
        /// </summary>
        public void Deconstruct(out bool Value)
        {
            Value = this.Value;
        }
    }

    /// <summary>A JSON number.</summary>
    public sealed class Number : LenientJSON, IEquatable<Number>
    {
        private readonly double value;

        /// <summary>
        /// Stores any double, including NaN and the infinities, unlike From, which rejects
        /// non-finite numbers.
        /// </summary>
        public Number(double Value)
        {
            value = Value;
        }

        protected override Type EqualityContract => typeof(Number);

        public double Value
        {
            get => value;
            init => this.value = value;
        }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("Number");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Value = ");
            builder.Append(Value.ToString());
            return true;
        }

        /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
        public static bool operator !=(Number left, Number right)
        {
            return !(left == right);
        }

        /// <summary>Equality defers to <see cref="LenientJSON"/> comparison ladder.</summary>
        public static bool operator ==(Number left, Number right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            return base.GetHashCode() * -1521134295 + EqualityComparer<double>.Default.GetHashCode(this.value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Number);
        }

        public sealed override bool Equals(LenientJSON other)
        {
            return Equals((object)other);
        }

        public bool Equals(Number other)
        {
            // double.Equals treats NaN as equal to NaN and 0.0 as equal to -0.0, so two Numbers
            // built from NaN compare equal even though NaN == NaN is false.
            return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<double>.Default.Equals(this.value, other.value));
        }

        public override Number Clone()
        {
            return new Number(this);
        }

        private Number(Number original)
            : base(original)
        {
            value = original.value;
        }

        /// <summary>
        /// Lets the Write switch match LenientJSON.Number(var v) and receive the double.
        /// </summary>
        public void Deconstruct(out double Value)
        {
            Value = this.Value;
        }
    }

    /// <summary>A JSON string.</summary>
    public sealed class String : LenientJSON, IEquatable<String>
    {
        private readonly string value;

        /// <summary>
        /// JSON strings always carry text, so From never passes null here; a direct caller can.
        /// </summary>
        public String(string Value)
        {
            value = Value;
        }

        protected override Type EqualityContract => typeof(String);

        public string Value
        {
            get => value;
            init => this.value = value;
        }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("String");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Value = ");
            // Appended without quotes or escaping, so embedded quotes or newlines show up as-is.
            builder.Append(Value);
            return true;
        }

        /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
        public static bool operator !=(String left, String right)
        {
            return !(left == right);
        }

        /// <summary>Equality defers to <see cref="LenientJSON"/> comparison ladder.</summary>
        public static bool operator ==(String left, String right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            // EqualityComparer<string>.Default hashes ordinally and returns 0 for a null payload
            // rather than throwing.
            return base.GetHashCode() * -1521134295 + EqualityComparer<string>.Default.GetHashCode(this.value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as String);
        }

        public sealed override bool Equals(LenientJSON other)
        {
            return Equals((object)other);
        }

        public bool Equals(String other)
        {
            // Strings compare ordinally, so é written as one code point and é written as e plus a
            // combining accent are different values.
            return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<string>.Default.Equals(this.value, other.value));
        }

        public override String Clone()
        {
            return new String(this);
        }

        private String(String original)
            : base(original)
        {
            value = original.value;
        }

        public void Deconstruct(out string Value)
        {
            Value = this.Value;
        }
    }

    /// <summary>A JSON array.</summary>
    public sealed class Array : LenientJSON, IEquatable<Array>
    {
        /// <summary>
        /// Element list; clones keep a reference to this same instance.
        /// </summary>
        private readonly ValueList<LenientJSON> value;

        public Array(ValueList<LenientJSON> Items)
        {
            value = Items;
        }

        protected override Type EqualityContract => typeof(Array);

        public ValueList<LenientJSON> Items
        {
            get => value;
            init => this.value = value;
        }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("Array");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Items = ");
            // Appends whatever ValueList's ToString yields; the text shown depends on that type,
            // not on this class.
            builder.Append(Items);
            return true;
        }

        /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
        public static bool operator !=(Array left, Array right)
        {
            return !(left == right);
        }

        /// <summary>Equality defers to <see cref="LenientJSON"/> comparison ladder.</summary>
        public static bool operator ==(Array left, Array right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override int GetHashCode()
        {
            // Hashing and equality of the payload are handed to ValueList's own Equals and
            // GetHashCode through the default comparer. Whether two arrays with the same elements
            // are equal therefore follows that type.
            return base.GetHashCode() * -1521134295 + EqualityComparer<ValueList<LenientJSON>>.Default.GetHashCode(this.value);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as Array);
        }

        public sealed override bool Equals(LenientJSON other)
        {
            return Equals((object)other);
        }

        public bool Equals(Array other)
        {
            return ReferenceEquals(this, other) || (base.Equals(other) && EqualityComparer<ValueList<LenientJSON>>.Default.Equals(this.value, other.value));
        }

        public override Array Clone()
        {
            return new Array(this);
        }

        private Array(Array original)
            : base(original)
        {
            // Copies the reference, so the clone and the original share one ValueList.
            value = original.value;
        }

        public void Deconstruct(out ValueList<LenientJSON> Items)
        {
            Items = this.Items;
        }
    }

    /// <summary>A JSON object.</summary>
    public sealed class Object : LenientJSON, IEquatable<Object>
    {
        /// <summary>
        /// Read-only view of the fields; From supplies an ordinal Dictionary, and the public
        /// constructor takes whatever map it is given.
        /// </summary>
        private readonly IReadOnlyDictionary<string, LenientJSON> value;

        public Object(IReadOnlyDictionary<string, LenientJSON> Fields)
        {
            value = Fields;
        }

        protected override Type EqualityContract => typeof(Object);

        public IReadOnlyDictionary<string, LenientJSON> Fields
        {
            get => value;
            init => this.value = value;
        }

        /// <summary>
        /// Compares without regard to order: the counts must match, then each key here must exist
        /// in other with an equal value. So {"a":1,"b":2} equals {"b":2,"a":1}, while {"a":1}
        /// differs from {"a":1.5}. The parameter type already fixes the case, so the base check is
        /// not called.
        /// </summary>
        public bool Equals(Object other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // With equal counts and no key missing from other, an ordinal map like the ones From
            // builds has no extra keys, so the loop only needs this object's keys.
            if (Fields.Count != other.Fields.Count)
            {
                return false;
            }
            foreach (var (key, value) in Fields)
            {
                // This two-argument call binds to the static object.Equals. It treats two C# nulls
                // as equal and a lone null as unequal; otherwise it calls the virtual
                // Equals(object), so nested arrays and objects compare by shape recursively.
                if (!other.Fields.TryGetValue(key, out var otherValue) || !Equals(value, otherValue))
                {
                    return false;
                }
            }
            return true;
        }

        public override int GetHashCode()
        {
            // Count alone keeps the hash consistent with the order-free Equals, since equal
            // objects always have the same count; the cost is that every two-field object shares
            // one hash.
            return Fields.Count;
        }

        public override string ToString()
        {
            StringBuilder builder = new();
            builder.Append("Object");
            builder.Append(" { ");
            if (PrintMembers(builder))
            {
                builder.Append(' ');
            }
            builder.Append('}');
            return builder.ToString();
        }

        protected override bool PrintMembers(StringBuilder builder)
        {
            if (base.PrintMembers(builder))
            {
                builder.Append(", ");
            }
            builder.Append("Fields = ");
            // For the Dictionary that From builds, this appends the type name rather than the
            // entries, because Dictionary does not override ToString.
            builder.Append(Fields);
            return true;
        }

        /// <summary>Forwarder to <c><![CDATA[operator ==]]></c></summary>
        public static bool operator !=(Object left, Object right)
        {
            return !(left == right);
        }

        /// <summary>Equality defers to <see cref="LenientJSON"/> comparison ladder.</summary>
        public static bool operator ==(Object left, Object right)
            => ReferenceEquals(left, right) || (left is not null && left.Equals(right));

        public override bool Equals(object obj)
        {
            return Equals(obj as Object);
        }

        public sealed override bool Equals(LenientJSON other)
        {
            return Equals((object)other);
        }

        public override Object Clone()
        {
            return new Object(this);
        }

        private Object(Object original)
            : base(original)
        {
            // The clone shares the same field map instance as the original.
            value = original.value;
        }

        public void Deconstruct(out IReadOnlyDictionary<string, LenientJSON> Fields)
        {
            // Lets the Write switch match LenientJSON.Object(var v) and enumerate the fields.
            Fields = this.Fields;
        }
    }
}

/// <summary>
/// Reads every JSON value, including <c>null</c>, into a <see cref="LenientJSON"/> and writes it back in the
/// same shape.
/// </summary>
internal sealed class LenientJsonConverter : JsonConverter<LenientJSON>
{
    // MARK: Read

    public override bool HandleNull => true;

    /// <summary>Parses the current JSON value via <see cref="LenientJSON.From"/>.</summary>
    public override LenientJSON Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // ParseValue consumes one complete value, including all nested tokens, and leaves the
        // reader on that value's last token, as a converter must. HandleNull is true, so a JSON
        // null token also arrives here and becomes Null.Value rather than a C# null.
        return LenientJSON.From(JsonElement.ParseValue(ref reader));
    }

    /// <summary>Writes the value as the JSON token of its case.</summary>
    public override void Write(Utf8JsonWriter writer, LenientJSON value, JsonSerializerOptions options)
    {
        // Cases are tested in order. The Null case and a C# null reference both emit a JSON null,
        // so a missing value and an explicit null serialize the same way.
        switch (value)
        {
            case LenientJSON.Null:
            case null:
                writer.WriteNullValue();
                break;
            // Each positional pattern calls the case's Deconstruct to pull out the payload as v.
            case LenientJSON.Bool(var v):
                writer.WriteBooleanValue(v);
                break;
            case LenientJSON.Number(var v):
                writer.WriteNumberValue(v);
                break;
            case LenientJSON.String(var v):
                writer.WriteStringValue(v);
                break;
            case LenientJSON.Array(var v):
                writer.WriteStartArray();
                // Elements are written by calling this method directly rather than through the
                // serializer, so nested values always go through this converter; options is only
                // passed along.
                foreach (var element in v)
                {
                    Write(writer, element, options);
                }
                writer.WriteEndArray();
                break;
            case LenientJSON.Object(var v):
                writer.WriteStartObject();
                // Properties are written in the dictionary's enumeration order, one per entry.
                // Duplicates that From dropped are not restored, so {"a":1,"a":2} round-trips as
                // {"a":2}.
                foreach (var (key, field) in v)
                {
                    writer.WritePropertyName(key);
                    Write(writer, field, options);
                }
                writer.WriteEndObject();
                break;
            default:
                break;
        }
    }
}
