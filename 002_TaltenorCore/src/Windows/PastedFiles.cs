namespace Taltenor.Core.Windows;

/// <summary>
/// Collects the paths of pasted files as they arrive, in any order, and hands them over once,
/// in their original order, when every expected slot has arrived. Missing paths are left out,
/// and nothing is handed over when none arrived.
/// </summary>
public sealed class PastedFiles
{
    private readonly string?[] _slots;
    private int _remaining;
    private readonly Action<IReadOnlyList<string>> _done;

    public PastedFiles(int expected, Action<IReadOnlyList<string>> done)
    {
        // A count of zero never hands over, and a negative count throws here.
        _slots = new string?[expected];
        _remaining = expected;
        _done = done;
    }

    public void Arrived(string path, int index)
    {
        // Out-of-range indexes are dropped without counting down. After the handover every further
        // arrival is ignored.
        if (_remaining <= 0 || index < 0 || index >= _slots.Length) return;
        _slots[index] = path;
        if (--_remaining == 0)
        {
            // OfType drops slots that never got a path and keeps slot order.
            var paths = _slots.OfType<string>().ToList();
            if (paths.Count > 0) _done(paths);
        }
    }
}
