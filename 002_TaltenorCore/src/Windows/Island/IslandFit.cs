/*
 * Decides how many 44-point circles and how wide a label fit in the available width, dropping
 * circles one at a time. Example: available 300 with 100 of wings and two circles leaves 112 for a
 * label that needs 120. Because 112 is at least 48, it keeps both circles and caps the label at
 * 112.
 */
namespace Taltenor.Core.Windows.Island;

public static class IslandFit {
    public const double MinLabel = 48;
    public const double CircleStep = 44;
    public static Result Fit(double available, double frontWidth, double labelWidth, double labelNatural, int circles) {
        var wings = frontWidth - labelWidth; var naturalRest = available - wings;
        for (int count = circles; count >= 0; count--) {
            naturalRest = available - wings - count * CircleStep;
            if (naturalRest >= labelNatural) return new(null, count);
            // A null LabelMax means the label fits at natural width; a truncated label is accepted
            // before giving up a circle.
            if (naturalRest >= MinLabel && labelNatural > 0) return new(Math.Floor(naturalRest), count);
        }
        // Reached only when even zero circles leave under 48 points; then the label gets whatever
        // remains, never below 0.
        return new(labelNatural > 0 ? SmartRoomAudio.SwiftMath.Max(0, Math.Floor(naturalRest)) : null, 0);
    }

    public readonly record struct Result(double? LabelMax, int Circles) {
        public static Result All(int circles) => new(null, circles);
    }
}
