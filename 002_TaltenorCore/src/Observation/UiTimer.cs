using System.Threading;

namespace Taltenor.Core.Observation;

/// <summary>
/// A one-shot timer that is safe to cancel, and whose action runs on the context that created it.
/// </summary>
/// <remarks>
/// <para>
/// A cancelled timer never runs its action, not even a callback already started, and the action
/// runs at most once, on the context that created the timer when there is one. It wraps
/// <see cref="ITimer"/> from a <see cref="System.TimeProvider"/>, so virtual-time tests and
/// production share one mechanism.
/// </para>
/// <para>
/// Cancellation is a volatile flag, independent of any lock an action might hold, so cancelling
/// always returns immediately.
/// </para>
/// </remarks>
public sealed class UiTimer : System.IDisposable
{
    private readonly System.Action _action;
    private readonly SynchronizationContext? _context;
    private readonly ITimer _timer;
    private volatile bool _cancelled;
    private bool _fired;

    private UiTimer(TimeProvider time, System.TimeSpan due, System.Action action)
    {
        _action = action;
        // Captured at construction, so Start must be called on the context that should run the
        // action. With no context, the action runs on the timer's thread.
        _context = SynchronizationContext.Current;
        _timer = time.CreateTimer(state => ((UiTimer)state!).Fired(), this,
            Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        // Created disarmed and armed only once `_timer` is set, so the callback can always dispose it.
        _timer.Change(due < System.TimeSpan.Zero ? System.TimeSpan.Zero : due, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Fires <paramref name="action"/> once after <paramref name="due"/> — on the creating
    /// context, and never after cancellation.
    /// </summary>
    public static UiTimer Start(TimeProvider time, System.TimeSpan due, System.Action action)
        => new(time, due, action);

    /// <summary>Whether the timer has been cancelled.</summary>
    public bool IsCancelled => _cancelled;

    private void Fired()
    {
        if (_cancelled)
        {
            return;
        }
        var context = _context;
        // Already on the creating context, or none was captured: the action runs inline. Otherwise
        // it is posted, and Run checks cancellation again because Dispose can land between Post
        // and Run.
        if (context is null || ReferenceEquals(SynchronizationContext.Current, context))
        {
            Run();
        }
        else
        {
            context.Post(state => ((UiTimer)state!).Run(), this);
        }
    }

    private void Run()
    {
        if (_cancelled || _fired)
        {
            return;
        }
        // Marked fired before the action runs, so a second delivery of the callback returns early.
        _fired = true;
        _timer.Dispose();
        _action();
    }

    public void Dispose()
    {
        // The flag is set before the timer is disposed, so a callback already under way sees it
        // and skips the action.
        _cancelled = true;
        _timer.Dispose();
    }
}
