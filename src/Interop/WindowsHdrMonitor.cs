/*
 * Finds whether the monitor showing a window has HDR on and its SDR white level, and darkens SDR
 * colours or bitmap pixels so they look as on a gamma 2.2 display. QueryForWindow goes from the
 * window to its monitor's GDI device name, matches that name against the active DisplayConfig
 * paths, then asks the matched target for its advanced-colour state and white level. The gamma
 * table is built once at type load and shared by the colour and bitmap helpers; off Windows or on
 * any failed query the answer is HDR off at 80 nits.
 */
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace WelnoZa.UI.Interop;

/// <summary>Stato HDR del monitor di una finestra.</summary>
internal readonly record struct HdrMonitorInfo(bool HdrEnabled, double SdrWhiteNits);

/// <summary>
/// Rilevamento HDR per monitor (Windows DisplayConfig) e compensazione gamma 2.2 dei colori SDR:
/// with HDR on, Windows decodes SDR content with the piecewise sRGB curve, which lifts dark tones
/// compared with the gamma 2.2 a desktop monitor shows. The compensation pre-distorts each channel
/// so that the sRGB decode yields the gamma 2.2 value.
/// </summary>
internal static unsafe partial class WindowsHdrMonitor
{
    /// <summary>SDR reference white in nits, also the answer when nothing can be queried.</summary>
    private const double SdrWhiteDefaultNits = 80.0;

    /// <summary>
    /// Built once when the type is first used; both compensation helpers index it with a channel
    /// value 0–255.
    /// </summary>
    private static readonly byte[] LutGamma22 = CreaLutGamma22();

    /// <summary>
    /// Each entry decodes i with gamma 2.2, then re-encodes with the sRGB curve (linear segment
    /// below 0.0031308), so the endpoints stay put and shadows drop: 0→0, 255→255, 8→2, 32→26,
    /// 128→129.
    /// </summary>
    private static byte[] CreaLutGamma22()
    {
        var lut = new byte[256];
        for (int i = 0; i < 256; i++)
        {
            double lineare = Math.Pow(i / 255.0, 2.2);
            double srgb = lineare <= 0.0031308 ? lineare * 12.92 : 1.055 * Math.Pow(lineare, 1 / 2.4) - 0.055;
            lut[i] = (byte)Math.Clamp(Math.Round(srgb * 255.0), 0, 255);
        }
        return lut;
    }

    /// <summary>
    /// Alpha passes through; only R, G and B go through the table.
    /// </summary>
    public static Color CompensaColoreGamma22(Color c) =>
        Color.FromArgb(c.A, LutGamma22[c.R], LutGamma22[c.G], LutGamma22[c.B]);

    /// <summary>Applies the LUT in place to the three colour bytes of every 32-bit pixel; alpha is the fourth byte.</summary>
    public static void ApplicaLutGamma22SuBitmap(WriteableBitmap bmp)
    {
        // The lock gives direct access to the pixels and is released by the using when the loop
        // ends.
        using var fb = bmp.Lock();
        int w = fb.Size.Width;
        for (int y = 0; y < fb.Size.Height; y++)
        {
            // Rows are stepped by RowBytes rather than width×4 because rows may be padded; the
            // long cast keeps the offset of large bitmaps from overflowing int.
            byte* riga = (byte*)fb.Address + (long)y * fb.RowBytes;
            for (int x = 0; x < w; x++)
            {
                byte* px = riga + x * 4;
                px[0] = LutGamma22[px[0]];
                px[1] = LutGamma22[px[1]];
                px[2] = LutGamma22[px[2]];
            }
        }
    }

    /// <summary>
    /// HDR state of the monitor that shows the window. Off Windows, or when the monitor cannot be
    /// matched, HDR is off at the 80-nit SDR white.
    /// </summary>
    public static HdrMonitorInfo QueryForWindow(IntPtr hwnd)
    {
        // One fallback value shared by every early exit.
        var nessuno = new HdrMonitorInfo(false, SdrWhiteDefaultNits);
        if (!OperatingSystem.IsWindows() || hwnd == IntPtr.Zero) return nessuno;

        // DEFAULTTONEAREST still yields a monitor for a window that is off screen or spans two.
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        // cbSize tells GetMonitorInfoW to fill the extended struct, which carries the device name.
        var mi = new MONITORINFOEXW { cbSize = (uint)sizeof(MONITORINFOEXW) };
        if (monitor == IntPtr.Zero || !GetMonitorInfoW(monitor, ref mi)) return nessuno;
        // Reads szDevice up to its terminating null; this name is what each DisplayConfig source
        // is compared with.
        string dispositivo = new string(mi.szDevice);

        // Asks how many active paths and modes exist so the arrays can be sized.
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint nPercorsi, out uint nModi) != 0) return nessuno;
        var percorsi = new DISPLAYCONFIG_PATH_INFO[nPercorsi];
        var modi = new DISPLAYCONFIG_MODE_INFO[nModi];
        // The arrays are pinned so QueryDisplayConfig can write straight into them; the modes are
        // not read but must be supplied.
        fixed (DISPLAYCONFIG_PATH_INFO* pPercorsi = percorsi)
        fixed (DISPLAYCONFIG_MODE_INFO* pModi = modi)
        {
            // The ref counts come back as the numbers actually written, so the loop below walks
            // only filled entries.
            if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref nPercorsi, pPercorsi, ref nModi, pModi, IntPtr.Zero) != 0)
                return nessuno;
        }

        // The first path whose source carries the window's GDI device name decides the answer.
        for (int i = 0; i < nPercorsi; i++)
        {
            var p = percorsi[i];
            var sorgente = new DISPLAYCONFIG_SOURCE_DEVICE_NAME();
            // Source queries use the path's source adapter and id; the colour and white-level
            // queries below use the target ones.
            sorgente.header = Intestazione(DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, sizeof(DISPLAYCONFIG_SOURCE_DEVICE_NAME), p.sourceAdapterId, p.sourceId);
            if (DisplayConfigGetDeviceInfo(&sorgente.header) != 0
                || !string.Equals(new string(sorgente.viewGdiDeviceName), dispositivo, StringComparison.OrdinalIgnoreCase))
                continue;

            var colore = new DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO();
            colore.header = Intestazione(DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO, sizeof(DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO), p.targetAdapterId, p.targetId);
            // A failure here ends the search, giving the fallback rather than trying other paths.
            if (DisplayConfigGetDeviceInfo(&colore.header) != 0) return nessuno;
            // Bit 1 of the value is advancedColorEnabled (HDR on for this monitor).
            bool hdr = (colore.value & 0x2) != 0;

            var bianco = new DISPLAYCONFIG_SDR_WHITE_LEVEL();
            bianco.header = Intestazione(DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL, sizeof(DISPLAYCONFIG_SDR_WHITE_LEVEL), p.targetAdapterId, p.targetId);
            // SDRWhiteLevel is in thousandths of the 80-nit reference: 1000 = 80 nits.
            double nits = DisplayConfigGetDeviceInfo(&bianco.header) == 0
                ? bianco.SDRWhiteLevel / 1000.0 * SdrWhiteDefaultNits
                : SdrWhiteDefaultNits;
            // A path matched by name but with unreadable white level still reports its HDR state,
            // with 80 nits.
            return new HdrMonitorInfo(hdr, nits);
        }
        // No active path matched the monitor's device name.
        return nessuno;
    }

    /// <summary>
    /// Size is that of the whole request packet; since the header is its first field, a pointer to
    /// the header reaches the full packet.
    /// </summary>
    private static DISPLAYCONFIG_DEVICE_INFO_HEADER Intestazione(int tipo, int dimensione, LUID adattatore, uint id) =>
        new() { type = tipo, size = dimensione, adapterId = adattatore, id = id };

    /// <summary>
    /// Codes for the Win32 calls above, named after their Windows SDK constants.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_ADVANCED_COLOR_INFO = 9;
    private const int DISPLAYCONFIG_DEVICE_INFO_GET_SDR_WHITE_LEVEL = 11;

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MONITORINFOEXW
    {
        public uint cbSize;
        public int rcMonitorLeft, rcMonitorTop, rcMonitorRight, rcMonitorBottom;
        public int rcWorkLeft, rcWorkTop, rcWorkRight, rcWorkBottom;
        public uint dwFlags;
        /// <summary>
        /// Fixed 32-character buffer for the null-terminated device name, inline as in the native
        /// struct.
        /// </summary>
        public fixed char szDevice[32];
    }

    /// <summary>DISPLAYCONFIG_PATH_INFO (72 bytes): source info, target info, flags.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        /// <summary>
        /// Field order mirrors the native struct exactly, since QueryDisplayConfig writes the array
        /// by raw layout.
        /// </summary>
        public LUID sourceAdapterId;
        public uint sourceId;
        public uint sourceModeInfoIdx;
        public uint sourceStatusFlags;
        public LUID targetAdapterId;
        public uint targetId;
        public uint targetModeInfoIdx;
        public int outputTechnology;
        public int rotation;
        public int scaling;
        public uint refreshRateNumerator;
        public uint refreshRateDenominator;
        public int scanLineOrdering;
        public int targetAvailable;
        public uint targetStatusFlags;
        public uint flags;
    }

    /// <summary>DISPLAYCONFIG_MODE_INFO: only its size matters here.</summary>
    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        /// <summary>
        /// Size = 64 reserves the native entry size; the single field only anchors the layout.
        /// </summary>
        public int infoType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public int type;
        public int size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public fixed char viewGdiDeviceName[32];
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_GET_ADVANCED_COLOR_INFO
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint value;
        public int colorEncoding;
        public uint bitsPerColorChannel;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_SDR_WHITE_LEVEL
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint SDRWhiteLevel;
    }

    [LibraryImport("user32.dll")]
    private static partial IntPtr MonitorFromWindow(IntPtr hwnd, uint flags);

    [LibraryImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetMonitorInfoW(IntPtr monitor, ref MONITORINFOEXW info);

    [LibraryImport("user32.dll")]
    private static partial int GetDisplayConfigBufferSizes(uint flags, out uint numPathArrayElements, out uint numModeInfoArrayElements);

    [LibraryImport("user32.dll")]
    private static partial int QueryDisplayConfig(uint flags, ref uint numPathArrayElements, DISPLAYCONFIG_PATH_INFO* pathArray,
        ref uint numModeInfoArrayElements, DISPLAYCONFIG_MODE_INFO* modeInfoArray, IntPtr currentTopologyId);

    [LibraryImport("user32.dll")]
    private static partial int DisplayConfigGetDeviceInfo(DISPLAYCONFIG_DEVICE_INFO_HEADER* requestPacket);
}
