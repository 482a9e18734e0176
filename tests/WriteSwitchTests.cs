/*
 * Tests the memory-write switch from four sides: WriteGuard counting and logging suppressed
 * writes, the panel checkbox driving both WritesConfig and WriteGuard while queueing toasts, the
 * panel hiding instead of disposing on close, and the tray menu calling its callbacks.
 * WriteGuard.Enabled is shared static state, so tests set it before relying on it.
 */
using System.Reflection;
using System.Windows.Forms;
using BaseTemplate.Core;
using BaseTemplate.Game.Memory;
using BaseTemplate.Overlay;
using BaseTemplate.UI;
using Xunit;

namespace BaseTemplate.Tests;

public class WriteSwitchTests
{
    /// <summary>
    /// Shared log file in the test output folder, which the first test reads.
    /// </summary>
    private static readonly string LogFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BaseTemplate.log");

    private static string[] LogLines() => File.Exists(LogFile) ? File.ReadAllLines(LogFile) : [];

    [Fact]
    public void DisabledGuardSuppressesWritesAndCountsThem()
    {
        WriteGuard.Enabled = true;
        // Line count and counters are captured first so that assertions check only the change,
        // since earlier tests may already have logged or suppressed writes.
        int logged = LogLines().Length;
        long writes = WriteGuard.SuppressedWrites, bytes = WriteGuard.SuppressedBytes;

        WriteGuard.Enabled = false;
        Assert.False(WriteGuard.Allow(8));
        // A zero-byte call still counts as a write, so the two calls add 2 writes and 8 + 0 = 8
        // bytes.
        Assert.False(WriteGuard.Allow(0));
        Assert.Equal((writes + 2, bytes + 8), (WriteGuard.SuppressedWrites, WriteGuard.SuppressedBytes));

        WriteGuard.Enabled = true;
        Assert.True(WriteGuard.Allow(8));
        Assert.Equal(writes + 2, WriteGuard.SuppressedWrites);

        // Only the first suppression after a toggle is logged.
        var lines = LogLines().Skip(logged).ToArray();
        // The disable toggle, one read-only warning for the first suppressed call but not the
        // second, and the enable toggle.
        Assert.Equal(3, lines.Length);
        Assert.EndsWith("[WARN] writes: ЗАПРЕЩЕНЫ (read-only)", lines[0]);
        Assert.Contains("[WARN] writes: read-only", lines[1]);
        Assert.EndsWith("[INFO] writes: разрешены", lines[2]);
    }

    [Fact]
    public void PanelCheckBoxSwitchesWritesAndQueuesToasts()
    {
        var writes = new WritesConfig();
        var toasts = new ToastStore();
        WriteGuard.Enabled = writes.Enabled;
        using var panel = new PanelForm(writes, toasts);
        // Single also fails if the panel has other than one top-level checkbox.
        var allow = panel.Controls.OfType<CheckBox>().Single();
        Assert.Equal("Разрешить запись в память", allow.Text);
        Assert.True(allow.Checked);

        allow.Checked = false;
        Assert.False(writes.Enabled);
        Assert.False(WriteGuard.Enabled);
        allow.Checked = true;
        Assert.True(writes.Enabled);
        Assert.True(WriteGuard.Enabled);
        // Unchecking queues Warn, rechecking queues Success, in that order.
        Assert.Equal([ToastKind.Warn, ToastKind.Success], toasts.Snapshot().Select(t => t.Kind));
    }

    [Fact]
    public void ClosingThePanelByHandOnlyHidesIt()
    {
        using var panel = new PanelForm(new WritesConfig(), new ToastStore());
        panel.Show();

        panel.Close();

        Assert.False(panel.IsDisposed);
        Assert.False(panel.Visible);
    }

    [Fact]
    public void TrayMenuItemsCallOpenAndExit()
    {
        var calls = new List<string>();
        using var tray = new TrayIcon(() => calls.Add("open"), () => calls.Add("exit"));
        // Reflection reads the private _icon field to reach the NotifyIcon and its menu.
        var icon = (NotifyIcon)typeof(TrayIcon).GetField("_icon", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)!;
        var items = icon.ContextMenuStrip!.Items;

        items[0].PerformClick();
        // The test expects item 0 to be open and item 2 to be exit.
        items[2].PerformClick();

        Assert.Equal(["open", "exit"], calls);
        Assert.Equal(AppInfo.Name, icon.Text);
    }
}
