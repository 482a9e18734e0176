using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace BaseTemplate.Overlay.Icons;

/// <summary>
/// Loads a consolidated SVG icon sprite and renders its shapes as antialiased single-colour masks.
/// </summary>
/// <remarks>
/// Icon names match the sprite's <c>&lt;symbol id=...&gt;</c> values without their <c>i-</c> prefix.
/// Unsupported SVG presentation attributes (CSS, gradients, masks, filters, text, images, visibility and
/// transforms) are ignored by the catalog. Masks are cached lazily per icon and size.
/// </remarks>
public sealed class IconRasterizer : IDisposable
{
    private const string DefaultResourceName = "icons.svg";

    /// <summary>
    /// Keyed by the name as passed, compared case-sensitively, so "Star" and "star" rasterize
    /// separately even though catalog lookup ignores case. Entries are never removed; every
    /// distinct name and size stays cached for the rasterizer's lifetime.
    /// </summary>
    private readonly Dictionary<(string Name, int Size), byte[]> _masks = new();
    private readonly IconCatalog _catalog;
    private readonly object _gate = new();

    /// <summary>Loads an SVG sprite from the file system.</summary>
    /// <param name="path">the SVG path; see the type remarks for the accepted sprite shape.</param>
    /// <exception cref="ArgumentException"><paramref name="path"/> is null, empty or whitespace.</exception>
    /// <exception cref="FileNotFoundException">The file does not exist.</exception>
    /// <exception cref="InvalidDataException">The file defines no icons.</exception>
    public IconRasterizer(string path) : this(LoadCatalog(path))
    {
    }

    /// <summary>
    /// The rasterizer takes ownership of the catalog and disposes it.
    /// </summary>
    private IconRasterizer(IconCatalog catalog) => _catalog = catalog;

    private static IconCatalog LoadCatalog(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The stream can close on return because the catalog finishes parsing in its constructor.
        using var stream = File.OpenRead(path);
        return new IconCatalog(stream);
    }

    /// <summary>
    /// Loads the sprite embedded in this assembly.
    /// </summary>
    /// <param name="resourceName">the manifest resource name, normally the embedded <c>icons.svg</c> document.</param>
    /// <exception cref="InvalidOperationException">The resource is absent.</exception>
    /// <exception cref="InvalidDataException">The resource defines no icons.</exception>
    public static IconRasterizer FromAssembly(string resourceName = DefaultResourceName)
    {
        using var stream = typeof(IconRasterizer).Assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Embedded icon sprite '{resourceName}' was not found.");
        return new IconRasterizer(new IconCatalog(stream));
    }

    /// <summary>Gets the successfully converted icon names, without the sprite's <c>i-</c> prefix.</summary>
    public IReadOnlyCollection<string> Names => _catalog.Names;

    /// <summary>
    /// Checks whether an icon with the given name is available.
    /// </summary>
    /// <param name="name">the icon's name, without the sprite's <c>i-</c> prefix.</param>
    public bool Contains(string name) => _catalog.TryGet(name, out _);

    /// <summary>
    /// Draws an icon as a tinted alpha mask into a caller-owned BGRA buffer.
    /// </summary>
    /// <param name="bgra">a writable <c>width × height</c> pixel buffer, four bytes per pixel.</param>
    /// <param name="width">the buffer width in pixels; nonpositive values cause the method to return.</param>
    /// <param name="height">the buffer height in pixels; nonpositive values cause the method to return.</param>
    /// <param name="name">the icon's name, without the sprite's <c>i-</c> prefix.</param>
    /// <param name="x">the destination's left coordinate; clipped per pixel when outside the buffer.</param>
    /// <param name="y">the destination's top coordinate; clipped per pixel when outside the buffer.</param>
    /// <param name="size">the square raster size. Values ≤0 are ignored.</param>
    /// <param name="argb">an ARGB tint. A zero alpha component is treated as 255 alpha.</param>
    /// <param name="opacity">an additional alpha multiplier. Values are clamped; zero returns without modifying the buffer.</param>
    /// <exception cref="ArgumentNullException"><paramref name="bgra"/> is null.</exception>
    /// <exception cref="ArgumentException"><paramref name="bgra"/> is smaller than <c>width × height × 4</c>.</exception>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
    public void Draw(byte[] bgra, int width, int height, string name, int x, int y, int size, uint argb, float opacity = 1f)
    {
        ArgumentNullException.ThrowIfNull(bgra);
        // Dimensions are checked before the buffer length, so a zero-sized call returns without
        // validating the buffer.
        if (width <= 0 || height <= 0 || size <= 0)
            return;
        if (bgra.Length < width * height * 4)
            throw new ArgumentException("The BGRA buffer is smaller than width × height × 4.", nameof(bgra));

        // Unknown names draw nothing rather than throwing.
        var mask = GetMask(name, size);
        if (mask is null)
            return;

        var tintAlpha = (int)(argb >> 24 & 0xff);
        // Zero alpha means opaque, so a plain 0xRRGGBB value tints at full strength. A fully
        // transparent tint cannot be requested.
        if (tintAlpha == 0)
            tintAlpha = 0xff;
        var requestedOpacity = Math.Clamp(opacity, 0f, 1f);
        // The cast truncates: opacity 0.5 gives 127.
        var paintAlpha = (int)Math.Clamp(requestedOpacity * 0xff, 0, 0xff);
        if (paintAlpha == 0)
            return;
        var blue = (int)(argb & 0xff);
        var green = (int)(argb >> 8 & 0xff);
        var red = (int)(argb >> 16 & 0xff);
        for (var row = 0; row < size; row++)
        {
            var destinationY = y + row;
            if (destinationY < 0 || destinationY >= height)
                continue;

            var maskRow = row * size;
            for (var column = 0; column < size; column++)
            {
                var maskAlpha = mask[maskRow + column];
                if (maskAlpha == 0)
                    continue;

                var destinationX = x + column;
                if (destinationX < 0 || destinationX >= width)
                    continue;

                // Straight-alpha source-over compositing.
                var glyphAlpha = maskAlpha * tintAlpha / 255 * paintAlpha / 255;
                // Skipping zero keeps finalAlpha at least 1, so the divisions below never divide
                // by zero.
                if (glyphAlpha == 0)
                    continue;

                var offset = (destinationY * width + destinationX) * 4;
                var destinationAlpha = bgra[offset + 3];
                var inverseAlpha = 255 - glyphAlpha;
                // A glyph at 128 over an opaque pixel gives 128 + 255 * 127 / 255 = 255. Over an
                // empty pixel it gives 128, and the colour then equals the tint.
                var finalAlpha = glyphAlpha + destinationAlpha * inverseAlpha / 255;
                var denominator = 255 * finalAlpha;
                // Tint and existing colour are mixed by their alpha weights. Dividing by 255 ×
                // finalAlpha returns straight, non-premultiplied channels.
                bgra[offset] = (byte)((blue * glyphAlpha * 255 + bgra[offset] * destinationAlpha * inverseAlpha) / denominator);
                bgra[offset + 1] = (byte)((green * glyphAlpha * 255 + bgra[offset + 1] * destinationAlpha * inverseAlpha) / denominator);
                bgra[offset + 2] = (byte)((red * glyphAlpha * 255 + bgra[offset + 2] * destinationAlpha * inverseAlpha) / denominator);
                bgra[offset + 3] = (byte)finalAlpha;
            }
        }
    }

    /// <summary>
    /// Draws an icon as a tinted alpha mask into a caller-owned BGRA buffer.
    /// </summary>
    /// <param name="color">the tint colour; its alpha component is treated as 255 when zero.</param>
    /// <inheritdoc cref="Draw(byte[], int, int, string, int, int, int, uint, float)"/>
    public void Draw(byte[] bgra, int width, int height, string name, int x, int y, int size, Color color, float opacity = 1f) =>
        Draw(bgra, width, height, name, x, y, size, unchecked((uint)color.ToArgb()), opacity);

    /// <summary>
    /// Renders an icon as a tinted bitmap.
    /// </summary>
    /// <param name="name">the icon's name, without the sprite's <c>i-</c> prefix.</param>
    /// <param name="size">the square bitmap dimension in pixels; must be positive.</param>
    /// <param name="color">the tint colour; its alpha component is treated as 255 when zero.</param>
    /// <exception cref="ArgumentNullException"><paramref name="name"/> is null.</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="size"/> is zero or negative.</exception>
    public Bitmap RenderBitmap(string name, int size, Color color)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(size);

        // The caller owns and disposes the returned bitmap. An unknown name returns it unpainted
        // instead of throwing.
        var bitmap = new Bitmap(size, size, PixelFormat.Format32bppArgb);
        var mask = GetMask(name, size);
        if (mask is null)
            return bitmap;

        var bgra = new byte[size * size * 4];
        var tintAlpha = color.A == 0 ? 0xff : color.A;
        for (var index = 0; index < mask.Length; index++)
        {
            var alpha = mask[index] * tintAlpha / 255;
            var offset = index * 4;
            // Channels are stored premultiplied: red 200 at alpha 128 becomes 200 * 128 / 255 =
            // 100.
            bgra[offset] = (byte)(color.B * alpha / 255);
            bgra[offset + 1] = (byte)(color.G * alpha / 255);
            bgra[offset + 2] = (byte)(color.R * alpha / 255);
            bgra[offset + 3] = (byte)alpha;
        }

        // Locking as premultiplied ARGB makes GDI+ convert these bytes back to the bitmap's
        // straight format on unlock.
        var data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.WriteOnly, PixelFormat.Format32bppPArgb);
        try
        {
            for (var row = 0; row < size; row++)
                Marshal.Copy(bgra, row * size * 4, IntPtr.Add(data.Scan0, row * data.Stride), size * 4);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return bitmap;
    }

    /// <summary>Releases the parsed path data.</summary>
    public void Dispose() => _catalog.Dispose();

    private byte[]? GetMask(string name, int size)
    {
        // The lock also covers rasterization. Concurrent requests for one key therefore rasterize
        // once, and GDI+ drawing is serialized.
        lock (_gate)
        {
            if (_masks.TryGetValue((name, size), out var cached))
                return cached;
            if (!_catalog.TryGet(name, out var glyph))
                return null;

            var mask = Rasterize(glyph, size);
            _masks[(name, size)] = mask;
            return mask;
        }
    }

    private static byte[] Rasterize(IconGlyph glyph, int size)
    {
        // Only the alpha channel is read back; colour comes later from the tint.
        using var bitmap = new Bitmap(size, size, PixelFormat.Format32bppPArgb);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.Transparent);
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            glyph.Paint(graphics, size, size);
        }

        var mask = new byte[size * size];
        var data = bitmap.LockBits(new Rectangle(0, 0, size, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
        try
        {
            // One stride-sized buffer is reused for every row. In GDI+'s BGRA memory order, byte 3
            // of each pixel is alpha.
            var row = new byte[data.Stride];
            for (var y = 0; y < size; y++)
            {
                Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                for (var x = 0; x < size; x++)
                    mask[y * size + x] = row[x * 4 + 3];
            }
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
        return mask;
    }
}
