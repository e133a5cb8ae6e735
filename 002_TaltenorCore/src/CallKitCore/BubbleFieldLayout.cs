using System;
using Taltenor.Core.DesignSystem;
using Taltenor.Core.SmartRoomAudio;

namespace Taltenor.Core.CallKitCore;

/// <summary>
/// Bubble area layout: fifteen bubbles per page, and within a page the grid
/// shape that gives the largest cell.
/// </summary>
public static class BubbleFieldLayout {
	/// <summary>
	/// Gaps sit between cells and on both outer edges, so n columns take n + 1 gaps.
	/// </summary>
	public const double Gap = 24;

	/// <summary>Fifteen visible bubbles per page.</summary>
	public const int PageSize = 15;

	/// <summary>The floor of the size a bubble's cell may take.</summary>
	public const double MinimumCell = 80;

	/// <summary>The ceiling of the size a bubble's cell may take.</summary>
	public const double MaximumCell = 500;

	/// <summary>The height kept free above the grid for the message cue.</summary>
	public const double MessagePillReserve = 30;

	/// <summary>The height kept free for the assisted-join notice.</summary>
	public const double NoticeReserve = 52;

	/// <summary>The height kept free for the recording prompt.</summary>
	public const double RecordingPromptReserve = 60;

	/// <summary>The height kept free below the grid for the call controls.</summary>
	public const double ControlsReserve = 120;

	/// <summary>How many columns and rows to lay out.</summary>
	public readonly record struct Shape(int Columns, int Rows);

	/// <summary>The largest cell a shape fits in a container, capped at MaximumCell.</summary>
	static double Fit(CGSize container, Shape shape, double topReserve) {
		// For a 1000 × 800 container with 3 × 2 cells and a 30 reserve: 1000 − 24·4 = 904, or
		// 301.33 per column.
		double byColumns = container.Width - Gap * (shape.Columns + 1);
		// Continuing the example: 800 − 30 − 120 − 24·3 = 578, or 289 per row. The cell is
		// therefore 289.
		double byRows = container.Height - topReserve - ControlsReserve - Gap * (shape.Rows + 1);
		double cell = SwiftMath.Min(byColumns / shape.Columns, byRows / shape.Rows);
		// Flooring keeps cells whole and lets BestFit compare cells exactly. A small container can
		// give a negative result, which only CellSize raises to MinimumCell.
		return SwiftMath.Min(MaximumCell, Math.Floor(cell));
	}

	/// <summary>
	/// Columns and rows, chosen to make the largest cell; among shapes with
	/// equal cells, the one with the fewest empty slots, then the fewest rows.
	/// </summary>
	public static Shape BestFit(CGSize container, int count, double topReserve = MessagePillReserve) {
		// Zero or a negative count is laid out as one bubble, so the loop always runs.
		int total = Math.Max(1, count);
		Shape best = new Shape(1, total);
		double bestCell = double.NegativeInfinity;
		int bestEmpty = int.MaxValue;
		for (int columns = 1; columns <= total; columns++) {
			// Ceiling division: 7 bubbles in 3 columns take 3 rows, with 2 slots empty.
			int rows = (total + columns - 1) / columns;
			Shape shape = new Shape(columns, rows);
			double cell = Fit(container, shape, topReserve);
			int empty = columns * rows - total;
			if (cell > bestCell || (cell == bestCell && empty < bestEmpty) || (cell == bestCell && empty == bestEmpty && rows < best.Rows)) {
				best = shape;
				bestCell = cell;
				bestEmpty = empty;
			}
		}
		return best;
	}

	/// <summary>
	/// A given shape is used as is. The result never drops below MinimumCell, even when that
	/// overflows the container.
	/// </summary>
	public static double CellSize(CGSize container, int count, Shape? shape = null, double topReserve = MessagePillReserve) {
		Shape chosen = shape ?? BestFit(container, count, topReserve);
		return SwiftMath.Max(MinimumCell, Fit(container, chosen, topReserve));
	}

	// Pages

	public static int PageCount(int items) {
		return Math.Max(1, (int)Math.Ceiling(items / (double)PageSize));
	}

	/// <summary>The range of items one page of a paged grid holds.</summary>
	public static Range RangeOf(int page, int items) {
		if (items <= 0) return 0..0;
		// An out-of-range page is clamped to the first or last page: page 5 of 20 items gives
		// 15..20.
		int start = Math.Min(Math.Max(0, page), PageCount(items) - 1) * PageSize;
		return start..Math.Min(start + PageSize, items);
	}

	/// <summary>The count a page's grid is laid out for: a full page once there is more than one.</summary>
	public static int LayoutCount(int items) {
		// With several pages, every page is laid out for 15, so a partial last page keeps the same
		// cell size.
		return PageCount(items) > 1 ? PageSize : Math.Max(1, items);
	}
}
