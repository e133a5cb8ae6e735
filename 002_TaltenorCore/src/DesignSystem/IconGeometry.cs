/*
 * Turns the path strings that TaltenorIcons.Source gives for each icon into figures of absolute
 * line and cubic segments, and measures those figures. Drawing parses an icon's stroke and fill
 * paths once and keeps the result in a shared per-icon cache. Parse walks each string with the
 * Reader ref struct, which throws FormatException on any letter other than M, L, C or Z and on
 * malformed numbers. Bounds takes a figure's anchors and adds the points where each cubic turns on
 * either axis, found by Extremes and evaluated by At.
 */
using System.Globalization;
using System.Runtime.CompilerServices;

namespace Taltenor.Core.DesignSystem;

public static class IconGeometry
{
    /// <summary>
    /// Path coordinates sit in a square this many units wide, so StrokeThickness scales the stroke
    /// with the drawn size: at size 48 it is 2 * 48 / 24 = 4.
    /// </summary>
    public const double ViewBox = 24;

    public const double StrokeWidth = 2;

    public static IReadOnlyList<TaltenorIcon> All { get; } = Enum.GetValues<TaltenorIcon>();

    public static double StrokeThickness(double size) => StrokeWidth * size / ViewBox;

    /// <summary>
    /// Indexed by the icon's numeric value, so it relies on the enum's values running from zero
    /// with no gaps.
    /// </summary>
    private static readonly IconDrawing[] s_cache = new IconDrawing[Enum.GetValues<TaltenorIcon>().Length];

    public static IconDrawing Drawing(TaltenorIcon icon)
    {
        var ordinal = (int)icon;
        if (s_cache[ordinal] is { } cached)
            return cached;

        var source = TaltenorIcons.Source(icon);
        var drawing = new IconDrawing(icon, Parse(source.Stroke), Parse(source.Fill), source.EvenOdd);
        // Volatile.Write makes the finished drawing visible to other threads; two threads racing
        // on an empty slot each build a drawing and the later write stays.
        Volatile.Write(ref s_cache[ordinal], drawing);
        return drawing;
    }

    /// <summary>Reads path data into figures. Throws on any command this reader does not
    /// draw.</summary>
    public static IReadOnlyList<IconFigure> Parse(string data)
    {
        if (string.IsNullOrWhiteSpace(data))
            return [];

        List<IconFigure> figures = [];
        var reader = new Reader(data);
        var start = new IconPoint();
        var current = new IconPoint();
        List<IconSegment>? segments = null;
        var command = '\0';
        var hasFigure = false;

        // Ends the open figure, if any, and clears the segment list, so the next Begin starts a
        // new figure at the current point.
        void Flush(bool closed)
        {
            if (hasFigure)
                figures.Add(new IconFigure(start, segments!.ToArray(), closed));
            hasFigure = false;
            segments = null;
        }

        // Starts a figure lazily, at the point the pen stands on before its first segment, so a
        // line after Z opens a new figure from the closed figure's start.
        void Begin()
        {
            if (hasFigure)
                return;
            hasFigure = true;
            segments = [];
            start = current;
        }

        while (reader.SkipSeparators())
        {
            // A letter switches the command. Bare numbers repeat the last one, so "L1 1 2 2"
            // yields two line segments.
            if (reader.PeekCommand() is { } named)
            {
                reader.Advance();
                command = named;
                if (command == 'Z')
                {
                    if (hasFigure)
                        Flush(closed: true);
                    // After Z the pen returns to the figure's start and the command is cleared, so
                    // bare numbers following Z reach the default case and throw.
                    current = start;
                    command = '\0';
                    continue;
                }
            }

            switch (command)
            {
                case 'M':
                    Flush(closed: false);
                    current = reader.Point();
                    Begin();
                    // Extra pairs after a move are lines: "M1 2 3 4" gives one open figure
                    // starting at (1,2) with a line to (3,4).
                    command = 'L';
                    break;
                case 'L':
                    Begin();
                    current = reader.Point();
                    segments!.Add(IconSegment.Line(current));
                    break;
                case 'C':
                    Begin();
                    var control1 = reader.Point();
                    var control2 = reader.Point();
                    current = reader.Point();
                    segments!.Add(IconSegment.Curve(control1, control2, current));
                    break;
                default:
                    throw new FormatException(
                        $"Icon path data has a number without a command, or a command other than M, L, C, Z: \"{data}\"");
            }
        }

        // A figure that was never closed with Z is kept as open.
        Flush(closed: false);
        return figures;
    }

    internal static IconDrawing.Bounds Bounds(IconFigure figure)
    {
        var bounds = IconDrawing.Bounds.Empty.Add(figure.Start);
        var at = figure.Start;
        foreach (var segment in figure.Segments)
        {
            bounds = bounds.Add(segment.To);
            if (segment.IsCurve)
                // A cubic's extremes are where its derivative is zero, which is not
                // its control points.
                for (var i = 0; i < 2; i++)
                {
                    // Runs once for x and once for y, taking that axis's start and control
                    // coordinates. The end coordinate is passed separately below.
                    var (before, through, to) = i == 0
                        ? (at.X, segment.Control1.X, segment.Control2.X)
                        : (at.Y, segment.Control1.Y, segment.Control2.Y);
                    foreach (var t in Extremes(before, through, to, i == 0 ? segment.To.X : segment.To.Y))
                        bounds = bounds.Add(At(at, segment, t));
                }
            at = segment.To;
        }
        return bounds;
    }

    private static IconPoint At(IconPoint p0, IconSegment s, double t)
    {
        double B(double a, double b, double c, double d)
        {
            var u = 1 - t;
            return u * u * u * a + 3 * u * u * t * b + 3 * u * t * t * c + t * t * t * d;
        }
        return new IconPoint(
            B(p0.X, s.Control1.X, s.Control2.X, s.To.X),
            B(p0.Y, s.Control1.Y, s.Control2.Y, s.To.Y));
    }

    /// <summary>The parameters where a cubic's velocity is zero on one axis, strictly
    /// inside (0,1): the endpoints are the anchors and already recorded.</summary>
    private static IEnumerable<double> Extremes(double p0, double p1, double p2, double p3)
    {
        // These are the coefficients of the cubic's derivative divided by 3, a t² + b t + c. For
        // 0, 1, 1, 0 they give a = 0, b = -2, c = 1, so the linear branch yields t = 0.5, where At
        // reaches 0.75.
        var a = -p0 + 3 * p1 - 3 * p2 + p3;
        var b = 2 * (p0 - 2 * p1 + p2);
        var c = p1 - p0;

        // A near-zero a leaves a linear derivative with at most one root. If b is also near zero,
        // the coordinate never turns.
        if (Math.Abs(a) < 1e-12)
        {
            if (Math.Abs(b) > 1e-12 && -c / b is var t && t is > 0 and < 1)
                yield return t;
            yield break;
        }

        // A negative discriminant means the derivative never reaches zero on this axis.
        if (b * b - 4 * a * c is < 0)
            yield break;

        var root = Math.Sqrt(b * b - 4 * a * c);
        foreach (var t in new[] { (-b + root) / (2 * a), (-b - root) / (2 * a) })
            if (t is > 0 and < 1)
                yield return t;
    }

    /// <summary>A pull reader in the one syntax those icons use.</summary>
    private ref struct Reader(string data)
    {
        private readonly string _data = data;
        private int _at;

        public bool SkipSeparators()
        {
            // Whitespace and commas both separate values. The result tells the caller whether any
            // input is left.
            while (_at < _data.Length && (char.IsWhiteSpace(_data[_at]) || _data[_at] == ','))
                _at++;
            return _at < _data.Length;
        }

        /// <summary>
        /// E and e are left to Number because they mark exponents. Every other letter except C, L,
        /// M and Z throws, lowercase relative commands included.
        /// </summary>
        public readonly char? PeekCommand() =>
            _at < _data.Length && char.IsLetter(_data[_at]) && _data[_at] is not ('E' or 'e')
                ? _data[_at] is 'C' or 'L' or 'M' or 'Z' ? _data[_at]
                : throw new FormatException(
                    $"Icon path data uses '{_data[_at]}'; only absolute M, L, C and Z are drawn: \"{_data}\"")
                : null;

        public void Advance() => _at++;

        public IconPoint Point() => new(Number(), Number());

        private double Number()
        {
            SkipSeparators();
            var start = _at;
            // A sign is taken only at the start of a number, so "1-2" reads as 1 and -2. The scan
            // accepts any run of digits and dots, and a span TryParse rejects, such as "1.2.3",
            // throws.
            if (_at < _data.Length && _data[_at] is '+' or '-')
                _at++;
            while (_at < _data.Length && (char.IsDigit(_data[_at]) || _data[_at] == '.'))
                _at++;
            if (_at < _data.Length && _data[_at] is 'E' or 'e')
            {
                _at++;
                if (_at < _data.Length && _data[_at] is '+' or '-')
                    _at++;
                while (_at < _data.Length && char.IsDigit(_data[_at]))
                    _at++;
            }

            if (start == _at || !double.TryParse(
                    _data.AsSpan(start, _at - start), NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                throw new FormatException(
                        $"Icon path data expected a number at {start}: \"{_data}\"");
            return number;
        }
    }
}
