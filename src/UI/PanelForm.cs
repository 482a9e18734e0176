using System;
using System.Drawing;
using System.Windows.Forms;
using BaseTemplate.Core;
using BaseTemplate.Game.Memory;
using BaseTemplate.Overlay;

namespace BaseTemplate.UI;

/// <summary>Панель меню из трея: переключатель записи в память поверх acrylic-фона.</summary>
internal sealed class PanelForm : Form
{
    private static readonly Color Tint = Color.FromArgb(0xCC, 0x1E, 0x1A, 0x24);

    private readonly WritesConfig _writes;
    private readonly ToastStore _toasts;
    private readonly CheckBox _allowWrites;

    public PanelForm(WritesConfig writes, ToastStore toasts)
    {
        _writes = writes;
        _toasts = toasts;

        Text = AppInfo.Name;
        BackColor = Color.FromArgb(0x1E, 0x1A, 0x24);
        ForeColor = Color.White;
        ClientSize = new Size(320, 72);
        FormBorderStyle = FormBorderStyle.FixedSingle;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;

        _allowWrites = new CheckBox
        {
            Text = "Разрешить запись в память",
            Checked = writes.Enabled,
            AutoSize = true,
            Location = new Point(16, 24),
        };
        _allowWrites.CheckedChanged += (_, _) => SetWrites(_allowWrites.Checked);
        Controls.Add(_allowWrites);
    }

    private void SetWrites(bool enabled)
    {
        _writes.Enabled = enabled;
        WriteGuard.Enabled = enabled;
        if (enabled) _toasts.Show(ToastKind.Success, "Запись в память разрешена");
        else _toasts.Show(ToastKind.Warn, "Запись в память запрещена (только чтение)");
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        AcrylicBackdrop.Apply(Handle, Tint);
    }

    /// <summary>
    /// Closing by hand only hides the panel, so the tray can open it again; exiting the program
    /// closes it for real.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            Hide();
            return;
        }

        base.OnFormClosing(e);
    }

    protected override void WndProc(ref Message m)
    {
        // DWM drops the backdrop when composition changes, so it is applied again.
        if (m.Msg == AcrylicBackdrop.WmDwmCompositionChanged) AcrylicBackdrop.Apply(Handle, Tint);
        base.WndProc(ref m);
    }
}
