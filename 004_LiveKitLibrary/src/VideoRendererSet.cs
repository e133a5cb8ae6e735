using Taltenor.Core.CallKitCore.LiveKit;

namespace Taltenor.LiveKit;

/// <summary>
/// A remote video track's renderer set. Add reports the first renderer and
/// Remove the last, so the owner can start and stop its pump.
/// </summary>
internal sealed class VideoRendererSet
{
    private readonly Lock _lock = new();
    private IVideoRenderer[] _renderers = [];

    public IReadOnlyList<IVideoRenderer> Current => Volatile.Read(ref _renderers);

    public bool IsEmpty => Volatile.Read(ref _renderers).Length == 0;

    /// <returns>True when this renderer is the first one attached.</returns>
    public bool Add(IVideoRenderer renderer)
    {
        using var scope = _lock.EnterScope();
        // A duplicate is ignored and never reported as first.
        if (_renderers.Contains(renderer))
        {
            return false;
        }

        // Copy-on-write, so Render and Current iterate an array that is never modified.
        _renderers = [.. _renderers, renderer];
        return _renderers.Length == 1;
    }

    /// <returns>True when this was the last renderer attached.</returns>
    public bool Remove(IVideoRenderer renderer)
    {
        using var scope = _lock.EnterScope();
        var before = _renderers.Length;
        _renderers = [.. _renderers.Where(existing => existing != renderer)];
        // Removing from an already empty set, or a renderer not attached while others remain,
        // reports false.
        return before > 0 && _renderers.Length == 0;
    }

    /// <summary>
    /// Delivers a frame to a snapshot of the attached renderers; a failing
    /// renderer is logged and skipped.
    /// </summary>
    public void Render(VideoFrame frame, Action<string> log)
    {
        // One snapshot per frame; renderers added or removed meanwhile take effect on the next
        // frame.
        foreach (var renderer in Volatile.Read(ref _renderers))
        {
            try
            {
                renderer.Render(frame);
            }
            catch (Exception ex)
            {
                log($"video renderer failed: {ex.Message}");
            }
        }
    }
}
