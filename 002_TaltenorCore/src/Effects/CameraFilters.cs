using System;
using System.Collections.Generic;
using Taltenor.Core.Preferences;

namespace Taltenor.Core.Effects;

public static class CameraFilters
{
    /// <summary>
    /// A deterministic 1-D smooth value-noise signal in roughly [-1, 1] for driving animated
    /// filters off a timeline: continuous at every scale, and the same at a given instant for
    /// every viewer.
    /// </summary>
    public static double SmoothNoise(double t)
    {
        static double Rand(double n)
        {
            // Fractional part of a scaled sine, in [0, 1), stretched to [-1, 1). The same n always
            // gives the same value.
            var value = Math.Sin(n * 12.9898) * 43758.5453;
            return (value - Math.Floor(value)) * 2 - 1;
        }

        var i = Math.Floor(t);
        var f = t - i;
        var a = Rand(i);
        var b = Rand(i + 1);
        // Smoothstep 3f² − 2f³ has zero slope at each integer, so the curve has no corners where
        // one lattice value hands over to the next. At f = 0.5, s = 0.5.
        var s = f * f * (3 - 2 * f);
        return a * (1 - s) + b * s;
    }

    /// <summary>
    /// One filter's whole effect on picture colour, at time <paramref name="time"/> (seconds;
    /// only the animated filters read it): the grade the camera's filter buttons carry.
    /// </summary>
    public static Grade GradeFor(CameraFilter filter, double time = 0)
    {
        // Cycle lengths below are in milliseconds: Neon Lounge 3.5 s, Aurora 10 s, Sunset 20 s.
        var ms = time * 1000;
        switch (filter)
        {
            case CameraFilter.Natural:
                return Grade.Identity;
            case CameraFilter.Brighten:
                return new(Brightness: 1.16, Contrast: 1.08, Saturation: 1.06);
            case CameraFilter.Warm:
                return new(Contrast: 1, Saturation: 1.18, HueRotation: -10, Sepia: 0.30, Grayscale: 0);
            case CameraFilter.Cool:
                return new(Contrast: 1.06, Saturation: 1.12, HueRotation: 16, Sepia: 0, Grayscale: 0);
            case CameraFilter.SoftContrast:
                return new(Contrast: 1.22, Saturation: 1.1, Brightness: 1);
            case CameraFilter.BlackAndWhite:
                return new(Contrast: 1.04, Saturation: 1, Brightness: 1, Sepia: 0, Grayscale: 1);
            case CameraFilter.LowLightBoost:
                return new(Contrast: 1.18, Saturation: 1.12, Brightness: 1.34, Sepia: 0, Grayscale: 0);
            case CameraFilter.LoFiChill:
                return new(Contrast: 0.85, Saturation: 0.55, Brightness: 0.94, Sepia: 0.55, Grayscale: 0);
            case CameraFilter.FocusDark:
                return new(Contrast: 0.82, Saturation: 0.55, Brightness: 0.85, Sepia: 0, Grayscale: 0);
            case CameraFilter.NeonLounge:
            {
                var p = ms / 3500 * 2 * Math.PI;
                return new(Contrast: 1.18, Saturation: 1.55 + 0.1 * Math.Sin(p + 0.7), Brightness: 0.9,
                    HueRotation: 25 + 10 * Math.Sin(p), Sepia: 0, Grayscale: 0);
            }
            case CameraFilter.Campfire:
            {
                // A new noise value every 110 ms gives the flicker. Brightness moves within about
                // 1.08 ± 0.08.
                var p = SmoothNoise(ms / 110);
                return new(Contrast: 1, Saturation: 1.35 + 0.05 * p, Brightness: 1.08 + 0.08 * p,
                    HueRotation: -18, Sepia: 0.6, Grayscale: 0);
            }
            case CameraFilter.Aurora:
            {
                var p = ms / 10000 * 2 * Math.PI;
                return new(Contrast: 0.94, Saturation: 1.35 + 0.1 * Math.Sin(p + 1.2), Brightness: 1.08,
                    HueRotation: 40 + 10 * Math.Sin(p), Sepia: 0, Grayscale: 0);
            }
            case CameraFilter.Sunset:
            {
                var p = ms / 20000 * 2 * Math.PI;
                return new(Contrast: 1, Saturation: 1.45 + 0.1 * Math.Sin(p + 0.8), Brightness: 1.06,
                    HueRotation: -35 + 12 * Math.Sin(p), Sepia: 0.5, Grayscale: 0);
            }
            default:
                // Every filter needs a case here. An unlisted value throws rather than grading as
                // Natural.
                throw new ArgumentOutOfRangeException(nameof(filter));
        }
    }

    /// <summary>Whether <paramref name="filter"/>'s grade changes over time.</summary>
    public static bool IsAnimated(CameraFilter filter) => GradeFor(filter, 0) != GradeFor(filter, 1.7);

    /// <summary>
    /// A grade as the steps a platform applies in order: sepia, grayscale, colour controls,
    /// then hue rotation, each only where the grade departs from identity.
    /// </summary>
    public static IReadOnlyList<Step> Apply(Grade grade)
    {
        var steps = new List<Step>();
        if (grade.Sepia > 0) steps.Add(new Step.SepiaTone(grade.Sepia));
        // Grayscale as desaturation: 1 gives saturation 0, and 0.3 gives 0.7.
        if (grade.Grayscale > 0) steps.Add(new Step.ColorControls(1 - grade.Grayscale, 1, 0));
        // The grade's brightness is centred on 1 and the step's on 0, so 1.16 becomes 0.16.
        if (grade.Saturation != 1 || grade.Contrast != 1 || grade.Brightness != 1)
            steps.Add(new Step.ColorControls(grade.Saturation, grade.Contrast, grade.Brightness - 1));
        // Degrees to radians, so Warm's −10 becomes about −0.175.
        if (grade.HueRotation != 0) steps.Add(new Step.HueAdjust(grade.HueRotation * Math.PI / 180));
        return steps;
    }

    /// <summary>Colour work applied to the picture, expressed platform-neutrally.</summary>
    public readonly record struct Grade(
        double Brightness = 1, double Contrast = 1, double Saturation = 1,
        double HueRotation = 0, double Sepia = 0, double Grayscale = 0)
    {
        /// <summary>
        /// Without this, new Grade() and default would zero every field, giving brightness,
        /// contrast and saturation 0 rather than the identity the parameter defaults describe.
        /// </summary>
        public Grade() : this(1, 1, 1, 0, 0, 0) { }

        public static readonly Grade Identity = new();
    }

    /// <summary>
    /// One platform-neutral colour operation. A platform's live pipeline maps each case to its
    /// own item; an empty grade yields no steps at all, not a list of identity steps.
    /// </summary>
    public abstract record Step
    {
        /// <summary>
        /// Only the nested cases can derive, so a pipeline's match over Step covers them all.
        /// </summary>
        private Step() { }

        public sealed record SepiaTone(double Intensity) : Step;
        public sealed record ColorControls(double Saturation, double Contrast, double Brightness) : Step;
        /// <summary>Hue rotation in radians.</summary>
        public sealed record HueAdjust(double Angle) : Step;
    }
}
