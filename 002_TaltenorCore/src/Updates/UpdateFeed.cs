using System.Runtime.InteropServices;

namespace Taltenor.Core.Updates;
// x64/arm64 are separate installers; the channel is chosen from the
// actual OS architecture of the build, never from guessing the running machine.
public static class UpdateFeed
{
    public const string Host = "https://download.taltenor.example/windows/";

    /// <summary>
    /// Only x64 and Arm64 have installers. Any other architecture gets null, and so no feed.
    /// </summary>
    public static string? Channel(Architecture build) => build switch
    {
        Architecture.X64 => "x64",
        Architecture.Arm64 => "arm64",
        _ => null,
    };

    /// <summary>
    /// For example, Arm64 gives Host + "arm64/"; the trailing slash is part of the feed address.
    /// </summary>
    public static string? For(Architecture build) => Channel(build) is { } channel ? Host + channel + "/" : null;

    /// <summary>
    /// The override applies only when allowed and not blank, and it is trimmed. A blank or
    /// whitespace override falls back to the build's own feed.
    /// </summary>
    public static string? Resolve(Architecture build, string? testOverride, bool overrideAllowed)
        => overrideAllowed && !string.IsNullOrWhiteSpace(testOverride) ? testOverride.Trim() : For(build);
}

public static class Emulation
{
    public const ushort MachineArm64 = 0xAA64;
    public const ushort MachineAmd64 = 0x8664;
    // An x64 build running under WOW64 beside an explicit native arm64 PE.
    public static bool IsX64BuildOnArm(Architecture build, ushort nativeMachine)
        => build == Architecture.X64 && nativeMachine == MachineArm64;

    public static string Describe(Architecture build, ushort nativeMachine)
    {
        var machine = nativeMachine switch
        {
            MachineAmd64 => "an x64 PC",
            MachineArm64 => "an Arm PC",
            _ => $"machine 0x{nativeMachine:X4}",
        };
        var text = (UpdateFeed.Channel(build) ?? build.ToString()) + " build on " + machine;
        return IsX64BuildOnArm(build, nativeMachine) ? text + ", emulated: the Arm build would be faster (D19)" : text;
    }
}
