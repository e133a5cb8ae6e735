/*
 * Builds outline paths as lists of PathCommand values (move, line, cubic curve, close) for
 * rectangles, rounded rectangles, capsules, circles and ellipses. Each shape method treats a rect
 * whose X or Y is positive infinity as null and returns an empty list, and negative widths or
 * heights are normalised through min/max or Standardize before points are placed. Rounded shapes
 * go through Rounded, which clamps the radius to half the shorter side and hands off to
 * CircularCorners (one cubic per corner) or ContinuousCorners (three cubics per corner shaped by
 * per-side multipliers from Side). An inset that would make a side negative yields the infinite
 * Null sentinel, so inset shapes that collapse also end as empty paths.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Taltenor.Core.DesignSystem
{
    public static class ShapeGeometry
    {
        /// <summary>
        /// Produces five commands starting at the min corner; the null case returns a new List,
        /// where RoundedRectangle and most others return Array.Empty.
        /// </summary>
        public static IReadOnlyList<PathCommand> Rectangle(CGRect rect)
        {
            if (IsNull(rect))
            {
                return new List<PathCommand>();
            }
            return PlainRect(rect);
        }

        public static IReadOnlyList<PathCommand> RoundedRectangle(
            CGRect rect,
            double cornerRadius,
            RoundedCornerStyle style = RoundedCornerStyle.Continuous,
            bool squeeze = true)
        {
            if (IsNull(rect))
            {
                return Array.Empty<PathCommand>();
            }
            // Only an exact zero takes the five-command PlainRect from the min corner; a negative
            // radius reaches Rounded, is clamped to zero there and gives the six-command SharpRect
            // starting at the right-edge midpoint, so the two cases produce differently ordered
            // lists for the same outline.
            if (cornerRadius == 0D)
            {
                return PlainRect(rect);
            }
            return Rounded(rect, cornerRadius, style, squeeze);
        }

        public static IReadOnlyList<PathCommand> InsetRoundedRectangle(
            CGRect rect,
            double cornerRadius,
            double inset,
            RoundedCornerStyle style = RoundedCornerStyle.Continuous,
            bool squeeze = true)
        {
            // The rect shrinks by inset on every side and the radius by the same amount. Example:
            // 100×50, radius 12, inset 4 gives a 92×42 rect moved in by 4 and radius 8.
            CGRect r = Inset(rect, inset);
            double radius = cornerRadius - inset;
            // An inset larger than the radius leaves square corners instead of a negative radius.
            if (radius <= 0D)
            {
                radius = 0D;
            }
            // Inset returns the Null sentinel when twice the inset exceeds the width or height
            // (inset 30 on a 50-high rect), so this check has to come after the Inset call.
            if (IsNull(r))
            {
                return Array.Empty<PathCommand>();
            }
            if (radius == 0D)
            {
                return PlainRect(r);
            }
            return Rounded(r, radius, style, squeeze);
        }

        public static IReadOnlyList<PathCommand> Capsule(
            CGRect rect,
            RoundedCornerStyle style = RoundedCornerStyle.Continuous,
            bool squeeze = true)
        {
            if (IsNull(rect))
            {
                return Array.Empty<PathCommand>();
            }
            // The radius is half the shorter side, so 120×40 gives 20 and both short ends are
            // fully rounded; a zero width or height gives zero and falls back to PlainRect.
            double width = Math.Abs(rect.Width);
            double height = Math.Abs(rect.Height);
            double shorterSide = height < width ? height : width;
            double radius = shorterSide * 0.5D;
            if (radius == 0D)
            {
                return PlainRect(rect);
            }
            return Rounded(rect, radius, style, squeeze);
        }

        public static IReadOnlyList<PathCommand> InsetCapsule(
            CGRect rect,
            double inset,
            RoundedCornerStyle style = RoundedCornerStyle.Continuous,
            bool squeeze = true)
        {
            // ClearLowestBit zeroes the last bit of the inset's IEEE 754 pattern: a value whose
            // pattern ends in 1 moves one unit in the last place toward zero, any other value is
            // unchanged.
            return Capsule(Inset(rect, ClearLowestBit(inset)), style, squeeze);
        }

        public static IReadOnlyList<PathCommand> Circle(CGRect rect)
        {
            if (IsNull(rect))
            {
                return Array.Empty<PathCommand>();
            }
            double cx = rect.X;
            double cy = rect.Y;
            double w = rect.Width;
            double h = rect.Height;
            double width = w;
            double height = h;
            double x = cx;
            double y = cy;
            // Fits a square with the shorter absolute side inside the rect and centres it along
            // the longer axis. Example: (0,0,100,60) gives delta 40, so x becomes 20 and width 60,
            // and the circle is drawn in (20,0,60,60).
            double delta = Math.Abs(width) - Math.Abs(height);
            if (delta > 0D)
            {
                x += delta * 0.5D;
                width = Math.Abs(height);
            }
            else if (delta < 0D)
            {
                // delta is negative here, so multiplying by -0.5 still moves y forward:
                // (0,0,60,100) becomes (0,20,60,60).
                y += delta * -0.5D;
                height = Math.Abs(width);
            }
            // The side that was not replaced can still be negative; EllipsePath normalises it.
            return EllipsePath(new CGRect(x, y, width, height));
        }

        /// <summary>
        /// An inset beyond half a side gives the Null rect, which Circle turns into an empty path.
        /// </summary>
        public static IReadOnlyList<PathCommand> InsetCircle(CGRect rect, double inset)
        {
            return Circle(Inset(rect, inset));
        }

        /// <summary>
        /// No squaring here: the ellipse spans the rect's full width and height.
        /// </summary>
        public static IReadOnlyList<PathCommand> Ellipse(CGRect rect)
        {
            if (IsNull(rect))
            {
                return new List<PathCommand>();
            }
            return EllipsePath(rect);
        }

        public static IReadOnlyList<PathCommand> AddRoundedRect(
            CGRect rect,
            double cornerRadius,
            RoundedCornerStyle style,
            bool sharesPath)
        {
            if (IsNull(rect))
            {
                return Array.Empty<PathCommand>();
            }
            // FromCorners rebuilds the rect from its min and max corners so width and height are
            // non-negative before any precision rounding.
            rect = FromCorners(rect);
            // With sharesPath, the rect and radius are rounded through float first so the points
            // match single-precision geometry; squeeze stays at its default of true in both
            // branches.
            if (sharesPath)
            {
                CGRect r = SinglePrecision(rect);
                cornerRadius = (float)cornerRadius;
                return Rounded(r, cornerRadius, style);
            }
            // There is no zero-radius shortcut here: a radius of zero or less reaches SharpRect,
            // six commands starting at the right-edge midpoint.
            return Rounded(rect, cornerRadius, style);
        }

        public static IReadOnlyList<PathCommand> AddEllipse(CGRect rect, bool sharesPath)
        {
            if (IsNull(rect))
            {
                return Array.Empty<PathCommand>();
            }
            // Same normalisation and optional float rounding as AddRoundedRect.
            rect = FromCorners(rect);
            if (sharesPath)
            {
                rect = SinglePrecision(rect);
            }
            return EllipsePath(rect);
        }

        /// <summary>
        /// Rounds each coordinate to the nearest float and widens it back, e.g. 0.1 becomes
        /// 0.10000000149011612.
        /// </summary>
        public static CGPoint SinglePrecision(CGPoint point)
        {
            return new CGPoint((float)point.X, (float)point.Y);
        }

        private static CGRect SinglePrecision(CGRect rect)
        {
            return new CGRect((float)rect.X, (float)rect.Y, (float)rect.Width, (float)rect.Height);
        }

        private static List<PathCommand> Rounded(
            CGRect rect,
            double cornerRadius,
            RoundedCornerStyle style,
            bool squeeze = true)
        {
            // Clamps the radius to the range 0 to half the shorter side, so a 100×40 rect asked
            // for radius 30 uses 20 and the two corners on each short side meet in its middle.
            double width = Math.Abs(rect.Width);
            double height = Math.Abs(rect.Height);
            double halfShorterSide = (height < width ? height : width) * 0.5D;
            double r = cornerRadius < 0D ? 0D : cornerRadius;
            r = halfShorterSide < r ? halfShorterSide : r;
            // A zero radius after clamping, including any negative input, gives straight corners.
            if (r == 0D)
            {
                return SharpRect(rect);
            }
            // Min/max keep negative sizes working: X 10 with width -4 spans x 6 to 10.
            double minX = Math.Min(rect.X, rect.X + rect.Width);
            double maxX = Math.Max(rect.X, rect.X + rect.Width);
            double minY = Math.Min(rect.Y, rect.Y + rect.Height);
            double maxY = Math.Max(rect.Y, rect.Y + rect.Height);
            double rr = r;
            // Start is the midpoint of the right edge, where the ±rr terms cancel algebraically,
            // e.g. (100,20) for a 100×40 rect at the origin.
            CGPoint start = new CGPoint(maxX, (maxY - rr + (minY + rr)) * 0.5D);
            // Any style other than Continuous gets circular corners.
            if (style != RoundedCornerStyle.Continuous)
            {
                return CircularCorners(minX, minY, maxX, maxY, rr, start);
            }
            return ContinuousCorners(rect, minX, minY, maxX, maxY, rr, start, squeeze);
        }

        /// <summary>
        /// Emits 18 commands: a move to the right-edge midpoint, then for each edge a line and
        /// three cubics rounding the next corner, taking the corners at (maxX,maxY), (minX,maxY),
        /// (minX,minY) and (maxX,minY) in that order, and a close that draws the last stretch of
        /// the right edge back to the start. Every coordinate is an edge plus or minus a multiplier
        /// times r, through Less and More.
        /// </summary>
        private static List<PathCommand> ContinuousCorners(
            CGRect rect,
            double minX,
            double minY,
            double maxX,
            double maxY,
            double r,
            CGPoint start,
            bool squeeze)
        {
            // With squeeze the multipliers are blended by edge length; without it every side uses
            // the long-edge constants. top and bottom are measured on rect.Height and shape the
            // vertical edges x = maxX and x = minX, while right and left use rect.Width and shape
            // y = maxY and y = minY. Both radii passed to Side are r, so top equals bottom and
            // right equals left.
            var full = new SideValues(ExtentFull, Control1Full, Control2Full);
            SideValues top = squeeze ? Side(rect.Height, r, r) : full;
            SideValues right = squeeze ? Side(rect.Width, r, r) : full;
            SideValues bottom = squeeze ? Side(rect.Height, r, r) : full;
            SideValues left = squeeze ? Side(rect.Width, r, r) : full;

            // SetCount sizes the list to exactly 18 so the span can be written by index; every
            // slot is assigned before return.
            const int Count = 18;
            var path = new List<PathCommand>(Count);
            CollectionsMarshal.SetCount(path, Count);
            Span<PathCommand> span = CollectionsMarshal.AsSpan(path);
            span[0] = PathCommand.Move(start);
            // Straight part of the right edge, ending where the corner blend begins at
            // top.Extent·r below maxY.
            span[1] = PathCommand.Line(new CGPoint(maxX, Less(maxY, top.Extent, r)));
            // Each corner has three cubics: the first leaves the edge using the side's Control1,
            // Control2 and Extent, the middle one uses the fixed K1 to K4 offsets, and the third
            // enters the next edge with that side's values. The joins sit at (K1,K3) and (K3,K1)
            // multiples of r in from the corner.
            span[2] = PathCommand.Curve(new CGPoint(maxX, Less(maxY, top.Control1, r)), new CGPoint(maxX, Less(maxY, top.Control2, r)), new CGPoint(Less(maxX, K1, r), Less(maxY, K3, r)));
            span[3] = PathCommand.Curve(new CGPoint(Less(maxX, K2, r), Less(maxY, K4, r)), new CGPoint(Less(maxX, K4, r), Less(maxY, K2, r)), new CGPoint(Less(maxX, K3, r), Less(maxY, K1, r)));
            span[4] = PathCommand.Curve(new CGPoint(Less(maxX, right.Control2, r), maxY), new CGPoint(Less(maxX, right.Control1, r), maxY), new CGPoint(Less(maxX, right.Extent, r), maxY));
            // Straight part of the y = maxY edge, mirrored about the centre through More from
            // minX.
            span[5] = PathCommand.Line(new CGPoint(More(minX, right.Extent, r), maxY));
            span[6] = PathCommand.Curve(new CGPoint(More(minX, right.Control1, r), maxY), new CGPoint(More(minX, right.Control2, r), maxY), new CGPoint(More(minX, K3, r), Less(maxY, K1, r)));
            span[7] = PathCommand.Curve(new CGPoint(More(minX, K4, r), Less(maxY, K2, r)), new CGPoint(More(minX, K2, r), Less(maxY, K4, r)), new CGPoint(More(minX, K1, r), Less(maxY, K3, r)));
            span[8] = PathCommand.Curve(new CGPoint(minX, Less(maxY, bottom.Control2, r)), new CGPoint(minX, Less(maxY, bottom.Control1, r)), new CGPoint(minX, Less(maxY, bottom.Extent, r)));
            span[9] = PathCommand.Line(new CGPoint(minX, More(minY, bottom.Extent, r)));
            span[10] = PathCommand.Curve(new CGPoint(minX, More(minY, bottom.Control1, r)), new CGPoint(minX, More(minY, bottom.Control2, r)), new CGPoint(More(minX, K1, r), More(minY, K3, r)));
            span[11] = PathCommand.Curve(new CGPoint(More(minX, K2, r), More(minY, K4, r)), new CGPoint(More(minX, K4, r), More(minY, K2, r)), new CGPoint(More(minX, K3, r), More(minY, K1, r)));
            span[12] = PathCommand.Curve(new CGPoint(More(minX, left.Control2, r), minY), new CGPoint(More(minX, left.Control1, r), minY), new CGPoint(More(minX, left.Extent, r), minY));
            span[13] = PathCommand.Line(new CGPoint(Less(maxX, left.Extent, r), minY));
            span[14] = PathCommand.Curve(new CGPoint(Less(maxX, left.Control1, r), minY), new CGPoint(Less(maxX, left.Control2, r), minY), new CGPoint(Less(maxX, K3, r), More(minY, K1, r)));
            span[15] = PathCommand.Curve(new CGPoint(Less(maxX, K4, r), More(minY, K2, r)), new CGPoint(Less(maxX, K2, r), More(minY, K4, r)), new CGPoint(Less(maxX, K1, r), More(minY, K3, r)));
            span[16] = PathCommand.Curve(new CGPoint(maxX, More(minY, top.Control2, r)), new CGPoint(maxX, More(minY, top.Control1, r)), new CGPoint(maxX, More(minY, top.Extent, r)));
            // Close joins the last point, on the right edge below the start, back to the start.
            span[17] = PathCommand.Close;
            return path;
        }

        /// <summary>
        /// Emits 10 commands with the same start and corner order as ContinuousCorners, but each
        /// corner is a single cubic from r before the corner to r after it, with both control
        /// points CircularControl·r from the corner along the two edges.
        /// </summary>
        private static List<PathCommand> CircularCorners(
            double minX,
            double minY,
            double maxX,
            double maxY,
            double r,
            CGPoint start)
        {
            const int Count = 10;
            var path = new List<PathCommand>(Count);
            CollectionsMarshal.SetCount(path, Count);
            Span<PathCommand> span = CollectionsMarshal.AsSpan(path);
            span[0] = PathCommand.Move(start);
            span[1] = PathCommand.Line(new CGPoint(maxX, maxY - r));
            span[2] = PathCommand.Curve(new CGPoint(maxX, Less(maxY, CircularControl, r)), new CGPoint(Less(maxX, CircularControl, r), maxY), new CGPoint(maxX - r, maxY));
            span[3] = PathCommand.Line(new CGPoint(minX + r, maxY));
            span[4] = PathCommand.Curve(new CGPoint(More(minX, CircularControl, r), maxY), new CGPoint(minX, Less(maxY, CircularControl, r)), new CGPoint(minX, maxY - r));
            span[5] = PathCommand.Line(new CGPoint(minX, minY + r));
            span[6] = PathCommand.Curve(new CGPoint(minX, More(minY, CircularControl, r)), new CGPoint(More(minX, CircularControl, r), minY), new CGPoint(minX + r, minY));
            span[7] = PathCommand.Line(new CGPoint(maxX - r, minY));
            span[8] = PathCommand.Curve(new CGPoint(Less(maxX, CircularControl, r), minY), new CGPoint(maxX, More(minY, CircularControl, r)), new CGPoint(maxX, minY + r));
            span[9] = PathCommand.Close;
            return path;
        }

        /// <summary>
        /// Returns the three multipliers for one edge of the given length. t measures how far the
        /// edge exceeds the combined radii, in units of threshold·FitFactor: with r 10 the
        /// threshold is 20, a length of 20 gives t 0 and the Base values, and once t reaches 1 the
        /// full constants apply.
        /// </summary>
        private static SideValues Side(double length, double radius1, double radius2)
        {
            float threshold = (float)radius2 + (float)radius1;
            // Computed in float, so blended multipliers carry float precision while the full
            // constants are doubles.
            float t = (MathF.Abs((float)length) - threshold) / (threshold * FitFactor);
            // Written as !(t < 1) so an infinite or NaN t, e.g. from a threshold that rounds to
            // zero in float, also takes the full values.
            if (!(t < 1f))
            {
                return new SideValues(ExtentFull, Control1Full, Control2Full);
            }
            // Rounded caps r at half the shorter side, so |length| is at least 2r and t drops
            // below zero only through float rounding.
            if (t < 0f)
            {
                t = 0f;
            }
            // Each multiplier is Slope·t + Base, fused into a single rounding.
            float extent = MathF.FusedMultiplyAdd(ExtentSlope, t, ExtentBase);
            float c1 = MathF.FusedMultiplyAdd(Control1Slope, t, Control1Base);
            float c2 = MathF.FusedMultiplyAdd(Control2Slope, t, Control2Base);
            return new SideValues(extent, c1, c2);
        }

        /// <summary>
        /// Straight-cornered outline used when the clamped radius is zero: it starts at the
        /// right-edge midpoint and visits the corners in the same order as the rounded paths,
        /// giving 6 commands.
        /// </summary>
        private static List<PathCommand> SharpRect(CGRect rect)
        {
            double minX = Math.Min(rect.X, rect.X + rect.Width);
            double maxX = Math.Max(rect.X, rect.X + rect.Width);
            double minY = Math.Min(rect.Y, rect.Y + rect.Height);
            double maxY = Math.Max(rect.Y, rect.Y + rect.Height);
            const int Count = 6;
            var path = new List<PathCommand>(Count);
            CollectionsMarshal.SetCount(path, Count);
            Span<PathCommand> span = CollectionsMarshal.AsSpan(path);
            span[0] = PathCommand.Move(new CGPoint(maxX, (maxY + minY) * 0.5D));
            span[1] = PathCommand.Line(new CGPoint(maxX, maxY));
            span[2] = PathCommand.Line(new CGPoint(minX, maxY));
            span[3] = PathCommand.Line(new CGPoint(minX, minY));
            span[4] = PathCommand.Line(new CGPoint(maxX, minY));
            span[5] = PathCommand.Close;
            return path;
        }

        /// <summary>
        /// Starts at the min corner and runs (maxX,minY), (maxX,maxY), (minX,maxY): the same
        /// winding as SharpRect but a different start and 5 commands.
        /// </summary>
        private static List<PathCommand> PlainRect(CGRect rect)
        {
            double minX = Math.Min(rect.X, rect.X + rect.Width);
            double maxX = Math.Max(rect.X, rect.X + rect.Width);
            double minY = Math.Min(rect.Y, rect.Y + rect.Height);
            double maxY = Math.Max(rect.Y, rect.Y + rect.Height);
            const int Count = 5;
            var path = new List<PathCommand>(Count);
            CollectionsMarshal.SetCount(path, Count);
            Span<PathCommand> span = CollectionsMarshal.AsSpan(path);
            span[0] = PathCommand.Move(new CGPoint(minX, minY));
            span[1] = PathCommand.Line(new CGPoint(maxX, minY));
            span[2] = PathCommand.Line(new CGPoint(maxX, maxY));
            span[3] = PathCommand.Line(new CGPoint(minX, maxY));
            span[4] = PathCommand.Close;
            return path;
        }

        /// <summary>
        /// Approximates the ellipse with four cubic quarter arcs, starting at the right end of the
        /// horizontal axis and passing (0,1), (-1,0) and (0,-1) in unit coordinates. Example:
        /// (10,20,40,20) gives a 20, b 10, centre (30,30), start (50,30) and first arc end (30,40).
        /// </summary>
        private static List<PathCommand> EllipsePath(CGRect rect)
        {
            CGRect n = Standardize(rect);
            double a = n.Width * 0.5D;
            double b = n.Height * 0.5D;
            double tx = Math.FusedMultiplyAdd(n.Width, 0.5D, n.X);
            double ty = Math.FusedMultiplyAdd(n.Height, 0.5D, n.Y);
            // Map scales a unit-circle point by the half axes and moves it to the centre; the
            // zero-weighted terms add nothing, so x is a·px + tx and y is b·py + ty.
            CGPoint Map(double px, double py)
            {
                double x = Math.FusedMultiplyAdd(0D, py, Math.FusedMultiplyAdd(a, px, tx));
                double y = Math.FusedMultiplyAdd(b, py, Math.FusedMultiplyAdd(0D, px, ty));
                return new CGPoint(x, y);
            }

            // Control points lie Kappa along the tangent from each arc end, in unit coordinates.
            double k = Kappa;
            const int Count = 6;
            var path = new List<PathCommand>(Count);
            CollectionsMarshal.SetCount(path, Count);
            Span<PathCommand> span = CollectionsMarshal.AsSpan(path);
            span[0] = PathCommand.Move(Map(1D, 0D));
            span[1] = PathCommand.Curve(Map(1D, k), Map(k, 1D), Map(0D, 1D));
            span[2] = PathCommand.Curve(Map(-k, 1D), Map(-1D, k), Map(-1D, 0D));
            span[3] = PathCommand.Curve(Map(-1D, -k), Map(-k, -1D), Map(0D, -1D));
            span[4] = PathCommand.Curve(Map(k, -1D), Map(1D, -k), Map(1D, 0D));
            span[5] = PathCommand.Close;
            return path;
        }

        /// <summary>
        /// Null means X or Y is positive infinity, matching the Null sentinel; negative infinity,
        /// NaN and the size fields don't count.
        /// </summary>
        private static bool IsNull(CGRect rect)
        {
            return double.IsPositiveInfinity(rect.X) || double.IsPositiveInfinity(rect.Y);
        }

        /// <summary>
        /// Moves the origin to the min corner and makes both sizes positive: (10,0,-4,6) becomes
        /// (6,0,4,6).
        /// </summary>
        private static CGRect Standardize(CGRect rect)
        {
            if (IsNull(rect))
            {
                return Null;
            }
            return new CGRect(
                rect.X + Math.Min(rect.Width, 0D),
                rect.Y + Math.Min(rect.Height, 0D),
                Math.Abs(rect.Width),
                Math.Abs(rect.Height));
        }

        /// <summary>
        /// Shrinks each side by amount, working from the absolute size and min corner so negative
        /// sizes are handled; a negative amount grows the rect. Example: 100×50 with 10 gives
        /// (x+10, y+10, 80, 30); with 30 the height would be -10, so Null is returned. A width or
        /// height of exactly zero is kept.
        /// </summary>
        private static CGRect Inset(CGRect rect, double amount)
        {
            // A null rect stays null.
            if (IsNull(rect))
            {
                return rect;
            }
            double width = Math.FusedMultiplyAdd(-2D, amount, Math.Abs(rect.Width));
            double height = Math.FusedMultiplyAdd(-2D, amount, Math.Abs(rect.Height));
            if (width < 0D || height < 0D)
            {
                return Null;
            }
            return new CGRect(
                amount + (rect.X + Math.Min(rect.Width, 0D)),
                amount + (rect.Y + Math.Min(rect.Height, 0D)),
                width,
                height);
        }

        /// <summary>
        /// Normalises like Standardize but by subtracting corners, so the size is maxX − minX, and
        /// it has no null check.
        /// </summary>
        private static CGRect FromCorners(CGRect rect)
        {
            double minX = Math.Min(rect.X, rect.X + rect.Width);
            double maxX = Math.Max(rect.X, rect.X + rect.Width);
            double minY = Math.Min(rect.Y, rect.Y + rect.Height);
            double maxY = Math.Max(rect.Y, rect.Y + rect.Height);
            return new CGRect(minX, minY, maxX - minX, maxY - minY);
        }

        /// <summary>
        /// Masks off bit 0 of the 64-bit pattern, the lowest mantissa bit.
        /// </summary>
        private static double ClearLowestBit(double value)
        {
            long bits = BitConverter.DoubleToInt64Bits(value) & ~1L;
            return BitConverter.Int64BitsToDouble(bits);
        }

        /// <summary>
        /// Returns edge − k·r with one rounding; More adds instead. All corner offsets are
        /// multiples of r measured from an edge.
        /// </summary>
        private static double Less(double edge, double k, double r)
        {
            return Math.FusedMultiplyAdd(-k, r, edge);
        }

        private static double More(double edge, double k, double r)
        {
            return Math.FusedMultiplyAdd(k, r, edge);
        }

        /// <summary>
        /// Multipliers for an edge long enough that t reaches 1 in Side; built from raw bit
        /// patterns, which fixes each value exactly.
        /// </summary>
        private static readonly double ExtentFull = BitConverter.UInt64BitsToDouble(4609563314056331264UL);
        private static readonly double Control1Full = BitConverter.UInt64BitsToDouble(4607580942372962304UL);
        private static readonly double Control2Full = BitConverter.UInt64BitsToDouble(4605997134527856640UL);
        /// <summary>
        /// Fixed corner offsets in units of r for the middle cubic and the join points of each
        /// continuous corner.
        /// </summary>
        private static readonly double K1 = BitConverter.UInt64BitsToDouble(4590062355961872384UL);
        private static readonly double K2 = BitConverter.UInt64BitsToDouble(4595259048957313024UL);
        private static readonly double K3 = BitConverter.UInt64BitsToDouble(4603863211702222848UL);
        private static readonly double K4 = BitConverter.UInt64BitsToDouble(4600387820266192896UL);
        /// <summary>
        /// FitFactor sets the width of the blending band in Side; each Base/Slope pair gives a
        /// multiplier at t 0 and its change per unit t. FitFactor and ExtentSlope share one bit
        /// pattern.
        /// </summary>
        private static readonly float FitFactor = BitConverter.UInt32BitsToSingle(1057445526U);
        private static readonly float ExtentBase = BitConverter.UInt32BitsToSingle(0x3F800000U);
        private static readonly float ExtentSlope = BitConverter.UInt32BitsToSingle(1057445526U);
        private static readonly float Control1Base = BitConverter.UInt32BitsToSingle(1064682127U);
        private static readonly float Control1Slope = BitConverter.UInt32BitsToSingle(1040421604U);
        private static readonly float Control2Base = BitConverter.UInt32BitsToSingle(1062333317U);
        private static readonly float Control2Slope = BitConverter.UInt32BitsToSingle(1028015728U);
        /// <summary>
        /// Distance from a corner, in units of r, of both control points of a circular corner.
        /// </summary>
        private static readonly double CircularControl = BitConverter.UInt64BitsToDouble(4601736940853781154UL);
        /// <summary>
        /// Tangent offset of the ellipse's quarter-arc control points, in unit coordinates.
        /// </summary>
        private static readonly double Kappa = BitConverter.UInt64BitsToDouble(4603149758332079791UL);
        /// <summary>
        /// Empty-result sentinel, recognised by IsNull through its infinite origin.
        /// </summary>
        private static readonly CGRect Null = new CGRect(double.PositiveInfinity, double.PositiveInfinity, 0D, 0D);

        /// <summary>
        /// Three multipliers of r for one edge: Extent ends the straight part, Control1 and
        /// Control2 are the control points of the adjoining cubic. It has value equality,
        /// Deconstruct and a ToString of the form SideValues { Extent = …, Control1 = …, Control2 =
        /// … }.
        /// </summary>
        private readonly struct SideValues : IEquatable<SideValues>
        {
            public SideValues(double Extent, double Control1, double Control2)
            {
                this.Extent = Extent;
                this.Control1 = Control1;
                this.Control2 = Control2;
            }

            public double Extent { get; init; }

            public double Control1 { get; init; }

            public double Control2 { get; init; }

            public static bool operator !=(SideValues left, SideValues right)
            {
                return !(left == right);
            }

            public static bool operator ==(SideValues left, SideValues right)
            {
                return left.Equals(right);
            }

            /// <summary>
            /// Multiply-add chain over the three element hashes in order, so swapped values usually
            /// hash differently.
            /// </summary>
            public override int GetHashCode()
            {
                return ((EqualityComparer<double>.Default.GetHashCode(Extent) * -1521134295)
                        + EqualityComparer<double>.Default.GetHashCode(Control1))
                       * -1521134295
                       + EqualityComparer<double>.Default.GetHashCode(Control2);
            }

            public override bool Equals(object obj)
            {
                return obj is SideValues values && Equals(values);
            }

            /// <summary>
            /// Uses EqualityComparer&lt;double&gt;.Default, so NaN equals NaN here, unlike == on
            /// doubles.
            /// </summary>
            public bool Equals(SideValues other)
            {
                return EqualityComparer<double>.Default.Equals(Extent, other.Extent)
                       && EqualityComparer<double>.Default.Equals(Control1, other.Control1)
                       && EqualityComparer<double>.Default.Equals(Control2, other.Control2);
            }

            public override string ToString()
            {
                var builder = new System.Text.StringBuilder();
                builder.Append("SideValues");
                builder.Append(" { ");
                if (PrintMembers(builder))
                {
                    builder.Append(' ');
                }
                builder.Append('}');
                return builder.ToString();
            }

            /// <summary>
            /// Always returns true, so ToString puts a space before the closing brace.
            /// </summary>
            private bool PrintMembers(System.Text.StringBuilder builder)
            {
                builder.Append("Extent = ");
                builder.Append(Extent.ToString());
                builder.Append(", Control1 = ");
                builder.Append(Control1.ToString());
                builder.Append(", Control2 = ");
                builder.Append(Control2.ToString());
                return true;
            }

            public void Deconstruct(out double Extent, out double Control1, out double Control2)
            {
                Extent = this.Extent;
                Control1 = this.Control1;
                Control2 = this.Control2;
            }
        }
    }
}
