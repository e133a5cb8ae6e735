namespace Taltenor.Core.Windows;

using System;

/// <summary>
/// The rating card's star keys: an arrow key steps the selection,
/// wrapping from either end.
/// </summary>
public static class CallRatingCard
{
    /// <summary>+1 for Right or Up, -1 for Left or Down; null for any
    /// other key.</summary>
    public static int? Step(string key)
    {
        // Key names must match exactly, including case.
        return key switch
        {
            "Right" or "Up" => 1,
            "Left" or "Down" => -1,
            _ => null,
        };
    }

    /// <summary>Moves on the five-star scale, wrapping (positive mod).</summary>
    public static int Move(int from, int step)
    {
        // The shift to 0..4 and the added 5 keep C#'s remainder from going negative. 1 stepping -1
        // gives 5, and 5 stepping +1 gives 1.
        return (((from - 1 + step) % 5) + 5) % 5 + 1;
    }

    /// <summary>The five-star close delay.</summary>
    public static readonly TimeSpan FiveStarClose = TimeSpan.FromSeconds(4);

    /// <summary>The save pause.</summary>
    public static readonly TimeSpan SavePause = TimeSpan.FromMilliseconds(400);
}
