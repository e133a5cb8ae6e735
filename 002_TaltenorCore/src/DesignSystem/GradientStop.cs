namespace Taltenor.Core.DesignSystem;

/// <summary>One stop of a gradient: a colour at a location along it, 0 through 1.</summary>
public readonly record struct GradientStop(TaltenorColor Color, double Location);
