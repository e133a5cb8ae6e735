using System;
using System.Collections.Generic;
using System.Linq;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Reading order for assistive technology over the regions of one room: regions
/// that share a row read left to right, otherwise top to bottom. A container is
/// compared by its minimum X rather than its midpoint.
/// </summary>
public static class AccessibilityOrder
{
    /// <summary>How far, in points, the tray must lead the faces to keep its place among them.</summary>
    public const double TrayLeadAmongFaces = 56;

    /// <summary>
    /// Stable sort into reading order. For a container the horizontal key is its
    /// minimum, for anything else its midpoint.
    /// </summary>
    public static IReadOnlyList<T> Sort<T>(IReadOnlyList<T> items, Func<T, CGRect> frame, Func<T, bool> isContainer) =>
        MergeSort(items.Select(item => (Item: item, Frame: frame(item), Container: isContainer(item))).ToList())
            .Select(entry => entry.Item)
            .ToList();

    internal static double Compare<T>((T Item, CGRect Frame, bool Container) a, (T Item, CGRect Frame, bool Container) b)
    {
        var (left, right) = (a.Frame, b.Frame);
        // The frames share a row when either frame's vertical midpoint lies within the other's
        // vertical span, edges included.
        var sharesARow = left.MidY >= right.MinY && left.MidY <= right.MaxY
            || right.MidY >= left.MinY && right.MidY <= left.MaxY;
        // Only the sign matters, and negative means a reads first. A container spanning x 0–300
        // keys on 0, so it reads ahead of a face centred at 100.
        return sharesARow
            ? XKey(left, a.Container) - XKey(right, b.Container)
            : left.MidY - right.MidY;
    }

    static double XKey(CGRect frame, bool container) => container ? frame.MinX : frame.MidX;

    /// <summary>
    /// Inserts each placed item among the unplaced ones at its reading position,
    /// never ahead of the item placed before it; the rest keep the order they came in.
    /// </summary>
    public static IReadOnlyList<T> PlaceAmong<T>(IReadOnlyList<T> items, Func<T, bool> placed, Func<T, CGRect> frame)
    {
        var moving = items.Where(placed).ToList();
        // With nothing to place, the same list instance is returned.
        if (moving.Count == 0)
            return items;
        var rest = items.Where(item => !placed(item)).ToList();
        var floor = 0;
        foreach (var item in moving)
        {
            var at = frame(item);
            // The search starts at floor, so each placed item lands after the one placed before
            // it. When no item reads later, it is appended.
            var before = rest.FindIndex(floor, other => ReadsBefore(at, frame(other)));
            if (before < 0)
                before = rest.Count;
            rest.Insert(before, item);
            floor = before + 1;
        }
        return rest;
    }

    /// <summary>
    /// Whether an island reads before a face. A collapsed island, with no width or
    /// height, compares by its midpoint against the face's far edge.
    /// </summary>
    public static bool IslandReadsBefore(CGRect island, CGRect face)
    {
        // An island counts as collapsed only when both sides are non-positive. A zero-width but
        // tall island uses the rule below.
        if (island.Width <= 0 && island.Height <= 0)
            return island.MidX < face.MaxX;
        // An island reaching lower than the face reads first only if it ends left of the face's
        // midpoint. Otherwise the left edges decide, and a tie goes to the island.
        return island.MaxY > face.MaxY
            ? island.MaxX < face.MidX
            : island.MinX <= face.MinX;
    }

    /// <summary>
    /// The tray's slot in an arrangement already sorted. Below every live face, or
    /// leading them by less than <see cref="TrayLeadAmongFaces"/>, it follows the button.
    /// </summary>
    public static int TrayIndex(
        IReadOnlyList<(CGRect Frame, bool Live)> sorted, int buttonAt, double notchX, CGRect tray)
    {
        var faces = sorted.Where(entry => entry.Live).Select(entry => entry.Frame).ToList();
        // With no live faces, the bottom is 0, so any tray with a positive MaxY counts as below
        // them.
        var bottom = faces.Count == 0 ? 0 : faces.Max(face => face.MaxY);

        // A negative buttonAt means there is no button, so the placement falls through to the
        // rules below.
        if (tray.MaxY > bottom && buttonAt >= 0)
            return buttonAt + 1;

        var entries = sorted.ToList();
        // The first live face past the notch.
        var above = entries.FindIndex(entry => entry.Live && entry.Frame.MidX > notchX);
        if (above >= 0)
        {
            var ends = faces.Min(face => face.MinX);
            // The lead is the leftmost live face edge minus tray.MinX. With faces starting at 100,
            // a tray at 60 leads by 40 and follows the button, while a tray at 20 leads by 80 and
            // takes the face's slot.
            return ends - tray.MinX < TrayLeadAmongFaces && buttonAt >= 0 ? buttonAt + 1 : above;
        }

        // Otherwise the tray takes the slot of the first entry starting at or below its bottom, or
        // the end if there is none.
        var between = entries.FindIndex(entry => entry.Item1.MinY >= tray.MaxY);
        return between < 0 ? entries.Count : between;
    }

    static bool ReadsBefore(CGRect a, CGRect b)
    {
        // Strict bounds here mean frames that only touch at an edge do not share a row.
        var sharesARow = a.MidY > b.MinY && a.MidY < b.MaxY || b.MidY > a.MinY && b.MidY < a.MaxY;
        return sharesARow ? a.MidX < b.MidX : a.MidY < b.MidY;
    }

    /// <summary>
    /// Moves one region to just before another when it comes after it, leaving the rest alone.
    /// </summary>
    public static IReadOnlyList<T> MoveBefore<T>(IReadOnlyList<T> items, Func<T, bool> moving, Func<T, bool> anchor)
    {
        var result = items.ToList();
        var from = result.FindIndex(item => moving(item));
        var to = result.FindIndex(item => anchor(item));
        // The list is unchanged when either region is missing or the moving one already comes
        // first.
        if (from < 0 || to < 0 || from < to)
            return items;
        var item = result[from];
        result.RemoveAt(from);
        // Since from is past to, removing first leaves the anchor at index to, so the item lands
        // right before it.
        result.Insert(to, item);
        return result;
    }

    /// <summary>
    /// Stable merge sort: on a tie the earlier item wins, so the order the caller
    /// handed over survives wherever the comparator does not speak to it.
    /// </summary>
    internal static List<(T Item, CGRect Frame, bool Container)> MergeSort<T>(List<(T Item, CGRect Frame, bool Container)> list)
    {
        if (list.Count < 2)
            return list;
        var half = list.Count / 2;
        var left = MergeSort(list.GetRange(0, half));
        var right = MergeSort(list.GetRange(half, list.Count - half));
        var result = new List<(T Item, CGRect Frame, bool Container)>(list.Count);
        var a = 0;
        var b = 0;
        while (a < left.Count && b < right.Count)
            result.Add(Compare(right[b], left[a]) < 0 ? right[b++] : left[a++]);
        result.AddRange(left.Skip(a));
        result.AddRange(right.Skip(b));
        return result;
    }
}
