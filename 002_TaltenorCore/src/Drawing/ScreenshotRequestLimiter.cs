namespace Taltenor.Core.Drawing;

/// <summary>
/// Limits screenshot requests a room accepts, per requester: one at a time and at most <see cref="RequestsPerMinute"/> in any rolling
/// minute. The gate is on who asks, not on who fetches afterwards.
/// </summary>
public sealed class ScreenshotRequestLimiter
{
    public const int RequestsPerMinute = 20;

    private readonly TimeProvider _time;
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<DateTimeOffset>> _history = new(StringComparer.Ordinal);

    public ScreenshotRequestLimiter(TimeProvider? time = null) => _time = time ?? TimeProvider.System;

    /// <summary>
    /// Claim a slot for this requester. False - with nothing claimed - when it already has a request in flight, or has used up the allowance for the last minute.
    /// </summary>
    public bool TryStart(string identity)
    {
        // Checked first, so a refusal while a request is in flight spends none of the allowance.
        if (_busy.Contains(identity)) { return false; }

        var now = _time.GetUtcNow();
        var since = now - TimeSpan.FromMinutes(1);
        // Strictly newer than one minute: a request exactly a minute old no longer counts, so 20
        // taken at 12:00:00 allow another at 12:01:00.
        var recent = (_history.GetValueOrDefault(identity) ?? []).Where(at => at > since).ToList();
        if (recent.Count >= RequestsPerMinute)
        {
            // Kept pruned even on refusal; the refused attempt itself is not recorded.
            _history[identity] = recent;

            return false;
        }

        recent.Add(now);
        _history[identity] = recent;
        _busy.Add(identity);

        return true;
    }

    /// <summary>
    /// Release this requester's slot; its allowance is untouched, so it ages out on its own.
    /// </summary>
    public void Finish(string identity) => _busy.Remove(identity);
}
