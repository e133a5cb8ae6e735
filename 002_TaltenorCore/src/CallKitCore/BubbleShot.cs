/*
 * Wraps a captured image as a data URL; equality and hashing use only DataUrl and ignore Preview.
 */
using System;

namespace Taltenor.Core.CallKitCore;

public sealed record BubbleShot(string DataUrl)
{
    public object? Preview { get; init; }

    public bool Equals(BubbleShot? other) =>
        other is not null && DataUrl == other.DataUrl;

    public override int GetHashCode() => DataUrl.GetHashCode(StringComparison.Ordinal);
}
