/*
 * Reads and moves the mouse cursor in physical screen pixels through user32; each call first
 * checks for Windows and reports false elsewhere.
 */
using System.Runtime.InteropServices;

namespace WelnoZa.UI.Interop;

/// <summary>Posizione del cursore sullo schermo (pixel fisici) tramite user32. Off Windows it is never available.</summary>
internal static partial class Win32Cursor
{
    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetCursorPos(out POINT point);

    [LibraryImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool SetCursorPos(int x, int y);

    public static bool TryGetCursorPos(out int x, out int y)
    {
        // Zeroed first, so callers read 0,0 whenever false is returned.
        x = 0;
        y = 0;
        if (!OperatingSystem.IsWindows() || !GetCursorPos(out var p)) return false;
        x = p.X;
        y = p.Y;
        return true;
    }

    /// <summary>
    /// The &amp;&amp; short-circuits, so SetCursorPos is never called off Windows.
    /// </summary>
    public static bool TrySetCursorPos(int x, int y) => OperatingSystem.IsWindows() && SetCursorPos(x, y);
}
