using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Xml.Linq;

namespace BaseTemplate.Overlay.Icons;

/// <summary>
/// An immutable collection of named vector icons parsed from an SVG sprite.
/// </summary>
/// <remarks>
/// <para>
/// The caller owns the supplied <see cref="Stream"/>. The catalog parses synchronously; callers must call
/// <see cref="Dispose"/> to release the GDI+ paths retained for rendering.
/// </para>
/// <para>
/// Only a compact SVG subset is supported: <c>symbol</c>, <c>g</c>, <c>path</c>, <c>circle</c>,
/// <c>ellipse</c>, <c>rect</c>, <c>line</c>, <c>polyline</c> and <c>polygon</c> shapes, inherited
/// <c>fill</c>, <c>stroke</c>, <c>stroke-width</c>, <c>stroke-linecap</c> and <c>stroke-linejoin</c>
/// values, and numeric <c>viewBox</c> scaling. URLs, CSS classes, inline styles, gradients, patterns,
/// clips, masks, text and filters are intentionally ignored.
/// </para>
/// </remarks>
internal sealed class IconCatalog : IDisposable
{
    /// <summary>
    /// Keys ignore case, so symbols whose names differ only in case share one entry, as do "i-x"
    /// and "x". The later symbol in document order replaces the earlier one.
    /// </summary>
    private readonly Dictionary<string, IconGlyph> _glyphs = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Parses a sprite of <c>&lt;symbol&gt;</c> definitions and stores the successfully converted icons.
    /// </summary>
    /// <param name="svg">A readable stream positioned at the beginning of an SVG document.</param>
    /// <exception cref="ArgumentNullException"><paramref name="svg"/> is <see langword="null"/>.</exception>
    /// <exception cref="IOException">An I/O error occurred while reading the stream.</exception>
    /// <exception cref="System.Xml.XmlException">The stream does not contain well-formed XML.</exception>
    /// <exception cref="InvalidDataException">
    /// The sprite is parseable but defines no icons. Paths whose data cannot be parsed are skipped so that
    /// surrounding icons remain available.
    /// </exception>
    public IconCatalog(Stream svg)
    {
        var document = XDocument.Load(svg, LoadOptions.None);

        // Matching on local names only ignores namespaces. Symbols at any depth are included, even
        // ones nested inside defs or other symbols.
        foreach (var symbol in document.Descendants().Where(element => element.Name.LocalName == "symbol"))
        {
            var id = (string?)symbol.Attribute("id");
            if (string.IsNullOrWhiteSpace(id))
                continue;

            // Icons are stored without the sprite's i- prefix.
            var name = id.StartsWith("i-", StringComparison.Ordinal) ? id[2..] : id;
            var shapes = new List<IconShape>();
            // The symbol's own presentation attributes seed the style that its groups and shapes
            // inherit.
            Walk(symbol, IconStyle.Default, shapes);
            // A symbol whose shapes all failed to convert is left out rather than stored blank, so
            // Names lists only drawable icons.
            if (shapes.Count == 0)
                continue;

            var (width, height) = ParseViewBox(symbol.Attribute("viewBox")?.Value);
            if (_glyphs.TryGetValue(name, out var replaced))
                replaced.Dispose();
            _glyphs[name] = new IconGlyph(width, height, shapes);
        }

        // Also thrown when symbols exist but none produced a shape.
        if (_glyphs.Count == 0)
            throw new InvalidDataException("The icon sprite contains no <symbol> elements.");
    }

    /// <summary>Gets the successfully converted icon names, without the sprite's <c>i-</c> prefix.</summary>
    public IReadOnlyCollection<string> Names => _glyphs.Keys;

    /// <summary>
    /// Attempts to get an icon by name, ignoring case.
    /// </summary>
    /// <param name="name">the icon's name, without the sprite's <c>i-</c> prefix.</param>
    /// <param name="glyph">receives the icon when the lookup succeeds; otherwise is <see langword="null"/>.</param>
    public bool TryGet(string name, [NotNullWhen(true)] out IconGlyph? glyph) => _glyphs.TryGetValue(name, out glyph);

    /// <summary>
    /// Disposes the renderable paths retained by this catalog.
    /// </summary>
    public void Dispose()
    {
        foreach (var glyph in _glyphs.Values)
            glyph.Dispose();
    }

    /// <summary>
    /// Recursion enters only g children. Any other container, such as defs or a nested symbol,
    /// reaches BuildShape, which returns null, so its contents are skipped. Each shape's own
    /// attributes are read over its group's resolved style.
    /// </summary>
    private static void Walk(XElement element, IconStyle inherited, List<IconShape> shapes)
    {
        var style = ReadStyle(element, inherited);
        foreach (var child in element.Elements())
        {
            var tag = child.Name.LocalName;
            if (tag == "g")
            {
                Walk(child, style, shapes);
                continue;
            }

            var path = BuildShape(child, tag);
            if (path is not null)
                shapes.Add(new IconShape(path, ReadStyle(child, style)));
        }
    }

    /// <summary>
    /// Returns null for unsupported tags and for sizes that are missing or not positive. Absent
    /// coordinates default to 0.
    /// </summary>
    private static GraphicsPath? BuildShape(XElement element, string tag)
    {
        switch (tag)
        {
            case "path":
                return SvgPathReader.Build((string?)element.Attribute("d"));

            case "circle":
            {
                if (Number(element, "r") is not { } radius || radius <= 0f)
                    return null;

                var path = NewPath();
                path.AddEllipse((Number(element, "cx") ?? 0f) - radius, (Number(element, "cy") ?? 0f) - radius,
                    radius * 2f, radius * 2f);
                return path;
            }

            case "ellipse":
            {
                var rx = Number(element, "rx");
                var ry = Number(element, "ry");
                if (rx is not { } radiusX || radiusX <= 0f || ry is not { } radiusY || radiusY <= 0f)
                    return null;

                var path = NewPath();
                path.AddEllipse((Number(element, "cx") ?? 0f) - radiusX, (Number(element, "cy") ?? 0f) - radiusY,
                    radiusX * 2f, radiusY * 2f);
                return path;
            }

            case "rect":
            {
                var width = Number(element, "width");
                var height = Number(element, "height");
                if (width is not { } rectWidth || rectWidth <= 0f || height is not { } rectHeight || rectHeight <= 0f)
                    return null;

                // rx wins when both corner radii are given. One radius serves both axes, so
                // corners are always circular.
                var radius = Number(element, "rx") ?? Number(element, "ry") ?? 0f;
                return RoundedRect(Number(element, "x") ?? 0f, Number(element, "y") ?? 0f, rectWidth, rectHeight, radius);
            }

            case "line":
            {
                // A line with no coordinates still yields a zero-length figure at the origin.
                var path = NewPath();
                path.AddLine(Number(element, "x1") ?? 0f, Number(element, "y1") ?? 0f,
                    Number(element, "x2") ?? 0f, Number(element, "y2") ?? 0f);
                return path;
            }

            case "polygon":
                return Polyline((string?)element.Attribute("points"), close: true);

            case "polyline":
                return Polyline((string?)element.Attribute("points"), close: false);

            default:
                return null;
        }
    }

    private static GraphicsPath? Polyline(string? points, bool close)
    {
        var numbers = ParseNumbers(points);
        // Two points (four numbers) are the minimum. Pairs are consumed overlapping and an odd
        // trailing number is ignored: "0 0 10 0 5" gives one segment from (0,0) to (10,0).
        if (numbers.Count < 4)
            return null;

        var path = NewPath();
        for (var index = 0; index + 3 < numbers.Count; index += 2)
            path.AddLine(numbers[index], numbers[index + 1], numbers[index + 2], numbers[index + 3]);
        if (close)
            path.CloseFigure();
        return path;
    }

    private static GraphicsPath RoundedRect(float x, float y, float width, float height, float radius)
    {
        var path = NewPath();
        if (radius <= 0f)
        {
            path.AddRectangle(new RectangleF(x, y, width, height));
            return path;
        }

        // Clamped to half the shorter side so opposite corners never overlap: width 10, height 4,
        // rx 5 gives radius 2 and fully rounded ends.
        var cornerRadius = Math.Min(radius, Math.Min(width, height) / 2f);
        var diameter = cornerRadius * 2f;
        // Edges and corners run clockwise from the top edge, with y growing downward. The arcs at
        // 270°, 0°, 90° and 180° join each edge end to end.
        path.AddLine(x + cornerRadius, y, x + width - cornerRadius, y);
        path.AddArc(x + width - diameter, y, diameter, diameter, 270f, 90f);
        path.AddLine(x + width, y + cornerRadius, x + width, y + height - cornerRadius);
        path.AddArc(x + width - diameter, y + height - diameter, diameter, diameter, 0f, 90f);
        path.AddLine(x + width - cornerRadius, y + height, x + cornerRadius, y + height);
        path.AddArc(x, y + height - diameter, diameter, diameter, 90f, 90f);
        path.AddLine(x, y + height - cornerRadius, x, y + cornerRadius);
        path.AddArc(x, y, diameter, diameter, 180f, 90f);
        path.CloseFigure();
        return path;
    }

    private static IconStyle ReadStyle(XElement element, IconStyle parent)
    {
        var fill = ReadPaint(element.Attribute("fill"), parent.Fill);
        var stroke = ReadPaint(element.Attribute("stroke"), parent.Stroke);
        var strokeWidth = Number(element, "stroke-width") ?? parent.StrokeWidth;
        var cap = ReadCap((string?)element.Attribute("stroke-linecap")) ?? parent.Cap;
        var join = ReadJoin((string?)element.Attribute("stroke-linejoin")) ?? parent.Join;
        return new IconStyle(fill, stroke, strokeWidth, cap, join);
    }

    /// <summary>
    /// Only whether the element paints is kept, not its colour, because masks are single-colour. A
    /// url reference therefore counts as painted.
    /// </summary>
    private static bool ReadPaint(XAttribute? attribute, bool inherited)
    {
        if (attribute is null)
            return inherited;

        // A concrete, non-empty paint is visible. A "none" direct value must override an inherited parent.
        var value = attribute.Value.Trim();
        return value.Length > 0 && !value.Equals("none", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unrecognised values return null so the inherited cap applies. SVG butt maps to Flat.
    /// </summary>
    private static LineCap? ReadCap(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "round" => LineCap.Round,
        "square" => LineCap.Square,
        "butt" => LineCap.Flat,
        _ => null
    };

    private static LineJoin? ReadJoin(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        "round" => LineJoin.Round,
        "bevel" => LineJoin.Bevel,
        "miter" => LineJoin.Miter,
        _ => null
    };

    /// <summary>
    /// Only the viewBox width and height are used; min-x and min-y are ignored. Absent, malformed
    /// or nonpositive boxes fall back to 24×24, while "0 0 16 16" gives (16, 16).
    /// </summary>
    private static (float Width, float Height) ParseViewBox(string? value)
    {
        var numbers = ParseNumbers(value);
        return numbers.Count == 4 && numbers[2] > 0f && numbers[3] > 0f
            ? (numbers[2], numbers[3])
            : (24f, 24f);
    }

    private static List<float> ParseNumbers(string? value)
    {
        var numbers = new List<float>();
        if (string.IsNullOrWhiteSpace(value))
            return numbers;

        // Tokens that fail to parse are dropped without holding their place, so one bad token
        // shifts every later coordinate pair.
        foreach (var item in value.Split([' ', ',', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (float.TryParse(item, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                numbers.Add(number);
        }
        return numbers;
    }

    /// <summary>
    /// Null when the attribute is missing or not a plain number. A value with a unit such as "2px"
    /// fails to parse and counts as absent.
    /// </summary>
    private static float? Number(XElement element, string name) =>
        element.Attribute(name) is { } attribute &&
        float.TryParse(attribute.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var value)
            ? value
            : null;

    /// <summary>
    /// Winding matches SVG's default nonzero rule. fill-rule is not read, so every shape fills as
    /// nonzero.
    /// </summary>
    private static GraphicsPath NewPath() => new(FillMode.Winding);
}
