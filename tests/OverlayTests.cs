/*
 * Tests for the CPU overlay frame, the text rasterizer, the toast layout and the toast store;
 * Pixel reads one pixel back as its B, G, R, A bytes, in the frame's memory order.
 */
using BaseTemplate.Overlay;
using Xunit;

namespace BaseTemplate.Tests;

public class OverlayTests
{
    private static (int B, int G, int R, int A) Pixel(OverlayFrame frame, int x, int y)
    {
        int i = (y * frame.Width + x) * 4;
        return (frame.Bgra[i], frame.Bgra[i + 1], frame.Bgra[i + 2], frame.Bgra[i + 3]);
    }

    [Fact]
    public void ToastBoxIsDrawnAtTheTopRight()
    {
        var toasts = new ToastStore();
        toasts.Show(ToastKind.Info, "Привет");
        using var frame = new OverlayFrame(800, 200);

        ToastOverlay.Render(frame, toasts.Snapshot(), 1f);

        // 440 wide, 16 from the right and top edges: x 344..783, y 16..47.
        Assert.Equal((0x1E, 0x1A, 0x24, 0xE6), Pixel(frame, 700, 30));
        // Row 16, the box's top edge, holds an opaque colour apart from the fill at (700,30).
        Assert.Equal((0x83, 0x33, 0x44, 0xFF), Pixel(frame, 700, 16));
        // Two pixels in from the left edge, an Info toast shows its own opaque colour.
        Assert.Equal((0xFF, 0x50, 0x6B, 0xFF), Pixel(frame, 346, 30));
        Assert.Equal(0, Pixel(frame, 343, 30).A);
        Assert.Equal(0, Pixel(frame, 700, 48).A);
        Assert.Equal(0, Pixel(frame, 784, 30).A);
    }

    [Fact]
    public void TextIsBlendedIntoTheFrameBelowItsOrigin()
    {
        using var frame = new OverlayFrame(200, 40);

        frame.Text("Привет", 4, 6, 16, 0xFFFF0000);

        // Every pixel with any alpha is collected; pure red text must leave green at 0 and reach
        // at least one fully opaque red pixel.
        var inked = Enumerable.Range(0, 200 * 40).Select(i => Pixel(frame, i % 200, i / 200)).Where(p => p.A > 0).ToList();
        Assert.NotEmpty(inked);
        Assert.Contains((0, 0, 255, 255), inked);
        Assert.All(inked, p => Assert.Equal(0, p.G));
        // The first 200 × 6 pixels are rows 0 to 5, all above the text's y of 6.
        Assert.All(Enumerable.Range(0, 200 * 6), i => Assert.Equal(0, Pixel(frame, i % 200, i / 200).A));
    }

    [Fact]
    public void TextMaskCacheStaysBoundedWhenTheTextChangesEveryFrame()
    {
        using var frame = new OverlayFrame(200, 40);
        using var text = new TextRasterizer();

        for (int counter = 0; counter < 600; counter++) text.Draw(frame, counter.ToString(), 4, 6, 16, 0xFFFFFFFF);

        // The cache is read through reflection, so renaming the _masks field breaks this test; 600
        // different strings must leave at most 256 masks.
        var masks = (System.Collections.ICollection)typeof(TextRasterizer)
            .GetField("_masks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(text)!;
        Assert.InRange(masks.Count, 1, 256);
    }

    [Fact]
    public void ToastStoreKeepsSixLiveToastsAndIgnoresEmptyText()
    {
        var toasts = new ToastStore();
        for (int i = 1; i <= 8; i++) toasts.Show(ToastKind.Info, i.ToString());
        toasts.Show(ToastKind.Error, "");
        // Eight toasts keep only the newest six, and the toast with empty text is never added.
        Assert.Equal(["3", "4", "5", "6", "7", "8"], toasts.Snapshot().Select(t => t.Text));

        var expiring = new ToastStore();
        expiring.Show(ToastKind.Warn, "short", ttlMs: 1);
        expiring.Show(ToastKind.Warn, "default", ttlMs: 0);
        Thread.Sleep(30);
        // The 1 ms toast is gone after 30 ms, while ttlMs 0 is no instant expiry.
        Assert.Equal(["default"], expiring.Snapshot().Select(t => t.Text));
    }

    [Fact]
    public void FrameShapesAreClippedAndBlendedSourceOverOnce()
    {
        using var frame = new OverlayFrame(10, 10);

        frame.FillRect(-5, -5, 8, 8, 0x80FF0000);
        Assert.Equal((0, 0, 255, 128), Pixel(frame, 2, 2));
        Assert.Equal(0, Pixel(frame, 3, 3).A);
        frame.FillRect(0, 0, 1, 1, 0x800000FF);
        // Blue at 128 over red at 128 in integer maths: outA = 128 + 128·127/255 = 191, blue =
        // 255·128·255/(255·191) = 170, red = 255·128·127/48705 = 85.
        Assert.Equal((170, 0, 85, 191), Pixel(frame, 0, 0));

        frame.Clear();
        frame.StrokeRect(2, 2, 6, 6, 0x80FFFFFF, 2);
        // Corners lie in both a horizontal and a vertical strip yet read 128, not 191, so each
        // pixel was blended once.
        Assert.All(new[] { (2, 2), (7, 7), (3, 5), (6, 2), (2, 7) }, p => Assert.Equal(128, Pixel(frame, p.Item1, p.Item2).A));
        Assert.Equal(0, Pixel(frame, 4, 4).A);
        // x + w = 8 is exclusive, so (8,8) lies outside the border.
        Assert.Equal(0, Pixel(frame, 8, 8).A);
    }
}
