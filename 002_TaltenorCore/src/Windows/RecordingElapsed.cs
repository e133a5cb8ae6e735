/*
 * Formats a count of seconds as m:ss, or as h:mm:ss from one hour upward, with negative counts
 * clamped to zero. For example, 75 gives 1:15 and 3725 gives 1:02:05.
 */
using System;
using System.Globalization;

namespace Taltenor.Core.Windows;

public static class RecordingElapsed
{
    public static string Label(int seconds)
    {
        var total = Math.Max(0, seconds);
        var hours = total / 3600;
        var minutes = (total % 3600) / 60;
        var secs = total % 60;
        return hours > 0
            ? string.Format(CultureInfo.InvariantCulture, "{0:D}:{1:D2}:{2:D2}", hours, minutes, secs)
            : string.Format(CultureInfo.InvariantCulture, "{0:D}:{1:D2}", minutes, secs);
    }
}
