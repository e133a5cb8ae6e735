using System;
using System.Collections.Generic;

namespace Taltenor.App.Windows;

/// <summary>
/// The participant's own pick in each poll, per poll id. Setting <see langword="null"/> forgets
/// the pick.
/// </summary>
internal sealed class IslandPollChoice
{
    /// <summary>
    /// A missing poll id reads as null, so a cleared pick reads the same as one never made.
    /// </summary>
    public int? this[string pollId] { get => _choices.TryGetValue(pollId, out int value) ? value : null; set { if (value is { } v) { _choices[pollId] = v; } else { _choices.Remove(pollId); } } }

    /// <summary>
    /// Ordinal: poll ids match exactly, case-sensitive and culture-independent.
    /// </summary>
    private readonly Dictionary<string, int> _choices = new(StringComparer.Ordinal);
}
