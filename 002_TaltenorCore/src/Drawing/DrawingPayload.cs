/*
 * Models the messages of the drawing channel as a closed set of nested records and converts them
 * to and from JSON bytes. A sender emits a Start, then any number of Points carrying the same
 * stroke id, then an End, while Clear and Overlay stand alone. Encoded writes a "type"
 * discriminator plus the fields of each case. Decode switches on that discriminator and returns
 * null when parsing fails, the type is unknown or a required field is absent. Points is the only
 * case that overrides value equality.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Taltenor.Core.APIClient;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Drawing;

/// <summary>Payload for the <c>drawing</c> signaling channel: crowd ink plus the host's overlay
/// toggle.</summary>
public abstract record DrawingPayload
{
    /// <summary>Preset stroke widths, offered in order.</summary>
    public static readonly IReadOnlyList<double> WidthPresets = [0.002, 0.0038, 0.0065];

    /// <summary>
    /// The channel name these payloads travel on, matching the drawing channel named in the
    /// summary.
    /// </summary>
    public const string Topic = "drawing";

    /// <summary>
    /// The opening sample of a crowd-ink stroke: its id, the share it belongs to, its width
    /// factor, an optional color and the first point.
    /// </summary>
    public sealed record Stroke(string StrokeId, string ShareId, double WidthFactor, string? Color, CGPoint Point);

    /// <summary>Continues an in-flight stroke by id without repeating <c>shareId</c>,
    /// <c>widthFactor</c> and <c>color</c>.</summary>
    public sealed record Points(string StrokeId, IReadOnlyList<CGPoint> Values) : DrawingPayload
    {
        /// <summary>
        /// Generated record equality would compare the Values list by reference. This compares the
        /// samples element by element, so two Points built from separate lists holding the same
        /// coordinates are equal.
        /// </summary>
        public bool Equals(Points? other)
        {
            return other is not null && StrokeId == other.StrokeId && Values.SequenceEqual(other.Values);
        }

        public override int GetHashCode()
        {
            // Hashes only the point count, which stays consistent with Equals because element-wise
            // equal sequences always have the same length.
            return HashCode.Combine(StrokeId, Values.Count);
        }
    }

    /// <summary>Marks the end of a stroke.</summary>
    public sealed record End(string StrokeId) : DrawingPayload;

    /// <summary>Begins a crowd-ink stroke.</summary>
    public sealed record Start(Stroke Value) : DrawingPayload;

    /// <summary>Turns the host's ink overlay on or off.</summary>
    public sealed record Overlay(string ShareId, bool Active) : DrawingPayload;

    /// <summary>Clears the drawing canvas.</summary>
    public sealed record Clear : DrawingPayload;

    /// <summary>
    /// The private constructor lets only records nested here derive from DrawingPayload, so the
    /// switches in Encoded and Decode see a closed set of cases.
    /// </summary>
    private DrawingPayload()
    {
    }

    /// <summary>
    /// Every case reports true; no variant is sent unreliably.
    /// </summary>
    public bool IsReliable => true;

    public byte[] Encoded()
    {
        AppleJsonSerialization.Writer json = new AppleJsonSerialization.Writer().BeginObject();
        switch (this)
        {
            case Start(Stroke drawStart):
                // A non-finite width or first point turns the whole start message into an empty
                // array; for example, a WidthFactor of NaN yields zero bytes.
                if (!double.IsFinite(drawStart.WidthFactor)) return [];
                if (!IsFinite(drawStart.Point)) return [];
                json.Key("type").String("draw-start").Key("strokeId").String(drawStart.StrokeId).Key("shareId")
                    .String(drawStart.ShareId).Key("widthFactor").Number(drawStart.WidthFactor).Key("point");
                WritePoint(json, drawStart.Point);
                // The color key is written only when a color is present, and Decode reads its
                // absence back as null.
                if (drawStart.Color is { } color) json.Key("color").String(color);
                break;
            case Points(string pointsStrokeId, IReadOnlyList<CGPoint> values):
                // A single non-finite sample anywhere in the batch drops the entire batch, not
                // just that point.
                if (!values.All(IsFinite)) return [];
                json.Key("type").String("draw-points").Key("strokeId").String(pointsStrokeId).Key("points")
                    .BeginArray();
                foreach (CGPoint value in values)
                    WritePoint(json, value);
                json.EndArray();
                break;
            case End(string strokeId):
                json.Key("type").String("draw-end").Key("strokeId").String(strokeId);
                break;
            case Clear:
                json.Key("type").String("draw-clear");
                break;
            case Overlay(string overlayShareId, bool active):
                json.Key("type").String("draw-overlay").Key("shareId").String(overlayShareId)
                    .Key("active").Bool(active);
                break;
        }

        // Closes the object opened at the top, so Clear produces an object holding only its type
        // key.
        return json.EndObject().ToBytes();
    }

    public static DrawingPayload? Decode(ReadOnlySpan<byte> data)
    {
        if (AppleJsonSerialization.Parse(data) is not { } parsed) return null;
        switch (AppleJsonSerialization.String(parsed, "type"))
        {
            // Each when clause needs every named field. If any field reads back as null, the case
            // falls through to default and Decode returns null. Color is optional and not part of
            // the guard.
            case "draw-start" when
                AppleJsonSerialization.String(parsed, "strokeId") is { } strokeId &&
                AppleJsonSerialization.String(parsed, "shareId") is { } passId &&
                AppleJsonSerialization.Double(parsed, "widthFactor") is { } widthFactor &&
                DecodePoint(AppleJsonSerialization.Object(parsed, "point")) is { } point:
                return new Start(new Stroke(strokeId, passId, widthFactor,
                    AppleJsonSerialization.String(parsed, "color"), point));
            case "draw-points" when
                AppleJsonSerialization.String(parsed, "strokeId") is { } pointsId &&
                AppleJsonSerialization.Array(parsed, "points") is { } values:
                List<CGPoint> decoded = [];
                // Unlike Encoded, this loop skips malformed entries one by one. A batch of three
                // points where one lacks "y" decodes to a Points holding two, and an empty array
                // gives an empty Points.
                foreach (JsonElement raw in values)
                    if (DecodePoint(AppleJsonSerialization.AsObject(raw)) is { } samplePoint)
                        decoded.Add(samplePoint);
                return new Points(pointsId, decoded);
            case "draw-end" when AppleJsonSerialization.String(parsed, "strokeId") is { } endId:
                return new End(endId);
            case "draw-clear":
                return new Clear();
            case "draw-overlay" when
                AppleJsonSerialization.String(parsed, "shareId") is { } overlayShareId &&
                AppleJsonSerialization.Bool(parsed, "active") is { } active:
                return new Overlay(overlayShareId, active);
            default:
                return null;
        }
    }

    /// <summary>
    /// Returns null when the object is absent or either coordinate reads back as null. No
    /// finiteness check is made on decode.
    /// </summary>
    private static CGPoint? DecodePoint(JsonElement? raw)
    {
        if (raw is not { } parsed || AppleJsonSerialization.Double(parsed, "x") is not { } x ||
            AppleJsonSerialization.Double(parsed, "y") is not { } y)
            return null;
        return new CGPoint(x, y);
    }

    private static void WritePoint(AppleJsonSerialization.Writer json, CGPoint point)
    {
        // Each point is written as a nested object with x and y keys, the shape DecodePoint reads
        // back.
        json.BeginObject().Key("x").Number(point.X).Key("y").Number(point.Y).EndObject();
    }

    /// <summary>A payload carrying a non-finite point encodes to no bytes at all rather than one
    /// with quietly missing points.</summary>
    private static bool IsFinite(CGPoint point)
    {
        return double.IsFinite(point.X) && double.IsFinite(point.Y);
    }
}
