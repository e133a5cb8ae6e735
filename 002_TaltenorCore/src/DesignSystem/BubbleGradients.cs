namespace Taltenor.Core.DesignSystem;

/// <summary>
/// The user-selected bubble skin and fallback resolver.
/// </summary>
public static class BubbleGradient
{
    public static Tokens.BubbleGradients.Paint Waiting => Tokens.BubbleGradients.All[0];

    public static TaltenorColor Glow(this Tokens.BubbleGradients.Paint paint)
    {
        var stops = paint.Stops;
        // The last stop is the glow colour; a paint with no stops throws here.
        return stops[stops.Count - 1].Color;
    }

    /// <summary>
    /// A null or unmatched id falls back to the identity-derived paint.
    /// </summary>
    public static Tokens.BubbleGradients.Paint Resolve(string? id, string identity)
        => (id is null ? null : Tokens.BubbleGradients.All.FirstOrDefault(paint => paint.Id == id)) ?? Fallback(identity);

    public static Tokens.BubbleGradients.Paint Fallback(string identity)
    {
        // Stable FNV-1a, not string.GetHashCode(), so a player keeps the same offline gradient.
        var hash = 2166136261u;
        foreach (var value in System.Text.Encoding.UTF8.GetBytes(identity))
        {
            hash ^= value;
            hash *= 16777619u;
        }
        var palette = Tokens.BubbleGradients.All;
        // The modulo keeps the index inside the palette for any identity.
        return palette[(int)(hash % (uint)palette.Count)];
    }
}
