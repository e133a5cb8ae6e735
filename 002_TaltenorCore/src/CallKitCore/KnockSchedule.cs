using System;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// The timing of a guest's knocks at the door, in seconds.
/// </summary>
public static class KnockSchedule
{
    public const double RetryInterval = 6;

    /// <summary>
    /// How many attempts make up one knock.
    /// </summary>
    public static readonly int RetriesPerKnock = (int)Math.Round(5.0, MidpointRounding.AwayFromZero);

    public const double ReknockInterval = 30;

    public const double UnansweredAfter = 90;

    public static bool ShouldKnockAgain(int beforeAttempt)
    {
        if (beforeAttempt <= 0)
        {
            return false;
        }

        // With five retries per knock this is true before attempts 4, 9, 14 and so on; attempt
        // zero or below never knocks again.
        return (beforeAttempt + 1) % RetriesPerKnock == 0;
    }

    /// <summary>
    /// The wait after the given attempt before the next one.
    /// </summary>
    public static TimeSpan Delay(int afterAttempt) => TimeSpan.FromSeconds(RetryInterval);

    /// <summary>
    /// The time passed before the given attempt.
    /// </summary>
    public static double Elapsed(int beforeAttempt)
        => (beforeAttempt + 1) * RetryInterval;
}
