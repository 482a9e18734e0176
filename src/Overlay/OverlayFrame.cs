namespace BaseTemplate.Overlay;

/// <summary>A CPU raster frame for the overlay: BGRA bytes, rows top-down without padding, straight
/// alpha. Shapes blend source-over; text is drawn by a <see cref="TextRasterizer"/> made on first use.</summary>
public sealed class OverlayFrame : IOverlayCanvas, IDisposable
{
    private TextRasterizer? _text;

    public OverlayFrame(int width, int height)
    {
        Width = width;
        Height = height;
        Bgra = new byte[width * height * 4];
    }

    public int Width { get; }
    public int Height { get; }
    public byte[] Bgra { get; }

    public void Clear() => Array.Clear(Bgra, 0, Bgra.Length);

    public void FillRect(int x, int y, int w, int h, uint argb)
    {
        int src = (int)(argb >> 24);
        if (src == 0) return;
        int red = (int)(argb >> 16 & 0xFF), green = (int)(argb >> 8 & 0xFF), blue = (int)(argb & 0xFF);
        // The rectangle is clipped to the frame; nothing outside it is touched.
        int left = Math.Max(0, x), top = Math.Max(0, y);
        int right = Math.Min(Width, x + w), bottom = Math.Min(Height, y + h);
        int inv = 255 - src;
        for (int py = top; py < bottom; py++)
        {
            for (int px = left; px < right; px++)
            {
                // Source-over with straight colour, as TextRasterizer blends glyph coverage.
                int idx = (py * Width + px) * 4;
                int dstA = Bgra[idx + 3];
                int outA = src + dstA * inv / 255;
                int scale = 255 * outA;
                Bgra[idx] = (byte)((blue * src * 255 + Bgra[idx] * dstA * inv) / scale);
                Bgra[idx + 1] = (byte)((green * src * 255 + Bgra[idx + 1] * dstA * inv) / scale);
                Bgra[idx + 2] = (byte)((red * src * 255 + Bgra[idx + 2] * dstA * inv) / scale);
                Bgra[idx + 3] = (byte)outA;
            }
        }
    }

    public void StrokeRect(int x, int y, int w, int h, uint argb, int thickness = 1)
    {
        if (w <= 0 || h <= 0 || thickness <= 0) return;
        // A border as thick as half the box covers all of it.
        if (thickness * 2 >= w || thickness * 2 >= h)
        {
            FillRect(x, y, w, h, argb);
            return;
        }
        // Top and bottom span the full width; the sides fill only the rows between them, so every
        // pixel is blended once.
        FillRect(x, y, w, thickness, argb);
        FillRect(x, y + h - thickness, w, thickness, argb);
        FillRect(x, y + thickness, thickness, h - thickness * 2, argb);
        FillRect(x + w - thickness, y + thickness, thickness, h - thickness * 2, argb);
    }

    public void Text(string text, float x, float y, float size, uint argb,
        TextAlign align = TextAlign.Left, bool outline = false, uint outlineArgb = 0xFF000000)
    {
        _text ??= new TextRasterizer();
        _text.Draw(this, text, (int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(size), argb,
            centered: align == TextAlign.Center, outline: outline, outlineArgb: outlineArgb);
    }

    public void Dispose() => _text?.Dispose();
}
