/*
 * Lists each named surface with the shape its shadow is cast from and that shadow's settings, as
 * one fixed list built once, when the class is first used. The two helpers only shorten the shape
 * constructions inside that list.
 */
namespace Taltenor.Core.DesignSystem;

/// <summary>The drop shadows the app's surfaces cast, each on the shape that casts it.</summary>
public static class MacShadows
{
    /// <summary>One surface's shadow.</summary>
    public sealed record Entry(string Name, SwatchShape Shape, ShadowSpec Shadow);

    /// <summary>
    /// The corner style is left at the record's default, Continuous.
    /// </summary>
    private static SwatchShape Rounded(double width, double height, double radius) =>
        new(SwatchShapeKind.RoundedRectangle, new CGSize(width, height), radius);

    /// <summary>
    /// No corner radius is passed, so it stays 0; a capsule's rounding comes from its kind, not
    /// from the radius.
    /// </summary>
    private static SwatchShape Capsule(double width, double height) =>
        new(SwatchShapeKind.Capsule, new CGSize(width, height));

    /// <summary>
    /// The quick picker's circle is built directly because no helper exists for that kind. At 22 by
    /// 22 it is a true circle, not an ellipse.
    /// </summary>
    public static IReadOnlyList<Entry> All { get; } =
    [
        new("notice-banner", Rounded(240, 56, 16), new ShadowSpec(Web.Shadow(0.4), 12, 0, 8)),
        new("glass-pill", Capsule(216, 52), new ShadowSpec(Web.Shadow(0.4), 12, 0, 8)),
        new("device-notice", Rounded(240, 64, 18), new ShadowSpec(Web.Shadow(0.35), 10, 0, 6)),
        new("popover", Rounded(220, 160, 18), new ShadowSpec(Web.Shadow(0.45), 16, 0, 8)),
        new("island", Capsule(300, 36), new ShadowSpec(Web.Shadow(0.55), 15, 0, 10)),
        new("floating-field", Rounded(220, 52, 18), new ShadowSpec(Web.Shadow(0.5, 0.105), 15, 0, 12)),
        new("rating-card", Rounded(240, 180, 20), new ShadowSpec(Web.Shadow(0.55), 32, 0, 24)),
        new("quick-picker", new SwatchShape(SwatchShapeKind.Circle, new CGSize(22, 22)), new ShadowSpec(Web.Shadow(0.45), 4, 0, 2)),
    ];
}
