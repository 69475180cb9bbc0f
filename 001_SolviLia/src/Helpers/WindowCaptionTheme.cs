using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace SolviLia.Helpers;

/// <summary>
/// Applies the Windows 10/11 dark title bar to a WPF window via DWM attributes.
/// On unsupported OS versions it silently no-ops.
///
/// Supported DwmSetWindowAttribute attributes:
///   19 = DWMWA_USE_IMMERSIVE_DARK_MODE_1809  (older Windows 10 builds)
///   20 = DWMWA_USE_IMMERSIVE_DARK_MODE        (newer Windows 10 and Windows 11)
///
/// ForceCaptionRepaint sends WM_NCACTIVATE (134) to the foreground window so DWM
/// redraws the caption immediately.
/// </summary>
public static class WindowCaptionTheme
{
    // DWM attribute constants
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_1809 = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE      = 20;
    private const int DWMWA_CAPTION_COLOR                = 35;
    private const int DWMWA_TEXT_COLOR                   = 36;
    private const int WM_NCACTIVATE                      = 0x0086;

    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern IntPtr SendMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", PreserveSig = true)]
    private static extern IntPtr GetForegroundWindow();

    /// <param name="window">The WPF window (must be loaded / have a handle).</param>
    /// <param name="dark">True = apply dark caption; false = revert to light.</param>
    public static void Apply(Window window, bool dark)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        // Before the window has a handle nothing is applied, so call this again once the window is
        // shown.
        if (hwnd == IntPtr.Zero) return;

        // DWM reads this as a 4-byte BOOL, 1 or 0.
        int darkFlag = dark ? 1 : 0;

        // Try attribute 20 first; fall back to 19 (older Win10 builds).
        if (TrySet(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, darkFlag) != 0)
            TrySet(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_1809, darkFlag);

        // Explicit caption + text colors so the foreground window always shows
        // the right colors.
        // BGR (0x00BBGGRR).
        int captionColor = dark
            ? ColorRef(0x1A, 0x1A, 0x2E)
            : ColorRef(0xE6, 0xE6, 0xED);
        // The dark text color is the light caption color slightly changed, and the light text
        // color reuses the dark caption color.
        int textColor = dark
            ? ColorRef(0xE8, 0xE8, 0xF0)
            : ColorRef(0x1A, 0x1A, 0x2E);
        // These return codes are ignored, so where setting them fails the caption keeps its system
        // colors.
        TrySet(hwnd, DWMWA_CAPTION_COLOR, captionColor);
        TrySet(hwnd, DWMWA_TEXT_COLOR, textColor);
    }

    /// <summary>
    /// Sends WM_NCACTIVATE off/on so the caption is repainted with the new
    /// DWM attributes. Only acts while the window is in the foreground.
    /// </summary>
    public static void ForceCaptionRepaint(Window window)
    {
        var hwnd = new WindowInteropHelper(window).Handle;
        if (hwnd == IntPtr.Zero) return;
        // Restricted to the foreground window, so the off/on toggle ends in the active state the
        // window already had.
        if (GetForegroundWindow() != hwnd) return;
        try
        {
            // wParam 0 paints the caption inactive and 1 paints it active, forcing two repaints
            // with the current attributes.
            SendMessage(hwnd, WM_NCACTIVATE, IntPtr.Zero, IntPtr.Zero);
            SendMessage(hwnd, WM_NCACTIVATE, new IntPtr(1), IntPtr.Zero);
        }
        catch { }
    }

    private static int TrySet(IntPtr hwnd, int attribute, int value)
    {
        // A missing DLL or entry point throws instead of returning; it is mapped to a failing
        // HRESULT so Apply falls back to attribute 19.
        try { return DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int)); }
        catch { return unchecked((int)0x80004001); /* E_NOTIMPL */ }
    }

    /// <summary>
    /// Packs a COLORREF as 0x00BBGGRR: ColorRef(0x1A, 0x1A, 0x2E) = 0x2E1A1A.
    /// </summary>
    private static int ColorRef(byte r, byte g, byte b) => r | (g << 8) | (b << 16);
}
