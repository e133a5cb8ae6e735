namespace Taltenor.Core.DesignSystem;

/// <summary>One icon's two paths.</summary>
public sealed record IconSource(string Stroke, string Fill, bool EvenOdd);
