using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.DesignSystem;

/// <summary>A wrapping, single-axis flow layout.</summary>
/// <remarks>
/// Children lay out left to right and wrap onto new lines at the proposed width.
///
/// <para>
/// Pure geometry: every input is a child's ideal size, so it is one piece of arithmetic
/// and tests as one. Callers measure their <see cref="CGSize"/>s themselves and place their
/// content over the returned frames.
/// </para>
/// </remarks>
/// <param name="Spacing">Measured between adjacent children, on both axes.</param>
public sealed record FlowLayout(double Spacing = 8)
{
    /// <summary>
    /// The size of the flow: how wide it ran and how tall it came out.
    /// </summary>
    /// <param name="proposalWidth">the width on offer; null for unbounded.</param>
    public CGSize SizeThatFits(double? proposalWidth, IReadOnlyList<CGSize> sizes)
    {
        // With no proposal the width is infinite, so every child fits on one row.
        double fits = proposalWidth ?? double.PositiveInfinity,
            height = 0;

        var rows = Rows(sizes, fits);
        foreach (var (index, row) in rows.Index())
        {
            height += row.Height;
            // Spacing goes only between rows. For row heights 20 and 30 with spacing 8, the height
            // is 58.
            if (index > 0)
            {
                height += Spacing;
            }
        }

        // A proposed width is echoed back unchanged. Otherwise the widest row is reported, and no
        // children gives 0.
        return new CGSize(
            proposalWidth ?? (rows.Count == 0 ? 0 : rows.Max(row => row.Width)),
            height);
    }

    /// <summary>
    /// The frame each child is offered, in the coordinate space of <paramref name="bounds"/>;
    /// centred vertically within its row.
    /// </summary>
    public IReadOnlyList<CGRect> Place(CGRect bounds, double? proposalWidth, IReadOnlyList<CGSize> sizes)
    {
        var frames = new CGRect[sizes.Count];
        var y = bounds.MinY;

        // Without a proposal this wraps at the bounds' width rather than running unbounded.
        foreach (var row in Rows(sizes, proposalWidth ?? bounds.Width))
        {
            var x = bounds.MinX;
            foreach (var index in row.Indices)
            {
                var size = sizes[index];
                frames[index] = new CGRect(
                    new CGPoint(x, y + (row.Height - size.Height) / 2),
                    size);
                x += size.Width + Spacing;
            }

            y += row.Height + Spacing;
        }

        return frames;
    }

    private List<Row> Rows(IReadOnlyList<CGSize> sizes, double width)
    {
        var rows = new List<Row>();
        var current = new Row();

        foreach (var (index, size) in sizes.Index())
        {
            var candidate = current.Indices.Count == 0 ? size.Width : current.Width + Spacing + size.Width;

            // The first child of a row never wraps, so a child wider than the limit gets a row of
            // its own. For widths 40 and 40 with spacing 8 at width 80, the candidate is 88, so
            // the second child wraps.
            if (current.Indices.Count > 0 && candidate > width)
            {
                rows.Add(current);
                current = new Row();
            }

            current.Width = current.Indices.Count == 0 ? size.Width : current.Width + Spacing + size.Width;
            current.Height = SwiftMath.Max(current.Height, size.Height);
            current.Indices.Add(index);
        }

        // This keeps the last row but adds no empty row, so no children gives no rows.
        if (current.Indices.Count > 0)
        {
            rows.Add(current);
        }

        return rows;
    }

    private sealed class Row
    {
        public double Width { get; set; }
        public double Height { get; set; }
        public List<int> Indices { get; } = [];
    }
}
