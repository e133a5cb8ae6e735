/*
 * Turns a D2DGeometrySource's recorded ops into a Direct2D path geometry. Build creates the
 * geometry from a factory, opens its sink, sets the fill mode, replays each op in order as a sink
 * call, and closes the sink. Only a successful Close hands the geometry to the caller; on any
 * exception both the sink and the geometry are released.
 */
using Taltenor.Media.Interop;

namespace Taltenor.Media.Rendering.Effects;

internal static partial class D2DPaths
{
    /// <summary>
    /// A new <c>ID2D1PathGeometry</c> from <paramref name="factory"/>, the source's ops replayed
    /// into its sink (ID2D1Factory.CreatePathGeometry, ID2D1PathGeometry.Open, the
    /// ID2D1GeometrySink calls, Close). The caller owns the returned reference.
    /// </summary>
    public static unsafe nint Build(nint factory, D2DGeometrySource source)
    {
        // Both start at 0, so the finally block releases only what was created.
        nint geometry = 0, sink = 0;
        // Slot 10 of ID2D1Factory is CreatePathGeometry.
        ComCall.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)ComCall.Slot(factory, 10))(factory, &geometry), "ID2D1Factory.CreatePathGeometry");
        try
        {
            // Slot 17 of ID2D1PathGeometry is Open. A path geometry can be opened only once, so
            // all of its content comes from this one pass.
            ComCall.Check(((delegate* unmanaged[Stdcall]<nint, nint*, int>)ComCall.Slot(geometry, 17))(geometry, &sink), "ID2D1PathGeometry.Open");
            // D2D1_FILL_MODE: 0 alternate (even-odd), 1 winding.
            ((delegate* unmanaged[Stdcall]<nint, int, void>)ComCall.Slot(sink, 3))(sink, source.Rule == PathFillRule.EvenOdd ? 0 : 1);
            // Ops are replayed in their stored order, and each segment goes into the figure opened
            // by the last Begin. A kind with no case below is skipped.
            foreach (var op in source.Ops)
            {
                switch (op.Kind)
                {
                    // X1, Y1 is the figure's start point.
                    case CompositionPathBuilder.OpKind.Begin: // D2D1_FIGURE_BEGIN_FILLED
                        ((delegate* unmanaged[Stdcall]<nint, Point2F, int, void>)ComCall.Slot(sink, 5))(sink, new Point2F(op.X1, op.Y1), 0);
                        break;
                    // X1, Y1 is the line's end point.
                    case CompositionPathBuilder.OpKind.Line:
                        ((delegate* unmanaged[Stdcall]<nint, Point2F, void>)ComCall.Slot(sink, 10))(sink, new Point2F(op.X1, op.Y1));
                        break;
                    case CompositionPathBuilder.OpKind.Bezier:
                    {
                        // X1, Y1 and X2, Y2 are the two control points, and X3, Y3 is the end
                        // point.
                        var bezier = new BezierSegment { P1 = new(op.X1, op.Y1), P2 = new(op.X2, op.Y2), P3 = new(op.X3, op.Y3) };
                        ((delegate* unmanaged[Stdcall]<nint, BezierSegment*, void>)ComCall.Slot(sink, 11))(sink, &bezier);
                        break;
                    }
                    case CompositionPathBuilder.OpKind.Quadratic:
                    {
                        // X1, Y1 is the control point and X2, Y2 the end point.
                        var quadratic = new QuadraticSegment { P1 = new(op.X1, op.Y1), P2 = new(op.X2, op.Y2) };
                        ((delegate* unmanaged[Stdcall]<nint, QuadraticSegment*, void>)ComCall.Slot(sink, 12))(sink, &quadratic);
                        break;
                    }
                    case CompositionPathBuilder.OpKind.Arc:
                    {
                        // X1, Y1 is the end point, X2, Y2 the radii and X3 the rotation in
                        // degrees. Flags bit 0 sets the sweep and bit 1 the arc size; for example,
                        // Flags 3 gives a clockwise large arc and Flags 0 a counterclockwise small
                        // one.
                        var arc = new ArcSegment
                        {
                            Point = new(op.X1, op.Y1), Width = op.X2, Height = op.Y2, Rotation = op.X3,
                            Sweep = (op.Flags & 1u) != 0 ? 1 : 0, // D2D1_SWEEP_DIRECTION_CLOCKWISE
                            Size = (op.Flags & 2u) != 0 ? 1 : 0,  // D2D1_ARC_SIZE_LARGE
                        };
                        ((delegate* unmanaged[Stdcall]<nint, ArcSegment*, void>)ComCall.Slot(sink, 14))(sink, &arc);
                        break;
                    }
                    // Flags 1 closes the figure back to its start and 0 leaves it open.
                    case CompositionPathBuilder.OpKind.End: // D2D1_FIGURE_END_OPEN / _CLOSED
                        ((delegate* unmanaged[Stdcall]<nint, int, void>)ComCall.Slot(sink, 8))(sink, (op.Flags & 1u) != 0 ? 1 : 0);
                        break;
                }
            }
            // The sink calls return void, and Direct2D reports errors from them here, so this
            // check covers the whole replay.
            ComCall.Check(((delegate* unmanaged[Stdcall]<nint, int>)ComCall.Slot(sink, 9))(sink), "ID2D1GeometrySink.Close");
            nint built = geometry;
            // Clearing geometry keeps the finally block from releasing the reference being
            // returned.
            geometry = 0;
            return built;
        }
        finally
        {
            // The sink is released on success and on failure alike.
            ComCall.Release(sink);
            ComCall.Release(geometry);
        }
    }
}
