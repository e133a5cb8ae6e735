/*
 * Immutable value type holding four coordinates, X1, Y1, X2 and Y2, with value equality.
 */
namespace Taltenor.Core.DesignSystem;

public readonly record struct CubicCurve(
    double X1,
    double Y1,
    double X2,
    double Y2
);
