/*
 * Wraps the welnoza_core native library in a disposable object that owns one engine handle,
 * created in the constructor and released once by Dispose or the finalizer. Every public instance
 * method except CancelPrint and Dispose first checks for disposal, then passes that handle to an
 * imported entry point. Calls that return text receive a UTF-8 JSON string, which ConsumeJson
 * decodes into a DTO and hands back to rp_free_string. Render and icon calls receive a raw RGBA
 * buffer plus its width, height and length, which CopyRgbaToWriteableBitmap copies into an
 * Avalonia WriteableBitmap before releasing it through rp_free_bytes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Media.Imaging;

namespace WelnoZa.UI.Interop;

/// <summary>
/// Wrapper idiomatico per le FFI stabili del core nativo WelnoZa.
/// Tutte le stringhe vengono scambiate come UTF-8 + memoria liberata tramite `rp_free_string`.
/// </summary>
public sealed partial class NativeCore : IDisposable
{
    /// <summary>
    /// Native engine handle passed as the first argument to every engine call; it is set to zero by
    /// Dispose after the engine is freed.
    /// </summary>
    private IntPtr _engine;
    /// <summary>
    /// Makes Dispose run its release logic only once, and makes the public methods throw
    /// ObjectDisposedException once it is set.
    /// </summary>
    private bool _disposed;

    // ------------------------------------------------------------------
    // P/Invoke native mapping (.NET LibraryImport source generation)
    // ------------------------------------------------------------------
    private const string DllName = "welnoza_core";

    [LibraryImport(DllName, EntryPoint = "rp_engine_new")]
    private static partial IntPtr SpEngineNew();

    [LibraryImport(DllName, EntryPoint = "rp_engine_free")]
    private static partial void SpEngineFree(IntPtr engine);

    [LibraryImport(DllName, EntryPoint = "rp_free_string")]
    private static partial void SpFreeString(IntPtr ptr);

    [LibraryImport(DllName, EntryPoint = "rp_free_bytes")]
    private static partial void SpFreeBytes(IntPtr ptr, nuint len);

    [LibraryImport(DllName, EntryPoint = "rp_get_printers_json")]
    private static partial IntPtr SpGetPrintersJson(IntPtr engine);

    [LibraryImport(DllName, EntryPoint = "rp_get_state_json")]
    private static partial IntPtr SpGetStateJson(IntPtr engine);

    [LibraryImport(DllName, EntryPoint = "rp_purge_trash")]
    private static partial nuint SpPurgeTrash(IntPtr engine, ulong maxAgeSecs, nuint maxItems);

    /// <summary>
    /// Unlike the other entry points, this one takes no engine handle, so cancelling is not tied to
    /// a particular instance.
    /// </summary>
    [LibraryImport(DllName, EntryPoint = "rp_cancel_print")]
    private static partial void RpCancelPrint();

    [LibraryImport(DllName, EntryPoint = "rp_set_layout_config_json")]
    private static partial IntPtr SpSetLayoutConfigJson(IntPtr engine, [MarshalAs(UnmanagedType.LPUTF8Str)] string configJson);

    [LibraryImport(DllName, EntryPoint = "rp_add_files_json")]
    private static partial IntPtr SpAddFilesJson(IntPtr engine, [MarshalAs(UnmanagedType.LPUTF8Str)] string pathsJson, nuint paginePerFoglio);

    [LibraryImport(DllName, EntryPoint = "rp_sync_queue_json")]
    private static partial IntPtr SpSyncQueueJson(IntPtr engine, [MarshalAs(UnmanagedType.LPUTF8Str)] string queueJson, nuint paginePerFoglio);

    [LibraryImport(DllName, EntryPoint = "rp_update_colors_only_json")]
    private static partial IntPtr SpUpdateColorsOnlyJson(IntPtr engine, [MarshalAs(UnmanagedType.LPUTF8Str)] string queueJson);

    [LibraryImport(DllName, EntryPoint = "rp_render_sheet_rgba")]
    private static partial IntPtr SpRenderSheetRgba(
        IntPtr engine,
        nuint faceIdx,
        int targetWidth,
        out uint outWidth,
        out uint outHeight,
        out nuint outLen);

    [LibraryImport(DllName, EntryPoint = "rp_render_sheet_tile_rgba")]
    private static partial IntPtr SpRenderSheetTileRgba(
        IntPtr engine,
        nuint faceIdx,
        float normX0,
        float normY0,
        float normX1,
        float normY1,
        int tileWidth,
        int tileHeight,
        out uint outWidth,
        out uint outHeight,
        out nuint outLen);

    [LibraryImport(DllName, EntryPoint = "rp_render_page_thumb_rgba")]
    private static partial IntPtr SpRenderPageThumbRgba(
        IntPtr engine,
        nuint queueIdx,
        nuint pageIdx,
        int maxSide,
        out uint outWidth,
        out uint outHeight,
        out nuint outLen);

    [LibraryImport(DllName, EntryPoint = "rp_print_or_export_json")]
    private static partial IntPtr SpPrintOrExportJson(
        IntPtr engine,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string printerName,
        nuint paginePerFoglio,
        ushort qualitaDpi,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string exportPdfPath,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string sheetRange);

    [LibraryImport(DllName, EntryPoint = "rp_load_icon_rgba")]
    private static partial IntPtr SpLoadIconRgba(
        IntPtr engine,
        [MarshalAs(UnmanagedType.LPUTF8Str)] string iconName,
        uint targetW,
        uint targetH,
        byte contrastMode,
        out uint outWidth,
        out uint outHeight,
        out nuint outLen);

    /// <summary>
    /// Shared by serialization and deserialization; case-insensitive matching only affects reading,
    /// so DTO properties bind whatever casing the native JSON uses.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
    {
        PropertyNameCaseInsensitive = true
    };

    public NativeCore()
    {
        // The variable is set before rp_engine_new runs, so it already exists in the process
        // environment when the engine is created.
        Environment.SetEnvironmentVariable("WELNOZA_BASE_DIR", AppContext.BaseDirectory);
        _engine = SpEngineNew();
        if (_engine == IntPtr.Zero)
        {
            throw new InvalidOperationException("Impossibile inizializzare il motore nativo welnoza_core.");
        }
    }

    /// <summary>
    /// Every pointer this method receives is returned to the native side, and it never returns
    /// null. A zero pointer, blank text or the JSON literal null each yield a fresh default T.
    /// </summary>
    private static T ConsumeJson<T>(IntPtr ptr) where T : new()
    {
        if (ptr == IntPtr.Zero) return new T();
        try
        {
            var raw = Marshal.PtrToStringUTF8(ptr);
            if (string.IsNullOrWhiteSpace(raw)) return new T();
            return JsonSerializer.Deserialize<T>(raw, JsonOpts) ?? new T();
        }
        finally
        {
            // Runs even when deserialization throws, so the native string is freed on the failure
            // path too. A zero pointer returns before the try and is never passed here.
            SpFreeString(ptr);
        }
    }

    public StampantiDto GetPrinters()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var ptr = SpGetPrintersJson(_engine);
        return ConsumeJson<StampantiDto>(ptr);
    }

    public StatoCodaDto GetState()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var ptr = SpGetStateJson(_engine);
        return ConsumeJson<StatoCodaDto>(ptr);
    }

    public StatoCodaDto SetLayoutConfig(LayoutConfigDto config)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The DTO is serialized with the shared options and sent as a UTF-8 string. The engine
        // answers with the full updated queue state, not just an acknowledgement.
        var json = JsonSerializer.Serialize(config, JsonOpts);
        var ptr = SpSetLayoutConfigJson(_engine, json);
        return ConsumeJson<StatoCodaDto>(ptr);
    }

    public StatoCodaDto AddFiles(IEnumerable<string> paths, int paginePerFoglio)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The paths go to the engine as a JSON array of strings, for example ["a.pdf","b.pdf"].
        var json = JsonSerializer.Serialize(paths, JsonOpts);
        var ptr = SpAddFilesJson(_engine, json, (nuint)paginePerFoglio);
        return ConsumeJson<StatoCodaDto>(ptr);
    }

    public StatoCodaDto SyncQueue(IEnumerable<CodaItemDto> coda, int paginePerFoglio)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var json = JsonSerializer.Serialize(coda, JsonOpts);
        var ptr = SpSyncQueueJson(_engine, json, (nuint)paginePerFoglio);
        return ConsumeJson<StatoCodaDto>(ptr);
    }

    /// <summary>
    /// Fast-path: applica SOLO le scelte colore/bianco&amp;nero del frontend senza
    /// riconteggio pagine né, soprattutto, senza re-analisi CMYK/ICC (la prod
    /// piu' lenta). La lista colori delle pagine e' gia' gestita dal core: il
    /// frontend reinvia solo `coda` (che porta bnTotale/bnSobrio/coloreMisto).
    /// </summary>
    public StatoCodaDto UpdateColorsOnly(IEnumerable<CodaItemDto> coda)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var json = JsonSerializer.Serialize(coda, JsonOpts);
        var ptr = SpUpdateColorsOnlyJson(_engine, json);
        return ConsumeJson<StatoCodaDto>(ptr);
    }

    public int PurgeTrash(int maxAgeSeconds, int maxItems)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Negative arguments are clamped to zero before the unsigned casts, so -5 becomes 0 rather
        // than wrapping to a huge value.
        ulong age = (ulong)Math.Max(0, maxAgeSeconds);
        nuint items = (nuint)Math.Max(0, maxItems);
        // The native count is narrowed to int for callers.
        return (int)SpPurgeTrash(_engine, age, items);
    }

    public WriteableBitmap? RenderSheetBitmap(int faceIdx, int targetWidth = 2000)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The native call reports the actual output width and height; targetWidth is only a
        // request, and the copy helper sizes the bitmap from what the engine returns.
        var ptr = SpRenderSheetRgba(_engine, (nuint)faceIdx, targetWidth, out var w, out var h, out var len);
        return CopyRgbaToWriteableBitmap(ptr, w, h, len);
    }

    public WriteableBitmap? RenderSheetTileBitmap(
        int faceIdx,
        float normX0,
        float normY0,
        float normX1,
        float normY1,
        int tileWidth,
        int tileHeight)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The four normalized coordinates select a region of the face, and tileWidth by tileHeight
        // is the requested pixel size of the rendered tile.
        var ptr = SpRenderSheetTileRgba(_engine, (nuint)faceIdx, normX0, normY0, normX1, normY1, tileWidth, tileHeight,
            out var w, out var h, out var len);
        return CopyRgbaToWriteableBitmap(ptr, w, h, len);
    }

    public WriteableBitmap? RenderPageThumbBitmap(int queueIdx, int pageIdx, int maxSide = 240)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var ptr = SpRenderPageThumbRgba(_engine, (nuint)queueIdx, (nuint)pageIdx, maxSide,
            out var w, out var h, out var len);
        return CopyRgbaToWriteableBitmap(ptr, w, h, len);
    }

    public EsitoOperazioneDto PrintOrExport(string printerName, int paginePerFoglio, ushort qualitaDpi, string exportPdfPath = "", string sheetRange = "")
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The empty-string defaults are still marshalled as valid UTF-8 strings, so the native
        // side always receives non-null pointers for the export path and sheet range.
        var ptr = SpPrintOrExportJson(_engine, printerName, (nuint)paginePerFoglio, qualitaDpi, exportPdfPath, sheetRange);
        return ConsumeJson<EsitoOperazioneDto>(ptr);
    }

    public void CancelPrint()
    {
        // No disposal exception here; after Dispose the call is silently skipped.
        if (!_disposed) RpCancelPrint();
    }

    /// <summary>
    /// WCAG relative-luminance based contrast-mode decision; rule of thumb
    /// (Adobe Spectrum / Fluent): threshold around 0.4, we use 0.36 to keep the
    /// "light" icons in the common case (now that the sidebar is light).
    /// </summary>
    public static IconContrastMode ComputeContrastMode(Avalonia.Media.Color surface, Avalonia.Media.Color? backdropBase = null)
    {
        // Alpha-composites the surface over the backdrop, which defaults to opaque #F3F3F3, before
        // measuring luminance; a surface with A = 0 is measured as the backdrop alone.
        var bg = backdropBase ?? Avalonia.Media.Color.FromRgb(0xF3, 0xF3, 0xF3);
        var alpha = surface.A / 255.0;
        var r = (surface.R * alpha + bg.R * (1 - alpha)) / 255.0;
        var g = (surface.G * alpha + bg.G * (1 - alpha)) / 255.0;
        var b = (surface.B * alpha + bg.B * (1 - alpha)) / 255.0;
        static double Linearize(double c) => c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
        // Worked example: an opaque #808080 gives about 0.502 per channel, which linearizes to
        // about 0.216, so the result is Light. Black at A = 128 over the default backdrop blends
        // to about 0.475 and linearizes to about 0.191, also Light.
        var luminance = 0.2126 * Linearize(r) + 0.7152 * Linearize(g) + 0.0722 * Linearize(b);
        // Only luminance at or above 0.36 maps to Dark. Opaque white (1.0) and the bare default
        // backdrop (about 0.896) both give Dark.
        return luminance < 0.36 ? IconContrastMode.Light : IconContrastMode.Dark;
    }

    public WriteableBitmap? LoadIconBitmap(string iconName, int targetWidth = 64, int targetHeight = 64, IconContrastMode contrastMode = IconContrastMode.Original)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Blank or null names return null before any native call.
        if (string.IsNullOrWhiteSpace(iconName)) return null;

        // Requested sizes are clamped to 16..512 before the unsigned cast, so 8 becomes 16 and
        // 1000 becomes 512. The enum value is passed as its byte code.
        var ptr = SpLoadIconRgba(_engine, iconName, (uint)Math.Clamp(targetWidth, 16, 512), (uint)Math.Clamp(targetHeight, 16, 512),
            (byte)contrastMode, out var w, out var h, out var len);
        return CopyRgbaToWriteableBitmap(ptr, w, h, len);
    }

    private static unsafe WriteableBitmap? CopyRgbaToWriteableBitmap(IntPtr ptr, uint width, uint height, nuint len)
    {
        // A zero pointer, zero width, zero height or zero length each yield null with no bitmap
        // created.
        if (ptr == IntPtr.Zero || width == 0 || height == 0 || len == 0) return null;

        // The pixels are treated as straight (unpremultiplied) RGBA at 96 DPI, matching the layout
        // of the native buffer.
        try
        {
            // Assumiamo buffer sorgente in RGBA8888 (rp_render_sheet_rgba) --> Avalonia PixelFormat.Rgba8888
            var wb = new WriteableBitmap(
                new PixelSize((int)width, (int)height),
                new Vector(96, 96),
                PixelFormat.Rgba8888,
                AlphaFormat.Unpremul);

            using (var fb = wb.Lock())
            {
                // Source rows are tightly packed at four bytes per pixel, while the locked
                // framebuffer may pad each row to RowBytes.
                int srcStride = (int)width * 4;
                byte* pSrc = (byte*)ptr.ToPointer();
                byte* pDst = (byte*)fb.Address.ToPointer();
                for (int y = 0; y < (int)height; y++)
                {
                    // Copies srcStride bytes into a destination row of capacity RowBytes. With
                    // width 3, source rows start every 12 bytes while destination rows start every
                    // RowBytes bytes, for example every 16.
                    Buffer.MemoryCopy(pSrc + (y * srcStride), pDst + (y * fb.RowBytes), fb.RowBytes, srcStride);
                }
            }
            return wb;
        }
        finally
        {
            // The native buffer is returned with its reported length whether the bitmap was built
            // or an exception was thrown during creation or copying.
            SpFreeBytes(ptr, len);
        }
    }

    public void Dispose()
    {
        // Repeated calls, including the finalizer running after an explicit Dispose, skip the
        // release.
        if (!_disposed)
        {
            if (_engine != IntPtr.Zero)
            {
                SpEngineFree(_engine);
                // Clearing the handle guarantees rp_engine_free never receives the same pointer
                // twice.
                _engine = IntPtr.Zero;
            }
            _disposed = true;
        }
        // Once Dispose has run, the finalizer is suppressed.
        GC.SuppressFinalize(this);
    }

    ~NativeCore()
    {
        // If the object is never disposed explicitly, this path still frees the native engine.
        Dispose();
    }
}
