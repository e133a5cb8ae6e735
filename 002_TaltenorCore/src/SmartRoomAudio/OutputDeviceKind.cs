using System;
using System.Collections.Generic;
using System.Linq;
using Taltenor.Core.Devices;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.SmartRoomAudio;

/// <summary>What kind of device your speakers are.</summary>
public enum OutputDeviceKind
{
    /// <summary>Sound leaves the device into the room.</summary>
    Speakers,
    /// <summary>Sound stays with the person.</summary>
    Headset,
    /// <summary>Nothing to go by.</summary>
    Unknown,
}

/// <summary>
/// Which kind of output device is in use, from the preference or the device's name.
/// </summary>
public static class OutputDeviceKinds
{
    /// <summary>
    /// Matched as substrings anywhere in the lowered name, so short hints like "wh-" or "buds" can
    /// hit inside longer words.
    /// </summary>
    private static readonly string[] HeadsetHints =
    [
        "headphone", "headset", "earphone", "earbud", "airpod",
        "buds", "wh-", "wf-",
    ];

    /// <summary>The value used in preferences and diagnostics.</summary>
    /// <exception cref="ArgumentOutOfRangeException">If the value is not one of those cases.</exception>
    public static string RawValue(this OutputDeviceKind kind) => kind switch
    {
        OutputDeviceKind.Speakers => "speakers",
        OutputDeviceKind.Headset => "headset",
        OutputDeviceKind.Unknown => "unknown",
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>
    /// Exact and case-sensitive. Anything else gives null rather than Unknown, so a bad stored
    /// value stays distinct from a stored "unknown".
    /// </summary>
    public static OutputDeviceKind? FromRawValue(string raw) => raw switch
    {
        "speakers" => OutputDeviceKind.Speakers,
        "headset" => OutputDeviceKind.Headset,
        "unknown" => OutputDeviceKind.Unknown,
        _ => null,
    };

    /// <summary>Headset for a name that clearly means headphones, earphones or buds; speakers otherwise.</summary>
    public static OutputDeviceKind Classify(string name)
    {
        // A missing name counts as speakers. Classify never returns Unknown.
        if (string.IsNullOrEmpty(name))
        {
            return OutputDeviceKind.Speakers;
        }

        var lowered = name.ToLowerInvariant();
        // Ordinal matching on an invariant lowering keeps the result the same under every culture.
        return HeadsetHints.Any(hint => lowered.Contains(hint, StringComparison.Ordinal))
            ? OutputDeviceKind.Headset
            : OutputDeviceKind.Speakers;
    }

    /// <summary>
    /// What to act on: a forced mode wins; otherwise the selected device, else the
    /// system default, else the first listed one is classified by its name; with no
    /// device at all, speakers.
    /// </summary>
    public static OutputDeviceKind Resolve(
        OutputDeviceMode mode,
        IReadOnlyList<DeviceOption> devices,
        string? selectedId)
    {
        switch (mode)
        {
            case OutputDeviceMode.ForceSpeakers:
                return OutputDeviceKind.Speakers;
            case OutputDeviceMode.ForceHeadset:
                return OutputDeviceKind.Headset;
            default:
            {
                // A selected id missing from the list falls through to the system default, just as
                // no selection does.
                DeviceOption? chosen =
                    selectedId is null ? null : devices.FirstOrDefault(device => device.Id == selectedId);
                // With no device flagged as default, the first listed one is used.
                chosen ??= devices.FirstOrDefault(device => device.IsSystemDefault) ?? devices.FirstOrDefault();
                return chosen is null ? OutputDeviceKind.Speakers : Classify(chosen.Name);
            }
        }
    }
}
