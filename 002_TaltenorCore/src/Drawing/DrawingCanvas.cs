using System.Globalization;
using System.Text.RegularExpressions;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;
using Taltenor.Core.Sharing;

namespace Taltenor.Core.Drawing;

/// <summary>
/// A stroke's resolved geometry inside a content rect: a dot for a single point, else a
/// smooth path through the points.
/// </summary>
public abstract record StrokeShape
{
    /// <summary>
    /// The private constructor means only the records nested here can derive, so a shape is always
    /// a Dot or a Path.
    /// </summary>
    private StrokeShape()
    {
    }

    /// <summary>
    /// A quadratic segment ending at <see cref="To"/> around the control point <see cref="Control"/>.
    /// </summary>
    public sealed record QuadCurve(CGPoint To, CGPoint Control);

    /// <summary>
    /// A single point drawn as a circle: <see cref="Fill"/> is the line width wide, and
    /// <see cref="Halo"/> is the fill widened by the halo pad.
    /// </summary>
    public sealed record Dot(CGRect Halo, CGRect Fill) : StrokeShape;

    /// <summary>
    /// Several points as a path from <see cref="Start"/> through quadratic segments to
    /// <see cref="End"/>, with its line width and halo width.
    /// </summary>
    public sealed record Path(
        CGPoint Start,
        IReadOnlyList<QuadCurve> Curves,
        CGPoint End,
        double Width,
        double HaloWidth) : StrokeShape
    {
        /// <summary>
        /// The generated record equality would compare Curves by reference; comparing it element by
        /// element lets two shapes built from the same points compare equal.
        /// </summary>
        public bool Equals(Path? other)
            => other is not null
                && Start == other.Start
                && End == other.End
                && Width == other.Width
                && HaloWidth == other.HaloWidth
                && Curves.SequenceEqual(other.Curves);

        /// <summary>
        /// Hashing only the curve count keeps the hash consistent with Equals, because equal paths
        /// always have equal counts.
        /// </summary>
        public override int GetHashCode()
            => HashCode.Combine(Start, End, Width, Curves.Count);
    }
}

/// <summary>
/// Drawing-stroke presentation math for the room canvas: placement, width, shape, colour
/// and visibility of strokes.
/// </summary>
public static partial class DrawingCanvas
{
    /// <summary>
    /// The floor stroke thickness.
    /// </summary>
    public const double MinimumLineWidth = 2;

    /// <summary>
    /// The halo's pad past the line width.
    /// </summary>
    public const double HaloExtra = 3;

    /// <summary>
    /// The halo's opacity.
    /// </summary>
    public const double HaloOpacity = 0.4;

    /// <summary>
    /// The sweep interval for outdated strokes.
    /// </summary>
    public static readonly TimeSpan PruneInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The frame a visible-region fraction resolves against: the rect of the dimensions'
    /// aspect contained in the tile, falling back to
    /// <see cref="ShareStageLayout.FallbackAspect"/> while the dimensions are unknown.
    /// </summary>
    public static CGRect ContentRect(CGSize tile, CGSize? dimensions)
        => ShareStageLayout.ContainedRect(tile, dimensions ?? ShareStageLayout.FallbackAspect);

    /// <summary>
    /// Whether a stroke paints now: on a burned-in share only the local author's strokes
    /// paint, and only while the stroke is still visible.
    /// </summary>
    public static bool IsPainted(Stroke stroke, bool isBurnedIn, string localIdentity, DateTimeOffset now)
        => !(isBurnedIn && stroke.AuthorIdentity != localIdentity)
            && stroke.Opacity(now) > 0;

    /// <summary>
    /// A width fraction resolved against a content rect's horizontal extent, never below
    /// <see cref="MinimumLineWidth"/>.
    /// </summary>
    public static double LineWidth(Stroke stroke, CGRect content)
        => SwiftMath.Max(MinimumLineWidth, stroke.WidthFactor * content.Width);

    /// <summary>
    /// A visible-region point placed onto a content rect — offset by its origin, scaled by
    /// its extent — without clipping.
    /// </summary>
    public static CGPoint Place(CGPoint point, CGRect content)
        => new(content.MinX + point.X * content.Width, content.MinY + point.Y * content.Height);

    /// <summary>
    /// A stroke's geometry inside a content rect, or null when it has no points.
    /// </summary>
    public static StrokeShape? Shape(Stroke stroke, CGRect content)
    {
        var points = stroke.Points.Select(point => Place(point, content)).ToList();
        if (points.Count == 0) return null;
        var first = points[0];
        var width = LineWidth(stroke, content);
        // The empty case has already returned, so this branch holds exactly one point.
        if (points.Count <= 1)
        {
            // A single point is a dot the line width across; its halo is the fill widened
            // by HaloExtra.
            var fill = new CGRect(
                first.X - width / 2, first.Y - width / 2,
                width, width);
            // For example, width 4 at (10, 10) gives a fill of (8, 8, 4, 4) and a halo of (6.5,
            // 6.5, 7, 7).
            var halo = new CGRect(
                first.X - width / 2 - HaloExtra / 2, first.Y - width / 2 - HaloExtra / 2,
                width + HaloExtra, width + HaloExtra);
            return new StrokeShape.Dot(halo, fill);
        }
        // Each interior point is a control point, its segment ending midway to the next point.
        var curves = new List<StrokeShape.QuadCurve>();
        // With two points no curves are added, so the path runs straight from Start to End. With
        // A, B, C there is one curve, controlled by B and ending midway between B and C, and then
        // End is C.
        for (var i = 1; i < points.Count - 1; i++)
        {
            var point = points[i];
            var next = points[i + 1];
            var midpoint = new CGPoint(
                (point.X + next.X) / 2, (point.Y + next.Y) / 2);
            curves.Add(new StrokeShape.QuadCurve(midpoint, point));
        }
        // The halo width is the line width plus HaloExtra, matching the dot halo's diameter.
        return new StrokeShape.Path(
            first, curves, points[^1], width, width + HaloExtra);
    }

    /// <summary>
    /// A stroke's colour — its own written colour when present, else the stroke colour for
    /// its author's hue, or the first participant hue when the author has none.
    /// </summary>
    public static TaltenorColor Colour(Stroke stroke, IEnumerable<ILayoutParticipant> participants)
    {
        // A written colour wins even when the author has a hue.
        if (stroke.Color is { } written) return ParseColour(written);
        return OKLCH.Stroke(participants.FirstOrDefault(participant => participant.Id == stroke.AuthorIdentity)?.Hue
            ?? OKLCH.ParticipantHues[0]);
    }

    /// <summary>
    /// A written colour — `oklch(L C h)` or `oklch(L C h / A)` (lightness and alpha may be
    /// percentages, an omitted alpha is opaque, alpha is clamped to 0–1), else a hex colour.
    /// </summary>
    public static TaltenorColor ParseColour(string written)
    {
        var match = OklchPattern().Match(written);
        if (!match.Success) return TaltenorColor.FromHex(written);
        // The pattern accepts exponents, so a lightness that overflows to infinity is rejected
        // here and the whole string falls back to hex parsing.
        if (Number(match.Groups["l"].Value) is not { } rawL) return TaltenorColor.FromHex(written);
        // "50%" gives 0.5. Lightness itself is not clamped.
        var lightness = match.Groups["lp"].Success ? rawL / 100 : rawL;
        // Chroma and hue pass through unclamped, and a "deg" suffix is accepted and ignored.
        var chroma = Number(match.Groups["c"].Value) ?? 0;
        var hue = Number(match.Groups["h"].Value) ?? 0;
        var colour = OKLCH.Color(lightness, chroma, hue);
        if (!match.Groups["a"].Success) return colour;
        // A percentage alpha is divided by 100, so "150%" clamps to 1 and "-20" clamps to 0.
        var alpha = Number(match.Groups["a"].Value) ?? 1;
        if (match.Groups["ap"].Success) alpha /= 100;
        return colour.Opacity(SwiftMath.Min(1, SwiftMath.Max(0, alpha)));
    }

    /// <summary>
    /// A point (in the drawing layer's local space) as a visible-region coordinate —
    /// offset by the content rect's origin, scaled by its extent, clamped to 0–1; zero
    /// while the rect's width or height is not positive.
    /// </summary>
    public static CGPoint Normalised(CGPoint location, CGRect content)
    {
        // The negated comparison also catches NaN extents, which would otherwise divide into NaN
        // coordinates.
        if (!(content.Width > 0) || !(content.Height > 0)) return CGPoint.Zero;
        return new CGPoint(
            SwiftMath.Min(1, SwiftMath.Max(
                0, (location.X - content.MinX) / content.Width)),
            SwiftMath.Min(1, SwiftMath.Max(
                0, (location.Y - content.MinY) / content.Height)));
    }

    /// <summary>
    /// A finite number parsed with the invariant culture, or null.
    /// </summary>
    static double? Number(string text)
    {
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            || !double.IsFinite(value)) return null;
        return value;
    }

    /// <summary>
    /// \z anchors the true end, and the preceding \s* still allows trailing whitespace. IgnoreCase
    /// also accepts "OKLCH" and "DEG".
    /// </summary>
    [GeneratedRegex(@"^\s*oklch\(\s*(?<l>[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?)(?<lp>%)?\s+(?<c>[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?)\s+(?<h>[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?)(deg)?\s*(/\s*(?<a>[+-]?(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?)(?<ap>%)?\s*)?\)\s*\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex OklchPattern();
}
