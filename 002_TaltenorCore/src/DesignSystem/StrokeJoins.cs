using System;
using System.Collections.Generic;

namespace Taltenor.Core.DesignSystem;

/// <summary>
/// Splits traced outlines at joins too sharp to miter, so that each run
/// between such joins is stroked as a figure of its own.
/// </summary>
public static class StrokeJoins
{
    /// <summary>
    /// The replay of <paramref name="commands"/> with every join that
    /// <see cref="Bevels"/> reports starting a new figure. Closed figures
    /// break at every bevelled joint (wrap included); an open figure keeps
    /// its first start. A figure with no bevelled joint passes through
    /// untouched.
    /// </summary>
    public static IReadOnlyList<PathCommand> BevelSplit(
        IReadOnlyList<PathCommand> commands,
        double miterLimit = 10)
    {
        ArgumentNullException.ThrowIfNull(commands);
        var splitter = new Splitter(miterLimit);
        PathReplay.Replay(commands, splitter);
        return splitter.Result;
    }

    private readonly record struct Segment(CGPoint From, PathCommand Command)
    {
        /// <summary>The command's heading away from <see cref="From"/>.</summary>
        public CGPoint StartDirection
        {
            get
            {
                // Skipping control points that coincide with the endpoint gives the true tangent.
                // A curve whose points all coincide falls back to a zero heading, which never
                // bevels.
                if (Command.Kind == PathCommandKind.Curve)
                {
                    foreach (var control in new[] { Command.Control1, Command.Control2, Command.To })
                    {
                        if (!Same(control, From))
                        {
                            return Minus(control, From);
                        }
                    }
                }

                return Minus(Command.To, From);
            }
        }

        /// <summary>The command's heading into its endpoint.</summary>
        public CGPoint EndDirection
        {
            get
            {
                if (Command.Kind == PathCommandKind.Curve)
                {
                    foreach (var control in new[] { Command.Control2, Command.Control1, From })
                    {
                        if (!Same(control, Command.To))
                        {
                            return Minus(Command.To, control);
                        }
                    }
                }

                return Minus(Command.To, From);
            }
        }

        private static CGPoint Minus(CGPoint a, CGPoint b) => new(a.X - b.X, a.Y - b.Y);

        private static bool Same(CGPoint a, CGPoint b) => a.X == b.X && a.Y == b.Y;
    }

    private sealed class Splitter : IPathSink
    {
        private readonly double _miterLimit;
        private readonly List<Segment> _segments = new();
        private readonly List<PathCommand> _figure = new();
        private CGPoint _start;
        private CGPoint _current;

        public Splitter(double miterLimit)
        {
            _miterLimit = miterLimit;
            Result = new List<PathCommand>();
        }

        public List<PathCommand> Result { get; }

        public void BeginFigure(CGPoint start)
        {
            _segments.Clear();
            _figure.Clear();
            _figure.Add(PathCommand.Move(start));
            _start = _current = start;
        }

        public void AddLine(CGPoint to)
        {
            _figure.Add(PathCommand.Line(to));
            // Near-zero lines stay in the untouched replay but are not joins. Keeping _current
            // where it was stops them from producing a zero heading that would hide the real
            // corner.
            if (NoLength(to, _current))
            {
                return;
            }

            _segments.Add(new Segment(_current, PathCommand.Line(to)));
            _current = to;
        }

        public void AddBezier(CGPoint control1, CGPoint control2, CGPoint to)
        {
            _figure.Add(PathCommand.Curve(control1, control2, to));
            _segments.Add(new Segment(_current, PathCommand.Curve(control1, control2, to)));
            _current = to;
        }

        public void EndFigure(bool closed)
        {
            var segments = new List<Segment>(_segments);
            // The implicit closing edge is only a joint-bearing segment when it has length.
            if (closed && !NoLength(_start, _current))
            {
                segments.Add(new Segment(_current, PathCommand.Line(_start)));
            }

            int count = segments.Count;
            var bevels = new bool[count];
            bool any = false;
            for (int i = 0; i < count; i++)
            {
                // An open figure has no join before its first segment.
                if (i == 0 && !closed)
                {
                    continue; // the first dash's start stays intact
                }

                var incoming = segments[(i + count - 1) % count];
                // A lone segment would be measured against itself, so it never bevels.
                bevels[i] = count > 1 && Bevels(incoming.EndDirection, segments[i].StartDirection, _miterLimit);
                any |= bevels[i];
            }

            if (!any)
            {
                Result.AddRange(_figure);
                if (closed)
                {
                    Result.Add(PathCommand.Close);
                }

                return;
            }

            // A closed figure is replayed from its first bevelled joint, so every run starts at a
            // bevel and the wrap-around join needs no extra handling. Split runs are emitted open,
            // without Close.
            int first = closed ? Array.IndexOf(bevels, true) : 0;
            for (int step = 0; step < count; step++)
            {
                int i = (first + step) % count;
                if (step == 0 || bevels[i])
                {
                    Result.Add(PathCommand.Move(segments[i].From));
                }

                Result.Add(segments[i].Command);
            }
        }

        /// <summary>
        /// The comparison runs in single precision with a 0.001 tolerance on each axis.
        /// </summary>
        private static bool NoLength(CGPoint a, CGPoint b)
            => Math.Abs((float)a.X - (float)b.X) < 0.001f
               && Math.Abs((float)a.Y - (float)b.Y) < 0.001f;
    }

    /// <summary>
    /// Whether a join bevels: true when <c>cos(φ/2) · miterLimit</c> is below
    /// 1, φ the angle between the incoming and outgoing headings. A
    /// zero-length heading never bevels.
    /// </summary>
    public static bool Bevels(CGPoint incoming, CGPoint outgoing, double miterLimit)
    {
        // Comparing (1 + cos φ)/2, which is cos²(φ/2), against 1/miterLimit² needs no square root
        // or trigonometry. With a limit of 2, a join bevels once φ passes 120°. A straight
        // continuation (φ = 0) never bevels while the limit is at least 1.
        double magnitude = Math.Sqrt(incoming.X * incoming.X + incoming.Y * incoming.Y)
                           * Math.Sqrt(outgoing.X * outgoing.X + outgoing.Y * outgoing.Y);
        return magnitude > 0
               && (1 + (incoming.X * outgoing.X + incoming.Y * outgoing.Y) / magnitude) / 2
               * miterLimit * miterLimit < 1;
    }
}
