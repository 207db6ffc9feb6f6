/*
 * Builds the page selector window in code and holds its state: the working list of entries, one
 * card per entry, the loaded thumbnails, and the fields used by the drag, marquee and slider
 * gestures. The constructor fills the entries from the queue item's custom sequence or interval
 * text and wires the handlers. It builds no cards; CaricaMiniatureInBackgroundAsync builds them
 * once the thumbnails arrive after the window opens. The remaining methods keep the scroll slider,
 * smooth scrolling, centred resizing and card sizing in step with the window and the zoom.
 */
using System;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Layout;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WelnoZa.UI.Interop;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace WelnoZa.UI.Views;

/// <summary>
/// Finestra modale flyout-style per la selezione pagina.
/// </summary>
public partial class PageSelectorWindow : AcrylicModalWindow
{
    /// <summary>
    /// Main window that supplies icons, theme colours, thumbnail loading and the saved window size.
    /// </summary>
    private readonly MainWindow _owner;
    /// <summary>
    /// Queue index passed along when the thumbnails are loaded.
    /// </summary>
    private readonly int _idxCoda = -1;
    private readonly CodaItemDto _item = new();
    /// <summary>
    /// Thumbnails indexed by original page. They are owned here and disposed when the window
    /// closes.
    /// </summary>
    private readonly List<WriteableBitmap> _miniatureSelettore = new();
    /// <summary>
    /// Working copy edited by the UI; the item is touched only on confirm.
    /// </summary>
    private readonly List<PageSelEntry> _vociSelettore = new();
    /// <summary>
    /// One visual per entry at the same index, rebuilt together with the grid.
    /// </summary>
    private readonly List<PageSelectorCardVisual> _pageSelectorCards = new();

    /// <summary>True quando l'utente conferma la selezione delle pagine.</summary>
    public bool Confirmed { get; private set; }

    /// <summary>
    /// Multiplier for the card size, kept within 0.75–1.50 by ImpostaZoomPagine; at 1.0 the longest
    /// side of a sheet is 170 px.
    /// </summary>
    private double _pageSelectorZoom = 1.0;

    // ── Drag-to-reorder state ────────────────────────────────────────────
    private int    _psHoldSlotIdx   = -1;      // slot under hold timer
    private int    _psDragSlotIdx   = -1;      // source slot actually dragged (-1 = not dragging)
    private int    _psDragTargetIdx = -1;      // current preview target slot
    private double _psFloatingW     = 140.0;  // scaled card width (set on press)
    private double _psFloatingH     = 192.0;  // scaled card height (set on press)

    // ── Velocity tracking for tilt ───────────────────────────────────────
    private readonly List<(Point pos, long ms)> _psVelSamples = new();
    private readonly Stopwatch _psDragSw = new();

    // ── Rest snapshots (taken at drag start) ─────────────────────────────
    private readonly List<Point>  _psRestItemOrigins  = new(); // card.ItemPanel position in the grid panel
    private readonly List<Point>  _psRestShellOrigins = new(); // card.PageShadowShell rest position in the grid panel
    private readonly List<Size>   _psRestShellSizes   = new(); // PageShadowShell size (sides swapped for a quarter turn)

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
    private Point   _psLastPointerPos; // last known pointer position, where the drag starts when the hold timer fires
    private IPointer?    _psDragPointer;
    private DispatcherTimer? _psHoldTimer;
    private Border?          _psFloatingPage;
    private Border?          _psSlotPlaceholder;
    private ScaleTransform?  _psFloatingScale;
    private RotateTransform? _psFloatingTilt;
    /// <summary>
    /// Set on close, so a thumbnail load that finishes later disposes its bitmaps instead of
    /// keeping them.
    /// </summary>
    private bool    _windowClosed;

    // ── Marquee/lasso selection state ─────────────────────────────────────
    private bool    _psMarqueePending;
    private bool    _psMarqueeActive;
    private Point   _psMarqueeStartPos;
    private IPointer?     _psMarqueePointer;
    private Border?       _psMarqueeRect;
    /// <summary>
    /// Selected flags at marquee start, one per entry; each update combines them with the band.
    /// </summary>
    private bool[]?       _psMarqueeInitialSel;
    /// <summary>
    /// Anchor for Shift-click range selection; -1 until the first click.
    /// </summary>
    private int     _lastClickedSlotIdx = -1;

    /// <summary>
    /// Builds only the visual tree; no entries, handlers or owner are set up.
    /// </summary>
    public PageSelectorWindow()
    {
        InitializeComponent();
        AcrylicSurfaceBorder = PageSelectorCard;
    }

    /// <summary>
    /// The order of steps matters: the tree must exist before any control is used, the entries must
    /// exist before AggiornaIconeModalePagine reads their selection, and the handlers are wired
    /// exactly once.
    /// </summary>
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
        // The grid starts empty. The slider is measured once layout has run, then
        // CaricaMiniatureInBackgroundAsync builds the cards.
        Opened += async (_, _) =>
        {
            // Porta subito la griglia in cima, poi misura lo slider dopo il burst di layout iniziale.
            PageSelectorScrollViewer.Offset = new Vector(0, 0);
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
            // Sizes below the 500 × 360 minimum, such as a window never measured, are not saved.
            if (Bounds.Width >= 500 && Bounds.Height >= 360)
            {
                _owner.PageSelectorSavedWidth  = Math.Round(Bounds.Width);
                _owner.PageSelectorSavedHeight = Math.Round(Bounds.Height);
            }
            AnnullaHoldEDragPaginaSelettore();
            PulisciMiniatureSelettore();
        };

        // A theme switch redraws the toolbar icons and each card, whose colours depend on the dark
        // variant and the accent.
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
        // The screen cursor is read only on Windows. Elsewhere the handle resizes the window from
        // the dragged edge through Avalonia, and the grid follows the ScrollViewer's new size.
        if (!OperatingSystem.IsWindows())
        {
            // The switch maps the direction pair to a window edge; `_` covers (1, 1), the
            // bottom-right handle.
            AttachResizeHandle(handle, (dirX, dirY) switch
            {
                (-1, 0) => WindowEdge.West,
                (1, 0) => WindowEdge.East,
                (0, -1) => WindowEdge.North,
                (0, 1) => WindowEdge.South,
                (-1, -1) => WindowEdge.NorthWest,
                (1, -1) => WindowEdge.NorthEast,
                (-1, 1) => WindowEdge.SouthWest,
                _ => WindowEdge.SouthEast
            });
            return;
        }

        // Per-handle state shared by the closures below. The start size and the window centre in
        // screen pixels are captured on press.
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
            // The screen cursor position is used, so the deltas stay correct while Position moves
            // the window under the pointer.
            if (!Win32Cursor.TryGetCursorPos(out startCursorX, out startCursorY)) return;

            // RenderScaling converts DIPs to pixels; a value of 0.1 or less is treated as 1.
            double scala = RenderScaling > 0.1 ? RenderScaling : 1.0;
            startW = Bounds.Width  > 100 ? Bounds.Width  : (double.IsNaN(Width)  ? 780.0 : Width);
            startH = Bounds.Height > 100 ? Bounds.Height : (double.IsNaN(Height) ? 560.0 : Height);
            // The window centre in screen pixels stays fixed for the whole gesture.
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
            double dx = (cursorX - startCursorX) / scala;
            double dy = (cursorY - startCursorY) / scala;

            // The maximum follows the owner: its width minus 40 and its height minus 56, never
            // below the minimum. Until the owner is larger than 540 × 420, 1200 × 820 is used.
            double maxW = _owner is not null && _owner.Bounds.Width > 540
                ? Math.Max(500.0, _owner.Bounds.Width - 40)
                : 1200.0;
            double maxH = _owner is not null && _owner.Bounds.Height > 420
                ? Math.Max(360.0, _owner.Bounds.Height - 56)
                : 820.0;

            // Both opposite edges move, so the delta counts twice: dragging the right edge 50 px
            // widens the window by 100 and keeps the centre. On the left edge dirX is −1, so a
            // leftward drag also grows the window.
            double nuovaW = dirX != 0 ? Math.Round(Math.Clamp(startW + dirX * 2.0 * dx, 500.0, maxW)) : startW;
            double nuovaH = dirY != 0 ? Math.Round(Math.Clamp(startH + dirY * 2.0 * dy, 360.0, maxH)) : startH;

            Width  = nuovaW;
            Height = nuovaH;
            // Position is recomputed from the fixed centre in pixels.
            Position = new PixelPoint(
                centerPxX - (int)Math.Round(nuovaW * 0.5 * scala),
                centerPxY - (int)Math.Round(nuovaH * 0.5 * scala));
            e.Handled = true;
        };

        // The grid and slider are redone once the gesture ends, and also when capture is lost.
        handle.PointerReleased += (_, e) =>
        {
            if (!active) return;
            active = false;
            e.Pointer.Capture(null);
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
            e.Handled = true;
        };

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
        // With a custom sequence, the entries follow its order, all selected, with blanks as −1
        // and indices beyond the page count dropped; every unused page is then appended
        // unselected. Example with 4 pages and [2, −1, 0]: page 3, a blank and page 1 selected,
        // then pages 2 and 4 unselected. Rotations come from RotazioniPagine in both branches.
        _vociSelettore.Clear();

        var sequenza = _item.SequenzaPagineCustom;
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
                    // A page listed twice gets two entries; the set only keeps used pages out of
                    // the appended tail.
                    usate.Add(idx);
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

        var selezionate = ParseIntervallo(_item.IntervalloPagine, _item.NumPagine);
        for (int i = 0; i < _item.NumPagine; i++)
        {
            ushort rot = _item.RotazioniPagine.TryGetValue(i, out var r) ? r : (ushort)0;
            _vociSelettore.Add(new PageSelEntry { OrigPageIdx = i, Selected = selezionate.Contains(i), RotationDeg = rot });
        }
    }

    /// <summary>
    /// Thumbnails arrive after an await. The grid is built once they are here, then a
    /// Loaded-priority post sizes the cards and the slider after layout has measured them.
    /// </summary>
    private async Task CaricaMiniatureInBackgroundAsync()
    {
        var miniature = await _owner.CaricaMiniaturePagineDocumentoAsync(_idxCoda, _item.NumPagine);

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
        Dispatcher.UIThread.Post(() =>
        {
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
        }, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Draws the scroll slider from the current offset. Without overflow it is dimmed to 0.48 with
    /// the knob at the top. Otherwise the fill reaches 5 px below the knob centre, and each edge
    /// shadow shows when more than 1.5 px of content lies beyond that edge.
    /// </summary>
    private void AggiornaSliderSelettorePagine()
    {
        double maxOff = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
        double trackH = Math.Max(24, PageSelectorSliderHost.Bounds.Height);
        PageSelectorSliderHost.IsVisible = true;
        if (maxOff <= 1)
        {
            PageSelectorSliderHost.Opacity = 0.48;
            PageSelectorSliderHost.Cursor = Cursor.Default;
            PageSelectorTopShadow.Opacity = 0;
            PageSelectorBottomShadow.Opacity = 0;
            PageSelectorSliderFill.Height = 10;
            // The knob margin is its centre minus half its height, so the knob is centred on the
            // track position.
            PageSelectorSliderKnob.Margin = new Thickness(0, Math.Max(0, 5 - PageSelectorSliderKnob.Height * 0.5), 0, 0);
        }
        else
        {
            PageSelectorSliderHost.Opacity = 1;
            PageSelectorSliderHost.Cursor = new Cursor(StandardCursorType.Hand);
            double off = PageSelectorScrollViewer.Offset.Y;
            PageSelectorTopShadow.Opacity = off > 1.5 ? 1 : 0;
            PageSelectorBottomShadow.Opacity = (maxOff - off) > 1.5 ? 1 : 0;
            double centerY = OttieniCentroIndicatoreSelettorePagine();
            PageSelectorSliderFill.Height = Math.Clamp(centerY + 5, 10, trackH);
            PageSelectorSliderKnob.Margin = new Thickness(0, Math.Max(0, centerY - PageSelectorSliderKnob.Height * 0.5), 0, 0);
        }
    }

    private void ImpostaScrollSelettorePagineDaPosizione(double pointerY)
    {
        double maxOff = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
        if (maxOff <= 1)
            return;
        // The horizontal offset is kept; only Y follows the pointer.
        PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, CalcolaScrollSelettorePagineDaPosizione(pointerY));
    }

    private void FermaAnimazioneSelettorePagine()
    {
        // Incrementiamo l'ID: l'animazione in corso si accorge di non essere più
        // la più recente e si ferma da sola al prossimo frame.
        Interlocked.Increment(ref _pageSelScrollAnimId);
    }

    /// <summary>
    /// Anima lo scroll del selettore pagine verso <paramref name="targetY"/> in <paramref name="durationMs"/> ms
    /// con ease cubic-in-out, sfruttando il vsync della finestra (niente Task.Delay).
    /// </summary>
    private void AvviaScrollSelettorePagineMorbido(double targetY, double durationMs)
    {
        // Cancella un'eventuale animazione in volo impostando un nuovo ID.
        // Quando il callback successivo viene invocato, vedrà un ID diverso e uscirà.
        int animId = Interlocked.Increment(ref _pageSelScrollAnimId);
        double startY = PageSelectorScrollViewer.Offset.Y;
        double dist = targetY - startY;
        if (Math.Abs(dist) < 0.8)
        {
            PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, targetY);
            return;
        }
        var topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, targetY);
            return;
        }
        // The animation lasts at least 160 ms; cubic ease-in-out starts and ends slowly.
        double dur = Math.Max(160, durationMs);
        var ease = new Avalonia.Animation.Easings.CubicEaseInOut();
        TimeSpan? firstFrameTs = null;
        void OnFrame(TimeSpan ts)
        {
            // CompareExchange with the same value reads the id atomically; a newer id means
            // another animation or a stop has taken over.
            if (Interlocked.CompareExchange(ref _pageSelScrollAnimId, animId, animId) != animId)
                return;
            firstFrameTs ??= ts;
            double elapsedMs = (ts - firstFrameTs.Value).TotalMilliseconds;
            double t = Math.Clamp(elapsedMs / dur, 0.0, 1.0);
            double eased = ease.Ease(t);
            PageSelectorScrollViewer.Offset = new Vector(PageSelectorScrollViewer.Offset.X, startY + dist * eased);
            if (t < 1.0)
                topLevel.RequestAnimationFrame(OnFrame);
        }
        topLevel.RequestAnimationFrame(OnFrame);
    }

    /// <summary>
    /// Lato massimo della pagina nel selettore, scalato dal moltiplicatore di zoom.
    /// </summary>
    private double CalcolaMaxLatoPaginaSelettore() => Math.Round(170 * _pageSelectorZoom);

    /// <summary>
    /// Resizes the sheet parts of a card so the longer raw side fits maxPageSide. Raw sizes are
    /// used because rotation is a render transform. For example, raw 1240 × 1754 at zoom 1.5 (255)
    /// gives 180 × 255.
    /// </summary>
    private void ApplicaDimensioneInternaCard(PageSelectorCardVisual card, double maxPageSide)
    {
        double k = maxPageSide / Math.Max(card.RawWidth, card.RawHeight);
        double w = Math.Round(card.RawWidth * k);
        double h = Math.Round(card.RawHeight * k);
        card.PageShadowShell.Width = w;
        card.PageShadowShell.Height = h;
        card.PageClip.Width = w;
        card.PageClip.Height = h;
        card.PageContentHost.Width = w;
        card.PageContentHost.Height = h;
        if (card.PageImage != null)
        {
            card.PageImage.Width = w;
            card.PageImage.Height = h;
        }
    }

    /// <summary>
    /// Rotates one real page in place by deltaDeg. RotationDeg is normalised: 0 − 90 gives ((−90 %
    /// 360) + 360) % 360 = 270. VisualAngle is not wrapped, so going from 270° to 0° animates from
    /// 270 to 360, a quarter turn forward, instead of spinning back.
    /// </summary>
    private void RuotaPaginaInPlace(int slotIdx, int deltaDeg)
    {
        if (slotIdx < 0 || slotIdx >= _vociSelettore.Count || slotIdx >= _pageSelectorCards.Count) return;
        var entry = _vociSelettore[slotIdx];
        if (entry.OrigPageIdx < 0) return;

        entry.RotationDeg = (ushort)(((entry.RotationDeg + deltaDeg) % 360 + 360) % 360);
        var card = _pageSelectorCards[slotIdx];
        bool swap = entry.RotationDeg == 90 || entry.RotationDeg == 270;
        card.AspectWidth = swap ? card.RawHeight : card.RawWidth;
        card.AspectHeight = swap ? card.RawWidth : card.RawHeight;
        card.VisualAngle += deltaDeg;
        if (card.SheetRotateTx != null) card.SheetRotateTx.Angle = card.VisualAngle;
        if (card.RotationBadge != null && card.RotationBadgeText != null)
        {
            card.RotationBadge.IsVisible = entry.RotationDeg != 0;
            card.RotationBadgeText.Text = $"{entry.RotationDeg}°";
        }
    }

    /// <summary>
    /// Lays out the existing cards for the viewport. Columns = floor((viewW + 4) / (slotSide + 4)),
    /// with 42 px taken off the viewport width. Example: viewport 700 at zoom 1 gives viewW 658,
    /// slot 182 and 3 columns; the spare 110 px over 6 margins gives 18 px each (floored to halves,
    /// kept within 2–28). A single column, or fewer cards than columns, uses 5 px. Row gap: round(4
    /// + (zoom − 0.75) × 6), which is 6 at zoom 1.
    /// </summary>
    private void AggiornaDimensioniGrigliaSelettoreInPlace()
    {
        if (_pageSelectorCards.Count == 0) return;
        double maxPageSide = CalcolaMaxLatoPaginaSelettore();
        double slotSide = maxPageSide + 12;
        double winW = Bounds.Width > 100 ? Bounds.Width : (double.IsNaN(Width) ? 780 : Width);
        double viewW = PageSelectorScrollViewer.Viewport.Width > 100
            ? PageSelectorScrollViewer.Viewport.Width - 42
            : Math.Max(240, winW - 42);
        int cols = Math.Max(1, (int)Math.Floor((viewW + 4) / (slotSide + 4)));
        double margin;
        if (cols > 1 && _pageSelectorCards.Count >= cols)
            margin = Math.Clamp(Math.Floor(Math.Max(0, viewW - 2 - cols * slotSide) / (2.0 * cols) * 2.0) / 2.0, 2, 28);
        else
            margin = 5;
        double rowVGap = Math.Round(4 + (_pageSelectorZoom - 0.75) * 6);
        for (int i = 0; i < _pageSelectorCards.Count; i++)
        {
            var c = _pageSelectorCards[i];
            c.ItemPanel.Margin = new Thickness(margin, 3, margin, rowVGap);
            c.SlotContainer.Width = slotSide;
            c.SlotContainer.Height = slotSide;
            ApplicaDimensioneInternaCard(c, maxPageSide);
        }
        // The extent changes only after layout, so the slider update waits for Render priority.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => AggiornaSliderSelettorePagine(), Avalonia.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Named controls created in InitializeComponent; they are null until it runs.
    /// </summary>
    private Grid PageSelectorModal = null!;
    private Border PageSelectorCard = null!;
    private Grid PageSelectorHeaderGrid = null!;
    private TextBlock TxtTitoloSelettorePagine = null!;
    private Button BtnResetOrdinePagine = null!;
    private Button BtnInserisciPaginaBianca = null!;
    private ContentControl IconPaginaBiancaHost = null!;
    private Button BtnRuotaTuttePagine = null!;
    private Button BtnSoloDispariPagine = null!;
    private Button BtnSoloPariPagine = null!;
    private Button BtnToggleTuttePagine = null!;
    private ContentControl IconToggleTuttePagineHost = null!;
    private Button BtnInvertiPagine = null!;
    private ContentControl IconInvertiPagineHost = null!;
    private ScrollViewer PageSelectorScrollViewer = null!;
    private WrapPanel PageSelectorGridPanel = null!;
    private Border PageSelectorTopShadow = null!;
    private Border PageSelectorBottomShadow = null!;
    private Grid PageSelectorSliderHost = null!;
    private Border PageSelectorSliderTrack = null!;
    private Border PageSelectorSliderFill = null!;
    private Ellipse PageSelectorSliderKnob = null!;
    private Button BtnZoomOutPagine = null!;
    private ContentControl IconZoomOutHost = null!;
    private Border PageZoomPillHost = null!;
    private Border PageZoomFillBar = null!;
    private TextBlock TxtPageZoomPercent = null!;
    private Button BtnZoomInPagine = null!;
    private ContentControl IconZoomInHost = null!;
    private Button BtnAnnullaPagine = null!;
    private Button BtnConfermaPagine = null!;
    private ContentControl IconConfermaPagineHost = null!;
    private Border PageSelectorResizeLeft = null!;
    private Border PageSelectorResizeRight = null!;
    private Border PageSelectorResizeTop = null!;
    private Border PageSelectorResizeBottom = null!;
    private Border PageSelectorResizeTopLeft = null!;
    private Border PageSelectorResizeTopRight = null!;
    private Border PageSelectorResizeBottomLeft = null!;
    private Border PageSelectorResizeBottomRight = null!;
    private Canvas PageSelectorDragOverlayCanvas = null!;

    /// <summary>
    /// Builds the whole window in code. A card holds header, toolbar, divider, page area and footer
    /// in five grid rows, with resize handles around them. PageSelectorModal stacks the card with a
    /// drag overlay canvas at ZIndex 55 that ignores hit testing, so input still reaches the modal.
    /// Brushes are bound by resource key, and each named control is registered in a name scope.
    /// </summary>
    private void InitializeComponent()
    {
        Width = 780;
        Height = 560;
        MinWidth = 500;
        MinHeight = 360;
        CanResize = true;
        Title = "Seleziona & Ordina Pagine — WelnoZa";

        // Header: title, hint and reset button
        TxtTitoloSelettorePagine = new TextBlock
        {
            Name = "TxtTitoloSelettorePagine",
            Text = "Seleziona Pagine",
            FontSize = 16,
            FontWeight = FontWeight.Bold,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        BindResource(TxtTitoloSelettorePagine, TextBlock.ForegroundProperty, "Win11TextPrimaryBrush");

        var hintText = new TextBlock
        {
            Text = "Click: seleziona • Trascina su sfondo: selezione multipla (+Alt: inverti) • Tieni premuto su pagina: riordina",
            FontSize = 11
        };
        BindResource(hintText, TextBlock.ForegroundProperty, "Win11TextSecondaryBrush");

        var titlePanel = new StackPanel
        {
            Spacing = 1.5,
            Margin = new Thickness(0, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(titlePanel, 0);
        titlePanel.Children.Add(TxtTitoloSelettorePagine);
        titlePanel.Children.Add(hintText);

        BtnResetOrdinePagine = new Button
        {
            Name = "BtnResetOrdinePagine",
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Content = CreateButtonLabel("Ripristina")
        };
        BtnResetOrdinePagine.Classes.Add("fluent-glass");
        Grid.SetColumn(BtnResetOrdinePagine, 1);
        ToolTip.SetTip(BtnResetOrdinePagine, "Ripristina ordine originale delle pagine, rimuove pagine bianche e azzera rotazioni");

        PageSelectorHeaderGrid = new Grid
        {
            Name = "PageSelectorHeaderGrid",
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            Margin = new Thickness(0, 0, 0, 8),
            Background = Brushes.Transparent,
            ClipToBounds = false
        };
        Grid.SetRow(PageSelectorHeaderGrid, 0);
        PageSelectorHeaderGrid.Children.Add(titlePanel);
        PageSelectorHeaderGrid.Children.Add(BtnResetOrdinePagine);

        // Toolbar
        IconPaginaBiancaHost = new ContentControl
        {
            Name = "IconPaginaBiancaHost",
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        var blankPageContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 5,
            VerticalAlignment = VerticalAlignment.Center
        };
        blankPageContent.Children.Add(IconPaginaBiancaHost);
        blankPageContent.Children.Add(CreateButtonLabel("+ Pagina bianca"));

        BtnInserisciPaginaBianca = CreateToolbarButton(
            "BtnInserisciPaginaBianca",
            "Inserisce una pagina bianca alla fine (riordinabile trascinandola)",
            new Thickness(10, 0, 10, 0),
            blankPageContent);

        BtnRuotaTuttePagine = CreateToolbarButton(
            "BtnRuotaTuttePagine",
            "Ruota tutte le pagine del documento di 90° in senso orario",
            new Thickness(10, 0, 10, 0),
            CreateButtonLabel("↻ Ruota tutte 90°"));

        BtnSoloDispariPagine = CreateToolbarButton(
            "BtnSoloDispariPagine",
            "Seleziona solo le pagine in posizione dispari (1, 3, 5...)",
            new Thickness(10, 0, 10, 0),
            CreateButtonLabel("Solo dispari"));

        BtnSoloPariPagine = CreateToolbarButton(
            "BtnSoloPariPagine",
            "Seleziona solo le pagine in posizione pari (2, 4, 6...)",
            new Thickness(10, 0, 10, 0),
            CreateButtonLabel("Solo pari"));

        IconToggleTuttePagineHost = new ContentControl { Name = "IconToggleTuttePagineHost", Width = 17, Height = 17 };
        BtnToggleTuttePagine = CreateToolbarButton(
            "BtnToggleTuttePagine",
            "Seleziona tutte le pagine",
            new Thickness(0),
            IconToggleTuttePagineHost);
        BtnToggleTuttePagine.Width = 32;

        IconInvertiPagineHost = new ContentControl { Name = "IconInvertiPagineHost", Width = 17, Height = 17 };
        BtnInvertiPagine = CreateToolbarButton(
            "BtnInvertiPagine",
            "Inverti selezione",
            new Thickness(0),
            IconInvertiPagineHost);
        BtnInvertiPagine.Width = 32;

        var toolbar = new WrapPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 0, 0, 8),
            ClipToBounds = false
        };
        Grid.SetRow(toolbar, 1);
        toolbar.Children.Add(BtnInserisciPaginaBianca);
        toolbar.Children.Add(BtnRuotaTuttePagine);
        toolbar.Children.Add(BtnSoloDispariPagine);
        toolbar.Children.Add(BtnSoloPariPagine);
        toolbar.Children.Add(BtnToggleTuttePagine);
        toolbar.Children.Add(BtnInvertiPagine);

        var divider = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetRow(divider, 2);
        BindResource(divider, Border.BackgroundProperty, "Win11DividerBrush");

        // Page grid with scroll shadows and side slider
        PageSelectorGridPanel = new WrapPanel
        {
            Name = "PageSelectorGridPanel",
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(14, 8, 28, 14),
            ClipToBounds = false
        };

        PageSelectorScrollViewer = new ScrollViewer
        {
            Name = "PageSelectorScrollViewer",
            Background = Brushes.Transparent,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            Content = PageSelectorGridPanel
        };

        PageSelectorTopShadow = new Border
        {
            Name = "PageSelectorTopShadow",
            Height = 16,
            VerticalAlignment = VerticalAlignment.Top,
            Opacity = 0,
            IsHitTestVisible = false,
            ZIndex = 25,
            Transitions = CreateOpacityTransitions(TimeSpan.FromMilliseconds(180), new CubicEaseOut())
        };
        BindResource(PageSelectorTopShadow, Border.BackgroundProperty, "Win11ScrollShadowTopBrush");

        PageSelectorBottomShadow = new Border
        {
            Name = "PageSelectorBottomShadow",
            Height = 18,
            VerticalAlignment = VerticalAlignment.Bottom,
            Opacity = 0,
            IsHitTestVisible = false,
            ZIndex = 25,
            Transitions = CreateOpacityTransitions(TimeSpan.FromMilliseconds(180), new CubicEaseOut())
        };
        BindResource(PageSelectorBottomShadow, Border.BackgroundProperty, "Win11ScrollShadowBottomBrush");

        PageSelectorSliderTrack = new Border
        {
            Name = "PageSelectorSliderTrack",
            Width = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Stretch,
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false
        };
        BindResource(PageSelectorSliderTrack, Border.BackgroundProperty, "Win11AccentTrackBrush");
        BindResource(PageSelectorSliderTrack, Border.BorderBrushProperty, "Win11AccentTrackBorderBrush");

        PageSelectorSliderFill = new Border
        {
            Name = "PageSelectorSliderFill",
            Width = 10,
            Height = 10,
            CornerRadius = new CornerRadius(5),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            IsHitTestVisible = false
        };
        BindResource(PageSelectorSliderFill, Border.BackgroundProperty, "Win11AccentSliderFillVBrush");

        PageSelectorSliderKnob = new Ellipse
        {
            Name = "PageSelectorSliderKnob",
            Width = 7.5,
            Height = 7.5,
            Fill = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            IsHitTestVisible = false
        };

        PageSelectorSliderHost = new Grid
        {
            Name = "PageSelectorSliderHost",
            Width = 18,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 6, 6, 6),
            ZIndex = 30,
            Background = Brushes.Transparent,
            Cursor = new Cursor(StandardCursorType.Hand),
            ClipToBounds = false
        };
        PageSelectorSliderHost.Children.Add(PageSelectorSliderTrack);
        PageSelectorSliderHost.Children.Add(PageSelectorSliderFill);
        PageSelectorSliderHost.Children.Add(PageSelectorSliderKnob);

        var pagesArea = new Grid
        {
            Margin = new Thickness(-18, 0, -18, 0)
        };
        Grid.SetRow(pagesArea, 3);
        pagesArea.Children.Add(PageSelectorScrollViewer);
        pagesArea.Children.Add(PageSelectorTopShadow);
        pagesArea.Children.Add(PageSelectorBottomShadow);
        pagesArea.Children.Add(PageSelectorSliderHost);

        // Footer: zoom controls and confirm/cancel
        IconZoomOutHost = new ContentControl { Name = "IconZoomOutHost", Width = 14, Height = 14 };
        BtnZoomOutPagine = CreateZoomButton("BtnZoomOutPagine", "Riduci zoom anteprime", IconZoomOutHost);

        PageZoomFillBar = new Border
        {
            Name = "PageZoomFillBar",
            Width = 0,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Stretch,
            Opacity = 0,
            IsHitTestVisible = false,
            Transitions = CreateOpacityTransitions(TimeSpan.FromMilliseconds(160), null),
            Child = new Border
            {
                Width = 2,
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = Brush.Parse("#88FFFFFF")
            }
        };
        BindResource(PageZoomFillBar, Border.BackgroundProperty, "Win11AccentZoomFillBrush");

        TxtPageZoomPercent = new TextBlock
        {
            Name = "TxtPageZoomPercent",
            Text = "100%",
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false
        };
        BindResource(TxtPageZoomPercent, TextBlock.ForegroundProperty, "Win11TextPrimaryBrush");

        var zoomPillContent = new Grid { ClipToBounds = true };
        zoomPillContent.Children.Add(PageZoomFillBar);
        zoomPillContent.Children.Add(TxtPageZoomPercent);

        PageZoomPillHost = new Border
        {
            Name = "PageZoomPillHost",
            Width = 54,
            Height = 28,
            Child = zoomPillContent
        };
        PageZoomPillHost.Classes.Add("zoom-morph-pill");
        ToolTip.SetTip(PageZoomPillHost, "Click rapido: ripristina 100% • Tieni premuto: trascina per regolare lo zoom (75% - 150%)");

        IconZoomInHost = new ContentControl { Name = "IconZoomInHost", Width = 14, Height = 14 };
        BtnZoomInPagine = CreateZoomButton("BtnZoomInPagine", "Aumenta zoom anteprime", IconZoomInHost);

        var zoomPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };
        Grid.SetColumn(zoomPanel, 0);
        zoomPanel.Children.Add(BtnZoomOutPagine);
        zoomPanel.Children.Add(PageZoomPillHost);
        zoomPanel.Children.Add(BtnZoomInPagine);

        BtnAnnullaPagine = new Button
        {
            Name = "BtnAnnullaPagine",
            Content = "Annulla",
            Padding = new Thickness(16, 7, 16, 7)
        };
        BtnAnnullaPagine.Classes.Add("fluent-glass");

        IconConfermaPagineHost = new ContentControl
        {
            Name = "IconConfermaPagineHost",
            Width = 14,
            Height = 14,
            VerticalAlignment = VerticalAlignment.Center
        };
        var confirmContent = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            VerticalAlignment = VerticalAlignment.Center
        };
        confirmContent.Children.Add(IconConfermaPagineHost);
        confirmContent.Children.Add(new TextBlock
        {
            Text = "Conferma",
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        });

        BtnConfermaPagine = new Button
        {
            Name = "BtnConfermaPagine",
            Padding = new Thickness(16, 7, 16, 7),
            Content = confirmContent
        };
        BtnConfermaPagine.Classes.Add("fluent-accent");

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            VerticalAlignment = VerticalAlignment.Center,
            ClipToBounds = false
        };
        Grid.SetColumn(actionsPanel, 2);
        actionsPanel.Children.Add(BtnAnnullaPagine);
        actionsPanel.Children.Add(BtnConfermaPagine);

        var footer = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"),
            Margin = new Thickness(0, 12, 0, 0),
            ClipToBounds = false
        };
        Grid.SetRow(footer, 4);
        footer.Children.Add(zoomPanel);
        footer.Children.Add(actionsPanel);

        var layoutGrid = new Grid
        {
            Margin = new Thickness(18),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,*,Auto")
        };
        layoutGrid.Children.Add(PageSelectorHeaderGrid);
        layoutGrid.Children.Add(toolbar);
        layoutGrid.Children.Add(divider);
        layoutGrid.Children.Add(pagesArea);
        layoutGrid.Children.Add(footer);

        // Resize grip and resize handles
        var resizeGrip = new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M 10,2 L 2,10 M 10,6 L 6,10"),
            Opacity = 0.45,
            StrokeThickness = 1.2,
            StrokeLineCap = PenLineCap.Round,
            Width = 12,
            Height = 12,
            Margin = new Thickness(0, 0, 4, 4),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            IsHitTestVisible = false,
            ZIndex = 35
        };
        BindResource(resizeGrip, Shape.StrokeProperty, "Win11TextSecondaryBrush");

        PageSelectorResizeLeft = CreateResizeHandle("PageSelectorResizeLeft", 7, double.NaN,
            HorizontalAlignment.Left, VerticalAlignment.Stretch, new Thickness(0, 12, 0, 12), StandardCursorType.SizeWestEast, 40);
        PageSelectorResizeRight = CreateResizeHandle("PageSelectorResizeRight", 7, double.NaN,
            HorizontalAlignment.Right, VerticalAlignment.Stretch, new Thickness(0, 12, 0, 12), StandardCursorType.SizeWestEast, 40);
        PageSelectorResizeTop = CreateResizeHandle("PageSelectorResizeTop", double.NaN, 7,
            HorizontalAlignment.Stretch, VerticalAlignment.Top, new Thickness(12, 0, 12, 0), StandardCursorType.SizeNorthSouth, 40);
        PageSelectorResizeBottom = CreateResizeHandle("PageSelectorResizeBottom", double.NaN, 7,
            HorizontalAlignment.Stretch, VerticalAlignment.Bottom, new Thickness(12, 0, 12, 0), StandardCursorType.SizeNorthSouth, 40);
        PageSelectorResizeTopLeft = CreateResizeHandle("PageSelectorResizeTopLeft", 13, 13,
            HorizontalAlignment.Left, VerticalAlignment.Top, new Thickness(0), StandardCursorType.TopLeftCorner, 45);
        PageSelectorResizeTopRight = CreateResizeHandle("PageSelectorResizeTopRight", 13, 13,
            HorizontalAlignment.Right, VerticalAlignment.Top, new Thickness(0), StandardCursorType.TopRightCorner, 45);
        PageSelectorResizeBottomLeft = CreateResizeHandle("PageSelectorResizeBottomLeft", 13, 13,
            HorizontalAlignment.Left, VerticalAlignment.Bottom, new Thickness(0), StandardCursorType.BottomLeftCorner, 45);
        PageSelectorResizeBottomRight = CreateResizeHandle("PageSelectorResizeBottomRight", 13, 13,
            HorizontalAlignment.Right, VerticalAlignment.Bottom, new Thickness(0), StandardCursorType.BottomRightCorner, 45);

        var cardContent = new Grid();
        cardContent.Children.Add(layoutGrid);
        cardContent.Children.Add(resizeGrip);
        cardContent.Children.Add(PageSelectorResizeLeft);
        cardContent.Children.Add(PageSelectorResizeRight);
        cardContent.Children.Add(PageSelectorResizeTop);
        cardContent.Children.Add(PageSelectorResizeBottom);
        cardContent.Children.Add(PageSelectorResizeTopLeft);
        cardContent.Children.Add(PageSelectorResizeTopRight);
        cardContent.Children.Add(PageSelectorResizeBottomLeft);
        cardContent.Children.Add(PageSelectorResizeBottomRight);

        PageSelectorCard = new Border
        {
            Name = "PageSelectorCard",
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            Child = cardContent
        };
        BindResource(PageSelectorCard, Border.BackgroundProperty, "Win11FlyoutPopupBrush");
        BindResource(PageSelectorCard, Border.BorderBrushProperty, "Win11CardStrokeBrush");

        PageSelectorDragOverlayCanvas = new Canvas
        {
            Name = "PageSelectorDragOverlayCanvas",
            IsVisible = false,
            IsHitTestVisible = false,
            ZIndex = 55
        };

        PageSelectorModal = new Grid { Name = "PageSelectorModal" };
        PageSelectorModal.Children.Add(PageSelectorCard);
        PageSelectorModal.Children.Add(PageSelectorDragOverlayCanvas);

        Content = PageSelectorModal;

        var nameScope = new NameScope();
        StyledElement[] namedElements =
        {
            PageSelectorModal, PageSelectorCard, PageSelectorHeaderGrid, TxtTitoloSelettorePagine,
            BtnResetOrdinePagine, BtnInserisciPaginaBianca, IconPaginaBiancaHost, BtnRuotaTuttePagine,
            BtnSoloDispariPagine, BtnSoloPariPagine, BtnToggleTuttePagine, IconToggleTuttePagineHost,
            BtnInvertiPagine, IconInvertiPagineHost, PageSelectorScrollViewer, PageSelectorGridPanel,
            PageSelectorTopShadow, PageSelectorBottomShadow, PageSelectorSliderHost, PageSelectorSliderTrack,
            PageSelectorSliderFill, PageSelectorSliderKnob, BtnZoomOutPagine, IconZoomOutHost,
            PageZoomPillHost, PageZoomFillBar, TxtPageZoomPercent, BtnZoomInPagine, IconZoomInHost,
            BtnAnnullaPagine, BtnConfermaPagine, IconConfermaPagineHost,
            PageSelectorResizeLeft, PageSelectorResizeRight, PageSelectorResizeTop, PageSelectorResizeBottom,
            PageSelectorResizeTopLeft, PageSelectorResizeTopRight, PageSelectorResizeBottomLeft, PageSelectorResizeBottomRight,
            PageSelectorDragOverlayCanvas
        };
        foreach (var element in namedElements)
        {
            nameScope.Register(element.Name!, element);
        }
        NameScope.SetNameScope(this, nameScope);
        nameScope.Complete();
    }

    /// <summary>
    /// Binding to the resource observable makes the property follow changes to the resource, such
    /// as a theme switch.
    /// </summary>
    private static void BindResource(Control target, AvaloniaProperty property, string resourceKey)
    {
        target.Bind(property, target.GetResourceObservable(resourceKey));
    }

    private static TextBlock CreateButtonLabel(string text)
    {
        return new TextBlock
        {
            Text = text,
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = VerticalAlignment.Center
        };
    }

    private static Button CreateToolbarButton(string name, string toolTip, Thickness padding, object content)
    {
        var button = new Button
        {
            Name = name,
            Height = 30,
            MinHeight = 30,
            Padding = padding,
            Margin = new Thickness(0, 0, 6, 4),
            Content = content
        };
        button.Classes.Add("fluent-glass");
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    private static Button CreateZoomButton(string name, string toolTip, object content)
    {
        var button = new Button
        {
            Name = name,
            Width = 28,
            MinHeight = 28,
            Height = 28,
            Padding = new Thickness(0),
            Content = content
        };
        button.Classes.Add("fluent-glass");
        ToolTip.SetTip(button, toolTip);
        return button;
    }

    /// <summary>
    /// Transparent borders that only catch the pointer and show a resize cursor. The corners
    /// (ZIndex 45) sit above the edges (40), and both sit above the content.
    /// </summary>
    private static Border CreateResizeHandle(
        string name,
        double width,
        double height,
        HorizontalAlignment horizontalAlignment,
        VerticalAlignment verticalAlignment,
        Thickness margin,
        StandardCursorType cursor,
        int zIndex)
    {
        return new Border
        {
            Name = name,
            Width = width,
            Height = height,
            HorizontalAlignment = horizontalAlignment,
            VerticalAlignment = verticalAlignment,
            Margin = margin,
            Background = Brushes.Transparent,
            Cursor = new Cursor(cursor),
            ZIndex = zIndex
        };
    }

    /// <summary>
    /// The easing is set only when one is given; otherwise the transition keeps its default.
    /// </summary>
    private static Transitions CreateOpacityTransitions(TimeSpan duration, Easing? easing)
    {
        var transition = new DoubleTransition
        {
            Property = Visual.OpacityProperty,
            Duration = duration
        };
        if (easing != null)
        {
            transition.Easing = easing;
        }
        return new Transitions { transition };
    }
}
