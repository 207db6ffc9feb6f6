using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace WelnoZa.UI.Interop;

/// <summary>
/// Miniatura di Esplora risorse per un file (IShellItemImageFactory), letta come pixel BGRA su un
/// thread di lavoro; the Avalonia bitmap is made later on the UI thread.
/// </summary>
internal static unsafe class WindowsShellThumbnail
{
    [ComImport, Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItemImageFactory
    {
        [PreserveSig]
        int GetImage(SIZE size, int flags, out IntPtr phbm);
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SIZE
    {
        public int cx;
        public int cy;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAP
    {
        public int bmType;
        public int bmWidth;
        public int bmHeight;
        public int bmWidthBytes;
        public ushort bmPlanes;
        public ushort bmBitsPixel;
        public IntPtr bmBits;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct BITMAPINFOHEADER
    {
        public uint biSize;
        public int biWidth;
        public int biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    private static readonly Guid IidShellItemImageFactory = new("bcc18b79-ba16-442f-80c4-8a59c30c463b");

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHCreateItemFromParsingName(string path, IntPtr bindCtx, in Guid riid,
        [MarshalAs(UnmanagedType.Interface)] out IShellItemImageFactory? factory);

    [DllImport("gdi32.dll")]
    private static extern int GetObjectW(IntPtr h, int size, BITMAP* obj);

    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateCompatibleDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(IntPtr hdc);

    [DllImport("gdi32.dll")]
    private static extern int GetDIBits(IntPtr hdc, IntPtr hbm, uint start, uint lines, byte* bits, BITMAPINFOHEADER* info, uint usage);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteObject(IntPtr h);

    /// <summary>
    /// Thumbnail (or icon) of the file scaled to fit size×size, as top-down premultiplied BGRA.
    /// Null when the shell gives none, and always off Windows.
    /// </summary>
    public static (int Width, int Height, byte[]? Bgra)? TryGetThumbnailRaw(string path, int size)
    {
        if (!OperatingSystem.IsWindows()) return null;
        IntPtr hbm = IntPtr.Zero;
        try
        {
            if (SHCreateItemFromParsingName(path, IntPtr.Zero, IidShellItemImageFactory, out var factory) < 0 || factory is null)
                return null;
            try
            {
                // Flags 0 = SIIGBF_RESIZETOFIT: the thumbnail, or the file's icon when it has none.
                if (factory.GetImage(new SIZE { cx = size, cy = size }, 0, out hbm) < 0 || hbm == IntPtr.Zero)
                    return null;
            }
            finally
            {
                Marshal.ReleaseComObject(factory);
            }

            BITMAP bm;
            if (GetObjectW(hbm, sizeof(BITMAP), &bm) == 0 || bm.bmWidth <= 0 || bm.bmHeight <= 0) return null;
            int w = bm.bmWidth, h = bm.bmHeight;
            var bgra = new byte[w * h * 4];
            // A negative height asks GetDIBits for top-down rows.
            var info = new BITMAPINFOHEADER { biSize = (uint)sizeof(BITMAPINFOHEADER), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
            var dc = CreateCompatibleDC(IntPtr.Zero);
            try
            {
                fixed (byte* p = bgra)
                {
                    if (GetDIBits(dc, hbm, 0, (uint)h, p, &info, 0) == 0) return null;
                }
            }
            finally
            {
                DeleteDC(dc);
            }

            // Photo thumbnails often come with every alpha byte at 0: such a bitmap is opaque.
            bool senzaAlfa = true;
            for (int i = 3; i < bgra.Length && senzaAlfa; i += 4)
                senzaAlfa = bgra[i] == 0;
            if (senzaAlfa)
                for (int i = 3; i < bgra.Length; i += 4)
                    bgra[i] = 255;
            return (w, h, bgra);
        }
        catch (COMException)
        {
            return null;
        }
        finally
        {
            if (hbm != IntPtr.Zero) DeleteObject(hbm);
        }
    }

    /// <summary>Copies the BGRA pixels into a new bitmap; the caller disposes it.</summary>
    public static Bitmap CreateBitmapOnUiThread(int width, int height, byte[] bgra)
    {
        fixed (byte* p = bgra)
        {
            return new Bitmap(PixelFormat.Bgra8888, AlphaFormat.Premul, (IntPtr)p,
                new PixelSize(width, height), new Vector(96, 96), width * 4);
        }
    }
}
