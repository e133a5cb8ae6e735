using System.Diagnostics;
using System.Runtime.InteropServices;
using Taltenor.Core.Updates;

namespace Taltenor.App.Updates;

/// <summary>What the running build is, for the update channel and the settings' Arm notice.</summary>
public static class Updater
{
    /// <summary>An x64 build running emulated on an Arm PC, where the Arm build would be faster.</summary>
    public static bool IsX64BuildOnArm => Emulation.IsX64BuildOnArm(RuntimeInformation.ProcessArchitecture, NativeMachine());

    /// <summary>The machine type of the PC itself (not of this process), from IsWow64Process2.</summary>
    private static ushort NativeMachine()
    {
        // Only a missing entry point is caught here; any other exception reaches the caller.
        try
        {
            // A false return leaves the native machine unset, so it is reported as 0, the same
            // value the missing entry point gives.
            return IsWow64Process2(Process.GetCurrentProcess().Handle, out _, out var native) ? native : (ushort)0;
        }
        catch (EntryPointNotFoundException)
        {
            return 0; // before Windows 10 1709: no Arm64 PCs to tell apart
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool IsWow64Process2(nint process, out ushort processMachine, out ushort nativeMachine);
}
