using Taltenor.Core.App;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.Observation;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Where an item being dragged will land on release, and—while nothing is being
/// dragged—nothing: <see cref="Active"/> is then always <see langword="null"/>, so
/// no surface ever mistakes ordinary hovering for an incoming drop.
///
/// Geometry is measured by the surface that knows where its targets render.
/// </summary>
public sealed class DropTargetState : ObservableObject
{
    private DropRegion? _active;
    public DropRegion? Active
    {
        get => _active;
        private set => SetProperty(ref _active, value, nameof(Active));
    }

    private readonly Dictionary<DropRegion, CGRect> _regions = [];
    public IReadOnlyDictionary<DropRegion, CGRect> Regions => _regions;

    public void Report(DropRegion region, CGRect? frame)
    {
        // A null frame forgets the region, so a target that stopped rendering no longer catches
        // drops.
        if (frame is { } measured) _regions[region] = measured;
        else _regions.Remove(region);
    }

    /// <summary>
    /// The region under <paramref name="point"/>, of those measured; otherwise
    /// <paramref name="fallback"/>.
    ///
    /// There is no "outside every target" answer, because there is no state for
    /// one. A drag that is not over the panel targets the fallback.
    /// </summary>
    public static DropRegion Resolve(
        CGPoint point,
        IReadOnlyDictionary<DropRegion, CGRect> regions,
        DropRegion fallback)
    {
        // Only the chat panel is tested. Other measured regions never win and resolve to the
        // fallback.
        if (!regions.TryGetValue(DropRegion.ChatPanel, out var panel) || !Contains(panel, point))
        {
            return fallback;
        }

        return DropRegion.ChatPanel;
    }

    public void Update(CGPoint point, DropRegion fallback)
    {
        var region = Resolve(point, _regions, fallback);
        // Compared first, so repeated moves within one region raise no change.
        if (Active != region) Active = region;
    }

    /// <summary>The drag left the window entirely.</summary>
    public void Exit()
    {
        if (Active != null) Active = null;
    }

    private static bool Contains(CGRect rect, CGPoint point)
    {
        // A NaN or infinite origin contains no point.
        if (double.IsNaN(rect.X) || double.IsNaN(rect.Y)
            || double.IsInfinity(rect.X) || double.IsInfinity(rect.Y))
        {
            return false;
        }

        // Normalised: a flipped rect (negative width or height) is possible, and
        // must not make every point lose.
        var left = Math.Min(rect.X, rect.X + rect.Width);
        var right = Math.Max(rect.X, rect.X + rect.Width);
        var bottom = Math.Min(rect.Y, rect.Y + rect.Height);
        var top = Math.Max(rect.Y, rect.Y + rect.Height);
        // Half-open: the left and bottom edges count, the right and top do not. With X 10 and
        // width -20, left is -10 and right is 10, so X 10 itself falls outside. A zero width or
        // height contains nothing.
        return point.X >= left && point.X < right && point.Y >= bottom && point.Y < top;
    }
}
