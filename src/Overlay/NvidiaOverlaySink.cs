/*
 * Publishes overlay frames to the NVIDIA overlay bridge, choosing per frame between a Direct2D
 * canvas backed by a shared texture and a raster OverlayFrame. BeginFrame picks the size and the
 * canvas. EndFrame either publishes raster pixels at once, or records the shared texture's handle
 * and size and signals a background worker that calls PublishShared. The same worker polls the
 * bridge status every 200 ms and caches it for IsAvailable, State and Reason. Start launches the
 * bridge and the worker; Dispose stops the worker, then the bridge, then the renderer.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using BaseTemplate.Core;

namespace BaseTemplate.Overlay;

/// <summary>
/// Публикует кадр в NVIDIA overlay. Размер — заданный вид, иначе первичный
/// экран. D2D-кадр рисуется в общую текстуру и публикуется воркером;
/// растровый <see cref="OverlayFrame"/> публикуется сразу в EndFrame.
/// </summary>
public sealed class NvidiaOverlaySink : IOverlaySink
{
    public string Name => "NVIDIA";

    /// <summary>
    /// Reflects the worker's latest poll. It reads default before the first poll and after Dispose.
    /// </summary>
    public bool IsAvailable => Status().State == NvOverlayState.Active;

    public NvOverlayState State => Status().State;

    /// <summary>
    /// Written by the worker thread without a lock and read here as the latest assigned string.
    /// </summary>
    public string Reason => _statusReason;

    /// <summary>
    /// Errors are written from both the caller's thread and the worker, so reads and writes of
    /// _lastError go through _gate.
    /// </summary>
    public string LastError
    {
        get
        {
            lock (_gate)
            {
                return _lastError;
            }
        }
    }

    private readonly object _gate = new();
    private SharedD2DRenderer? _renderer;
    private OverlayFrame? _frame;
    /// <summary>
    /// BeginFrame sets this when it hands out a canvas. EndFrame does nothing unless it is true,
    /// and clears it so each frame is published only once.
    /// </summary>
    private bool _frameReady;
    private bool _frameIsD2D;
    private bool _disposed;
    private string _lastError = string.Empty;
    private string _statusReason = string.Empty;
    private int _viewWidth;
    private int _viewHeight;
    private const long StatusRefreshMs = 200;
    /// <summary>
    /// Written only by the worker loop and read through Status().
    /// </summary>
    private NvOverlayStatus _status;

    // Воркер публикации и опроса статуса — вне UI-потока.
    private Thread? _worker;
    private volatile bool _workerStop;
    private ManualResetEventSlim? _publishSignal;
    /// <summary>
    /// A 0/1 flag swapped with Interlocked, not a counter. Several EndFrame calls before the worker
    /// wakes collapse into one publish of the latest handle and size.
    /// </summary>
    private int _publishPending;
    /// <summary>
    /// The worker sets this when PublishShared returns -5. The next BeginFrame consumes it by
    /// disposing the renderer and building a new one.
    /// </summary>
    private bool _publishUnsupported;
    /// <summary>
    /// EndFrame writes these before raising _publishPending. The Interlocked exchanges on both
    /// threads order those writes before the worker reads them.
    /// </summary>
    private ulong _publishHandle;
    private int _publishWidth;
    private int _publishHeight;

    public void SetViewSize(int width, int height)
    {
        // Non-positive sizes are ignored. Once a size is set, this method cannot return the sink
        // to the primary-screen fallback.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        _viewWidth = width;
        _viewHeight = height;
    }

    public int Width => _viewWidth;

    public int Height => _viewHeight;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        try
        {
            // A bridge failure is only recorded in LastError, and the worker is still started.
            NvOverlayBridge.Start();
            ClearError();
        }
        catch (Exception ex)
        {
            SetError(ex.GetType().Name + ": " + ex.Message);
        }
        // Repeated Start calls restart the bridge but keep the single worker thread.
        if (_worker == null)
        {
            _publishSignal = new ManualResetEventSlim(false);
            _workerStop = false;
            _worker = new Thread(WorkerLoop)
            {
                IsBackground = true,
                Name = "nv-publisher",
                Priority = ThreadPriority.BelowNormal,
            };
            _worker.Start();
        }
    }

    public void SetVisible(bool visible)
    {
    }

    public IOverlayCanvas? BeginFrame()
    {
        // The flags are cleared first, so any early null return leaves EndFrame with nothing to
        // publish.
        _frameReady = false;
        _frameIsD2D = false;
        if (_disposed)
        {
            return null;
        }

        // Размер вида, иначе — первичный экран.
        int width = _viewWidth;
        int height = _viewHeight;
        if (width <= 0 || height <= 0)
        {
            // With no primary screen, default bounds give a zero size and the next check returns
            // null.
            Rectangle primary = Screen.PrimaryScreen?.Bounds ?? default;
            width = primary.Width;
            height = primary.Height;
        }

        if (width <= 0 || height <= 0)
        {
            return null;
        }

        // Сервис не принял общий кадр — рендерер пересоздаётся.
        if (_publishUnsupported)
        {
            _renderer?.Dispose();
            _renderer = null;
            _publishUnsupported = false;
        }

        if (_renderer == null)
        {
            _renderer = new SharedD2DRenderer();
        }

        // If Ensure fails or the renderer yields no canvas, this same frame falls through to the
        // raster path.
        if (_renderer.Ensure(width, height))
        {
            IOverlayCanvas? d2d = _renderer.BeginFrame();
            if (d2d != null)
            {
                _frameIsD2D = true;
                _frameReady = true;
                return d2d;
            }
        }

        // Растровый OverlayFrame, если D2D недоступен.
        OverlayFrame? frame = _frame;
        // The raster frame is reused while its size matches and replaced when the size changes,
        // for example when the view goes from 1920×1080 to 2560×1440.
        if (frame == null || frame.Width != width || frame.Height != height)
        {
            frame = new OverlayFrame(width, height);
            _frame = frame;
        }

        // The buffer is reused from frame to frame, so it is cleared each time.
        frame.Clear();
        _frameReady = true;
        return frame;
    }

    public bool EndFrame()
    {
        if (!_frameReady)
        {
            return false;
        }

        // Cleared before any work, so a failed frame is not published again without a new
        // BeginFrame.
        _frameReady = false;
        if (_disposed)
        {
            return false;
        }

        if (_frameIsD2D)
        {
            _frameIsD2D = false;
            SharedD2DRenderer? renderer = _renderer;
            if (renderer == null)
            {
                return false;
            }

            // Кадр уже в общей текстуре — публикацию делает воркер.
            try
            {
                // A failed EndFrame discards the renderer; the next BeginFrame creates a fresh
                // one.
                if (!renderer.EndFrame())
                {
                    SetError(renderer.LastError);
                    renderer.Dispose();
                    _renderer = null;
                    return false;
                }

                // Copied into plain fields so the worker publishes from these values rather than
                // from the renderer object.
                _publishHandle = renderer.Handle;
                _publishWidth = renderer.Width;
                _publishHeight = renderer.Height;
                Interlocked.Exchange(ref _publishPending, 1);
                _publishSignal?.Set();
                return true;
            }
            catch (Exception ex)
            {
                SetError(ex.GetType().Name + ": " + ex.Message);
                renderer.Dispose();
                _renderer = null;
                return false;
            }
        }

        OverlayFrame? frame = _frame;
        if (frame == null)
        {
            return false;
        }

        try
        {
            // Unlike the shared-texture path, the raster path premultiplies and publishes
            // synchronously on the caller's thread.
            frame.Premultiply();
            NvOverlayBridge.Publish(frame.Bgra, frame.Width, frame.Height, 0);
            ClearError();
            return true;
        }
        catch (Exception ex)
        {
            SetError(ex.GetType().Name + ": " + ex.Message);
            return false;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        // 1) Остановить publish-воркер и дождаться выхода.
        _workerStop = true;
        // The worker is stopped before the bridge and renderer go, because its loop calls the
        // bridge and publishes the renderer's texture handle.
        _publishSignal?.Set();
        try
        {
            // Waits at most one second, and the event is disposed either way. A worker still
            // running afterwards exits through the ObjectDisposedException catch or the stop flag.
            _worker?.Join(1000);
        }
        catch (Exception ex)
        {
            SetError(ex.GetType().Name + ": " + ex.Message);
        }

        _worker = null;
        _publishSignal?.Dispose();
        _publishSignal = null;

        // 2) Остановить мост.
        try
        {
            NvOverlayBridge.Stop();
        }
        catch (Exception ex)
        {
            SetError(ex.GetType().Name + ": " + ex.Message);
        }

        // 3) Локальные D3D/D2D ресурсы — после Stop().
        _renderer?.Dispose();
        _renderer = null;
    }


    private NvOverlayStatus Status()
    {
        if (_disposed)
        {
            // After Dispose every status reads as default, so IsAvailable is false.
            return default;
        }

        return _status;
    }

    /// <summary>
    /// Worker-thread: раз в 200мс обновляет статус моста и публикует
    /// готовый общий кадр вне UI-потока.
    /// </summary>
    private void WorkerLoop()
    {
        long lastStatusMs = 0;
        while (!_workerStop)
        {
            long now = Environment.TickCount64;
            // lastStatusMs starts at 0, so the first iteration polls immediately; after that a
            // poll runs once 200 ms have passed.
            if (now - lastStatusMs >= StatusRefreshMs)
            {
                lastStatusMs = now;
                try
                {
                    _status = NvOverlayBridge.Status();
                    _statusReason = NvOverlayBridge.Reason;
                }
                catch (Exception ex)
                {
                    // A failed poll resets the cached status to default, so IsAvailable stays
                    // false until a later poll succeeds.
                    _status = default;
                    _statusReason = string.Empty;
                    SetError(ex.GetType().Name + ": " + ex.Message);
                }
            }

            // The exchange reads and clears the flag in one step, so a frame signalled during a
            // publish is picked up on the next iteration.
            if (Interlocked.Exchange(ref _publishPending, 0) != 0)
            {
                try
                {
                    int status = NvOverlayBridge.PublishShared(
                        _publishHandle,
                        _publishWidth,
                        _publishHeight);
                    // Status 0 clears the error. Any other non-zero status except -5 leaves
                    // LastError and the renderer as they are.
                    if (status == 0)
                    {
                        ClearError();
                    }
                    else if (status == -5)
                    {
                        _publishUnsupported = true;
                    }
                }
                catch (Exception ex)
                {
                    SetError(ex.GetType().Name + ": " + ex.Message);
                }
            }

            try
            {
                // Ждём сигнала публикации не дольше 4мс.
                _publishSignal?.Wait(4);
            }
            catch (ObjectDisposedException)
            {
                break;
            }
        }
    }

    private void SetError(string message)
    {
        lock (_gate)
        {
            _lastError = message;
        }
    }

    private void ClearError()
    {
        lock (_gate)
        {
            _lastError = string.Empty;
        }
    }
}
