/*
 * Turns opening at login on and off by writing a value under the current user's Run key. IsEnabled
 * and IsDeniedBySystem each read whether the Run value is a string and the StartupApproved byte
 * array, then leave the decision to LoginItemStatus. SetEnabled only ever writes Run.
 */
using Microsoft.Win32;
using Taltenor.Core.App;

namespace Taltenor.App.Shortcuts;

/// Open at login lives under HKEY_CURRENT_USER: Run for the registration and
/// StartupApproved for the on/off state the Settings Startup page writes.
internal sealed class LoginItem : ILoginItem
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ApprovedKey = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run";

    /// <summary>
    /// A build whose identifier is not co.taltenor.app gets its own value name. For example,
    /// identifier abc gives "Taltenor (abc)".
    /// </summary>
    private static string ValueName => Taltenor.Core.App.BuildConfig.BundleIdentifier == "co.taltenor.app"
        ? "Taltenor"
        : $"Taltenor ({Taltenor.Core.App.BuildConfig.BundleIdentifier})";

    /// <summary>
    /// The quotes keep a process path that contains spaces together as one command.
    /// </summary>
    private static string Command => $"\"{Environment.ProcessPath}\"";

    public bool IsEnabled => LoginItemStatus.IsEnabled(IsRegistered, ApprovedState);

    public bool IsDeniedBySystem => LoginItemStatus.IsDenied(IsRegistered, ApprovedState);

    private static bool IsRegistered
    {
        get
        {
            using var run = Registry.CurrentUser.OpenSubKey(RunKey);
            // A missing key, a missing value or a value that is not a string all count as not
            // registered.
            return run?.GetValue(ValueName) is string;
        }
    }

    private static byte[]? ApprovedState
    {
        get
        {
            using var approved = Registry.CurrentUser.OpenSubKey(ApprovedKey);
            return approved?.GetValue(ValueName) as byte[];
        }
    }

    public void SetEnabled(bool enabled)
    {
        try
        {
            using var run = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (enabled)
            {
                // Registering leaves StartupApproved alone, so an "Off" the
                // Settings Startup page wrote still holds.
                run.SetValue(ValueName, Command, RegistryValueKind.String);
            }
            else
            {
                // A missing value doesn't throw, so turning it off twice is harmless.
                run.DeleteValue(ValueName, throwOnMissingValue: false);
            }
        }
        catch (Exception exception)
        {
            // Registry failures are logged and swallowed, so the caller sees no exception and the
            // Run key keeps its previous state.
            Taltenor.Core.App.Log.App($"login item: could not {(enabled ? "register" : "unregister")}: {exception.Message}");
        }
    }
}
