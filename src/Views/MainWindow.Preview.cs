/*
 * Drives the sheet preview of the main window: the title pill for the current face, a full-face
 * render, and a sharper tile of the visible region once zoom passes 1.08. Both renders run on the
 * thread pool under _coreLock and carry a generation number, so a result that was superseded, or
 * whose face is no longer current, is disposed instead of shown. Zoom and pan live in
 * _previewZoom, _previewPanX/Y and the two transforms, and zoom changes end by calling
 * PianificaTileZoomAnteprima, which debounces tile renders. A per-pill gesture state turns a pill
 * into a hold-or-drag zoom slider with wheel steps. Edge bars on the sheet show and switch the
 * duplex binding edge, and two modal dialogs edit page selection and slot order.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using Avalonia.Threading;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Colours the title pill: a neutral glass fill when there are no faces, otherwise a fill
    /// blended toward the accent colour (front) or the secondary colour (back), with a matching
    /// border and bold tinted text.
    /// </summary>
    private void AggiornaColoreTitoloFacciata()
    {
        bool isDark = ActualThemeVariant == ThemeVariant.Dark;

        // With no faces the pill uses a translucent neutral fill. The second SolidColorBrush
        // argument is an opacity of 1, so only the colour's alpha sets the transparency.
        if (_totaleFacciate <= 0)
        {
            TxtTitoloFacciata.Foreground = OttieniBrushTestoPrimario();
            PillTitoloFacciata.Background = new SolidColorBrush(isDark
                ? Color.FromArgb(158, 43, 49, 64)
                : Color.FromArgb(158, 255, 255, 255), 1);
            PillTitoloFacciata.BorderBrush = new SolidColorBrush(isDark
                ? Color.FromArgb(74, 0, 0, 0)
                : Color.FromArgb(24, 0, 0, 0), 1);
            PillTitoloFacciata.BorderThickness = new Thickness(1);
            return;
        }

        // The index is range-checked against _infoFacciate, so an index outside that list is
        // treated as a front.
        bool isRetro = _paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count
            && _infoFacciate[_paginaCorrenteIdx].IsRetro;
        Color tintColor = isRetro ? OttieniColoreSecondarioTema() : OttieniColoreAccentoTema();
        // The theme colour tints the border and text, while the fill is blended toward the base
        // colour with factor 0.36 over a near-black in dark mode and 0.16 over white in light
        // mode.
        Color tintBlendTarget = isRetro ? OttieniColoreSecondarioBase() : OttieniColoreAccentoBase();

        Color glassFillColor = isDark
            ? LerpColor(Color.FromRgb(22, 26, 36), tintBlendTarget, 0.36)
            : LerpColor(Colors.White, tintBlendTarget, 0.16);

        PillTitoloFacciata.Background = new SolidColorBrush(glassFillColor);
        // The border keeps the tint's RGB at alpha 180 of 255.
        PillTitoloFacciata.BorderBrush = new SolidColorBrush(Color.FromArgb(180, tintColor.R, tintColor.G, tintColor.B), 1);
        PillTitoloFacciata.BorderThickness = new Thickness(1);
        TxtTitoloFacciata.Foreground = new SolidColorBrush(tintColor);
        TxtTitoloFacciata.FontWeight = FontWeight.Bold;
    }

    /// <summary>
    /// Refreshes everything tied to the current face, including the nav buttons, title, carousel,
    /// slider, flip bars and card highlight, then starts a full-face render without awaiting it.
    /// Passing mantieniZoomECentro as false resets zoom and pan first, and centraGalleria also
    /// centres the selected thumbnail.
    /// </summary>
    private void AggiornaAnteprimaCorrente(bool centraGalleria = false, bool mantieniZoomECentro = true)
    {
        if (!mantieniZoomECentro)
        {
            ResetZoomPanAnteprima();
        }

        // With no faces the preview is emptied, both nav buttons are disabled, and the fallback
        // title reads sheet 1/1 front.
        if (_totaleFacciate <= 0)
        {
            // A high-resolution render still running for the old sheets drops its result.
            Interlocked.Increment(ref _previewGeneration);
            // Source is cleared before Dispose, so the Image never holds a disposed bitmap.
            ImgAnteprimaFoglio.Source = null;
            PulisciTileZoomAnteprima();
            _currentPreviewBitmap?.Dispose();
            _currentPreviewBitmap = null;
            TxtTitoloFacciata.Text = "Foglio 1/1 (FRONTE)";
            AggiornaColoreTitoloFacciata();
            BtnFacciataPrecedente.IsEnabled = false;
            BtnFacciataSuccessiva.IsEnabled = false;
            AggiornaSliderGalleria();
            AggiornaBarreRibaltamentoAnteprima();
            AggiornaBadgeIntervalloFogli();
            AggiornaStatoBottoneStampa();
            return;
        }

        // Previous is enabled from the second face on, and next while another face follows. For
        // example, index 2 of 3 faces disables next.
        BtnFacciataPrecedente.IsEnabled = _paginaCorrenteIdx > 0;
        BtnFacciataSuccessiva.IsEnabled = _paginaCorrenteIdx + 1 < _totaleFacciate;

        if (_paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count)
        {
            var info = _infoFacciate[_paginaCorrenteIdx];
            string sideLabel = info.IsRetro ? "RETRO" : "FRONTE";

            // Four title forms. A locked block with repeats shows its sheet range and "N fogli
            // ×R", or just "×R" for a one-sheet block. An unlocked multi-sheet cycle shows its
            // first sheet and the cycle. A single sheet shows its number. Any other range shows
            // its count, so sheets 3–5 give ×3.
            if (info.BloccatoLucchetto && info.RipetizioniFoglio.HasValue)
            {
                string ripPerCiclo = info.FogliNelBlocco > 1 ? $"{info.FogliNelBlocco} fogli ×" : "×";
                TxtTitoloFacciata.Text = $"Fogli {info.FoglioInizio}-{info.FoglioFine}/{info.TotaleFogliFisici} ({sideLabel} — {ripPerCiclo}{info.RipetizioniFoglio.Value})";
            }
            else if (info.RipetizioniFoglio.HasValue && info.FogliNelBlocco > 1)
            {
                TxtTitoloFacciata.Text = $"Foglio {info.FoglioInizio}/{info.TotaleFogliFisici} ({sideLabel} — ciclo {info.FogliNelBlocco} fogli ×{info.RipetizioniFoglio.Value})";
            }
            else if (info.FoglioInizio == info.FoglioFine)
            {
                TxtTitoloFacciata.Text = $"Foglio {info.FoglioInizio}/{info.TotaleFogliFisici} ({sideLabel})";
            }
            else
            {
                TxtTitoloFacciata.Text = $"Fogli {info.FoglioInizio}-{info.FoglioFine}/{info.TotaleFogliFisici} ({sideLabel} — ×{info.FoglioFine - info.FoglioInizio + 1})";
            }
        }
        else
        {
            // Without info for the index the title falls back to a 1-based face counter with no
            // side label.
            TxtTitoloFacciata.Text = $"Foglio {_paginaCorrenteIdx + 1}/{_totaleFacciate}";
        }
        AggiornaColoreTitoloFacciata();
        AggiornaStatoAttivoCarosello();
        // The gallery slider is not repositioned while the user is dragging it.
        if (!_draggingGallerySlider)
        {
            AggiornaSliderGalleria();
        }
        AggiornaBarreRibaltamentoAnteprima();
        AggiornaEvidenziazioneCardDaFacciata(centraGalleria, centraGalleria);

        if (centraGalleria)
        {
            CentraMiniaturaSelezionata(_paginaCorrenteIdx);
        }

        // The task is discarded; the generation check inside the render drops the result if
        // another refresh follows.
        _ = CaricaAnteprimaAltaRisoluzioneAsync(_paginaCorrenteIdx);
    }

    /// <summary>
    /// Incrementing _previewTileGeneration makes any tile render in flight discard its result.
    /// Clearing the signature forces the next tile to render even for the same region.
    /// </summary>
    private void PulisciTileZoomAnteprima()
    {
        Interlocked.Increment(ref _previewTileGeneration);
        _zoomTileTimer?.Stop();
        _lastTileSignature = string.Empty;
        ImgAnteprimaTile.IsVisible = false;
        ImgAnteprimaTile.Source = null;
        _currentPreviewTileBitmap?.Dispose();
        _currentPreviewTileBitmap = null;
    }

    /// <summary>
    /// Chooses the render width from the larger viewport side times render scaling plus 15%,
    /// clamped to 1400–2200 px. Sides of 120 px or less count as not laid out and are replaced by
    /// 920×640. Example: a 1000×700 viewport at scaling 1.5 gives 1000·1.5·1.15 = 1725. The 920
    /// default at scaling 1 gives 1058, which is raised to 1400.
    /// </summary>
    private int CalcolaLarghezzaBaseAnteprima()
    {
        double renderScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        double viewportWidth = PreviewViewportGrid.Bounds.Width > 120 ? PreviewViewportGrid.Bounds.Width : 920;
        double viewportHeight = PreviewViewportGrid.Bounds.Height > 120 ? PreviewViewportGrid.Bounds.Height : 640;
        double preferredEdge = Math.Max(viewportWidth, viewportHeight) * renderScale * 1.15;
        return Math.Clamp((int)Math.Ceiling(preferredEdge), 1400, 2200);
    }

    private void PianificaTileZoomAnteprima()
    {
        if (_totaleFacciate <= 0 || _paginaCorrenteIdx < 0 || _windowClosing)
        {
            PulisciTileZoomAnteprima();
            return;
        }
        // At zoom 1.08 or below no tile is kept; only the full-face render is shown.
        if (_previewZoom <= 1.08)
        {
            PulisciTileZoomAnteprima();
            return;
        }

        _zoomTileTimer?.Stop();
        // Each call stops the pending timer and starts a new 115 ms one, so a burst of zoom or pan
        // frames produces a single tile render after the motion pauses. The lambda captures its
        // own timer, and the field only lets a later call or PulisciTileZoomAnteprima stop it.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(115) };
        _zoomTileTimer = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The conditions are checked again because the window, face or zoom may change during
            // the wait.
            if (_windowClosing || _totaleFacciate <= 0 || _paginaCorrenteIdx < 0 || _previewZoom <= 1.08)
            {
                return;
            }

            _ = CaricaTileZoomViewportAsync(_paginaCorrenteIdx);
        };
        timer.Start();
    }

    /// <summary>
    /// Renders only the visible part of the current face at physical resolution and lays it over
    /// the base image. It measures the transformed container corners in viewport space, clips them
    /// to the viewport plus a margin, converts them to u/v fractions of the sheet, and sizes the
    /// bitmap from the clipped area.
    /// </summary>
    private async Task CaricaTileZoomViewportAsync(int faceIdx)
    {
        if (_windowClosing || faceIdx < 0 || faceIdx != _paginaCorrenteIdx || _previewZoom <= 1.08)
        {
            return;
        }

        double cw0 = PreviewImageContainer.Bounds.Width;
        double ch0 = PreviewImageContainer.Bounds.Height;
        double vw0 = PreviewViewportGrid.Bounds.Width;
        double vh0 = PreviewViewportGrid.Bounds.Height;
        // Sizes under 16 px mean layout has not produced usable bounds yet.
        if (cw0 < 16 || ch0 < 16 || vw0 < 16 || vh0 < 16)
        {
            return;
        }

        // TranslatePoint includes the scale and pan transforms, so tl and br are the zoomed
        // sheet's corners as seen in the viewport. A null result means the two visuals cannot be
        // related.
        Point? tl0 = PreviewImageContainer.TranslatePoint(new Point(0, 0), PreviewViewportGrid);
        Point? br0 = PreviewImageContainer.TranslatePoint(new Point(cw0, ch0), PreviewViewportGrid);
        if (tl0 == null || br0 == null)
        {
            return;
        }

        Point tl = tl0.Value;
        Point br = br0.Value;
        double scaledW = br.X - tl.X;
        double scaledH = br.Y - tl.Y;
        if (scaledW < 32 || scaledH < 32)
        {
            return;
        }

        // The clip window extends 16 px beyond each edge of the viewport, so small pans do not
        // immediately reveal the tile's edge.
        double clipLeft = Math.Max(tl.X, -16);
        double clipTop = Math.Max(tl.Y, -16);
        double clipRight = Math.Min(br.X, vw0 + 16);
        double clipBottom = Math.Min(br.Y, vh0 + 16);
        // Fewer than 8 px of the sheet visible on either axis gives no tile.
        if (clipRight <= clipLeft + 8 || clipBottom <= clipTop + 8)
        {
            return;
        }

        // u/v are the clipped region as fractions of the scaled sheet. Example: a sheet spanning x
        // −300 to 900 (scaledW 1200) in an 800 px viewport clips to −16…816, giving u0 = 284/1200
        // ≈ 0.237 and u1 = 1116/1200 = 0.93. The clamps keep u0 below 1 and u1 at least 0.001
        // above u0, so the region never collapses.
        double u0 = Math.Clamp((clipLeft - tl.X) / scaledW, 0.0, 0.999);
        double v0 = Math.Clamp((clipTop - tl.Y) / scaledH, 0.0, 0.999);
        double u1 = Math.Clamp((clipRight - tl.X) / scaledW, u0 + 0.001, 1.0);
        double v1 = Math.Clamp((clipBottom - tl.Y) / scaledH, v0 + 0.001, 1.0);
        double renderScale = TopLevel.GetTopLevel(this)?.RenderScaling ?? 1.0;
        // The pixel size is the clipped on-screen size times render scaling, clamped to 64–3000
        // per side. Continuing the example at scaling 1, 0.693·1200 gives 832 px wide.
        int physW = Math.Clamp((int)Math.Ceiling((u1 - u0) * scaledW * renderScale), 64, 3000);
        int physH = Math.Clamp((int)Math.Ceiling((v1 - v0) * scaledH * renderScale), 64, 3000);

        // The signature holds the face, the region to four decimals, the pixel size and
        // _hdrCompActiveStatic. When it matches the tile already on screen, no render is started.
        string sig = $"{faceIdx}|{u0:F4},{v0:F4},{u1:F4},{v1:F4}|{physW}x{physH}|{_hdrCompActiveStatic}";
        if (string.Equals(sig, _lastTileSignature, StringComparison.Ordinal) && ImgAnteprimaTile.IsVisible && _currentPreviewTileBitmap != null)
        {
            return;
        }

        // The generation is taken before waiting for the lock. A newer request or a clear during
        // the wait changes it, and the check inside the lock then skips the render.
        int tileGen = Interlocked.Increment(ref _previewTileGeneration);
        WriteableBitmap? tileBmp = null;
        // _coreLock serialises this render with the full-face render in
        // CaricaAnteprimaAltaRisoluzioneAsync. The lock stays held across the awaited thread-pool
        // task.
        await _coreLock.WaitAsync();
        try
        {
            if (tileGen != _previewTileGeneration || _windowClosing)
            {
                return;
            }

            tileBmp = await Task.Run(() => RenderizzaTileFoglioConHdr(faceIdx, (float)u0, (float)v0, (float)u1, (float)v1, physW, physH));
        }
        finally
        {
            _coreLock.Release();
        }

        // A null render keeps whatever tile is already shown.
        if (tileBmp == null)
        {
            return;
        }
        // The result is disposed when it became stale during the render, since nothing else
        // references it.
        if (tileGen != _previewTileGeneration || faceIdx != _paginaCorrenteIdx || _previewZoom <= 1.08 || _windowClosing)
        {
            tileBmp.Dispose();
            return;
        }

        // The position and size use the container's layout size, matching the u/v fractions, so
        // the tile covers the same part of the sheet that was rendered.
        double cw = PreviewImageContainer.Bounds.Width;
        double ch = PreviewImageContainer.Bounds.Height;
        Canvas.SetLeft(ImgAnteprimaTile, u0 * cw);
        Canvas.SetTop(ImgAnteprimaTile, v0 * ch);
        ImgAnteprimaTile.Width = (u1 - u0) * cw;
        ImgAnteprimaTile.Height = (v1 - v0) * ch;

        // The new bitmap is shown before the old one is disposed.
        var old = _currentPreviewTileBitmap;
        _currentPreviewTileBitmap = tileBmp;
        _lastTileSignature = sig;
        ImgAnteprimaTile.Source = tileBmp;
        ImgAnteprimaTile.IsVisible = true;
        old?.Dispose();
    }

    /// <summary>
    /// Renders the whole face at the width from CalcolaLarghezzaBaseAnteprima and swaps it in. A
    /// new generation is taken and the current tile cleared before rendering.
    /// </summary>
    private async Task CaricaAnteprimaAltaRisoluzioneAsync(int faceIdx)
    {
        int gen = Interlocked.Increment(ref _previewGeneration);
        PulisciTileZoomAnteprima();
        int baseW = CalcolaLarghezzaBaseAnteprima();

        WriteableBitmap? maxResBmp = null;
        await _coreLock.WaitAsync();
        try
        {
            // A newer request made while waiting for the lock makes this one return without
            // rendering.
            if (gen != _previewGeneration)
                return;
            maxResBmp = await Task.Run(() => RenderizzaFoglioConHdr(faceIdx, baseW));
        }
        finally
        {
            _coreLock.Release();
        }

        if (maxResBmp == null)
            return;
        // The bitmap is dropped if a newer request exists or the user has moved to another face.
        if (gen != _previewGeneration || faceIdx != _paginaCorrenteIdx)
        {
            maxResBmp.Dispose();
            return;
        }

        var old = _currentPreviewBitmap;
        _currentPreviewBitmap = maxResBmp;
        ImgAnteprimaFoglio.Source = maxResBmp;
        old?.Dispose();

        // When zoomed in, a tile over the new image is scheduled, posted to the UI thread at
        // Render priority.
        if (_previewZoom > 1.08)
        {
            Dispatcher.UIThread.Post(PianificaTileZoomAnteprima, DispatcherPriority.Render);
        }
    }

    /// <summary>
    /// Per-pill state for a gesture zoom control. A press starts a 165 ms hold timer, and either
    /// the hold or a 5 px horizontal move expands the pill into a track where the pointer's X sets
    /// the zoom. A release before expanding is a tap and resets the zoom smoothly, and the wheel
    /// steps the zoom in either state. Zoom is read and written only through the three delegates.
    /// </summary>
    private sealed class ZoomPillGestureState
    {
        public MainWindow Owner = null!;
        public Border PillHost = null!;
        public Border FillBar = null!;
        public TextBlock TxtPercent = null!;
        public double ExpandedWidth;
        public double CollapsedWidth;
        public bool ExpandsLeft;
        public double MinZoom;
        public double MaxZoom;
        public double WheelStep;
        public Func<double>? GetZoom;
        public Action<double>? SetZoomImmediate;
        public Action? ResetZoomSmooth;
        public bool Expanded;
        public bool Pressed;
        public Point PressPosRoot;
        public double ExpandedLeftInRoot;
        /// <summary>
        /// While this flag is set, pointer moves are swallowed without changing zoom; EndPress
        /// clears it. CursorGlideAnimId is incremented for each glide and passed to it as its id.
        /// </summary>
        public bool CursorGliding;
        public int CursorGlideAnimId;
        public DispatcherTimer? HoldTimer;

        /// <summary>
        /// Only the left button starts a gesture. Capture keeps move and release events coming to
        /// the pill after the pointer leaves it. Any earlier hold timer is stopped before a new one
        /// replaces it.
        /// </summary>
        internal void OnPointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (!e.GetCurrentPoint(PillHost).Properties.IsLeftButtonPressed)
                return;
            Pressed = true;
            Expanded = false;
            TopLevel? topLevel = TopLevel.GetTopLevel(PillHost);
            // The press point is kept in top-level coordinates, the same space used by the
            // move handler and by ExpandedLeftInRoot. Pill-local coordinates would drift once
            // the pill resizes on expand.
            PressPosRoot = topLevel != null ? e.GetPosition(topLevel) : e.GetPosition(PillHost);
            e.Pointer.Capture(PillHost);
            HoldTimer?.Stop();
            HoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(165) };
            HoldTimer.Tick += OnHoldTimerTick;
            HoldTimer.Start();
            e.Handled = true;
        }

        /// <summary>
        /// The timer is one-shot, and it expands the pill only if the press is still held and a
        /// move has not expanded it already.
        /// </summary>
        internal void OnHoldTimerTick(object? sender, EventArgs e)
        {
            HoldTimer?.Stop();
            HoldTimer = null;
            if (Pressed && !Expanded)
                Expand(true);
        }

        internal void OnPointerMoved(object? sender, PointerEventArgs e)
        {
            if (!Pressed)
                return;
            TopLevel? topLevel = TopLevel.GetTopLevel(PillHost);
            Point position = topLevel != null ? e.GetPosition(topLevel) : e.GetPosition(PillHost);
            // A move arriving with the button already up ends the press and drops capture.
            if (!e.GetCurrentPoint(PillHost).Properties.IsLeftButtonPressed)
            {
                e.Pointer.Capture(null);
                EndPress();
                return;
            }
            // A 5 px horizontal move before the hold fires expands at once. That move sets no
            // zoom; later moves do.
            if (!Expanded && Math.Abs(position.X - PressPosRoot.X) >= 5)
            {
                HoldTimer?.Stop();
                HoldTimer = null;
                Expand(true);
                return;
            }
            if (Expanded)
            {
                if (CursorGliding)
                {
                    e.Handled = true;
                    return;
                }
                // Map the pointer's X across the expanded track to a zoom between MinZoom and
                // MaxZoom; e.g. 60 px into a 200 px track gives fraction 0.3, so with a range
                // of 1 to 4 the zoom is 1.9. Max(1, …) keeps a zero-width track from dividing
                // by zero, and the clamp pins the zoom when the pointer leaves the track.
                double fraction = Math.Clamp((position.X - ExpandedLeftInRoot) / Math.Max(1, ExpandedWidth), 0, 1);
                double zoom = MinZoom + fraction * (MaxZoom - MinZoom);
                // The zoom is read back through GetZoom for display, since the owner may round or
                // clamp the value it was given.
                SetZoomImmediate!(zoom);
                ApplicaZoomPill(GetZoom!(), true);
                e.Handled = true;
            }
        }

        internal void OnPointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            if (!Pressed)
                return;
            // Read before EndPress, which clears the expanded state.
            bool wasExpanded = Expanded;
            e.Pointer.Capture(null);
            EndPress();
            // A press released before expanding counts as a tap and resets the zoom smoothly.
            if (!wasExpanded)
                ResetZoomSmooth!();
            e.Handled = true;
        }

        /// <summary>
        /// Losing capture collapses the pill but never triggers the tap reset. After a release
        /// EndPress may run twice. The second run finds nothing pressed or expanded and changes
        /// nothing.
        /// </summary>
        internal void OnPointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            EndPress();
        }

        internal void OnPointerWheelChanged(object? sender, PointerWheelEventArgs e)
        {
            // Only the sign of the wheel delta is used, so each notch moves the zoom by
            // exactly WheelStep whatever its size.
            double step = e.Delta.Y > 0 ? WheelStep : e.Delta.Y < 0 ? -WheelStep : 0;
            if (Math.Abs(step) > 0.001)
            {
                SetZoomImmediate!(Math.Clamp(GetZoom!() + step, MinZoom, MaxZoom));
                ApplicaZoomPill(GetZoom!(), Expanded);
                e.Handled = true;
            }
        }

        /// <summary>
        /// Example: zoom 1.9 with a range of 1 to 4 shows "190%" and a fill ratio of 0.3. On a 200
        /// px expanded track the bar is 60 px wide and the text keeps the primary brush.
        /// </summary>
        internal void ApplicaZoomPill(double zoom, bool expanded)
        {
            TxtPercent.Text = $"{(int)Math.Round(zoom * 100.0)}%";
            // Fill ratio maps MinZoom–MaxZoom to 0–1 of the expanded track; a collapsed pill has
            // no fill. From 0.66 the bar lies under the percentage, so the text turns white.
            double fillRatio = Math.Clamp((zoom - MinZoom) / Math.Max(0.001, MaxZoom - MinZoom), 0.0, 1.0);
            FillBar.Width = expanded ? ExpandedWidth * fillRatio : 0;
            TxtPercent.Foreground = expanded && fillRatio >= 0.66 ? Brushes.White : Owner.OttieniBrushTestoPrimario();
        }

        /// <summary>
        /// Marks the pill expanded, widens it to ExpandedWidth, and updates the fill. The width
        /// transition is added on the first animated expand and reused after that. A cursor glide
        /// then starts when the cursor position can be read.
        /// </summary>
        private void Expand(bool animate)
        {
            Expanded = true;
            TopLevel? topLevel = TopLevel.GetTopLevel(PillHost);
            // The pill grows from its fixed edge: the right edge when it expands to the left,
            // otherwise the left edge. The track's left edge is kept in top-level coordinates,
            // like PressPosRoot, for the move handler.
            double bordoFissoX = ExpandsLeft ? PillHost.Bounds.Width : 0;
            Point? bordoFisso = topLevel != null ? PillHost.TranslatePoint(new Point(bordoFissoX, PillHost.Bounds.Height * 0.5), topLevel) : null;
            if (bordoFisso is { } b)
                ExpandedLeftInRoot = ExpandsLeft ? b.X - ExpandedWidth : b.X;
            // Transitions are set only when the pill has none, so an existing transition list is
            // kept.
            if (animate && PillHost.Transitions is null)
            {
                PillHost.Transitions = new Transitions
                {
                    new DoubleTransition { Property = Layoutable.WidthProperty, Duration = TimeSpan.FromMilliseconds(165), Easing = new CubicEaseOut() }
                };
            }
            // AggiornaSliderZoomAnteprima checks this class to decide whether the preview pill is
            // expanded.
            PillHost.Classes.Add("zoom-expanded");
            PillHost.Width = ExpandedWidth;
            ApplicaZoomPill(GetZoom!(), true);

            // The OS cursor glides onto the knob of the current zoom, so the drag continues from
            // the knob without a jump. Where the cursor cannot be read there is no glide.
            if (topLevel == null || bordoFisso == null || !Win32Cursor.TryGetCursorPos(out int sx, out int sy))
                return;
            // Example: zoom 2.5 with a range of 1 to 3.5 gives fraction 0.6. On a 164 px track the
            // glide ends 98.4 px from the track's left edge, at the pill's vertical centre.
            double fraction = Math.Clamp((GetZoom!() - MinZoom) / Math.Max(0.001, MaxZoom - MinZoom), 0, 1);
            var glide = new CursorGlide
            {
                startSx = sx,
                startSy = sy,
                topLevel = topLevel,
                endScreen = topLevel.PointToScreen(new Point(ExpandedLeftInRoot + fraction * ExpandedWidth, bordoFisso.Value.Y)),
                glideId = ++CursorGlideAnimId,
                ease = new CubicEaseOut(),
                pill = this,
            };
            CursorGliding = true;
            topLevel.RequestAnimationFrame(glide.Step);
        }

        /// <summary>
        /// Clears the press state, then collapses the pill to CollapsedWidth with no fill, but only
        /// if it was expanded.
        /// </summary>
        private void EndPress()
        {
            HoldTimer?.Stop();
            HoldTimer = null;
            Pressed = false;
            CursorGliding = false;
            if (!Expanded)
                return;
            Expanded = false;
            PillHost.Classes.Remove("zoom-expanded");
            PillHost.Width = CollapsedWidth;
            ApplicaZoomPill(GetZoom!(), false);
        }
    }

    /// <summary>
    /// Builds one gesture state for a pill, subscribes its five handlers, and paints the collapsed
    /// percentage. Calling it again for the same pill attaches a second set of handlers.
    /// </summary>
    internal void ConfiguraZoomPillUnificato(
        Border pillHost,
        Border fillBar,
        TextBlock txtPercent,
        double collapsedWidth,
        double expandedWidth,
        bool expandsLeft,
        double minZoom,
        double maxZoom,
        double wheelStep,
        Func<double> getZoom,
        Action<double> setZoomImmediate,
        Action resetZoomSmooth)
    {
        var state = new ZoomPillGestureState
        {
            Owner = this,
            PillHost = pillHost,
            CollapsedWidth = collapsedWidth,
            FillBar = fillBar,
            ExpandedWidth = expandedWidth,
            TxtPercent = txtPercent,
            ExpandsLeft = expandsLeft,
            MinZoom = minZoom,
            MaxZoom = maxZoom,
            WheelStep = wheelStep,
            GetZoom = getZoom,
            SetZoomImmediate = setZoomImmediate,
            ResetZoomSmooth = resetZoomSmooth,
            Pressed = false,
            Expanded = false,
            CursorGliding = false,
            CursorGlideAnimId = 0,
            PressPosRoot = default,
            ExpandedLeftInRoot = 0.0,
            HoldTimer = null,
        };

        pillHost.PointerPressed += state.OnPointerPressed;
        pillHost.PointerMoved += state.OnPointerMoved;
        pillHost.PointerReleased += state.OnPointerReleased;
        pillHost.PointerCaptureLost += state.OnPointerCaptureLost;
        pillHost.PointerWheelChanged += state.OnPointerWheelChanged;

        state.ApplicaZoomPill(state.GetZoom!(), false);
    }

    /// <summary>
    /// The percentage is always updated. The fill changes only while the preview pill is expanded,
    /// using a range of 1 to 3.5. The width falls back to 164 before the pill is measured. Example:
    /// zoom 2.25 gives ratio 0.5 and a fill of 82 px on 164.
    /// </summary>
    private void AggiornaSliderZoomAnteprima()
    {
        TxtPreviewZoomPercent.Text = $"{(int)Math.Round(_previewZoom * 100.0)}%";
        const double minZoom = 1.0;
        const double maxZoom = 3.5;
        if (PreviewZoomPillHost.Classes.Contains("zoom-expanded"))
        {
            double fillRatio = Math.Clamp((_previewZoom - minZoom) / (maxZoom - minZoom), 0.0, 1.0);
            double expandedWidth = PreviewZoomPillHost.Bounds.Width > 10 ? PreviewZoomPillHost.Bounds.Width : 164;

            PreviewZoomFillBar.Width = Math.Clamp(expandedWidth * fillRatio, 0, expandedWidth);
            TxtPreviewZoomPercent.Foreground = fillRatio >= 0.66 ? Brushes.White : OttieniBrushTestoPrimario();
        }
    }

    /// <summary>
    /// Animates zoom with a cubic ease-out over at least 120 ms. Incrementing _previewZoomAnimId
    /// makes any earlier animation's frames stop. Distances under 0.005, or no top level, apply the
    /// target at once. Each frame goes through ImpostaZoomAnteprima, which rounds to 0.05 steps.
    /// </summary>
    private void AvviaZoomAnteprimaMorbido(double targetZoom, double durationMs)
    {
        int animId = Interlocked.Increment(ref _previewZoomAnimId);
        double clampedTarget = Math.Clamp(targetZoom, 1.0, 3.5);
        double startZoom = _previewZoom;
        double dist = clampedTarget - startZoom;
        if (Math.Abs(dist) < 0.005)
        {
            ImpostaZoomAnteprima(clampedTarget);
            return;
        }

        var tl = TopLevel.GetTopLevel(this);
        if (tl == null)
        {
            ImpostaZoomAnteprima(clampedTarget);
            return;
        }

        double dur = Math.Max(120, durationMs);
        var ease = new CubicEaseOut();
        TimeSpan? firstTs = null;
        tl.RequestAnimationFrame(OnFrame);

        void OnFrame(TimeSpan ts)
        {
            if (animId != _previewZoomAnimId)
                return;
            // Time is measured from the first frame, not from the call. Example: 100 ms into a 200
            // ms run gives t = 0.5 and an eased value of 0.875, so zoom going from 1 to 3 is at
            // 2.75.
            firstTs ??= ts;
            double t = Math.Clamp((ts - firstTs.Value).TotalMilliseconds / dur, 0.0, 1.0);
            double zed = ease.Ease(t);
            double value = startZoom + (dist * zed);
            ImpostaZoomAnteprima(value);
            // Frames stop once t reaches about 1, after the final value is applied.
            if (t < 0.999)
                tl.RequestAnimationFrame(OnFrame);
        }
    }

    /// <summary>
    /// Opens the page selector for one queue item. Nothing opens while loading, during the lock
    /// animation, with another modal open, or for an index outside the queue. The queue is
    /// snapshotted before the dialog so a confirmed change can be recorded for undo. A cancelled
    /// dialog records nothing.
    /// </summary>
    private async Task ApriSelettorePagineAsync(int idxCoda)
    {
        if (_caricamentoAttivo || _animazioneLucchettoInCorso || _modalDialogOpen || idxCoda < 0 || idxCoda >= _coda.Count)
        {
            return;
        }

        ChiudiDrawerCopie();

        var preSnapshot = ClonaSnapshotCoda(_coda);
        var item = _coda[idxCoda];
        var dlg = new PageSelectorWindow(this, idxCoda, item);
        // The flag is set before showing and reset in finally, so it clears even if the dialog
        // throws. While set, it blocks reopening through the guard above.
        _modalDialogOpen = true;
        AggiornaFinestraWelcome();
        try
        {
            await dlg.ShowDialog(this);
        }
        finally
        {
            _modalDialogOpen = false;
            AggiornaFinestraWelcome();
        }

        if (dlg.Confirmed)
        {
            RegistraSnapshotUndoEsplicito(
                preSnapshot,
                UndoCategory.Pages,
                $"Pagine \"{item.Nome}\"",
                false,
                item.Id,
                idxCoda);

            _lastGallerySignature = string.Empty;
            await SincronizzaCodaAsync(false);
        }
    }

    /// <summary>
    /// Switches the duplex flip between vertical and horizontal. This needs duplex on, no booklet
    /// mode, a printer that supports duplex, and a non-envelope format. Choosing the current value
    /// only refreshes the bars. The layout is then applied and the settings saved.
    /// </summary>
    private async Task ImpostaRibaltamentoFoglioAsync(bool verticale)
    {
        if (!_fronteRetro || _modalitaOpuscolo || !_stampanteSupportaDuplex || IsFormatoBusta(_formatoCarta))
        {
            return;
        }

        if (_ribaltamentoVerticale == verticale)
        {
            AggiornaBarreRibaltamentoAnteprima();
            return;
        }

        bool oldVert = _ribaltamentoVerticale;
        _ribaltamentoVerticale = verticale;

        // Both generated orders are built for the old flip. If the current order equals one of
        // them, it is regenerated for the new flip. Any other order is kept unchanged.
        var defaultRibaltate = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, oldVert);
        var mirrorRetroRibaltato = GeneraOrdineSlotRetroSpecchiato(_paginePerFoglio, _fronteRetro, oldVert);
        if (_ordineSlot.SequenceEqual(defaultRibaltate))
            _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
        else if (_ordineSlot.SequenceEqual(mirrorRetroRibaltato))
            _ordineSlot = GeneraOrdineSlotRetroSpecchiato(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);

        AggiornaStatoTastoFronteRetro();
        await ApplicaConfigImpaginazioneAsync();
        SalvaImpostazioniSuDisco();
    }

    /// <summary>
    /// The four bars are shown only with duplex on and at least one face. With a horizontal flip
    /// the binding edge is right on the front and left on the back. With a vertical flip it is top
    /// on the front and bottom on the back, so exactly one bar is active.
    /// </summary>
    private void AggiornaBarreRibaltamentoAnteprima()
    {
        if (!_fronteRetro || _totaleFacciate <= 0)
        {
            FlipZoneTop.IsVisible = false;
            FlipZoneBottom.IsVisible = false;
            FlipZoneLeft.IsVisible = false;
            FlipZoneRight.IsVisible = false;
            return;
        }

        bool isRetro = _paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count && _infoFacciate[_paginaCorrenteIdx].IsRetro;
        // These are the same conditions as in ImpostaRibaltamentoFoglioAsync; duplex itself was
        // already checked above.
        var puo = !_modalitaOpuscolo && _stampanteSupportaDuplex && !IsFormatoBusta(_formatoCarta);
        bool attivoDestro = !_ribaltamentoVerticale && !isRetro;
        bool attivoSinistro = !_ribaltamentoVerticale && isRetro;
        bool attivoSuperiore = _ribaltamentoVerticale && !isRetro;
        bool attivoInferiore = _ribaltamentoVerticale && isRetro;

        var accentBrush = new SolidColorBrush(isRetro ? OttieniColoreSecondarioTema() : OttieniColoreAccentoTema());

        ApplicaVistaBarraRibaltamento(FlipZoneRight, FlipBarRight, FlipArrowRight,
            "destro", attivoDestro, false, isRetro, puo, accentBrush);
        ApplicaVistaBarraRibaltamento(FlipZoneLeft, FlipBarLeft, FlipArrowLeft,
            "sinistro", attivoSinistro, false, isRetro, puo, accentBrush);
        ApplicaVistaBarraRibaltamento(FlipZoneTop, FlipBarTop, FlipArrowTop,
            "superiore", attivoSuperiore, true, isRetro, puo, accentBrush);
        ApplicaVistaBarraRibaltamento(FlipZoneBottom, FlipBarBottom, FlipArrowBottom,
            "inferiore", attivoInferiore, true, isRetro, puo, accentBrush);
    }

    /// <summary>
    /// Exceptions from this async void method cannot reach a caller, so the whole body is wrapped
    /// and errors go to GestisciEccezioneOperazione.
    /// </summary>
    private async void ApriModaleDisposizionePagine()
    {
        try
        {
            if (_caricamentoAttivo || _animazioneLucchettoInCorso || _modalDialogOpen)
            {
                return;
            }

            ChiudiDrawerCopie();
            var dlg = new LayoutOrderWindow(this, _paginePerFoglio, _fronteRetro, _formatoCarta, _modalitaOpuscolo, _ordineSlot, _ribaltamentoVerticale);
            _modalDialogOpen = true;
            AggiornaFinestraWelcome();
            try
            {
                await dlg.ShowDialog(this);
            }
            finally
            {
                _modalDialogOpen = false;
                AggiornaFinestraWelcome();
            }

            if (dlg.Confirmed)
            {
                _ordineSlot = dlg.ResultOrdineSlot;
                // The vertical flip is kept only with duplex on outside booklet mode; otherwise it
                // is forced to horizontal.
                _ribaltamentoVerticale = _fronteRetro && !_modalitaOpuscolo
                    ? dlg.ResultRibaltamentoVerticale : false;

                AggiornaStatoTastoFronteRetro();
                await ApplicaConfigImpaginazioneAsync();
                SalvaImpostazioniSuDisco();
            }
        }
        catch (Exception ex)
        {
            GestisciEccezioneOperazione("Errore Disposizione Pagine", ex);
        }
    }

    /// <summary>
    /// Rounds to the nearest 0.05 and clamps to 1–3.5, so 2.37 becomes 47.4, then 47, then 2.35. At
    /// about 1 the pan is zeroed. Otherwise the current pan is passed back through
    /// ImpostaPanAnteprima to re-clamp it to the new limits. The cursor is SizeAll above 1.02 and
    /// Hand below.
    /// </summary>
    private void ImpostaZoomAnteprima(double nuovoZoom)
    {
        _previewZoom = Math.Clamp(Math.Round(nuovoZoom * 20.0) / 20.0, 1.0, 3.5);
        _previewScaleTx.ScaleX = _previewZoom;
        _previewScaleTx.ScaleY = _previewZoom;
        if (_previewZoom <= 1.01)
        {
            _previewPanX = 0;
            _previewPanY = 0;
            _previewPanTx.X = 0;
            _previewPanTx.Y = 0;
        }
        else
        {
            ImpostaPanAnteprima(_previewPanX, _previewPanY);
        }
        AggiornaSliderZoomAnteprima();
        PreviewSheetShell.Cursor = _previewZoom > 1.02
            ? new Cursor(StandardCursorType.SizeAll)
            : new Cursor(StandardCursorType.Hand);
        PianificaTileZoomAnteprima();
    }

    /// <summary>
    /// Zooms while keeping the content under the anchor point still, treating the viewport centre
    /// as the scale origin. Example: an anchor 100 px right of centre, pan 0, zoom 1 to 2 gives
    /// nextPanX = 100 − 2·100 = −100. ImpostaPanAnteprima may then clamp this. Max(0.01, …) guards
    /// the division.
    /// </summary>
    private void ImpostaZoomAnteprimaConAncora(double nuovoZoom, Point anchorInViewport)
    {
        double prevScale = Math.Max(0.01, _previewZoom);
        double clampedNext = Math.Clamp(Math.Round(nuovoZoom * 20.0) / 20.0, 1.0, 3.5);
        if (clampedNext <= 1.01)
        {
            ImpostaZoomAnteprima(1.0);
            return;
        }

        double vpCX = PreviewViewportGrid.Bounds.Width * 0.5;
        double vpCY = PreviewViewportGrid.Bounds.Height * 0.5;
        double anchorOffX = anchorInViewport.X - vpCX;
        double anchorOffY = anchorInViewport.Y - vpCY;

        double deltaScale = clampedNext / prevScale;
        double nextPanX = anchorOffX - deltaScale * (anchorOffX - _previewPanX);
        double nextPanY = anchorOffY - deltaScale * (anchorOffY - _previewPanY);

        _previewZoom = clampedNext;
        _previewScaleTx.ScaleX = _previewZoom;
        _previewScaleTx.ScaleY = _previewZoom;
        ImpostaPanAnteprima(nextPanX, nextPanY);
        AggiornaSliderZoomAnteprima();
        PreviewSheetShell.Cursor = _previewZoom > 1.02
            ? new Cursor(StandardCursorType.SizeAll)
            : new Cursor(StandardCursorType.Hand);
        PianificaTileZoomAnteprima();
    }

    /// <summary>
    /// Animates zoom and pan together. The end pan is computed once from the anchor and clamped
    /// with the same 0.55 limits as ImpostaPanAnteprima. With no anchor, or a target at or below
    /// 1.01, the pan eases back to 0. Frames write zoom without 0.05 rounding, and with no top
    /// level the change is applied at once.
    /// </summary>
    private void AvviaZoomAnteprimaMorbidoSuPunto(double targetZoom, Point? anchorInViewport, double durationMs)
    {
        int animId = Interlocked.Increment(ref _previewZoomAnimId);
        double clampedTarget = Math.Clamp(targetZoom, 1.0, 3.5);
        double startZoom = _previewZoom;
        double startPanX = _previewPanX;
        double startPanY = _previewPanY;
        double endPanX = 0.0;
        double endPanY = 0.0;

        if (clampedTarget > 1.01 && anchorInViewport.HasValue)
        {
            double vpCX = PreviewViewportGrid.Bounds.Width * 0.5;
            double vpCY = PreviewViewportGrid.Bounds.Height * 0.5;
            double anchorOffX = anchorInViewport.Value.X - vpCX;
            double anchorOffY = anchorInViewport.Value.Y - vpCY;
            double deltaScale = clampedTarget / Math.Max(0.01, startZoom);
            // Example: an 800 px wide viewport with target zoom 2 allows a pan of ±440.
            double maxPanX = Math.Max(0.0, PreviewViewportGrid.Bounds.Width * (clampedTarget - 1.0) * 0.55);
            double maxPanY = Math.Max(0.0, PreviewViewportGrid.Bounds.Height * (clampedTarget - 1.0) * 0.55);
            endPanX = Math.Clamp(anchorOffX - deltaScale * (anchorOffX - startPanX), -maxPanX, maxPanX);
            endPanY = Math.Clamp(anchorOffY - deltaScale * (anchorOffY - startPanY), -maxPanY, maxPanY);
        }

        var tl = TopLevel.GetTopLevel(this);
        if (tl == null)
        {
            if (anchorInViewport.HasValue && clampedTarget > 1.01)
            {
                ImpostaZoomAnteprimaConAncora(clampedTarget, anchorInViewport.Value);
            }
            else
            {
                ImpostaZoomAnteprima(clampedTarget);
            }
            return;
        }

        double dur = Math.Max(120, durationMs);
        var ease = new CubicEaseOut();
        TimeSpan? firstTs = null;
        tl.RequestAnimationFrame(OnFrame);

        void OnFrame(TimeSpan ts)
        {
            if (animId != _previewZoomAnimId)
                return;
            firstTs ??= ts;
            double t = Math.Clamp((ts - firstTs.Value).TotalMilliseconds / dur, 0.0, 1.0);
            double zed = ease.Ease(t);
            double value = startZoom + ((clampedTarget - startZoom) * zed);
            double px = startPanX + ((endPanX - startPanX) * zed);
            double py = startPanY + ((endPanY - startPanY) * zed);

            // Every frame reapplies scale, pan, pill, cursor and tile scheduling. The debounce
            // timer restarts on each frame, so a tile renders only after the animation ends.
            _previewZoom = Math.Max(1.0, value);
            _previewScaleTx.ScaleX = _previewZoom;
            _previewScaleTx.ScaleY = _previewZoom;
            ImpostaPanAnteprima(px, py);
            AggiornaSliderZoomAnteprima();
            PreviewSheetShell.Cursor = _previewZoom > 1.02
                ? new Cursor(StandardCursorType.SizeAll)
                : new Cursor(StandardCursorType.Hand);
            PianificaTileZoomAnteprima();

            if (t < 0.999)
                tl.RequestAnimationFrame(OnFrame);
        }
    }

    /// <summary>
    /// Pan limits grow by 55% of the viewport side for each unit of zoom above 1. Example: a 600 px
    /// high viewport at zoom 1.5 allows ±165 vertically. At zoom 1 the limit is 0, so pan is forced
    /// to 0.
    /// </summary>
    private void ImpostaPanAnteprima(double x, double y)
    {
        double maxX = Math.Max(0, PreviewViewportGrid.Bounds.Width * (_previewZoom - 1.0) * 0.55);
        double maxY = Math.Max(0, PreviewViewportGrid.Bounds.Height * (_previewZoom - 1.0) * 0.55);
        _previewPanX = Math.Clamp(x, -maxX, maxX);
        _previewPanY = Math.Clamp(y, -maxY, maxY);
        _previewPanTx.X = _previewPanX;
        _previewPanTx.Y = _previewPanY;
        if (_previewZoom > 1.08)
        {
            // Calls from ImpostaZoomAnteprima schedule the tile twice. The second call just
            // restarts the debounce timer.
            PianificaTileZoomAnteprima();
        }
    }

    /// <summary>
    /// Zoom 1 also zeroes the pan through ImpostaZoomAnteprima.
    /// </summary>
    private void ResetZoomPanAnteprima()
    {
        ImpostaZoomAnteprima(1.0);
    }

    /// <summary>
    /// The code above range-checks this index before indexing _infoFacciate.
    /// </summary>
    private int _paginaCorrenteIdx;
    private int _totaleFacciate;
    /// <summary>
    /// Owned here: a replaced bitmap is disposed after the Image switches to the new one, and also
    /// on clearing.
    /// </summary>
    private WriteableBitmap? _currentPreviewBitmap;
    private WriteableBitmap? _currentPreviewTileBitmap;
    /// <summary>
    /// Incremented with Interlocked. A render result is used only if the counter still holds the
    /// value taken when the render started.
    /// </summary>
    private int _previewGeneration;
    private int _previewTileGeneration;
    /// <summary>
    /// Each smooth zoom takes a new id, and frames of an older animation see the mismatch and stop.
    /// </summary>
    private int _previewZoomAnimId;
    private DispatcherTimer? _zoomTileTimer;
    /// <summary>
    /// Pan in viewport pixels, set through ImpostaPanAnteprima or zeroed by ImpostaZoomAnteprima.
    /// </summary>
    private double _previewPanX;
    private double _previewPanY;
    private bool _panningPreview;
    private bool _previewDidPan;
    private Point _previewPanStartPos;
    private double _previewPanOrigX;
    private double _previewPanOrigY;


    /// <summary>
    /// One flip zone on an edge of the sheet. The bar is coloured on the binding edge of the
    /// current side (attivo) and neutral on the others. Top and bottom zones (orizzontale) stand
    /// for the vertical (notepad) flip, left and right for the horizontal (book) flip; a zone of
    /// the other flip is a button that switches to it.
    /// </summary>
    private void ApplicaVistaBarraRibaltamento(Border zona, Border barra, Control freccia, string lato, bool attivo, bool orizzontale, bool isRetro, bool puo, IBrush accento)
    {
        bool isDark = ActualThemeVariant == ThemeVariant.Dark;
        // cambia marks a zone of the flip not currently selected, so a click there switches. With
        // the horizontal flip active, the top and bottom zones get the hand cursor.
        bool cambia = puo && orizzontale != _ribaltamentoVerticale;
        zona.IsVisible = true;
        // When the flip cannot be changed, the zones stay visible but are dimmed to 45%.
        zona.Opacity = puo ? 1.0 : 0.45;
        zona.Cursor = cambia ? new Cursor(StandardCursorType.Hand) : Cursor.Default;
        barra.Background = attivo
            ? accento
            : new SolidColorBrush(isDark ? Color.FromArgb(90, 255, 255, 255) : Color.FromArgb(70, 0, 0, 0));
        // The arrow marks the binding edge only.
        freccia.IsVisible = attivo;
        // The arrow may be a TextBlock glyph or a Shape. Other control types keep their own
        // colour.
        switch (freccia)
        {
            case TextBlock testo:
                testo.Foreground = accento;
                break;
            case Shape forma:
                forma.Stroke = accento;
                break;
        }

        string modo = orizzontale ? "blocco note ⇅" : "libro ⇄";
        // Tooltip priority: unavailable first, then switch, then the binding edge, then the other
        // edge of the active flip.
        ToolTip.SetTip(zona, !puo
            ? "Ribaltamento non disponibile (opuscolo, busta o stampante senza fronte/retro)"
            : cambia
                ? $"Ribalta sul lato {lato} ({modo})"
                : attivo
                    ? $"Rilegatura sul lato {lato} del {(isRetro ? "retro" : "fronte")} ({modo})"
                    : $"Ribaltamento {modo} attivo");
    }

    /// <summary>
    /// Wires a flip zone: a light tint on hover, and a click flips the sheet on that edge. Top and
    /// bottom zones (orizzontale) set the vertical flip, left and right the horizontal one.
    /// </summary>
    private void ImpostaZonaFlipTestata(Border zona, bool orizzontale)
    {
        // A background keeps the whole zone hit-testable; hover tints it and exit restores it.
        zona.Background ??= Brushes.Transparent;
        // The background is captured once, after the transparent fallback, so leaving the zone
        // restores that brush.
        var sfondo = zona.Background;
        zona.PointerEntered += (_, _) =>
        {
            zona.Background = new SolidColorBrush(ActualThemeVariant == ThemeVariant.Dark
                ? Color.FromArgb(26, 255, 255, 255)
                : Color.FromArgb(16, 0, 0, 0));
        };
        zona.PointerExited += (_, _) => zona.Background = sfondo;
        // A left press on a top or bottom zone selects the vertical flip, and on a left or right
        // zone the horizontal flip.
        zona.PointerPressed += async (_, e) =>
        {
            if (!e.GetCurrentPoint(zona).Properties.IsLeftButtonPressed) return;
            // Handled here so the press does not also start a pan of the sheet.
            e.Handled = true;
            // The guard comes after Handled is set, so a blocked press still does not start a pan.
            if (_caricamentoAttivo || _animazioneLucchettoInCorso) return;
            await ImpostaRibaltamentoFoglioAsync(verticale: orizzontale);
        };
    }
}
