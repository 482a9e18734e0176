/*
 * Turns an SVG path data string into a winding-fill GraphicsPath. Build creates a reader and runs
 * Parse, which moves a cursor over the string. For each command, Parse reads its numbers through
 * ReadNumber and hands them to GDI+ lines, Béziers, or the quadratic and arc helpers. The current
 * point, subpath start and last control point stay local to Parse. The cursor, the active command
 * and the partly built path are instance state, and Build reads that path to dispose it when a
 * format or overflow exception ends parsing.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;

namespace BaseTemplate.Overlay.Icons;

/// <summary>
/// Converts an SVG <c>path d="…"</c> command string into GDI+ geometry for the overlay.
/// </summary>
/// <remarks>
/// Supports <c>M L H V Q T C S A Z</c> (absolute and relative). Quadratic curves are emitted as cubic
/// Béziers and elliptical arcs are flattened into straight line segments. Internal only: the sprite
/// format is a build-time input, never an end-user API.
/// </remarks>
internal sealed class SvgPathReader
{
    /// <summary>Approximate length of each flattened arc segment, in sprite units.</summary>
    private const double SegmentLength = 0.5;

    /// <summary>
    /// Any letter outside this set is not a command, so the parser treats it as the start of a
    /// number and ReadNumber throws FormatException.
    /// </summary>
    private const string Commands = "MmLlHhVvCcSsQqTtAaZz";

    private readonly string _data;
    /// <summary>
    /// Parse assigns this before reading anything, so Build can dispose a half-built path when
    /// parsing fails.
    /// </summary>
    private GraphicsPath? _path;
    /// <summary>
    /// Persists across loop iterations so that bare parameter sets repeat the last command; '\0'
    /// means no command has been read yet.
    /// </summary>
    private char _command;
    private int _index;

    private SvgPathReader(string data) => _data = data;

    /// <summary>
    /// Parses a <paramref name="data"/> command string into a path, or returns null for absent or
    /// malformed input. A path that matched nothing degrades to a blank icon rather than a crash.
    /// </summary>
    /// <param name="data">the command string, e.g. <c>M12 2 L22 22 H2 Z</c>. Null and blank yield null.</param>
    public static GraphicsPath? Build(string? data)
    {
        if (string.IsNullOrWhiteSpace(data))
            return null;

        // A single malformed number or command discards the whole path, not just its remainder, so
        // the shape is omitted from its icon and the partial path is disposed.
        var reader = new SvgPathReader(data);
        // Each failure path disposes the partial path before returning null, so callers never
        // receive, or need to release, a broken path.
        try
        {
            return reader.Parse();
        }
        catch (FormatException)
        {
            reader._path?.Dispose();
            return null;
        }
        catch (OverflowException)
        {
            reader._path?.Dispose();
            return null;
        }
    }

    private GraphicsPath Parse()
    {
        var path = _path = new GraphicsPath(FillMode.Winding);
        var current = PointF.Empty;
        var figureStart = PointF.Empty;
        var previousControl = PointF.Empty;
        // A smooth curve only reflects the previous control point when the preceding command belongs to
        // the same curve family; otherwise the current point is used.
        var hasCubicControl = false;
        var hasQuadraticControl = false;

        // Each pass consumes an optional command letter followed by exactly one parameter set for
        // the active command.
        while (true)
        {
            SkipSeparators();
            if (_index >= _data.Length)
                break;

            if (IsCommand(_data[_index]))
            {
                _command = _data[_index++];
            }
            else if (_command == '\0' || _command is 'Z' or 'z')
            {
                // Implicit parameter sets require a most-recent command capable of accepting parameters.
                // Z/z takes none, so <path d="M0 0 Z 1 1"/> is invalid.
                throw new FormatException();
            }
            else
            {
                // A repeated moveto becomes a lineto, so "M0 0 10 10" draws a line from (0,0) to
                // (10,10).
                if (_command == 'M')
                    _command = 'L';
                else if (_command == 'm')
                    _command = 'l';
            }

            switch (_command)
            {
                case 'M':
                case 'm':
                    // For a leading m the current point is still (0,0), so the relative offset
                    // acts as an absolute position.
                    current = Relative(current, ReadPoint());
                    // Starts a new subpath so the next segment is not joined to the previous
                    // figure.
                    path.StartFigure();
                    figureStart = current;
                    hasCubicControl = false;
                    hasQuadraticControl = false;
                    // Subsequent pairs after M are implicit lineto coordinates.
                    _command = _command == 'm' ? 'l' : 'L';
                    break;

                case 'L':
                case 'l':
                    var linePoint = Relative(current, ReadPoint());
                    path.AddLine(current, linePoint);
                    current = linePoint;
                    hasCubicControl = false;
                    hasQuadraticControl = false;
                    break;

                case 'H':
                case 'h':
                    var x = ReadNumber();
                    var horizontal = char.IsLower(_command)
                        ? new PointF(current.X + x, current.Y)
                        : new PointF(x, current.Y);
                    path.AddLine(current, horizontal);
                    current = horizontal;
                    hasCubicControl = false;
                    hasQuadraticControl = false;
                    break;

                case 'V':
                case 'v':
                    var y = ReadNumber();
                    var vertical = char.IsLower(_command)
                        ? new PointF(current.X, current.Y + y)
                        : new PointF(current.X, y);
                    path.AddLine(current, vertical);
                    current = vertical;
                    hasCubicControl = false;
                    hasQuadraticControl = false;
                    break;

                case 'C':
                case 'c':
                    var cubicStart = current;
                    var control1 = Relative(current, ReadPoint());
                    var control2 = Relative(current, ReadPoint());
                    var cubicEnd = Relative(current, ReadPoint());
                    path.AddBezier(cubicStart, control1, control2, cubicEnd);
                    previousControl = control2;
                    hasCubicControl = true;
                    hasQuadraticControl = false;
                    current = cubicEnd;
                    break;

                case 'S':
                case 's':
                    var sControl2 = Relative(current, ReadPoint());
                    var sEnd = Relative(current, ReadPoint());
                    // Mirrors the previous second control point through the current point;
                    // previous (8,2) and current (10,4) give (12,6). After a non-cubic command the
                    // current point is used instead.
                    var sControl1 = hasCubicControl ? Reflect(previousControl, current) : current;
                    path.AddBezier(current, sControl1, sControl2, sEnd);
                    previousControl = sControl2;
                    hasCubicControl = true;
                    hasQuadraticControl = false;
                    current = sEnd;
                    break;

                case 'Q':
                case 'q':
                    var quadraticControl = Relative(current, ReadPoint());
                    var quadraticEnd = Relative(current, ReadPoint());
                    AddQuadratic(path, current, quadraticControl, quadraticEnd);
                    previousControl = quadraticControl;
                    hasCubicControl = false;
                    hasQuadraticControl = true;
                    current = quadraticEnd;
                    break;

                case 'T':
                case 't':
                    var tEnd = Relative(current, ReadPoint());
                    // Uses the same reflection as S, but only continues a Q or T chain. The
                    // reflected point is stored so that a run of T commands keeps reflecting.
                    var tControl = hasQuadraticControl ? Reflect(previousControl, current) : current;
                    AddQuadratic(path, current, tControl, tEnd);
                    previousControl = tControl;
                    hasQuadraticControl = true;
                    hasCubicControl = false;
                    current = tEnd;
                    break;

                case 'A':
                case 'a':
                    var rx = ReadNumber();
                    var ry = ReadNumber();
                    var rotation = ReadNumber();
                    // Flags are read as ordinary numbers, and any nonzero value counts as set.
                    var largeArc = ReadNumber() != 0f;
                    var sweep = ReadNumber() != 0f;
                    var arcEnd = Relative(current, ReadPoint());
                    AppendArc(path, ref current, rx, ry, rotation, largeArc, sweep, arcEnd);
                    hasCubicControl = false;
                    hasQuadraticControl = false;
                    break;

                case 'Z':
                case 'z':
                    path.CloseFigure();
                    // After closing, relative commands are measured from the subpath's start, as
                    // SVG requires.
                    current = figureStart;
                    hasCubicControl = false;
                    hasQuadraticControl = false;
                    break;

                default:
                    throw new FormatException();
            }
        }

        return path;
    }

    private static void AppendArc(
        GraphicsPath path,
        ref PointF point,
        float rx,
        float ry,
        float rotation,
        bool largeArc,
        bool sweep,
        PointF end)
    {
        // An arc whose endpoints coincide draws nothing, which also keeps the centre calculation
        // below from dividing by zero.
        if (NearlyEqual(point, end))
            return;

        rx = Math.Abs(rx);
        ry = Math.Abs(ry);
        // A zero radius degrades the arc to a straight segment.
        if (rx == 0f || ry == 0f)
        {
            path.AddLine(point, end);
            point = end;
            return;
        }

        var angle = rotation * Math.PI / 180d;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Rotates half the chord into the ellipse's unrotated frame, as in SVG's
        // endpoint-to-centre conversion.
        var dx = (point.X - end.X) / 2d;
        var dy = (point.Y - end.Y) / 2d;
        var x1 = cos * dx + sin * dy;
        var y1 = -sin * dx + cos * dy;

        var ratio = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
        // Radii too small to span the chord are scaled up uniformly. With rx = ry = 1 and a chord
        // from (0,0) to (4,0), x1 is -2, the ratio is 4 and both radii become 2.
        if (ratio > 1d)
        {
            var scale = Math.Sqrt(ratio);
            rx *= (float)scale;
            ry *= (float)scale;
        }

        // The two flags choose which of the two possible centres is used.
        var root = largeArc == sweep ? -1d : 1d;
        var numerator = (double)rx * rx * ry * ry - (double)rx * rx * y1 * y1 - (double)ry * ry * x1 * x1;
        var denominator = (double)rx * rx * y1 * y1 + (double)ry * ry * x1 * x1;
        // Max(0, …) absorbs small negative values from rounding after the radii were scaled to fit
        // exactly.
        var coefficient = denominator == 0d
            ? 0d
            : root * Math.Sqrt(Math.Max(0d, numerator / denominator));
        var cx1 = coefficient * rx * y1 / ry;
        var cy1 = -coefficient * ry * x1 / rx;
        var centerX = cos * cx1 - sin * cy1 + (point.X + end.X) / 2d;
        var centerY = sin * cx1 + cos * cy1 + (point.Y + end.Y) / 2d;

        var start = Math.Atan2((y1 - cy1) / ry, (x1 - cx1) / rx);
        var terminal = Math.Atan2((-y1 - cy1) / ry, (-x1 - cx1) / rx);
        var sweepAngle = terminal - start;
        // Forces the sweep direction to match the sweep flag by adding or removing one full turn.
        if (!sweep && sweepAngle > 0d)
            sweepAngle -= 2d * Math.PI;
        else if (sweep && sweepAngle < 0d)
            sweepAngle += 2d * Math.PI;

        // Steps scale with arc length. A half-turn of radius 2 gives ceil(π × 2 / 0.5) = 13
        // segments, and the clamp keeps very small arcs at 2 and huge arcs at 720.
        var steps = (int)Math.Ceiling(Math.Abs(sweepAngle) * Math.Max(rx, ry) / SegmentLength);
        steps = Math.Clamp(steps, 2, 720);
        for (var step = 1; step <= steps; step++)
        {
            var theta = start + sweepAngle * step / steps;
            var pointX = centerX + rx * Math.Cos(theta) * cos - ry * Math.Sin(theta) * sin;
            var pointY = centerY + rx * Math.Cos(theta) * sin + ry * Math.Sin(theta) * cos;
            var next = new PointF((float)pointX, (float)pointY);
            path.AddLine(point, next);
            point = next;
        }

        // Float rounding can leave the last sampled point slightly off, so a closing segment makes
        // the next command start exactly at the endpoint.
        if (!NearlyEqual(point, end))
        {
            path.AddLine(point, end);
            point = end;
        }
    }

    private static void AddQuadratic(GraphicsPath path, PointF start, PointF control, PointF end)
    {
        // Converts the quadratic to an equivalent cubic by moving two thirds of the way toward the
        // shared control point. Start (0,0), control (3,3) and end (6,0) give cubic controls (2,2)
        // and (4,2).
        var first = new PointF(
            start.X + (2f / 3f) * (control.X - start.X),
            start.Y + (2f / 3f) * (control.Y - start.Y));
        var second = new PointF(
            end.X + (2f / 3f) * (control.X - end.X),
            end.Y + (2f / 3f) * (control.Y - end.Y));
        path.AddBezier(start, first, second, end);
    }

    /// <summary>
    /// Point reflection: control (8,2) through (10,4) yields (12,6).
    /// </summary>
    private static PointF Reflect(PointF control, PointF point) =>
        new(2f * point.X - control.X, 2f * point.Y - control.Y);

    /// <summary>
    /// The case of the active command decides whether every coordinate it reads is an offset from
    /// the origin.
    /// </summary>
    private PointF Relative(PointF origin, PointF value) =>
        char.IsLower(_command) ? new PointF(origin.X + value.X, origin.Y + value.Y) : value;

    private PointF ReadPoint() => new(ReadNumber(), ReadNumber());

    /// <summary>
    /// Reads one SVG number greedily. "10-5" yields 10 and then -5, and "1.5.5" yields 1.5 and then
    /// .5, because a second point starts a new number.
    /// </summary>
    private float ReadNumber()
    {
        SkipSeparators();
        var start = _index;
        if (_index < _data.Length && _data[_index] is '+' or '-')
            _index++;

        var digits = false;
        while (_index < _data.Length && char.IsAsciiDigit(_data[_index]))
        {
            _index++;
            digits = true;
        }

        if (_index < _data.Length && _data[_index] == '.')
        {
            _index++;
            while (_index < _data.Length && char.IsAsciiDigit(_data[_index]))
            {
                _index++;
                digits = true;
            }
        }

        // Requires a digit before or after the decimal point, so a lone sign, a lone "." or a
        // stray letter throws FormatException.
        if (!digits)
            throw new FormatException();

        if (_index < _data.Length && _data[_index] is 'E' or 'e')
        {
            var exponentStart = _index++;
            if (_index < _data.Length && _data[_index] is '+' or '-')
                _index++;

            var exponentDigits = false;
            while (_index < _data.Length && char.IsAsciiDigit(_data[_index]))
            {
                _index++;
                exponentDigits = true;
            }

            // An "e" without exponent digits is left unread rather than being folded into this
            // number.
            if (!exponentDigits)
                _index = exponentStart;
        }

        // Invariant culture keeps "." as the decimal separator whatever the machine's locale.
        return float.Parse(_data.AsSpan(start, _index - start), NumberStyles.Float, CultureInfo.InvariantCulture);
    }

    private void SkipSeparators()
    {
        // Commas and whitespace are interchangeable separators, and runs of them are skipped
        // together.
        while (_index < _data.Length && _data[_index] is ' ' or ',' or '\t' or '\r' or '\n' or '\f' or '\v')
            _index++;
    }

    private static bool IsCommand(char value) => Commands.Contains(value);

    /// <summary>
    /// The tolerance of 0.001 sprite units absorbs float rounding from relative coordinates and arc
    /// sampling.
    /// </summary>
    private static bool NearlyEqual(PointF a, PointF b) =>
        Math.Abs(a.X - b.X) < 0.001f && Math.Abs(a.Y - b.Y) < 0.001f;
}
