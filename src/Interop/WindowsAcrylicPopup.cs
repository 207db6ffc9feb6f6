using System.Runtime.InteropServices;

namespace WelnoZa.UI.Interop;

/// <summary>Chiamate DWM/user32 per le finestre su Windows: sfondo acrilico, tema scuro, drag &amp; drop da Esplora risorse.</summary>
internal static partial class WindowsAcrylicPopup
{
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    private const int DWMWA_WINDOW_CORNER_PREFERENCE = 33;
    private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
    private const int DWMWCP_ROUND = 2;
    private const int DWMSBT_TRANSIENTWINDOW = 3;

    private const uint WM_COPYGLOBALDATA = 0x0049;
    private const uint WM_COPYDATA = 0x004A;
    private const uint WM_DROPFILES = 0x0233;
    private const uint MSGFLT_ALLOW = 1;

    [LibraryImport("dwmapi.dll")]
    private static partial int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

    [LibraryImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool ChangeWindowMessageFilterEx(IntPtr hwnd, uint message, uint action, IntPtr changeFilterStruct);

    /// <summary>
    /// Asks DWM for the transient (acrylic) backdrop with rounded corners and the theme's title-bar
    /// colours. True when the backdrop was accepted, so the caller can use a see-through surface.
    /// </summary>
    public static bool EnableAcrylic(IntPtr hwnd, bool isDark)
    {
        if (!OperatingSystem.IsWindows() || hwnd == IntPtr.Zero) return false;
        SetImmersiveDarkMode(hwnd, isDark);
        int corner = DWMWCP_ROUND;
        DwmSetWindowAttribute(hwnd, DWMWA_WINDOW_CORNER_PREFERENCE, ref corner, sizeof(int));
        int backdrop = DWMSBT_TRANSIENTWINDOW;
        return DwmSetWindowAttribute(hwnd, DWMWA_SYSTEMBACKDROP_TYPE, ref backdrop, sizeof(int)) >= 0;
    }

    /// <summary>Dark or light title bar and border (DWM immersive dark mode). No-op off Windows.</summary>
    private static void SetImmersiveDarkMode(IntPtr hwnd, bool isDark)
    {
        if (!OperatingSystem.IsWindows() || hwnd == IntPtr.Zero) return;
        int value = isDark ? 1 : 0;
        DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int));
    }

    /// <summary>
    /// Lets files dropped from Explorer reach the window when the app runs elevated (UIPI would
    /// otherwise filter the drop messages out). No-op off Windows.
    /// </summary>
    public static void AllowDragDropMessages(IntPtr hwnd)
    {
        if (!OperatingSystem.IsWindows() || hwnd == IntPtr.Zero) return;
        ChangeWindowMessageFilterEx(hwnd, WM_DROPFILES, MSGFLT_ALLOW, IntPtr.Zero);
        ChangeWindowMessageFilterEx(hwnd, WM_COPYDATA, MSGFLT_ALLOW, IntPtr.Zero);
        ChangeWindowMessageFilterEx(hwnd, WM_COPYGLOBALDATA, MSGFLT_ALLOW, IntPtr.Zero);
    }
}
