/*
 * Gives a window a translucent system backdrop. On builds from 22621 it asks DWM for the
 * transient-window backdrop with a dark or light frame. On older builds from 17134, or when DWM
 * refuses the backdrop, it sets an acrylic accent policy tinted with the given colour. Apply is
 * the only entry point, and it does nothing for a zero handle or on builds below 17134.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace BaseTemplate.UI;

/// <summary>
/// Системный backdrop панели. На Win11 — DWM system backdrop
/// (Acrylic с закруглёнными углами), на Windows 10 1803+ — accent policy
/// (acrylic).
/// </summary>
internal static class AcrylicBackdrop
{
    public const int WmDwmCompositionChanged = 0x031E;

    private const int WcaAccentPolicy = 19;
    private const int DwmwaUseImmersiveDarkMode = 20;
    private const int DwmwaSystemBackdropType = 38;
    private const int DwmsbtTransientWindow = 3; // acrylic

    [DllImport("user32.dll")]
    private static extern int SetWindowCompositionAttribute(nint hwnd, ref WindowCompositionAttributeData data);

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);

    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(nint hwnd, ref Margins margins);

    /// <summary>
    /// A zero handle returns before any DWM or user32 call. Build 22621 gates the DWM backdrop
    /// type; build 17134 gates the accent policy, which later builds get only when DWM rejects
    /// the backdrop type.
    /// </summary>
    public static void Apply(nint hwnd, Color tint, bool darkTheme = true)
    {
        if (hwnd == nint.Zero)
        {
            return;
        }

        if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22621))
        {
            ApplyWindows11(hwnd, tint, darkTheme);
        }
        else if (OperatingSystem.IsWindowsVersionAtLeast(10, 0, 17134))
        {
            ApplyLegacyAcrylic(hwnd, tint);
        }
    }

    private static void ApplyWindows11(nint hwnd, Color tint, bool darkTheme)
    {
        int dark = darkTheme ? 1 : 0;
        // The dark-mode result is ignored; only the backdrop call below decides whether to fall
        // back.
        DwmSetWindowAttribute(hwnd, DwmwaUseImmersiveDarkMode, ref dark, sizeof(int));

        // Рамка растягивается на всю клиентскую область.
        Margins margins = new() { Left = -1, Right = -1, Top = -1, Bottom = -1 };
        // Margins of -1 extend the frame over the whole client area, so the backdrop shows behind
        // the client content and not just the border.
        DwmExtendFrameIntoClientArea(hwnd, ref margins);

        // Transient-window — Acrylic с закруглёнными углами.
        // Mica для панели слишком непрозрачна, чтобы игра просвечивала.
        int backdrop = DwmsbtTransientWindow;
        int result = DwmSetWindowAttribute(hwnd, DwmwaSystemBackdropType, ref backdrop, sizeof(int));
        // Any non-zero HRESULT falls back to the accent policy, which is the only path that uses
        // the tint.
        if (result != 0)
        {
            ApplyLegacyAcrylic(hwnd, tint);
        }
    }

    private static void ApplyLegacyAcrylic(nint hwnd, Color tint)
    {
        AccentPolicy policy = new()
        {
            AccentState = AccentState.EnableAcrylicBlurBehind,
            AccentFlags = 0,
            GradientColor = ToAbgr(tint),
            AnimationId = 0,
        };

        // The native call takes a pointer and a size, so the policy is copied into unmanaged
        // memory. The finally frees that memory after the call returns, even if marshalling
        // throws.
        int size = Marshal.SizeOf<AccentPolicy>();
        nint pointer = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(policy, pointer, false);
            WindowCompositionAttributeData data = new()
            {
                Attribute = WcaAccentPolicy,
                Data = pointer,
                SizeOfData = size,
            };
            SetWindowCompositionAttribute(hwnd, ref data);
        }
        finally
        {
            Marshal.FreeHGlobal(pointer);
        }
    }

    /// <summary>
    /// Packs the tint as alpha, blue, green, red. For example, A=0x80, R=0x10, G=0x20, B=0x30 gives
    /// 0x80302010.
    /// </summary>
    private static uint ToAbgr(Color color)
        => ((uint)color.A << 24) | ((uint)color.B << 16) | ((uint)color.G << 8) | color.R;

    private enum AccentState
    {
        Disabled = 0,
        EnableGradient = 1,
        EnableTransparentGradient = 2,
        EnableBlurBehind = 3,
        EnableAcrylicBlurBehind = 4,
        InvalidState = 5,
    }

    /// <summary>
    /// Sequential layout keeps the fields in their declared order when the struct is marshalled to
    /// native memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AccentPolicy
    {
        public AccentState AccentState;
        public uint AccentFlags;
        public uint GradientColor;
        public uint AnimationId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WindowCompositionAttributeData
    {
        public int Attribute;
        public nint Data;
        public int SizeOfData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Margins
    {
        public int Left;
        public int Right;
        public int Top;
        public int Bottom;
    }
}
