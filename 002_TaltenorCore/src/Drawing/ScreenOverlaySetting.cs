using Taltenor.Core.Observation;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Drawing;

/// <summary>Whether to draw on the screen we are sharing.</summary>
/// <remarks>Stored per machine (<see cref="TaltenorDefaults"/>), never per call, and	written only by what the person in front of that machine did. The people in the	room never reach this switch, which is the point of it being a preference.</remarks>
public sealed class ScreenOverlaySetting : ObservableObject
{
    /// <summary>The <see cref="TaltenorDefaults"/> key the switch lives under.</summary>
    public const string Key = "drawingTools.screenOverlayEnabled";

    /// <summary>
    /// Created on the first read of Shared, from the app's defaults store.
    /// </summary>
    private static ScreenOverlaySetting? s_shared;

    private readonly TaltenorDefaults _store;
    private bool _isEnabled;

    public ScreenOverlaySetting(TaltenorDefaults store)
    {
        _store = store;
        // Read as bool? so an absent key can be told apart from a stored false. Absent means on; a
        // stored false stays off.
        _isEnabled = store.Get<bool?>(Key) ?? true;
    }

    /// <summary>The switch the app's one controller reads.</summary>
    public static ScreenOverlaySetting Shared => s_shared ??= new ScreenOverlaySetting(App.SharedDefaults.Store);

    /// <summary>Drawing is on by default.</summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set
        {
            // An unchanged value writes nothing, logs nothing and raises no change, so listeners
            // do not re-evaluate.
            if (!SetProperty(ref _isEnabled, value))
                return;
            _store.Set(Key, value);
            App.Log.Share($"annotation overlay switched {(value ? "on" : "off")}");
        }
    }
}
