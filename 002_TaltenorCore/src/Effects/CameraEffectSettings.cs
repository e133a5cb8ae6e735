using System;
using System.Threading;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Effects;

/// <summary>
/// The live settings a camera effect reads from: settings a video processor captures do not
/// reach, because it only picks up changes when its track is next enabled. The processor reads
/// back through <see cref="PlanFrame"/>; the settings screen writes through
/// <see cref="Update"/> and <see cref="SetBackgroundImage"/>.
/// </summary>

public sealed class CameraEffectSettings
{
    private readonly TimeProvider _time;

    private readonly Lock _lock = new();
    private CameraEffectsPreferences _effects = new();
    private long _startedAt;
    private object? _backgroundImage;

    /// <param name="time">
    /// Where animated filters read "now" from. Production uses the system clock; tests pass a
    /// fake one, so a grade's value at a chosen moment is something they can state rather than
    /// something they wait for.
    /// </param>
    public CameraEffectSettings(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
        // The clock starts with the object, so the first filter plays from its beginning without
        // any Update.
        _startedAt = _time.GetTimestamp();
    }

    public CameraEffectsPreferences Effects { get { lock (_lock) return _effects; } }


    /// <summary>
    /// Apply new settings. Animated filters run against a clock that restarts when the
    /// chosen filter changes, so switching to one plays it from its beginning rather than
    /// at whatever moment the clock had reached behind another filter.
    /// </summary>
    public void Update(CameraEffectsPreferences effects)
    {
        lock (_lock)
        {
            // Compared before the assignment. Only a change of filter restarts the clock, so
            // changing the background or face framing leaves a running animation where it is.
            if (_effects.Filter != effects.Filter) _startedAt = _time.GetTimestamp();
            _effects = effects;
        }
    }

    public void SetBackgroundImage(object? image) { lock (_lock) _backgroundImage = image; }

    /// <summary>
    /// What the effects layer should do with one camera frame: the grade to apply, and the
    /// one background operation. Auto face framing keeps the whole frame with no background
    /// operation; otherwise the chosen background applies, and an image that cannot be
    /// loaded leaves the background untouched.
    /// </summary>
    public CameraFramePlan PlanFrame(Func<object, object?> loadedImage)
    {
        CameraEffectsPreferences effects;
        double now;
        object? background;
        lock (_lock)
        {
            effects = _effects;
            now = _time.GetElapsedTime(_startedAt).TotalSeconds;
            background = _backgroundImage;
        }
        var grade = CameraGradeMaths.Render(effects.Filter, now);
        // Face framing takes precedence over any background choice.
        if (effects.AutoFaceFraming) return new(true, BackgroundEffect.NoneValue, null, grade);
        switch (effects.Background)
        {
            case BackgroundEffect.Blur: return new(false, BackgroundEffect.BlurValue, null, grade);
            // A loader returning null falls through to the plain frame below.
            case BackgroundEffect.Image: { var image = loadedImage(background!); if (image is not null) return new(false, effects.Background, image, grade); break; }
        }
        return new(false, BackgroundEffect.NoneValue, null, grade);
    }
}
