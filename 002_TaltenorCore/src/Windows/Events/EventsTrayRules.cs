/*
 * Computes the frame that accessibility sees for the events tray panel and the size and corner
 * radius of its animated morph. The morph helpers share one duration and curve choice, keyed by
 * whether the panel is morphing into chips.
 */
using System;
using System.Collections.Generic;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Windows.Events;

public static class EventsTrayRules
{
    public static bool IsAvailable(SharedEventKind kind) => kind is SharedEventKind.Timer or SharedEventKind.Poll;

    public static CGRect AccessibleFrame(CGSize panel, double shift, IEnumerable<Layer> layers)
    {
        // Example: panel 200×40 with shift 10 gives (10,0,200,40) joined with a 10×5 strip at
        // (95,40), centred just below the panel.
        var rect = new CGRect(shift, 0, panel.Width, panel.Height).Union(new CGRect(panel.Width / 2 - 5, panel.Height, 10, 5));
        foreach (var layer in layers)
        {
            var padding = layer.Padding;
            // A layer no larger than twice its padding would give an empty or negative inset
            // rectangle, so it is skipped.
            if (layer.Size.Width <= padding * 2 || layer.Size.Height <= padding * 2) continue;
            // Each layer is inset by its padding and bottom-aligned with the panel.
            rect = rect.Union(new CGRect(shift + padding, panel.Height - layer.Size.Height + padding, layer.Size.Width - padding * 2, layer.Size.Height - padding * 2));
        }
        return rect;
    }

    public static CGSize MorphSize(CGSize from, CGSize to, bool toChips, double elapsed)
    {
        // Morphing into chips takes 0.3 s on the Settle curve; the other direction takes 0.36 s on
        // SpringOut.
        var progress = CubicTiming.Progress(MorphCurve(toChips), elapsed / MorphDuration(toChips));
        return new CGSize(from.Width + (to.Width - from.Width) * progress, from.Height + (to.Height - from.Height) * progress);
    }

    public static double MorphRadius(double from, double to, bool toChips, double elapsed)
    {
        var progress = CubicTiming.Progress(MorphCurve(toChips), elapsed / MorphDuration(toChips));
        // Clamped at zero so that an overshooting curve never produces a negative radius.
        return Math.Max(0, from + (to - from) * progress);
    }

    public static double MorphDuration(bool toChips) => toChips ? 0.3 : 0.36;

    public static CubicCurve MorphCurve(bool toChips) => toChips ? Tokens.Easings.Settle : Tokens.Easings.SpringOut;

    public readonly record struct Layer(CGSize Size, double Padding);
}
