/*
 * Keeps short-lived notifications and draws them as a column of rows in the top-right corner of an
 * overlay canvas. ToastStore guards one list with a lock. Show and Snapshot both drop expired
 * entries before they touch the list. Snapshot hands out a copy, so Render can walk it without
 * holding the lock while callers keep adding. Render sizes every row from a scale factor and stops
 * at the first row that would cross the bottom edge.
 */
namespace BaseTemplate.Overlay;

public readonly record struct ToastMessage(ToastKind Kind, string Text, long ExpiresAt);

/// <summary>App-owned notification queue. Capture/worker code only calls <see cref="Show"/>; the
/// overlay surface snapshots the queue each frame and draws it. Rendering never blocks on callers.</summary>
public sealed class ToastStore
{
    private const int MaxToasts = 6;

    private readonly object _gate = new();
    private readonly List<ToastMessage> _items = new();

    /// <summary>Queues a toast; anything beyond <see cref="MaxToasts"/> drops the oldest. Empty text is
    /// ignored. <paramref name="ttlMs"/> must be positive; other values use the four-second default.</summary>
    public void Show(ToastKind kind, string text, int ttlMs = 4000)
    {
        if (string.IsNullOrEmpty(text)) return;
        if (ttlMs <= 0) ttlMs = 4000;
        // TickCount64 is a 64-bit millisecond count that does not jump when the wall clock
        // changes, so expiry times stay comparable.
        long now = Environment.TickCount64;
        lock (_gate)
        {
            // Pruning first means expired entries never count toward the cap and never push out
            // live ones.
            Prune(now);
            _items.Add(new ToastMessage(kind, text, now + ttlMs));
            while (_items.Count > MaxToasts) _items.RemoveAt(0);
        }
    }

    /// <summary>Unexpired toasts, oldest first.</summary>
    public IReadOnlyList<ToastMessage> Snapshot()
    {
        long now = Environment.TickCount64;
        lock (_gate)
        {
            Prune(now);
            // The copy keeps later Show calls from changing a list the renderer is reading.
            return _items.ToArray();
        }
    }

    private void Prune(long now)
    {
        // The loop walks backwards so RemoveAt never shifts an index that has not been checked
        // yet.
        for (int i = _items.Count - 1; i >= 0; i--)
            if (_items[i].ExpiresAt <= now) _items.RemoveAt(i);
    }
}

public static class ToastOverlay
{
    private const int Width = 440;
    private const int Margin = 16;
    private const int RowHeight = 32;
    private const int RowGap = 6;
    private const int Padding = 12;
    private const float FontSize = 16f;

    public static void Render(IOverlayCanvas canvas, IReadOnlyList<ToastMessage> toasts, float scale)
    {
        if (toasts.Count == 0) return;
        if (canvas.Width <= 0 || canvas.Height <= 0) return;

        int margin = (int)(Margin * scale);
        // On a 300-pixel canvas at scale 1 this gives min(440, max(80, 268)) = 268, and the row
        // then starts at x = 16.
        int width = Math.Min((int)(Width * scale), Math.Max(80, canvas.Width - margin * 2));
        int x = canvas.Width - width - margin;
        int y = margin;
        int pad = (int)(Padding * scale);
        int rowHeight = (int)(RowHeight * scale);
        int gap = (int)(RowGap * scale);
        float font = FontSize * scale;
        // This is a rough count of characters per row. At scale 1 it is (440 - 24 - 8) / 13 = 31.
        int maxChars = Math.Max(1, (width - pad * 2 - (int)(8 * scale)) / Math.Max(1, (int)(13 * scale)));

        foreach (var toast in toasts)
        {
            // Rows go oldest first, so when space runs out the newest toasts are the ones left
            // undrawn.
            if (y + rowHeight > canvas.Height) break;
            string text = toast.Text;
            // At 31 characters per row, a 40-character message keeps its first 28 characters plus
            // "...".
            if (text.Length > maxChars) text = text[..Math.Max(1, maxChars - 3)] + "...";

            canvas.FillRect(x, y, width, rowHeight, 0xE6241A1E);
            canvas.StrokeRect(x, y, width, rowHeight, 0xFF443383, 1);
            canvas.FillRect(x, y, Math.Max(2, (int)(6 * scale)), rowHeight, Accent(toast.Kind));
            canvas.Text(text, x + pad, y + 8 * scale, font, 0xFF4C496A, TextAlign.Left, false, 0xFF000000);

            y += rowHeight + gap;
        }
    }

    /// <summary>
    /// Any kind not listed falls to the last arm.
    /// </summary>
    private static uint Accent(ToastKind kind) => kind switch
    {
        ToastKind.Success => 0xFF55D6B2,
        ToastKind.Warn => 0xFF4E3307,
        ToastKind.Error => 0xFFFF9191,
        _ => 0xFF6B50FF,
    };
}
