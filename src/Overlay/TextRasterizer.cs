using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace BaseTemplate.Overlay;

/// <summary>Renders GDI+ text into an <see cref="OverlayFrame"/> as antialiased alpha blends. Masks are
/// cached by text, size and family; embedded fonts (Montserrat / JetBrains Mono) are loaded from the
/// assembly resources, with Segoe UI / Consolas as fallback.</summary>
public sealed class TextRasterizer : IDisposable
{
    /// <summary>
    /// Resource names are looked up exactly as written; if either is absent, LoadFont returns
    /// quietly and the matching fallback family is used.
    /// </summary>
    private const string MontserratResource = "Montserrat.ttf";
    private const string MonoResource = "JetBrainsMono.ttf";
    /// <summary>
    /// Masks kept at most. Text that changes every frame, such as a counter, empties the cache
    /// whenever it fills.
    /// </summary>
    private const int MaxMasks = 256;

    private readonly PrivateFontCollection _fonts = new();
    private readonly List<IntPtr> _buffers = new();
    private readonly Dictionary<(string Text, int Size, bool Mono), TextMask> _masks = new();
    private readonly FontFamily _sans;
    private readonly FontFamily _mono;
    private readonly bool _sansOwned;
    private readonly bool _monoOwned;
    private readonly object _gate = new();
    private bool _disposed;

    public TextRasterizer()
    {
        LoadFont(MontserratResource);
        LoadFont(MonoResource);
        // The owned flags record which families were created here and must be disposed. Embedded
        // families belong to _fonts.
        _sans = ResolveFamily("Montserrat", "Segoe UI", out _sansOwned);
        _mono = ResolveFamily("JetBrains Mono", "Consolas", out _monoOwned);
    }

    /// <summary>Draws <paramref name="text"/> (UTF-16) into the frame. <paramref name="argb"/> is
    /// 0xAARRGGBB; bytes with alpha 0 are treated as opaque so plain 0xRRGGBB colors work. The optional
    /// one-pixel outline keeps text legible over busy captured backgrounds.</summary>
    public void Draw(OverlayFrame frame, string text, int x, int y, int pixelSize, uint argb, bool mono = false,
                     float opacity = 1, bool centered = false, bool outline = false, uint outlineArgb = 0xFF000000)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (string.IsNullOrEmpty(text) || pixelSize <= 0 || _disposed) return;

        var mask = GetMask(text, pixelSize, mono);
        if (mask is null) return;

        // Alpha 0 is read as opaque so plain 0xRRGGBB values still draw. Fully transparent text
        // therefore has to be requested through opacity instead.
        int alpha = (int)(argb >> 24);
        if (alpha == 0) alpha = 255;
        // Opacity is clamped to 0..1 and mapped onto 0..255, e.g. 0.5 gives 127. Anything that
        // rounds to 0 draws nothing.
        int fade = (int)Math.Clamp(opacity * 255f, 0f, 255f);
        if (fade == 0) return;

        int b = (int)(argb & 0xFF), g = (int)(argb >> 8 & 0xFF), r = (int)(argb >> 16 & 0xFF);
        // Centering uses the mask width, which includes the three pad pixels added in Rasterize.
        int originX = centered ? x - mask.Width / 2 : x;

        // The outline is blitted at all eight neighbouring offsets before the main pass, so the
        // fill lands on top. An outline colour with alpha 0 skips the outline entirely.
        if (outline)
        {
            int oa = (int)(outlineArgb >> 24);
            if (oa != 0)
            {
                int ob = (int)(outlineArgb & 0xFF), og = (int)(outlineArgb >> 8 & 0xFF), orr = (int)(outlineArgb >> 16 & 0xFF);
                foreach (var (dx, dy) in OutlineOffsets)
                    Blit(frame, mask, originX, y, dx, dy, orr, og, ob, oa, fade);
            }
        }
        Blit(frame, mask, originX, y, 0, 0, r, g, b, alpha, fade);
    }

    private static readonly (int, int)[] OutlineOffsets =
        { (-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (1, -1), (-1, 1), (1, 1) };

    private static void Blit(OverlayFrame frame, TextMask mask, int originX, int y, int offsetX, int offsetY,
                             int red, int green, int blue, int alpha, int fade)
    {
        var data = frame.Bgra;
        int frameWidth = frame.Width, frameHeight = frame.Height;
        for (int row = 0; row < mask.Height; row++)
        {
            int py = y + offsetY + row;
            // The unsigned cast rejects negative rows and rows past the bottom in one comparison.
            // Text may start off-frame and is clipped per pixel.
            if ((uint)py >= (uint)frameHeight) continue;
            int maskRow = row * mask.Width;
            for (int col = 0; col < mask.Width; col++)
            {
                int cov = mask.Coverage[maskRow + col];
                if (cov == 0) continue;
                int px = originX + offsetX + col;
                if ((uint)px >= (uint)frameWidth) continue;
                // Effective source alpha is coverage × colour alpha × fade, each scaled to 0..255.
                // For example, 255 × 255 × 127 gives 127.
                int src = cov * alpha / 255;
                src = src * fade / 255;
                if (src == 0) continue;

                int idx = (py * frameWidth + px) * 4;
                int dstA = data[idx + 3];
                int inv = 255 - src;
                // This is source-over blending with straight (non-premultiplied) colour. Because
                // src is at least 1 here, outA is at least 1 and scale is never zero. Example: src
                // 128 over dstA 255 gives outA 128 + 127 = 255.
                int outA = src + dstA * inv / 255;
                int scale = 255 * outA;
                data[idx] = (byte)((blue * src * 255 + data[idx] * dstA * inv) / scale);
                data[idx + 1] = (byte)((green * src * 255 + data[idx + 1] * dstA * inv) / scale);
                data[idx + 2] = (byte)((red * src * 255 + data[idx + 2] * dstA * inv) / scale);
                data[idx + 3] = (byte)outA;
            }
        }
    }

    public void Dispose()
    {
        // Disposing under the lock keeps a concurrent GetMask from rasterizing with fonts that
        // are being freed.
        lock (_gate)
        {
            if (_disposed) return;
            _disposed = true;
            _masks.Clear();
            if (_sansOwned) _sans.Dispose();
            if (_monoOwned) _mono.Dispose();
            // The collection is disposed before its backing memory is freed, because GDI+ reads the
            // font data from these buffers until then.
            _fonts.Dispose();
            foreach (var buffer in _buffers) Marshal.FreeHGlobal(buffer);
            _buffers.Clear();
        }
    }

    private TextMask? GetMask(string text, int pixelSize, bool mono)
    {
        var key = (text, pixelSize, mono);
        lock (_gate)
        {
            // The cache key is text, size and family flag together. The same string at a different
            // size is rasterized and stored separately.
            if (_masks.TryGetValue(key, out var cached)) return cached;
            if (_disposed) return null;
            if (_masks.Count >= MaxMasks) _masks.Clear();
            var mask = Rasterize(text, pixelSize, mono);
            _masks[key] = mask;
            return mask;
        }
    }

    private TextMask Rasterize(string text, int pixelSize, bool mono)
    {
        using var font = new Font(mono ? _mono : _sans, pixelSize, FontStyle.Regular, GraphicsUnit.Pixel);

        // Measure with a scratch graphics context, then draw on a same-size bitmap.
        int width = 1;
        using (var scratch = new Bitmap(1, 1))
        using (var measureGraphics = Graphics.FromImage(scratch))
        using (var measureFormat = StringFormat.GenericTypographic)
        {
            var measured = measureGraphics.MeasureString(text, font, int.MaxValue, measureFormat);
            // The measured width is rounded up, plus two pixels: one for the left draw offset and
            // one for right-side bearing.
            width = Math.Max(1, (int)Math.Ceiling(measured.Width) + 2); // small right bearing pad
        }
        int height = Math.Max(1, font.Height);

        using var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.TextRenderingHint = TextRenderingHint.AntiAlias;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            using var brush = new SolidBrush(Color.White);
            using var format = StringFormat.GenericTypographic;
            // One-pixel left pad so italic/overhanging glyph edges are not clipped.
            graphics.DrawString(text, font, brush, 1f, 0f, format);
        }

        // The brush is white, so the premultiplied alpha byte alone equals glyph coverage. Colour
        // is applied later, in Blit.
        var coverage = new byte[width * height];
        var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly,
            PixelFormat.Format32bppPArgb);
        try
        {
            // Rows are copied a full stride at a time because Stride can exceed width × 4. Only
            // the first width pixels are read.
            var row = new byte[data.Stride];
            for (int rowIndex = 0; rowIndex < height; rowIndex++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, rowIndex * data.Stride), row, 0, row.Length);
                for (int col = 0; col < width; col++)
                    coverage[rowIndex * width + col] = row[col * 4 + 3];
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return new TextMask(width, height, coverage);
    }

    private void LoadFont(string resourceName)
    {
        using var stream = typeof(TextRasterizer).Assembly.GetManifestResourceStream(resourceName);
        if (stream is null) return; // resource missing ⇒ fallback families are used instead
        int length = checked((int)stream.Length);
        if (length <= 0) return;
        var bytes = new byte[length];
        int read = 0;
        while (read < length)
        {
            int n = stream.Read(bytes, read, length - read);
            if (n <= 0) break;
            read += n;
        }
        // The font bytes go into unmanaged memory, since AddMemoryFont takes a pointer that must
        // stay valid for as long as the collection lives.
        var buffer = Marshal.AllocHGlobal(length);
        try
        {
            Marshal.Copy(bytes, 0, buffer, length);
            _fonts.AddMemoryFont(buffer, length);
            _buffers.Add(buffer);   // GDI+ holds a reference; keep it alive for the collection lifetime
            // Clearing the local transfers ownership to _buffers, so the finally block frees the
            // memory only when AddMemoryFont failed.
            buffer = IntPtr.Zero;
        }
        catch
        {
            // Font data that fails to load simply leaves the family unresolved; ResolveFamily falls back.
        }
        finally
        {
            if (buffer != IntPtr.Zero) Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>Returns an embedded family when one loaded, otherwise a system fallback (caller disposes).</summary>
    private FontFamily ResolveFamily(string embedded, string fallback, out bool owned)
    {
        foreach (var family in _fonts.Families)
        {
            // Matching is by family name, case-insensitive, not by resource name. The first match
            // wins.
            if (string.Equals(family.Name, embedded, StringComparison.OrdinalIgnoreCase))
            {
                owned = false;
                return family;
            }
        }
        owned = true;
        return new FontFamily(fallback);
    }

    private sealed class TextMask
    {
        public TextMask(int width, int height, byte[] coverage)
        {
            Width = width;
            Height = height;
            Coverage = coverage;
        }

        public int Width { get; }
        public int Height { get; }
        /// <summary>One byte per pixel of glyph coverage (alpha channel of the premultiplied mask).</summary>
        public byte[] Coverage { get; }
    }
}
