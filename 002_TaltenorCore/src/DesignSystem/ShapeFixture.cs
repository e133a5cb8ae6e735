using System.Collections.Generic;

namespace Taltenor.Core.DesignSystem;

/// <summary>How a fixture is driven.</summary>
public enum MacRendering
{
    /// <summary>Painted into an offscreen bitmap; no event loop.</summary>
    SnapshotCapture,

    /// <summary>Driven under a live render loop.</summary>
    PhasePipeline,

    /// <summary>Drawn on screen by the app's views.</summary>
    Screen,

    // The names the app's views use.
    Screenshot = SnapshotCapture,
    /// <summary>
    /// RetinaEdges and RoundedRectangle are the same value as Screen, so comparisons and switches
    /// treat them as Screen.
    /// </summary>
    RetinaEdges = Screen,
    RoundedRectangle = Screen,
}

/// <summary>
/// One rounded-rect swatch of a <see cref="ShapeFixture"/>: where it sits on
/// the fixture backdrop and, optionally, its fill, shadow, and border.
/// </summary>
public sealed record ShapeSwatch(
    string Label,
    CGPoint Origin,
    SwatchShape Shape,
    TaltenorColor? Fill = null,
    ShadowSpec? Shadow = null,
    SwatchBorder? Border = null)
{
    /// <summary>
    /// Frame is derived, not stored. Moving a swatch means a new Origin, and resizing it means a
    /// new Shape.Size; Snapped changes both.
    /// </summary>
    public CGRect Frame => new(Origin, Shape.Size);
}

/// <summary>A swatch border: which colour, how thick.</summary>
public readonly record struct SwatchBorder(TaltenorColor Color, double LineWidth);

/// <summary>
/// One shape-rendering fixture: a named backdrop of the given size and
/// colour with the swatches painted on it, and how it is rendered.
/// </summary>
public sealed record ShapeFixture(
    string Name,
    CGSize Size,
    TaltenorColor Background,
    IReadOnlyList<ShapeSwatch> Swatches,
    MacRendering Rendering = MacRendering.SnapshotCapture);
