/*
 * Immutable timer record; its State can only be Running, holding an end time, or Paused, holding
 * remaining milliseconds.
 */
namespace Taltenor.Core.CallKitCore
{
    public sealed record TimerEvent(string Id, EventAuthor By, double At, double DurationMs, TimerEvent.TimerState State)
    {
        public abstract record TimerState
        {
            private TimerState() { }

            public sealed record Running(double EndsAt) : TimerState;
            public sealed record Paused(double RemainingMs) : TimerState;
        }
    }

}
