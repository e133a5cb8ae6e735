using System;
using Taltenor.Core.CallKitCore.LiveKit;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Effects;

/// <summary>
/// The maths of putting a backdrop behind a camera frame: how an image is fitted to the
/// frame, and how wide a blur is for a frame. Geometry of pixels alone, so a test can ask
/// it directly.
/// </summary>
public static class CameraBackgroundMaths
{
    /// <summary>The blur's standard deviation for a frame of the given width, never below 4.</summary>
    public static double BlurDeviation(int frameWidth) => Math.Max(4, frameWidth / 128d);

    /// <summary>
    /// The part of an image that fills the frame without distortion, as fractions of the
    /// image: the visible width and height, and the left and top offsets that centre it.
    /// </summary>
    public static (double Width, double Height, double X, double Y) AspectFill(int frameWidth, int frameHeight, int imageWidth, int imageHeight)
    {
        // The larger ratio makes the image cover the frame, so one fraction is 1 and the other at
        // most 1. For a 1000×1000 image in a 1280×720 frame: scale 1.28, width 1, height 0.5625, X
        // 0, Y 0.21875.
        var scale = Math.Max((double)frameWidth / imageWidth, (double)frameHeight / imageHeight);
        var scaledWidth = imageWidth * scale;
        var scaledHeight = imageHeight * scale;
        var width = frameWidth / scaledWidth;
        var height = frameHeight / scaledHeight;
        return (width, height, (1 - width) / 2, (1 - height) / 2);
    }
}

/// <summary>
/// Keeps the latest settings so that each processor made for a new track starts with them, and
/// forwards later changes to the processor in use.
/// </summary>
public sealed class CameraEffects(Func<ICameraEffectProcessor> make) : ICameraEffects
{
    private readonly Func<ICameraEffectProcessor> _make = make;
    private CameraEffectsPreferences _effects = new();
    private object? _backgroundImage;

    public ICameraEffectProcessor? Current { get; private set; }

    public void Update(CameraEffectsPreferences effects)
    {
        _effects = effects;
        Current?.Update(effects);
    }

    public void SetBackgroundImage(object? image)
    {
        _backgroundImage = image;
        Current?.SetBackgroundImage(image);
    }

    public IVideoProcessor? ProcessorForNewTrack()
    {
        var next = _make();
        // The new processor gets the settings before the old one is disposed, so no track is
        // handed a processor running on defaults.
        next.Update(_effects);
        next.SetBackgroundImage(_backgroundImage);
        (Current as IDisposable)?.Dispose();
        Current = next;
        return next;
    }
}
