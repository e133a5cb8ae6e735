// CameraEffectsPipeline.swift — the live video processing chain.

namespace Taltenor.Core.Effects;

/// <summary>
/// A camera frame processor whose effects are updated with whole
/// preference snapshots.
/// </summary>
public interface ICameraEffectProcessor : Taltenor.Core.CallKitCore.LiveKit.IVideoProcessor
{
    /// <summary>
    /// Takes the whole snapshot each time, not a change from the last.
    /// </summary>
    void Update(Taltenor.Core.Preferences.CameraEffectsPreferences effects);

    void SetBackgroundImage(object? image);
}
