/*
 * Immutable record grouping offset, size and row-bound values with back and forward callbacks.
 */
namespace Taltenor.App.Windows;

internal sealed record FloatingChrome(
    int Offset,
    int MaximumOffset,
    double Tile,
    double RowLowerBound,
    double RowUpperBound,
    double Width,
    Action Back,
    Action Forward);
