using System;
using System.Collections.Generic;

namespace Taltenor.Core.DesignSystem
{
    /// <summary>
    /// Replays a TaltenorPath's command stream into an IPathSink, so that path construction is
    /// identical regardless of the platform sink.
    ///
    /// Semantics:
    ///   - Move: closes any open figure and begins a new one at the point.
    ///   - Line/Curve before any explicit Move: an implicit figure begins at the current point
    ///     (the start of the previous shape / initial pen position) before drawing.
    ///   - Close: ends the open figure as closed.
    /// </summary>
    public static class PathReplay
    {
        public static void Replay(IReadOnlyList<PathCommand> commands, IPathSink sink)
        {
            ArgumentNullException.ThrowIfNull(commands);
            ArgumentNullException.ThrowIfNull(sink);

            // Deferring BeginFigure until a Line or Curve arrives means back-to-back Moves, or a
            // Move followed by Close, emit no empty figure.
            CGPoint? pending = null;   // point awaiting BeginFigure
            bool open = false;
            CGPoint start = default;
            CGPoint current = default;

            void Begin()
            {
                if (!open && pending is CGPoint p)
                {
                    sink.BeginFigure(p);
                    open = true;
                    pending = null;
                }
            }

            foreach (PathCommand command in commands)
            {
                switch (command.Kind)
                {
                    case PathCommandKind.Move:
                        if (open)
                        {
                            sink.EndFigure(closed: false);
                        }
                        open = false;
                        start = command.To;
                        current = command.To;
                        pending = command.To;
                        break;
                    case PathCommandKind.Line:
                        // With no pending point, the figure starts at current: the last end point,
                        // the start after a Close, or the default point before any Move.
                        if (pending is null)
                        {
                            pending = current;
                        }
                        Begin();
                        sink.AddLine(command.To);
                        current = command.To;
                        break;
                    case PathCommandKind.Curve:
                        if (pending is null)
                        {
                            pending = current;
                        }
                        Begin();
                        sink.AddBezier(command.Control1, command.Control2, command.To);
                        current = command.To;
                        break;
                    case PathCommandKind.Close:
                        if (open)
                        {
                            sink.EndFigure(closed: true);
                        }
                        open = false;
                        pending = null;
                        // Resetting to the figure's start makes a later Line or Curve continue
                        // from where the closed figure began.
                        current = start;
                        break;
                }
            }

            // A trailing figure without Close is still ended, as open, so every BeginFigure gets a
            // matching EndFigure.
            if (open)
            {
                sink.EndFigure(closed: false);
            }
        }
    }
}
