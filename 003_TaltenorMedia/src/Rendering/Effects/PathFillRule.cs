namespace Taltenor.Media.Rendering.Effects;

/// <summary>The rule that decides a path's inside: <see cref="NonZero"/> (winding) or <see cref="EvenOdd"/>.</summary>
public enum PathFillRule
{
    /// <summary>Filled where the winding number isn't zero.</summary>
    NonZero,

    /// <summary>Filled where the crossing count is odd.</summary>
    EvenOdd,
}
