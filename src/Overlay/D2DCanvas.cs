/*
 * Draws overlay shapes, text and icons onto a Direct2D device context that the caller passes in,
 * and turns each 0xAARRGGBB colour into a cached solid brush. The constructor creates a shared
 * DirectWrite factory. It then tries to register an embedded font from a temp file, and falls back
 * to the system Segoe UI family. Text formats, brushes and rasterized icon bitmaps stay in
 * dictionaries for the canvas lifetime, so repeated sizes, alignments and colours reuse them. The
 * drawing methods return quietly on non-positive sizes or unavailable resources instead of
 * throwing. Dispose releases every cached object but not the context.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Numerics;
using System.Reflection;
using BaseTemplate.Core;
using BaseTemplate.Overlay.Icons;
using SharpGen.Runtime;
using Vortice;
using Vortice.Direct2D1;
using Vortice.DCommon;
using Vortice.DirectWrite;
using Vortice.DXGI;
using Vortice.Mathematics;
using AlphaMode = Vortice.DCommon.AlphaMode;
using Color = System.Drawing.Color;
using FontStyle = Vortice.DirectWrite.FontStyle;
using InterpolationMode = Vortice.Direct2D1.InterpolationMode;
using PixelFormat = Vortice.DCommon.PixelFormat;
using Rectangle = System.Drawing.Rectangle;

namespace BaseTemplate.Overlay;

/// <summary>
/// <see cref="IOverlayCanvas"/> на ID2D1DeviceContext. Один холст — один
/// кадр; ресурсы (text format, brush-кэш) можно держать между кадрами.
/// Цвет во всех методах — 0xAARRGGBB.
/// </summary>
internal sealed class D2DCanvas : IOverlayCanvas
{
    public int Width => _width;
    public int Height => _height;

    // 8 направлений одинаковы для всех меток — вынесены из горячего пути.
    private static readonly (int X, int Y)[] OutlineOffsets =
    {
        (-1, 0), (1, 0), (0, -1), (0, 1), (-1, -1), (1, -1), (-1, 1), (1, 1)
    };

    /// <summary>
    /// The caller supplies this context. Every brush and bitmap below is created on it, and Dispose
    /// does not release it.
    /// </summary>
    private readonly ID2D1DeviceContext _dc;
    private readonly IDWriteFactory _writeFactory;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Keyed by the raw ARGB value. Entries are added on first use and released only in Dispose, so
    /// each distinct colour costs one brush for the canvas lifetime.
    /// </summary>
    private readonly Dictionary<uint, ID2D1SolidColorBrush> _brushes = new();
    /// <summary>Кэш TextFormat по пиксельному размеру и выравниванию.</summary>
    private readonly Dictionary<(int PxSize, TextAlign Align), IDWriteTextFormat> _formats = new();
    /// <summary>
    /// The colour is baked in when the SVG is rasterized, so each distinct colour of the same icon
    /// and size gets its own bitmap.
    /// </summary>
    private readonly Dictionary<(string Name, int Size, uint Argb), ID2D1Bitmap> _icons = new();
    /// <summary>
    /// Created on the first icon request and reused afterwards.
    /// </summary>
    private IconRasterizer? _rasterizer;
    /// <summary>
    /// Set only during construction. The text format cache key leaves out the family, so formats
    /// built earlier would not follow a later change.
    /// </summary>
    private string _fontFamily = "Segoe UI";
    private IDWriteFactory5? _factory5;
    private IDWriteFontCollection? _fontCollection;
    /// <summary>
    /// One flag covers both success and failure, so only the first text-format outcome is ever
    /// logged.
    /// </summary>
    private bool _textFormatLogged;
    private bool _iconErrorLogged;

    public D2DCanvas(ID2D1DeviceContext dc, int width, int height)
    {
        _dc = dc;
        _width = width;
        _height = height;
        try
        {
            // If this fails, _writeFactory is null. Font loading and Text return early, and shapes
            // still draw.
            _writeFactory = DWrite.DWriteCreateFactory<IDWriteFactory>(FactoryType.Shared);
        }
        catch (Exception ex)
        {
            // Factory недоступен — текст не рисуется.
            _writeFactory = null!;
            Log.Warn($"overlay: d2d text: DWrite factory failed ({ex.GetType().Name}: {ex.Message})");
        }

        // Runs after the factory attempt because font registration needs _writeFactory.
        TryLoadFont();
    }

    /// <summary>Встроенный JetBrains Mono; при ошибке — Segoe UI.</summary>
    private void TryLoadFont()
    {
        // Without a factory there is nothing to register the font with, and the family stays Segoe
        // UI.
        if (_writeFactory == null)
        {
            return;
        }

        try
        {
            // Building font sets and collections from files needs IDWriteFactory5. If the factory
            // lacks it, the exception goes to the catch below and the fallback is used.
            _factory5 = _writeFactory.QueryInterface<IDWriteFactory5>();
            string path = ExtractFont("JetBrainsMono.ttf") ?? throw new InvalidOperationException("embedded font not found");
            // The file reference, builder and set only serve to produce the collection. Each is
            // released in its own finally once the next step is done, even if that step throws.
            IDWriteFontFile file = _factory5.CreateFontFileReference(path);
            try
            {
                IDWriteFontSetBuilder1 builder = _factory5.CreateFontSetBuilder();
                try
                {
                    builder.AddFontFile(file);
                    IDWriteFontSet set = builder.CreateFontSet();
                    try
                    {
                        _fontCollection = _factory5.CreateFontCollectionFromFontSet(set);
                    }
                    finally
                    {
                        set.Dispose();
                    }
                }
                finally
                {
                    builder.Dispose();
                }
            }
            finally
            {
                file.Dispose();
            }

            // The family name has to match the name stored in the font file, because
            // CreateTextFormat looks it up in _fontCollection.
            _fontFamily = "JetBrains Mono";
            Log.Info("overlay: d2d font=jetbrains");
        }
        catch (Exception ex)
        {
            // Any collection built before the failure is released and the family is reset, so text
            // falls back to the system font.
            _fontCollection?.Dispose();
            _fontCollection = null;
            _fontFamily = "Segoe UI";
            Log.Warn($"overlay: d2d font=fallback ({ex.GetType().Name}: {ex.Message})");
        }
    }

    /// <summary>Вытаскивает шрифт из ресурса в temp — DWrite читает файлом.</summary>
    private static string? ExtractFont(string resource)
    {
        try
        {
            using Stream? stream = typeof(D2DCanvas).Assembly.GetManifestResourceStream(resource);
            // A missing resource yields null, which TryLoadFont turns into an exception and then
            // the font fallback.
            if (stream == null)
            {
                return null;
            }

            string dir = Path.Combine(Path.GetTempPath(), "BaseTemplateOverlayFonts");
            Directory.CreateDirectory(dir);
            // File.Create overwrites a copy left by an earlier run, so the temp file matches the
            // embedded bytes.
            string path = Path.Combine(dir, resource);
            using FileStream file = File.Create(path);
            stream.CopyTo(file);
            return path;
        }
        catch
        {
            // Any IO failure returns null rather than throwing, so the caller takes the same
            // fallback as for a missing resource.
            return null;
        }
    }

    /// <summary>
    /// Issues no drawing call, so whatever the device context already holds stays underneath the
    /// new shapes.
    /// </summary>
    public void Clear()
    {
    }

    public void FillRect(int x, int y, int w, int h, uint argb)
    {
        // Zero or negative sizes draw nothing instead of producing an inverted rectangle.
        if (w <= 0 || h <= 0)
        {
            return;
        }

        ID2D1SolidColorBrush? brush = GetBrush(argb);
        if (brush == null)
        {
            return;
        }

        // Direct2D rectangles take right and bottom edges rather than a size, so x+w and y+h are
        // computed here.
        _dc.FillRectangle(new RawRectF(x, y, x + w, y + h), brush);
    }

    public void StrokeRect(int x, int y, int w, int h, uint argb, int thickness = 1)
    {
        if (w <= 0 || h <= 0 || thickness <= 0)
        {
            return;
        }

        ID2D1SolidColorBrush? brush = GetBrush(argb);
        if (brush == null)
        {
            return;
        }

        // Direct2D centres a stroke on the rectangle edge, so the rectangle is inset by half the
        // thickness to keep the stroke inside the w×h box. For x=10, w=20 and thickness=4, the
        // path runs from 12 to 28 and the painted stroke covers 10 to 30.
        float half = thickness / 2f;
        _dc.DrawRectangle(new RawRectF(x + half, y + half, x + w - half, y + h - half), brush, thickness);
    }

    public void Line(float x1, float y1, float x2, float y2, uint argb, float thickness = 1f)
    {
        if (thickness <= 0f)
        {
            return;
        }

        ID2D1SolidColorBrush? brush = GetBrush(argb);
        if (brush == null)
        {
            return;
        }

        _dc.DrawLine(new Vector2(x1, y1), new Vector2(x2, y2), brush, thickness);
    }

    public void FillEllipse(float cx, float cy, float rx, float ry, uint argb)
    {
        if (rx <= 0f || ry <= 0f)
        {
            return;
        }

        ID2D1SolidColorBrush? brush = GetBrush(argb);
        if (brush == null)
        {
            return;
        }

        _dc.FillEllipse(new Ellipse(new Vector2(cx, cy), rx, ry), brush);
    }

    public void StrokeEllipse(float cx, float cy, float rx, float ry, uint argb, float thickness = 1f)
    {
        if (rx <= 0f || ry <= 0f || thickness <= 0f)
        {
            return;
        }

        ID2D1SolidColorBrush? brush = GetBrush(argb);
        if (brush == null)
        {
            return;
        }

        _dc.DrawEllipse(new Ellipse(new Vector2(cx, cy), rx, ry), brush, thickness);
    }

    public void Icon(string name, float x, float y, int size, uint argb, TextAlign align = TextAlign.Left)
    {
        // Null or empty names and non-positive sizes return before any cache lookup or
        // rasterization.
        if (string.IsNullOrEmpty(name) || size <= 0)
        {
            return;
        }

        ID2D1Bitmap? bitmap = GetIconBitmap(name, size, argb);
        if (bitmap == null)
        {
            return;
        }

        // The anchor x shifts left according to the alignment, as for text, while y is always the
        // top edge. For x=100 and size 24, Center draws from 88 to 112 and Right from 76 to 100.
        float px = align switch
        {
            TextAlign.Center => x - (size / 2f),
            TextAlign.Right => x - size,
            _ => x,
        };
        _dc.DrawBitmap(bitmap, new RawRectF(px, y, px + size, y + size), 1f, InterpolationMode.Linear, null, null);
    }

    public void Text(string text, float x, float y, float size, uint argb,
        TextAlign align = TextAlign.Left, bool outline = false, uint outlineArgb = 0xFF000000)
    {
        // A failed factory in the constructor disables all text here, while shapes and icons still
        // draw.
        if (_writeFactory == null || string.IsNullOrEmpty(text))
        {
            return;
        }

        ID2D1SolidColorBrush? brush = GetBrush(argb);
        if (brush == null)
        {
            return;
        }

        // Sizes are rounded to whole pixels with a floor of 6. So 13.6 and 14.2 share the cached
        // 14 px format, and a size of 3 draws at 6 px.
        int px = Math.Max(6, (int)MathF.Round(size));
        if (!_formats.TryGetValue((px, align), out IDWriteTextFormat? format))
        {
            try
            {
                // When _fontCollection is null, DirectWrite resolves the family from the system
                // font collection, which is how the Segoe UI fallback is found.
                format = _writeFactory.CreateTextFormat(_fontFamily, _fontCollection, FontWeight.Normal, FontStyle.Normal, FontStretch.Normal, px, "en-us");
                format.TextAlignment = align switch
                {
                    TextAlign.Center => TextAlignment.Center,
                    TextAlign.Right => TextAlignment.Trailing,
                    _ => TextAlignment.Leading,
                };

                // Текст прижат к верху прямоугольника.
                format.ParagraphAlignment = ParagraphAlignment.Near;
                // Each label stays on one line. Text longer than its box runs past the edge
                // instead of breaking onto a new line.
                format.WordWrapping = WordWrapping.NoWrap;
                // Only formats that were created successfully are cached, so after a failure the
                // next call tries again without logging a second time.
                _formats[(px, align)] = format;
                if (!_textFormatLogged)
                {
                    _textFormatLogged = true;
                    Log.Info("overlay: d2d text format ok");
                }
            }
            catch (Exception ex)
            {
                // Шрифт/формат недоступны — текст пропускается, остальное рисуется.
                if (!_textFormatLogged)
                {
                    _textFormatLogged = true;
                    Log.Warn($"overlay: d2d text format failed ({ex.GetType().Name}: {ex.Message})");
                }

                // Only this string is skipped; shapes and later text calls still draw.
                return;
            }
        }

        // Left-aligned text gets a box that ends 8 px short of the canvas's right edge but is
        // never narrower than 240. On a 1920 px canvas, x=100 gives 1812 and x=1800 gives 240.
        // Centered and right-aligned text use a fixed 240 px box that the next switch places
        // around the anchor.
        float width = align == TextAlign.Left ? Math.Max(240f, _width - Math.Max(0f, x) - 8f) : 240f;
        float left = align switch
        {
            TextAlign.Center => x - (width / 2f),
            TextAlign.Right => x - width,
            _ => x,
        };
        // The box is 2.4 times the pixel size tall, for example 33.6 px for 14 px text. With near
        // paragraph alignment, the first line sits at y.
        RawRectF rect = new(left, y, left + width, y + (px * 2.4f));

        // The outline is skipped when its alpha byte is zero, which saves eight invisible draw
        // calls.
        if (outline && ((outlineArgb >> 24) & 0xFF) != 0)
        {
            ID2D1SolidColorBrush? outlineBrush = GetBrush(outlineArgb);
            if (outlineBrush != null)
            {
                foreach ((int dx, int dy) in OutlineOffsets)
                {
                    _dc.DrawText(text, format, new RawRectF(rect.Left + dx, rect.Top + dy, rect.Right + dx, rect.Bottom + dy), outlineBrush);
                }
            }
        }

        // The main pass comes last so it covers the eight outline copies.
        _dc.DrawText(text, format, rect, brush);
    }

    public void Dispose()
    {
        // Text formats are released before the font collection and factories that produced them.
        // Brushes and bitmaps came from _dc, which stays with the caller.
        foreach (IDWriteTextFormat format in _formats.Values)
        {
            format.Dispose();
        }

        _formats.Clear();
        _fontCollection?.Dispose();
        _fontCollection = null;
        _factory5?.Dispose();
        _factory5 = null;
        _writeFactory?.Dispose();

        foreach (ID2D1SolidColorBrush brush in _brushes.Values)
        {
            brush.Dispose();
        }

        _brushes.Clear();

        foreach (ID2D1Bitmap bitmap in _icons.Values)
        {
            bitmap.Dispose();
        }

        _icons.Clear();
        _rasterizer?.Dispose();
        _rasterizer = null;
    }

    /// <summary>SVG иконка → ID2D1Bitmap через IconRasterizer. Кэш по (name,size,argb).</summary>
    private ID2D1Bitmap? GetIconBitmap(string name, int size, uint argb)
    {
        // The key holds name, size and colour together, so only an exact match is reused and any
        // other combination is rasterized anew.
        if (_icons.TryGetValue((name, size, argb), out ID2D1Bitmap? cached))
        {
            return cached;
        }

        try
        {
            // The rasterizer is created on first use. If FromAssembly throws, the field stays null
            // and the next icon call tries again.
            _rasterizer ??= IconRasterizer.FromAssembly("icons.svg");
            using Bitmap bitmap = _rasterizer.RenderBitmap(name, size, Color.FromArgb((int)argb));
            // Locking as 32bppPArgb hands over premultiplied B,G,R,A bytes, matching premultiplied
            // B8G8R8A8. The stride is passed through so row padding is honoured.
            BitmapData data = bitmap.LockBits(
                new Rectangle(0, 0, size, size),
                ImageLockMode.ReadOnly,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                // CreateBitmap copies the locked pixels into a Direct2D bitmap while the lock is
                // held. The GDI+ bitmap is then released by its using.
                ID2D1Bitmap d2dBitmap = _dc.CreateBitmap(
                    new SizeI(size, size),
                    data.Scan0,
                    (uint)data.Stride,
                    new BitmapProperties1(
                        new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
                        96f,
                        96f,
                        BitmapOptions.None));
                // Only bitmaps that were created successfully are cached, so a failing icon is
                // retried on every call.
                _icons[(name, size, argb)] = d2dBitmap;
                return d2dBitmap;
            }
            finally
            {
                // Unlocking in finally pairs every LockBits with UnlockBits, even when
                // CreateBitmap throws.
                bitmap.UnlockBits(data);
            }
        }
        catch (Exception ex)
        {
            // Only the first icon failure is logged, so an icon that fails every frame does not
            // flood the log.
            if (!_iconErrorLogged)
            {
                _iconErrorLogged = true;
                Log.Warn($"overlay: d2d icon failed ({ex.GetType().Name}: {ex.Message})");
            }

            return null;
        }
    }

    private ID2D1SolidColorBrush? GetBrush(uint argb)
    {
        if (_brushes.TryGetValue(argb, out ID2D1SolidColorBrush? brush))
        {
            return brush;
        }

        // Each byte is scaled to 0..1. For 0x80FF0000 this gives a≈0.502, r=1, g=0 and b=0, a
        // half-transparent red.
        float a = ((argb >> 24) & 0xFF) / 255f;
        float r = ((argb >> 16) & 0xFF) / 255f;
        float g = ((argb >> 8) & 0xFF) / 255f;
        float b = (argb & 0xFF) / 255f;
        brush = _dc.CreateSolidColorBrush(new Color4(r, g, b, a));
        _brushes[argb] = brush;
        return brush;
    }
}
