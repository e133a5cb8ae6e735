namespace Taltenor.Core.CallKitCore;

using Taltenor.Core.APIClient;
using Taltenor.Core.Observation;

public sealed record FigmaChip
{
    public enum ChipState { Checking, Ok, NoAccess, Busy }

    public required string Key { get; init; }
    public required string Url { get; init; }
    public required ChipState State { get; init; }
    public string? Title { get; init; }
    public string? FileNameFromUrl { get; init; }
    public FigmaBusyReason? BusyReason { get; init; }
    public DateTimeOffset? BusyUntil { get; init; }

    public string Id => Key;

    // Ok and Busy links go out with a post; Checking and NoAccess don't.
    public bool IsPostable => State is ChipState.Ok or ChipState.Busy;
}

// Proof that Figma links work before one is ever posted — a chip's
// outcome is what we saw, not what we assumed. Deliberately without
// recency: the Figma verdict is status, and a stale "Busy" or
// "No access" would cast a shadow over a file the user has since fixed.
public sealed class FigmaChipsModel : ObservableObject
{
    public FigmaChipsModel(
        Func<string, CancellationToken, Task<ResolvedFigmaLink>> resolve,
        Action onNotConnected,
        TimeSpan? fallback = null,
        TimeProvider? time = null)
    {
        _resolve = resolve;
        _onNotConnected = onNotConnected;
        _fallback = fallback ?? CheckFallback;
        _time = time ?? TimeProvider.System;
    }

    public ValueList<FigmaChip> Chips
    {
        get => _chips;
        private set => SetProperty(ref _chips, value);
    }

    // What the next post now covers, in the user's order — Checking
    // and refusals are excluded.
    public IReadOnlyList<FigmaChip> Postable =>
        _chips.Where(chip => chip.IsPostable).ToList();

    public bool IsChecking => _chips.Any(chip => chip.State == FigmaChip.ChipState.Checking);

    public bool HasNoAccess => _chips.Any(chip => chip.State == FigmaChip.ChipState.NoAccess);

    // Any "Availability: Busy" link, whatever its reason.
    public bool HasBusy => _chips.Any(chip => chip.State == FigmaChip.ChipState.Busy);

    // The seat-limited chip, if any — its clear message differs
    // from the other Busy reasons'.
    public FigmaChip? SeatLimitedChip =>
        _chips.FirstOrDefault(
            chip => chip is
            {
                State: FigmaChip.ChipState.Busy,
                BusyReason: FigmaBusyReason.SeatLimit
            });

    public bool HasUnreachable =>
        _chips.Any(chip => chip.State == FigmaChip.ChipState.Busy
            && chip.BusyReason.GetValueOrDefault() == FigmaBusyReason.Unreachable);

    // At most ten chips, whatever their state.
    public bool IsFull => _chips.Count >= MaximumChips;

    // Checks only links not already listed, up to the remaining
    // slots.
    public void Add(IEnumerable<FigmaLink> links)
    {
        foreach (var link in links)
        {
            // Once full, the remaining links are skipped, not queued.
            if (IsFull) continue;
            // Duplicates are matched by file+node identity, so a second URL form of the same node
            // adds nothing.
            if (_chips.Any(chip => chip.Key == link.Identity)) continue;
            var chip = new FigmaChip
            {
                Key = link.Identity,
                Url = link.Url,
                State = FigmaChip.ChipState.Checking,
                Title = null,
                FileNameFromUrl = link.FileNameFromUrl,
                BusyReason = null,
                BusyUntil = null
            };
            // Appended before Check so the chip exists when a patch looks it up; each link
            // publishes a new list.
            Chips = ValueList.ToValueList(_chips.Append(chip));
            Check(chip);
        }
    }

    public void Remove(string key)
    {
        // The task entry is dropped before the chip, so a later Resolve continuation sees
        // cancellation and patches nothing.
        if (_tasks.Remove(key, out var task)) Cancel(task);
        Chips = ValueList.ToValueList(_chips.Where(chip => chip.Key != key));
    }

    public void Clear()
    {
        foreach (var task in _tasks.Values) Cancel(task);
        _tasks.Clear();
        Chips = ValueList<FigmaChip>.Empty;
    }

    private static void Cancel(
        (CancellationTokenSource cancellation, UiTimer timer) task)
    {
        task.timer.Dispose();
        task.cancellation.Cancel();
    }

    // A chip still Checking when the fallback fires becomes Busy;
    // Remove and Clear cancel both the timer and the resolve.
    private void Check(FigmaChip chip)
    {
        var key = chip.Key;
        // The fallback patch applies only while Checking, so it never overwrites a resolved chip.
        // It leaves BusyReason null, so the chip never counts as seat-limited.
        var timer = UiTimer.Start(_time, _fallback, () =>
            Patch(key, true, c => c with { State = FigmaChip.ChipState.Busy }));
        var cancellation = new CancellationTokenSource();
        _tasks[key] = (cancellation, timer);
        _ = Resolve(chip, timer, cancellation);
    }

    private async Task Resolve(
        FigmaChip chip, UiTimer timer, CancellationTokenSource cancellation)
    {
        ResolvedFigmaLink resolved;
        try
        {
            // Method entry is synchronous; Check's assignment of
            // _tasks[key] runs before this continuation resumes, so
            // the removals below happen after the entry exists.
            await Task.Yield();
            if (cancellation.IsCancellationRequested) return;
            resolved = await _resolve(chip.Url, cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            timer.Dispose();
            return; // Removed or cleared — nothing to show.
        }
        timer.Dispose();
        // Checked again after the await. If Remove or Clear ran meanwhile, the entry is already
        // gone. If the key was added again, _tasks now holds the new chip's entry, which this
        // stale run must not remove.
        if (cancellation.IsCancellationRequested) return;
        _tasks.Remove(chip.Key);
        switch (resolved)
        {
            case ResolvedFigmaLink.Ok ok:
                // Result patches don't require Checking, so a real answer replaces a Busy set by
                // the fallback timer.
                Patch(chip.Key, false, c => c with
                {
                    State = FigmaChip.ChipState.Ok,
                    Title = ok.Title.Length == 0 ? null : ok.Title
                });
                break;
            case ResolvedFigmaLink.NoAccess:
                Patch(chip.Key, false, c => c with
                {
                    State = FigmaChip.ChipState.NoAccess
                });
                break;
            case ResolvedFigmaLink.Busy busy:
                Patch(chip.Key, false, c => c with
                {
                    State = FigmaChip.ChipState.Busy,
                    BusyReason = busy.Reason,
                    BusyUntil = busy.Until
                });
                break;
            case ResolvedFigmaLink.NotConnected:
                // Only the callback runs; the chip is not patched.
                _onNotConnected();
                break;
        }
    }

    // Missing keys are ignored; while-Checking patches skip chips
    // that already resolved.
    private void Patch(
        string key, bool onlyWhileChecking = false,
        Func<FigmaChip, FigmaChip>? change = null)
    {
        int? index = null;
        for (var i = 0; i < _chips.Count; i++)
        {
            if (_chips[i].Key == key) { index = i; break; }
        }
        // A null change is a no-op, the same as a missing key.
        if (index is not { } at || change is null) return;
        if (onlyWhileChecking && _chips[at].State != FigmaChip.ChipState.Checking) return;
        // Copied and reassigned rather than mutated, so Chips publishes a new list.
        var updated = _chips.ToList();
        updated[at] = change(updated[at]);
        Chips = ValueList.ToValueList(updated);
    }

    private const int MaximumChips = 10;

    private readonly Func<string, CancellationToken, Task<ResolvedFigmaLink>> _resolve;
    private readonly Action _onNotConnected;
    private readonly Dictionary<string, (CancellationTokenSource cancellation, UiTimer timer)>
        _tasks = new(StringComparer.Ordinal);
    private readonly TimeSpan _fallback;
    private readonly TimeProvider _time;
    private ValueList<FigmaChip> _chips = ValueList<FigmaChip>.Empty;

    // A miss becomes Busy, not a stuck Checking.
    public static readonly TimeSpan CheckFallback = TimeSpan.FromSeconds(4);
}
