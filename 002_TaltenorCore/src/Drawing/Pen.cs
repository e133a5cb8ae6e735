using Taltenor.Core.DesignSystem;

namespace Taltenor.Core.Drawing;

/// <summary>
/// Draws by holding the pen down.
/// </summary>
/// <remarks>
/// <para>
/// The gesture, not a clock, owns the stroke's lifetime:
/// </para>
/// <list type="bullet">
/// <item><description>pen <b>down</b> → <see cref="Begin"/> starts the
/// stroke and its flusher;</description></item>
/// <item><description>pen <b>moves</b> → <see cref="Append"/> buffers
/// points;</description></item>
/// <item><description>pen <b>up</b> → <see cref="End"/> flushes the tail and
/// closes the stroke.</description></item>
/// </list>
/// <para>
/// While the pen is down, at most one <c>Points</c> payload goes out per
/// <see cref="FlushInterval"/>, carrying every point captured since the last
/// one. The <c>Start</c> and <c>End</c> frames are sent immediately.
/// </para>
/// </remarks>
public sealed class Pen
{
    /// <summary>How often buffered points are sent while the pen is down.</summary>
    public static readonly TimeSpan FlushInterval = TimeSpan.FromMilliseconds(16);

    private readonly TimeProvider _time;
    private readonly Func<string> _newStrokeId;

    private string? _strokeId;
    private List<CGPoint> _pending = new();
    private CancellationTokenSource? _flusher;
    private IDrawingPublisher? _session;

    public Pen(TimeProvider? time = null, Func<string>? newStrokeId = null)
    {
        _time = time ?? TimeProvider.System;
        // The default id is a GUID in hyphenated "D" form, upper-cased: 36 characters.
        _newStrokeId = newStrokeId ?? (() => Guid.NewGuid().ToString("D").ToUpperInvariant());
    }

    /// <summary>True from <see cref="Begin"/> until <see cref="End"/>.</summary>
    public bool IsDrawing { get; private set; }

    /// <summary>Pen down: start a stroke and begin flushing to the far view.</summary>
    public void Begin(CGPoint point, string shareId, double widthFactor, string colour, IDrawingPublisher session)
    {
        var id = _newStrokeId();
        _strokeId = id;
        // Each stroke starts with an empty buffer, so no points carry over from an earlier stroke.
        _pending = new List<CGPoint>();
        IsDrawing = true;
        _session = session;

        // Start is issued before the flusher exists, so no Points for this id are issued ahead of
        // it.
        session.PublishDrawingAsync(new DrawingPayload.Start(new DrawingPayload.Stroke(id, shareId, widthFactor, colour, point)));

        // Each stroke gets its own token source, so cancelling it stops only this stroke's loop.
        var cancellation = new CancellationTokenSource();
        _flusher = cancellation;
        _ = RunFlusher(cancellation.Token);
    }

    /// <summary>Buffers one captured point; flushed on the next tick, or with End.</summary>
    public void Append(CGPoint point) => _pending.Add(point);

    /// <summary>Pen up: send the tail, then close the stroke.</summary>
    /// <remarks>
    /// If no stroke is open, this only resets the pen and sends nothing.
    /// </remarks>
    public void End()
    {
        var id = _strokeId;
        var session = _session;
        if (id is null || session is null)
        {
            Cancel();
            return;
        }

        // Cancelling the flusher and clearing _strokeId keeps any later tick from sending points
        // for this stroke. The tail goes only through PublishEnd.
        _flusher?.Cancel();
        _flusher = null;
        // The buffer is swapped rather than cleared, so the list handed to PublishEnd is never
        // changed by a later Append.
        var remaining = _pending;
        _pending = new List<CGPoint>();
        _strokeId = null;
        IsDrawing = false;

        _ = PublishEnd(session, id, remaining);
    }

    /// <summary>
    /// Drops the open stroke without sending an End.
    /// </summary>
    public void Cancel()
    {
        _flusher?.Cancel();
        _flusher = null;
        _pending = new List<CGPoint>();
        _strokeId = null;
        IsDrawing = false;
    }

    private static async Task PublishEnd(IDrawingPublisher session, string id, List<CGPoint> remaining)
    {
        // An empty tail sends no Points. When there is a tail, it is awaited before End, so End is
        // issued last.
        if (remaining.Count > 0) await session.PublishDrawingAsync(new DrawingPayload.Points(id, remaining));
        await session.PublishDrawingAsync(new DrawingPayload.End(id));
    }

    private async Task RunFlusher(CancellationToken token)
    {
        // The first flush waits a full interval rather than firing
        // immediately; cancellation ends the loop during or between delays.
        while (!token.IsCancellationRequested)
        {
            try { await Task.Delay(FlushInterval, _time, token); }
            catch (OperationCanceledException) { break; }
            await Flush();
        }
    }

    private async Task Flush()
    {
        var id = _strokeId;
        var session = _session;
        // A tick with nothing buffered publishes nothing, so a still pen sends no empty payloads.
        if (id is null || session is null || _pending.Count == 0) return;

        // The swap keeps points appended during the await out of the batch being sent.
        var batch = _pending;
        _pending = new List<CGPoint>();
        await session.PublishDrawingAsync(new DrawingPayload.Points(id, batch));
    }
}
