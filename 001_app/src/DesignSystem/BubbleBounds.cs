using global::Windows.Foundation;
using global::Microsoft.UI.Xaml;

namespace Taltenor.App.DesignSystem;

/// <summary>
/// Where the avatar bubble sits for accessibility — a part's own rectangle, placed within its owner, using the
/// same <see cref="AccessibleBounds"/> contract as the other bounds-bearing controls.
/// </summary>
public static class BubbleBounds
{
    /// <summary>
    /// <paramref name="part"/> placed within <paramref name="owner"/>, measured against the owner's whole frame,
    /// or against <paramref name="fallback"/> while that frame is not known.
    /// </summary>
    public static Rect Of(FrameworkElement owner, Rect part, Rect fallback) =>
        AccessibleBounds.Within(AutomationFrames.Whole(owner) ?? fallback, owner, part);
}
