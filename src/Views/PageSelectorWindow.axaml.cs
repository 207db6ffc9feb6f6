using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WelnoZa.UI.Interop;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Linq;
using System.Threading.Tasks;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow
{
    private readonly MainWindow _owner;
    /// <summary>
    /// -1 is the value left by the parameterless constructor, which also leaves _owner unset.
    /// </summary>
    private readonly int _idxCoda = -1;
    private readonly CodaItemDto _item = new();
    private readonly List<WriteableBitmap> _miniatureSelettore = new();
    private readonly List<PageSelEntry> _vociSelettore = new();
    private readonly List<PageSelectorCardVisual> _pageSelectorCards = new();

    /// <summary>True quando l'utente conferma la selezione delle pagine.</summary>
    public bool Confirmed { get; private set; }

    private double _pageSelectorZoom = 1.0;

    // ── Drag-to-reorder state ────────────────────────────────────────────
    private int    _psHoldSlotIdx   = -1;      // slot under hold timer
    private int    _psDragSlotIdx   = -1;      // source slot actually dragged (-1 = not dragging)
    private int    _psDragTargetIdx = -1;      // current preview target slot
    private double _psFloatingW     = 140.0;  // scaled card width (set on press)
    private double _psFloatingH     = 192.0;  // scaled card height (set on press)

    // ── Velocity tracking for tilt ───────────────────────────────────────
    private readonly List<(Point pos, long tickMs)> _psVelSamples = new();
    private readonly Stopwatch _psDragSw = new();

    // ── Physics-based rest snapshots ─────────────────────────────────────
    private readonly List<Point>  _psRestItemOrigins  = new(); // card.Container near-zeroed position
    private readonly List<Point>  _psRestShellOrigins = new(); // card.PhysicsShell actual Canvas position
    private readonly List<Size>   _psRestShellSizes   = new(); // PhysicsShell actual size

    // ── Slider drag ──────────────────────────────────────────────────────
    private bool   _draggingPageSelSlider;
    private bool   _pageSelSliderPendingDrag;
    private double _pageSelSliderPressY;

    // ── Animation counters ───────────────────────────────────────────────
    private int _pageZoomAnimId;
    private int _pageSelScrollAnimId;

    // ── Selection knob animation ──────────────────────────────────────────
    private TranslateTransform? _pageSelKnobMagnetTx;
    private ScaleTransform?     _pageSelKnobScaleTx;

    // ── Drag state ───────────────────────────────────────────────────────
    private bool    _psDragLanding;
    private Point   _psPressPos;
    private Point   _psLastPointerPos; // last known pointer position, used as pivot for hold transforms
    private IPointer?    _psDragPointer;
    private DispatcherTimer? _psHoldTimer;
    private Border?          _psFloatingPage;
    private Border?          _psSlotPlaceholder;
    private ScaleTransform?  _psFloatingScale;
    private RotateTransform? _psFloatingTilt;
    private bool    _windowClosed;

    // ── Marquee/lasso selection state ─────────────────────────────────────
    private bool    _psMarqueePending;
    private bool    _psMarqueeActive;
    private Point   _psMarqueeStartPos;
    private IPointer?     _psMarqueePointer;
    private Border?       _psMarqueeRect;
    private bool[]?       _psMarqueeInitialSel;
    private int     _lastClickedSlotIdx = -1;

    public PageSelectorWindow()
    {
        InitializeComponent();
        AcrylicSurfaceBorder = PageSelectorCard;
    }

    internal PageSelectorWindow(MainWindow owner, int idxCoda, CodaItemDto item)
    {
        ArgumentNullException.ThrowIfNull(owner);
        _owner   = owner;
        _idxCoda = idxCoda;
        _item    = item;
        InitializeComponent();
        AcrylicSurfaceBorder = PageSelectorCard;
        AttachHeaderDrag(PageSelectorHeaderGrid);

        // Tutti gli 8 bordi di ridimensionamento (4 lati + 4 angoli) — minimo 500x360.
        CanResize = true;
        CollegaManigliaResizeCentrato(PageSelectorResizeLeft,        -1,  0);
        CollegaManigliaResizeCentrato(PageSelectorResizeRight,        1,  0);
        CollegaManigliaResizeCentrato(PageSelectorResizeTop,          0, -1);
        CollegaManigliaResizeCentrato(PageSelectorResizeBottom,       0,  1);
        CollegaManigliaResizeCentrato(PageSelectorResizeTopLeft,     -1, -1);
        CollegaManigliaResizeCentrato(PageSelectorResizeTopRight,     1, -1);
        CollegaManigliaResizeCentrato(PageSelectorResizeBottomLeft,  -1,  1);
        CollegaManigliaResizeCentrato(PageSelectorResizeBottomRight,  1,  1);

        // Effetto "incavo" sulla pista verticale dello slider zoom — stesso pattern di MarginiSlider.
        PageSelectorSliderTrack.BoxShadow = VertTrackInsetShadow;

        // Calamita + scala micro per il pallino di selezione pagina.
        (_pageSelKnobMagnetTx, _pageSelKnobScaleTx) = CreaTrasformazioniCalamitaPallino(PageSelectorSliderKnob);

        // Ripristina dimensioni dell'ultima sessione di questa finestra.
        Width  = _owner.PageSelectorSavedWidth;
        Height = _owner.PageSelectorSavedHeight;

        InizializzaVociDaElemento();

        TxtTitoloSelettorePagine.Text = $"Seleziona & Ordina Pagine — {_item.Nome}";
        var accentoScuro = _owner.OttieniColoreAccentoScuro();
        IconConfermaPagineHost.Content = _owner.CreaIconaAdattiva("conferma", 14, 14, accentoScuro, false, "✓");
        AggiornaIconeModalePagine();

        CollegaEventi();
        Opened += async (_, _) =>
        {
            // Porta subito la griglia in cima, poi misura lo slider dopo il burst di layout iniziale.
            PageSelectorScrollViewer.Offset = new Vector(0, 0);
            // Slider measurement is deferred until the initial layout has produced real sizes.
            Dispatcher.UIThread.Post(() =>
            {
                AggiornaSliderZoomPagine();
                AggiornaSliderSelettorePagine();
            }, DispatcherPriority.Loaded);
            await CaricaMiniatureInBackgroundAsync();
        };
        Closed += (_, _) =>
        {
            _windowClosed = true;
            // The size is saved only if it meets the 500x360 minimum, so a window closed before
            // layout does not store a tiny size for the next session.
            if (Bounds.Width >= 500 && Bounds.Height >= 360)
            {
                _owner.PageSelectorSavedWidth  = Math.Round(Bounds.Width);
                _owner.PageSelectorSavedHeight = Math.Round(Bounds.Height);
            }
            // This is set before cleanup so a thumbnail load still running sees it and disposes
            // its bitmaps instead of adding them.
            AnnullaHoldEDragPaginaSelettore();
            PulisciMiniatureSelettore();
        };

        ActualThemeVariantChanged += (_, _) =>
        {
            AggiornaIconeModalePagine();
            foreach (var card in _pageSelectorCards)
                card.RefreshAppearance();
        };
    }

    // Ridimensiona la finestra mantenendone fisso il centro (il bordo opposto si muove in modo speculare).
    private void CollegaManigliaResizeCentrato(Control handle, int dirX, int dirY)
    {
        bool   active       = false;
        int    startCursorX = 0;
        int    startCursorY = 0;
        double startW       = 780.0;
        double startH       = 560.0;
        int    centerPxX    = 0;
        int    centerPxY    = 0;

        handle.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(handle).Properties.IsLeftButtonPressed) return;
            // If the screen cursor cannot be read the drag never becomes active, so later moves
            // are ignored.
            if (!Win32Cursor.TryGetCursorPos(out startCursorX, out startCursorY)) return;

            // RenderScaling at or below 0.1 is treated as invalid and replaced by 1, which avoids
            // dividing by zero or a near-zero value.
            double scala = RenderScaling > 0.1 ? RenderScaling : 1.0;
            // Bounds below 100 is treated as not yet measured. The code then falls back to Width,
            // or 780 if Width is NaN, and the same rule applies to the height with 560.
            startW = Bounds.Width  > 100 ? Bounds.Width  : (double.IsNaN(Width)  ? 780.0 : Width);
            startH = Bounds.Height > 100 ? Bounds.Height : (double.IsNaN(Height) ? 560.0 : Height);
            // The centre is fixed once at press time, so rounding during later moves cannot make
            // the window drift.
            centerPxX = Position.X + (int)Math.Round(startW * 0.5 * scala);
            centerPxY = Position.Y + (int)Math.Round(startH * 0.5 * scala);
            active = true;
            e.Pointer.Capture(handle);
            e.Handled = true;
        };

        handle.PointerMoved += (_, e) =>
        {
            if (!active) return;
            if (!Win32Cursor.TryGetCursorPos(out int cursorX, out int cursorY)) return;

            double scala = RenderScaling > 0.1 ? RenderScaling : 1.0;
            // The cursor is read in screen pixels; dividing by the render scale turns the delta
            // into the same logical units as Width and Height.
            double dx = (cursorX - startCursorX) / scala;
            double dy = (cursorY - startCursorY) / scala;

            // The maximum follows the owner's size minus a margin only when the owner is wide
            // enough. Otherwise it falls back to fixed limits, and it never drops below the
            // 500x360 minimum.
            double maxW = _owner is not null && _owner.Bounds.Width > 540
                ? Math.Max(500.0, _owner.Bounds.Width - 40)
                : 1200.0;
            double maxH = _owner is not null && _owner.Bounds.Height > 420
                ? Math.Max(360.0, _owner.Bounds.Height - 56)
                : 820.0;

            // The factor 2 keeps the centre fixed: both edges move by the drag distance, so
            // dragging the right edge 30 px widens a 780 px window to 840 px. dirX of 0 leaves the
            // width at its pressed value; results are clamped to 500 and the owner-based maximum.
            double nuovaW = dirX != 0 ? Math.Round(Math.Clamp(startW + dirX * 2.0 * dx, 500.0, maxW)) : startW;
            double nuovaH = dirY != 0 ? Math.Round(Math.Clamp(startH + dirY * 2.0 * dy, 360.0, maxH)) : startH;

            Width  = nuovaW;
            Height = nuovaH;
            // Position is in physical pixels, so the half size is scaled by RenderScaling before
            // being subtracted from the pixel centre captured on press. At scale 1.5 and width
            // 840, the left edge goes 630 px left of the centre.
            Position = new PixelPoint(
                centerPxX - (int)Math.Round(nuovaW * 0.5 * scala),
                centerPxY - (int)Math.Round(nuovaH * 0.5 * scala));
            e.Handled = true;
        };

        handle.PointerReleased += (_, e) =>
        {
            if (!active) return;
            active = false;
            e.Pointer.Capture(null);
            // The grid and slider are remeasured only when the drag ends, not on each move.
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
            e.Handled = true;
        };

        // Losing capture ends the resize the same way a release does, so the grid and slider still
        // get remeasured.
        handle.PointerCaptureLost += (_, _) =>
        {
            if (!active) return;
            active = false;
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
        };
    }

    // Costruisce le voci del selettore dalla sequenza personalizzata (se presente) o dall'intervallo di pagine.
    private void InizializzaVociDaElemento()
    {
        _vociSelettore.Clear();

        var sequenza = _item.SequenzaPagineCustom;
        // A non-empty custom sequence takes precedence over the page range. Negative entries
        // become selected blank pages, and indices at or beyond NumPagine are dropped.
        if (sequenza != null && sequenza.Count > 0)
        {
            var usate = new HashSet<int>();
            foreach (int idx in sequenza)
            {
                if (idx < 0)
                {
                    // Pagina bianca inserita.
                    _vociSelettore.Add(new PageSelEntry { OrigPageIdx = -1, Selected = true, RotationDeg = 0 });
                }
                else if (idx < _item.NumPagine)
                {
                    // This tracks pages already placed, so a page listed twice in the sequence
                    // gets two entries but is not appended again as deselected.
                    usate.Add(idx);
                    // Pages with no stored rotation default to 0 degrees.
                    ushort rot = _item.RotazioniPagine.TryGetValue(idx, out var r) ? r : (ushort)0;
                    _vociSelettore.Add(new PageSelEntry { OrigPageIdx = idx, Selected = true, RotationDeg = rot });
                }
            }

            // Le pagine non presenti nella sequenza vengono accodate come deselezionate.
            for (int i = 0; i < _item.NumPagine; i++)
            {
                if (usate.Contains(i)) continue;
                ushort rot = _item.RotazioniPagine.TryGetValue(i, out var r) ? r : (ushort)0;
                _vociSelettore.Add(new PageSelEntry { OrigPageIdx = i, Selected = false, RotationDeg = rot });
            }
            return;
        }

        // Without a sequence every page appears in its original order, selected only if it falls
        // in the parsed range.
        var selezionate = ParseIntervallo(_item.IntervalloPagine, _item.NumPagine);
        for (int i = 0; i < _item.NumPagine; i++)
        {
            ushort rot = _item.RotazioniPagine.TryGetValue(i, out var r) ? r : (ushort)0;
            _vociSelettore.Add(new PageSelEntry { OrigPageIdx = i, Selected = selezionate.Contains(i), RotationDeg = rot });
        }
    }

    private async Task CaricaMiniatureInBackgroundAsync()
    {
        int numPagine = _item.NumPagine;
        var miniature = await _owner.CaricaMiniaturePagineDocumentoAsync(_idxCoda, numPagine);

        // La finestra è stata chiusa durante il caricamento: rilascia subito le bitmap.
        if (_windowClosed)
        {
            foreach (var bmp in miniature)
                bmp.Dispose();
            return;
        }

        _miniatureSelettore.AddRange(miniature);
        RicostruisciGrigliaSelettore();
        AggiornaIconeModalePagine();
        AggiornaSliderZoomPagine();
        // The grid and slider are remeasured at Loaded priority, after the rebuilt grid has had a
        // layout pass.
        Dispatcher.UIThread.Post(() =>
        {
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
        }, DispatcherPriority.Loaded);
    }
}
