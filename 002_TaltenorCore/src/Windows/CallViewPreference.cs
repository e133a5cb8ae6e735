using Taltenor.Core.Preferences;
using Taltenor.Core.App;
using Taltenor.Core.APIClient;

namespace Taltenor.Core.Windows;

/// <summary>
/// Last call view this device has used, kept in <see cref="SharedDefaults"/> so the next call
/// starts in it. Without a stored value the call starts in the window.
/// </summary>
public sealed class CallViewPreference
{
    /// <summary>
    /// This is the stored name. Changing it leaves any saved mode unread.
    /// </summary>
    public const string Key = "lastCallView";
    public const CallViewMode Fallback = CallViewMode.Window;

    private readonly TaltenorDefaults _defaults;
    public CallViewPreference(TaltenorDefaults? defaults = null) => _defaults = defaults ?? SharedDefaults.Store;

    public CallViewMode Mode
    {
        // A null result from the raw-value lookup falls back to the window.
        get => WireEnum.FromRawValue<CallViewMode>(_defaults.GetString(Key)) ?? Fallback;
        set => _defaults.Set(Key, WireEnum.RawValue(value));
    }
}
