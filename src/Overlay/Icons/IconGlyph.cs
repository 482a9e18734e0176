/*
 * Draws vector icons as white shapes, scaling each glyph from its own design size to a requested
 * pixel box. IconShape pairs a GraphicsPath with an IconStyle that says whether to fill it, stroke
 * it, or both. IconGlyph paints its shapes in list order inside a saved graphics state, so the
 * caller's transform is unchanged afterwards. The glyph owns its paths and frees them on Dispose.
 */
using System.Drawing;
using System.Drawing.Drawing2D;

namespace BaseTemplate.Overlay.Icons;

internal readonly record struct IconStyle(bool Fill, bool Stroke, float StrokeWidth,
                                          LineCap Cap, LineJoin Join)
{
    public static readonly IconStyle Default = new(true, false, 1f, LineCap.Flat, LineJoin.Miter);
}

internal sealed class IconShape
{
    public IconShape(GraphicsPath path, IconStyle style)
    {
        Path = path;
        Style = style;
    }

    public GraphicsPath Path { get; }
    public IconStyle Style { get; }
}

internal sealed class IconGlyph : IDisposable
{
    private readonly IReadOnlyList<IconShape> _shapes;

    public IconGlyph(float width, float height, IReadOnlyList<IconShape> shapes)
    {
        Width = width;
        Height = height;
        _shapes = shapes;
    }

    public float Width { get; }
    public float Height { get; }

    public void Paint(Graphics graphics, float pixelWidth, float pixelHeight)
    {
        // Returning here, before Save, keeps the division below from ever seeing a zero or
        // negative design size.
        if (Width <= 0 || Height <= 0 || pixelWidth <= 0 || pixelHeight <= 0) return;
        var state = graphics.Save();
        try
        {
            // A 24 by 24 glyph painted into 48 by 36 pixels scales by 2 across and 1.5 down, so
            // aspect ratio is not preserved.
            graphics.ScaleTransform(pixelWidth / Width, pixelHeight / Height);
            using var white = new SolidBrush(Color.White);
            foreach (var shape in _shapes)
            {
                // The fill comes before the stroke, so a shape with both has its outline drawn on
                // top.
                if (shape.Style.Fill) graphics.FillPath(white, shape.Path);
                if (shape.Style.Stroke && shape.Style.StrokeWidth > 0)
                {
                    using var pen = new Pen(Color.White, shape.Style.StrokeWidth)
                    {
                        StartCap = shape.Style.Cap,
                        EndCap = shape.Style.Cap,
                        LineJoin = shape.Style.Join,
                    };
                    graphics.DrawPath(pen, shape.Path);
                }
            }
        }
        finally
        {
            // This sits in finally so the scale is undone even if a draw call throws.
            graphics.Restore(state);
        }
    }

    public void Dispose()
    {
        // Paths must not be used after this.
        foreach (var shape in _shapes) shape.Path.Dispose();
    }
}
