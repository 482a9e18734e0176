/*
 * Shows an application icon in the notification area. Double-clicking it or choosing "Открыть
 * меню" calls open, "Выход" calls exit, and Dispose removes the icon only once.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using BaseTemplate.Core;

namespace BaseTemplate.UI;

/// <summary>Иконка в трее с меню: открыть панель / выход.</summary>
public sealed class TrayIcon : IDisposable
{
    private readonly NotifyIcon _icon;
    private bool _disposed;

    public TrayIcon(Action open, Action exit)
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Открыть меню", null, (_, _) => open());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Выход", null, (_, _) => exit());

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = AppInfo.Name,
            ContextMenuStrip = menu,
            Visible = true,
        };
        _icon.DoubleClick += (_, _) => open();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The icon is hidden first so it leaves the tray before release. The menu is disposed
        // explicitly along with it.
        _icon.Visible = false;
        _icon.ContextMenuStrip?.Dispose();
        _icon.Dispose();
    }
}
