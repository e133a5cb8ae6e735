/*
 * Turns a recording start time into timer text through RecordingElapsed. Text puts the elapsed
 * label in front of the word, Elapsed returns the label alone, and both fall back when no start
 * time is known.
 */
using System;

namespace Taltenor.Core.Windows;

public static class RecordingTimerText
{
    public static string Text(string word, DateTimeOffset? startedAt, DateTimeOffset now)
    {
        if (startedAt is not { } started)
        {
            return word;
        }
        // The cast drops fractional seconds, so 59.9 seconds shows as 0:59.
        return RecordingElapsed.Label((int)(now - started).TotalSeconds) + " " + word;
    }

    public static string Elapsed(DateTimeOffset? startedAt, DateTimeOffset now)
    {
        if (startedAt is not { } started)
        {
            return "";
        }
        return RecordingElapsed.Label((int)(now - started).TotalSeconds);
    }
}
