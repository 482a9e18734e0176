/*
 * Entry point: the write switch, the menu panel behind the tray icon, and, where the OS has layered
 * windows, the toast overlay redrawn about thirty times a second.
 */
using System.Drawing;
using System.Windows.Forms;
using BaseTemplate.Core;
using BaseTemplate.Game.Memory;
using BaseTemplate.Overlay;
using BaseTemplate.UI;

namespace BaseTemplate;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        var writes = new WritesConfig();
        WriteGuard.Enabled = writes.Enabled;
        var toasts = new ToastStore();

        using var panel = new PanelForm(writes, toasts);
        using var tray = new TrayIcon(() =>
        {
            panel.Show();
            panel.Activate();
        }, Application.Exit);
        using var timer = new System.Windows.Forms.Timer { Interval = 33 };
        WindowOverlaySink? sink = null;
        OverlayFrame? frame = null;
        try
        {
            if (OperatingSystem.IsWindows())
            {
                sink = new WindowOverlaySink();
                sink.Start();
                float scale;
                using (var screen = Graphics.FromHwnd(nint.Zero)) scale = screen.DpiX / 96f;
                timer.Tick += (_, _) =>
                {
                    // The frame follows the sink's size; a new size gets a new frame.
                    if (frame is null || frame.Width != sink.Width || frame.Height != sink.Height)
                    {
                        frame?.Dispose();
                        frame = new OverlayFrame(sink.Width, sink.Height);
                    }
                    frame.Clear();
                    ToastOverlay.Render(frame, toasts.Snapshot(), scale);
                    sink.TryPresent(frame);
                };
                timer.Start();
            }
            else
            {
                Log.Info("overlay: нет слоёных окон (UpdateLayeredWindow) в этой ОС, оверлей выключен");
            }

            Application.Run();
        }
        finally
        {
            sink?.Dispose();
            frame?.Dispose();
        }
    }
}
