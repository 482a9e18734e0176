/*
 * Shows BGRA frames in a topmost, click-through window that covers the primary screen, pushing the
 * pixels through UpdateLayeredWindow. Start creates and shows the window once. Each TryPresent
 * makes sure the surface matches the frame size, premultiplies the frame into a managed scratch
 * buffer, copies it into the DIB's pixel memory and hands the memory DC to UpdateLayeredWindow at
 * the window's current position. The surface is the memory DC, the DIB selected into it, the
 * scratch buffer and the cached size; EnsureSurface builds it and ReleaseSurface tears it down as
 * one unit. Failures are stored as a lock-guarded message instead of being thrown.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BaseTemplate.Overlay;

/// <summary>
/// A borderless, topmost, click-through window that draws frames through
/// <c>UpdateLayeredWindow</c>, so per-pixel alpha composites directly onto the desktop.
/// </summary>
public sealed class WindowOverlaySink : IOverlaySink
{
    /// <summary>
    /// Guards only _lastError, so LastError can be read from another thread; the surface fields and
    /// the window are not under this lock.
    /// </summary>
    private readonly object _gate = new();
    private string _lastError = string.Empty;
    private OverlayWindow? _window;
    private nint _memoryDc;
    private nint _dib;
    /// <summary>
    /// Bitmap that SelectObject displaced from the fresh memory DC; it is selected back before the
    /// DIB is deleted.
    /// </summary>
    private nint _oldBitmap;
    /// <summary>
    /// Pixel memory owned by _dib; it is invalid once the DIB is deleted, so ReleaseSurface zeroes
    /// it with the handle.
    /// </summary>
    private nint _dibBits;
    /// <summary>
    /// Holds the premultiplied copy of the frame at width*height*4 bytes; a 1920x1080 frame needs
    /// 8,294,400 bytes.
    /// </summary>
    private byte[]? _scratch;
    private int _dibWidth;
    private int _dibHeight;
    private bool _disposed;

    public string Name => "Window";
    public bool IsAvailable => true;

    public string LastError
    {
        get
        {
            lock (_gate)
                return _lastError;
        }
    }

    /// <summary>
    /// Reports the window's client size, not the frame size, and is 0 before Start or after
    /// Dispose.
    /// </summary>
    public int Width => _window?.ClientSize.Width ?? 0;
    public int Height => _window?.ClientSize.Height ?? 0;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // A repeated Start is a no-op, so at most one window exists.
        if (_window is not null)
            return;

        var window = new OverlayWindow
        {
            Bounds = Screen.PrimaryScreen!.Bounds,
        };
        // Show without activation is enforced by the overridden ShowWithoutActivation
        // and the WS_EX_NOACTIVATE style; calling Show keeps the HWND created early.
        window.Show();
        _window = window;
    }

    public void SetVisible(bool visible)
    {
        if (_window is null || _window.IsDisposed)
            return;
        _window.Visible = visible;
    }

    public bool TryPresent(OverlayFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // After Dispose this returns false rather than throwing, unlike Start.
        if (_disposed)
            return false;
        var window = _window;
        if (window is null || window.IsDisposed || !window.IsHandleCreated)
            return false;

        // Re-check on every frame: the frame size can change, so the DIB is rebuilt
        // whenever it does and the window position is read anew.
        if (!EnsureSurface(frame.Width, frame.Height))
            return false;

        // Premultiply writes into _scratch, which EnsureSurface has just sized to this frame.
        Premultiply(frame);
        var scratch = _scratch;
        if (scratch is null)
            return false;
        // The DIB stays selected into _memoryDc, so these bytes are what UpdateLayeredWindow reads
        // as its source.
        Marshal.Copy(scratch, 0, _dibBits, scratch.Length);

        var screen = GetDC(nint.Zero);
        if (screen == nint.Zero)
        {
            SetError("GetDC(screen) failed");
            return false;
        }

        try
        {
            // The window's current top-left is passed back as the destination, so the window keeps
            // its place; the size argument resizes it to the frame.
            var destination = new NativePoint { X = window.Left, Y = window.Top };
            var source = new NativePoint { X = 0, Y = 0 };
            var nativeSize = new NativeSize { cx = frame.Width, cy = frame.Height };
            // A SourceConstantAlpha of 255 leaves per-pixel alpha unscaled, and AcSrcAlpha makes
            // the call use the alpha channel, which is why the pixels must be premultiplied.
            var blend = new BlendFunction
            {
                BlendOp = AcSrcOver,
                BlendFlags = 0,
                SourceConstantAlpha = 255,
                AlphaFormat = AcSrcAlpha,
            };

            // crKey is ignored because the flags request only UlwAlpha, not a color key.
            if (!UpdateLayeredWindow(window.Handle, screen, ref destination, ref nativeSize,
                    _memoryDc, ref source, 0, ref blend, UlwAlpha))
            {
                SetError($"UpdateLayeredWindow failed ({Marshal.GetLastWin32Error()})");
                return false;
            }

            // Clearing the message on success makes LastError describe the latest frame only.
            SetError(string.Empty);
            return true;
        }
        finally
        {
            ReleaseDC(nint.Zero, screen);
        }
    }

    private bool EnsureSurface(int width, int height)
    {
        // Same-size frames reuse the surface, so a stream of 1920x1080 frames allocates only on
        // the first call.
        if (_dib != nint.Zero && _dibWidth == width && _dibHeight == height)
            return true;

        // The old surface is torn down first, so after any failure below the fields stay zeroed
        // and the next frame retries from scratch.
        ReleaseSurface();
        var screen = GetDC(nint.Zero);
        if (screen == nint.Zero)
        {
            SetError("GetDC(screen) failed");
            return false;
        }

        try
        {
            _memoryDc = CreateCompatibleDC(screen);
            if (_memoryDc == nint.Zero)
            {
                SetError($"CreateCompatibleDC failed ({Marshal.GetLastWin32Error()})");
                return false;
            }

            var info = new BitmapInfo
            {
                Header = new BitmapInfoHeader
                {
                    Size = (uint)Marshal.SizeOf<BitmapInfoHeader>(),
                    Width = width,
                    Height = -height, // negative height = top-down DIB
                    Planes = 1,
                    BitCount = 32,
                    Compression = BiRgb,
                    SizeImage = (uint)(width * height * 4),
                },
            };

            _dib = CreateDIBSection(_memoryDc, ref info, DibRgbColors, out _dibBits, nint.Zero, 0);
            if (_dib == nint.Zero || _dibBits == nint.Zero)
            {
                SetError($"CreateDIBSection failed ({Marshal.GetLastWin32Error()})");
                ReleaseSurface();
                return false;
            }

            // The DIB must be selected into the memory DC for UpdateLayeredWindow to read it
            // through that DC.
            _oldBitmap = SelectObject(_memoryDc, _dib);
            _scratch = new byte[width * height * 4];
            _dibWidth = width;
            _dibHeight = height;
            return true;
        }
        finally
        {
            ReleaseDC(nint.Zero, screen);
        }
    }

    private void ReleaseSurface()
    {
        // The original bitmap is restored before DeleteObject because GDI does not delete a bitmap
        // while it is selected into a DC.
        if (_memoryDc != nint.Zero && _oldBitmap != nint.Zero)
            SelectObject(_memoryDc, _oldBitmap);
        if (_dib != nint.Zero)
            DeleteObject(_dib);
        if (_memoryDc != nint.Zero)
            DeleteDC(_memoryDc);

        // Zeroing everything makes a repeated call harmless and forces EnsureSurface off its fast
        // path.
        _memoryDc = nint.Zero;
        _dib = nint.Zero;
        _oldBitmap = nint.Zero;
        _dibBits = nint.Zero;
        _scratch = null;
        _dibWidth = 0;
        _dibHeight = 0;
    }

    // UpdateLayeredWindow with AC_SRC_ALPHA expects premultiplied BGRA, while frames
    // arrive with straight alpha, so convert here.
    private void Premultiply(OverlayFrame frame)
    {
        var source = frame.Bgra;
        var dest = _scratch;
        if (dest is null)
            return;

        // Each pixel is four bytes in B, G, R, A order. With alpha 128, a blue of 200 becomes
        // 200*128/255 = 100, and alpha 0 zeroes the colors. The int product peaks at 65,025, so it
        // cannot overflow, and alpha 255 skips the arithmetic.
        for (int i = 0; i < source.Length; i += 4)
        {
            var alpha = source[i + 3];
            dest[i] = alpha == 255 ? source[i] : (byte)(source[i] * alpha / 255);
            dest[i + 1] = alpha == 255 ? source[i + 1] : (byte)(source[i + 1] * alpha / 255);
            dest[i + 2] = alpha == 255 ? source[i + 2] : (byte)(source[i + 2] * alpha / 255);
            dest[i + 3] = alpha;
        }
    }

    private void SetError(string message)
    {
        lock (_gate)
            _lastError = message;
    }

    public void Dispose()
    {
        // Dispose is idempotent through _disposed.
        if (_disposed)
            return;
        _disposed = true;

        ReleaseSurface();
        var window = _window;
        // _window is cleared before disposal, so Width, Height and SetVisible see no window from
        // this point.
        _window = null;
        if (window is not null && !window.IsDisposed)
            window.Dispose();
    }

    // --- native interop --------------------------------------------------------

    private const int WsExLayered = 0x00080000;
    private const int WsExTransparent = 0x00000020;
    private const int WsExNoActivate = 0x08000000;
    private const int WsExToolWindow = 0x00000080;
    private const int WsExTopMost = 0x00000008;
    /// <summary>
    /// These two messages are swallowed by OverlayWindow.WndProc.
    /// </summary>
    private const int WmPaint = 0x0F;
    private const int WmEraseBackground = 0x14;
    private const int DibRgbColors = 0;
    private const int BiRgb = 0;
    /// <summary>
    /// Tells UpdateLayeredWindow to blend with the BlendFunction instead of a color key.
    /// </summary>
    private const uint UlwAlpha = 0x00000002;
    private const byte AcSrcOver = 0x00;
    private const byte AcSrcAlpha = 0x01;

    /// <summary>
    /// A layered, click-through, non-activating form that never paints through the GDI
    /// path: <c>WM_PAINT</c> and <c>WM_ERASEBKGND</c> are swallowed, because every
    /// pixel the window shows comes from <c>UpdateLayeredWindow</c>.
    /// </summary>
    private sealed class OverlayWindow : Form
    {
        public OverlayWindow()
        {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            // Manual placement keeps the Bounds that Start assigns, and no auto-scaling keeps DPI
            // changes from resizing the form.
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            SetStyle(ControlStyles.Opaque, true);
        }

        /// <summary>
        /// Lets Show display the form without taking focus from the active application.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        protected override CreateParams CreateParams
        {
            get
            {
                var parameters = base.CreateParams;
                // WS_EX_LAYERED is required for UpdateLayeredWindow, WS_EX_TRANSPARENT passes
                // mouse input through, and WS_EX_TOOLWINDOW keeps the window out of the taskbar
                // and Alt+Tab.
                parameters.ExStyle |= WsExLayered | WsExTransparent | WsExNoActivate | WsExToolWindow | WsExTopMost;
                return parameters;
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WmPaint || m.Msg == WmEraseBackground)
            {
                if (m.Msg == WmPaint)
                    ValidateRect(Handle, nint.Zero);
                m.Result = nint.Zero;
                return;
            }
            base.WndProc(ref m);
        }
    }

    /// <summary>
    /// SetLastError is set on the imports whose failures are reported through
    /// Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint GetDC(nint hWnd);

    [DllImport("user32.dll")]
    private static extern int ReleaseDC(nint hWnd, nint hDc);

    [DllImport("user32.dll")]
    private static extern bool ValidateRect(nint hWnd, nint lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(nint hWnd, nint hdcDst, ref NativePoint pptDst,
        ref NativeSize psize, nint hdcSrc, ref NativePoint pptSrc, uint crKey, ref BlendFunction pblend,
        uint dwFlags);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateCompatibleDC(nint hDc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern bool DeleteDC(nint hDc);

    [DllImport("gdi32.dll", SetLastError = true)]
    private static extern nint CreateDIBSection(nint hDc, ref BitmapInfo pbmi, uint usage,
        out nint ppvBits, nint hSection, uint offset);

    [DllImport("gdi32.dll")]
    private static extern nint SelectObject(nint hDc, nint hObject);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(nint hObject);

    [StructLayout(LayoutKind.Sequential)]
    private struct NativePoint
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct NativeSize
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// Pack = 1 keeps the four bytes contiguous, matching the native BLENDFUNCTION layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct BlendFunction
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfo
    {
        public BitmapInfoHeader Header;
        /// <summary>
        /// Stands for the one-entry color table that trails the header in BITMAPINFO; with BI_RGB
        /// at 32 bits it is left unused.
        /// </summary>
        public uint Colors;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BitmapInfoHeader
    {
        /// <summary>
        /// The field order matches BITMAPINFOHEADER, and Size is filled from Marshal.SizeOf so GDI
        /// can check the layout.
        /// </summary>
        public uint Size;
        public int Width;
        public int Height;
        public ushort Planes;
        public ushort BitCount;
        public uint Compression;
        public uint SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public uint ClrUsed;
        public uint ClrImportant;
    }
}
