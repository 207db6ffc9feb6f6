/*
 * Handles every user interaction of the page selector: toolbar buttons, zoom, the side scroll
 * slider, hover effects, click and Shift-click selection, rubber-band selection over the
 * background, and press-and-hold dragging to reorder pages. Every gesture edits the working list
 * `_vociSelettore`. The cards in `_pageSelectorCards` match it one to one by slot index and are
 * either refreshed in place or rebuilt by `RicostruisciGrigliaSelettore` when the order or count
 * changes. Hold, drag and marquee capture the pointer to `PageSelectorModal`, whose moved,
 * released and capture-lost handlers drive those gestures. The queue item is written only by
 * `ApplicaModificheSelettoreAElemento`, on confirm.
 */
using System;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Path = Avalonia.Controls.Shapes.Path;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow {
    /// <summary>
    /// Wires every handler once, from the constructor. Each selection change sets the entry flags
    /// first, then calls each card's `RefreshAppearance` and refreshes the toolbar icons, because
    /// the select-all icon and its tooltip depend on whether all entries are selected.
    /// </summary>
    private void CollegaEventi() {
        BtnToggleTuttePagine.Click += (_, _) => {
            // An empty list has nothing to toggle; returning here also skips the icon refresh.
            if (_vociSelettore.Count == 0) {
                return;
            }

            // Deselects only when every entry is already selected; any mix, e.g. 3 of 5 selected,
            // selects all.
            bool abilita = !_vociSelettore.All(x => x.Selected);
            foreach (PageSelEntry voce in _vociSelettore) {
                voce.Selected = abilita;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
        // Flips each entry on its own, so with 3 of 5 selected the other 2 end up selected.
        BtnInvertiPagine.Click += (_, _) => {
            foreach (PageSelEntry voce in _vociSelettore) {
                voce.Selected = !voce.Selected;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
        // Blank entries (OrigPageIdx -1) have no rotation. Each real page turns 90° clockwise in
        // place, so the grid is not rebuilt and the card transitions animate the turn.
        BtnRuotaTuttePagine.Click += (_, _) => {
            for (int i = 0; i < _vociSelettore.Count; i++) {
                if (_vociSelettore[i].OrigPageIdx >= 0) {
                    RuotaPaginaInPlace(i, 90);
                }
            }
        };
        // Parity is by slot position, not by original page: i is 0-based, so i % 2 == 0 selects
        // the 1st, 3rd and 5th cards, whatever page each one shows.
        BtnSoloDispariPagine.Click += (_, _) => {
            for (int i = 0; i < _vociSelettore.Count; i++) {
                _vociSelettore[i].Selected = i % 2 == 0;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
        // The complement of the odd filter: the 2nd, 4th and 6th slots, counting from 1.
        BtnSoloPariPagine.Click += (_, _) => {
            for (int i = 0; i < _vociSelettore.Count; i++) {
                _vociSelettore[i].Selected = i % 2 == 1;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
        BtnInserisciPaginaBianca.Click += (_, _) => {
            // A blank sheet goes to the end, selected, with index -1 and no thumbnail. The grid is
            // rebuilt because the card count changed.
            _vociSelettore.Add(new PageSelEntry { OrigPageIdx = -1, Selected = true, RotationDeg = 0 });
            RicostruisciGrigliaSelettore();
            AggiornaIconeModalePagine();
            // Posted at Loaded priority so that layout has measured the new card before the extent
            // is read. The view then glides to the bottom in 260 ms to show the new sheet. With no
            // overflow (max offset ≤ 1) nothing scrolls.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                double maxOffset = Math.Max(0, PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height);
                if (maxOffset > 1) {
                    AvviaScrollSelettorePagineMorbido(maxOffset, 260);
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        };
        BtnResetOrdinePagine.Click += (_, _) => {
            // Rebuilds the list from the item's page count in original order, all selected and at
            // rotation 0. Blank sheets, reordering and rotations made in this window are dropped.
            _vociSelettore.Clear();
            for (int i = 0; i < _item.NumPagine; i++) {
                _vociSelettore.Add(new PageSelEntry { OrigPageIdx = i, Selected = true, RotationDeg = 0 });
            }

            RicostruisciGrigliaSelettore();
            AggiornaIconeModalePagine();
        };
        // Each button step is 0.15, clamped to 0.75–1.50; e.g. zooming in from 1.40 gives 1.50,
        // not 1.55. The change animates over 220 ms.
        BtnZoomOutPagine.Click += (_, _) => AvviaZoomPagineMorbido(Math.Clamp(_pageSelectorZoom - 0.15, 0.75, 1.50), 220);
        BtnZoomInPagine.Click += (_, _) => AvviaZoomPagineMorbido(Math.Clamp(_pageSelectorZoom + 0.15, 0.75, 1.50), 220);
        _owner.ConfiguraZoomPillUnificato(
            PageZoomPillHost,
            PageZoomFillBar,
            TxtPageZoomPercent,
            54,
            168,
            false,
            0.75,
            1.50,
            0.10,
            () => _pageSelectorZoom,
            z => {
                // Setting the zoom directly from the pill bumps the animation id first. A smooth
                // zoom still running then stops at its next frame instead of overwriting the
                // pill's value.
                Interlocked.Increment(ref _pageZoomAnimId);
                ImpostaZoomPagine(z);
            },
            () => AvviaZoomPagineMorbido(1.0, 240));
        // The working list reaches `_item` only here; cancel and Escape leave the item as it was.
        BtnConfermaPagine.Click += (_, _) => {
            ApplicaModificheSelettoreAElemento(_item);
            Confirmed = true;
            Close();
        };
        BtnAnnullaPagine.Click += (_, _) => {
            Confirmed = false;
            Close();
        };
        // Hold, drag and marquee all capture the pointer to `PageSelectorModal`, so these handlers
        // get its moves and release even outside the cards.
        PageSelectorModal.PointerMoved += OnPageSelectorModalPointerMoved;
        PageSelectorModal.PointerReleased += OnPageSelectorModalPointerReleased;
        // Capture can end without a release. When it does, an open marquee is closed, a drag that
        // is not already landing lands on the previewed slot, and a hold that never became a drag
        // is discarded.
        PageSelectorModal.PointerCaptureLost += (_, _) => {
            if (_psMarqueePending || _psMarqueeActive) {
                TerminaMarqueeSelezionePagine();
                return;
            }

            if (_psDragSlotIdx >= 0 && !_psDragLanding) {
                _ = TerminaDragPaginaSelettoreAsync(false);
            } else if (_psHoldSlotIdx >= 0) {
                AnnullaHoldEDragPaginaSelettore();
            }
        };
        KeyDown += (_, e) => {
            if (e.Key == Key.Escape) {
                Confirmed = false;
                Close();
                e.Handled = true;
            }
        };

        // The slider follows every scroll, whatever its source.
        PageSelectorScrollViewer.ScrollChanged += (_, _) => AggiornaSliderSelettorePagine();
        PageSelectorScrollViewer.PointerPressed += OnPageSelectorBackgroundPointerPressed;
        // A wheel turn bumps the scroll animation id, so a running smooth scroll gives way to the
        // wheel instead of pulling the view back.
        PageSelectorScrollViewer.PointerWheelChanged += (_, _) => FermaAnimazioneSelettorePagine();
        // Resizing the viewport changes how many columns fit, so the card margins are recomputed
        // before the slider is redrawn.
        PageSelectorScrollViewer.SizeChanged += (_, _) => {
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
        };
        PageSelectorSliderHost.SizeChanged += (_, _) => AggiornaSliderSelettorePagine();

        // A press near the knob starts dragging at once. A press elsewhere on the track glides
        // toward that point and becomes a drag only if the pointer then moves more than 5 px.
        PageSelectorSliderHost.PointerPressed += (_, e) => {
            if (!e.GetCurrentPoint(PageSelectorSliderHost).Properties.IsLeftButtonPressed) {
                return;
            }

            // With no overflow there is nothing to scroll, and the slider stays inert.
            if (PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height <= 1) {
                return;
            }

            Point p = e.GetPosition(PageSelectorSliderHost);
            double knobY = OttieniCentroIndicatoreSelettorePagine();
            // Capturing to the host keeps the following moves and the release here even after the
            // pointer leaves the narrow 18 px slider.
            e.Pointer.Capture(PageSelectorSliderHost);
            // Anything within 13 px of the knob's centre counts as grabbing it.
            if (Math.Abs(p.Y - knobY) <= 13) {
                FermaAnimazioneSelettorePagine();
                _draggingPageSelSlider = true;
                _pageSelSliderPendingDrag = false;
                ImpostaScrollSelettorePagineDaPosizione(p.Y);
            } else {
                _draggingPageSelSlider = false;
                _pageSelSliderPendingDrag = true;
                _pageSelSliderPressY = p.Y;
                double target = CalcolaScrollSelettorePagineDaPosizione(p.Y);
                double delta = Math.Abs(target - PageSelectorScrollViewer.Offset.Y);
                // The glide time grows with distance: 250 ms plus 0.35 ms per pixel, clamped to
                // 260–560 ms. A 400 px jump takes 390 ms; 1000 px would give 600 ms and is cut to
                // 560.
                AvviaScrollSelettorePagineMorbido(target, Math.Clamp(250 + delta * 0.35, 260, 560));
            }

            e.Handled = true;
        };
        PageSelectorSliderHost.PointerMoved += (_, e) => {
            Point p = e.GetPosition(PageSelectorSliderHost);
            // A pending track press becomes a drag once the pointer moves more than 5 px
            // vertically with the button still down. The glide is stopped so it does not fight the
            // drag.
            if (_pageSelSliderPendingDrag) {
                if (e.GetCurrentPoint(PageSelectorSliderHost).Properties.IsLeftButtonPressed && Math.Abs(p.Y - _pageSelSliderPressY) > 5) {
                    FermaAnimazioneSelettorePagine();
                    _pageSelSliderPendingDrag = false;
                    _draggingPageSelSlider = true;
                }
            }
            // While dragging, the knob sits exactly under the pointer at 1.24× with no magnetic
            // offset.
            if (_draggingPageSelSlider) {
                ImpostaScrollSelettorePagineDaPosizione(p.Y);
                _pageSelKnobMagnetTx.X = 0;
                _pageSelKnobMagnetTx.Y = 0;
                _pageSelKnobScaleTx.ScaleX = 1.24;
                _pageSelKnobScaleTx.ScaleY = 1.24;
                e.Handled = true;
                return;
            }

            if (PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height <= 1) {
                return;
            }

            // On hover without a drag, the knob leans toward the pointer by 0.14 of the horizontal
            // distance and 0.09 of the vertical distance, capped at 1.6 px and 3.4 px. For
            // example, a pointer 20 px below moves it 1.8 px down. It grows to 1.22× within 28 px
            // of the knob and to 1.10× elsewhere.
            double knobY = OttieniCentroIndicatoreSelettorePagine();
            double dx = p.X - PageSelectorSliderHost.Bounds.Width * 0.5;
            double dy = p.Y - knobY;
            bool nearKnob = Math.Abs(dy) < 28;
            _pageSelKnobMagnetTx.X = Math.Clamp(dx * 0.14, -1.6, 1.6);
            _pageSelKnobMagnetTx.Y = Math.Clamp(dy * 0.09, -3.4, 3.4);
            double scale = nearKnob ? 1.22 : 1.10;
            _pageSelKnobScaleTx.ScaleX = scale;
            _pageSelKnobScaleTx.ScaleY = scale;
        };
        // Leaving the host resets the knob unless a drag is running; in that case the release
        // handler resets it.
        PageSelectorSliderHost.PointerExited += (_, _) => {
            if (_draggingPageSelSlider) {
                return;
            }

            _pageSelKnobMagnetTx.X = 0;
            _pageSelKnobMagnetTx.Y = 0;
            _pageSelKnobScaleTx.ScaleX = 1;
            _pageSelKnobScaleTx.ScaleY = 1;
        };
        // Ends either slider gesture and drops the capture. The knob returns to rest only if the
        // pointer is already outside, because otherwise the next move sets the hover look.
        PageSelectorSliderHost.PointerReleased += (_, e) => {
            if (_draggingPageSelSlider || _pageSelSliderPendingDrag) {
                _draggingPageSelSlider = false;
                _pageSelSliderPendingDrag = false;
                e.Pointer.Capture(null);
                if (!PageSelectorSliderHost.IsPointerOver) {
                    _pageSelKnobMagnetTx.X = 0;
                    _pageSelKnobMagnetTx.Y = 0;
                    _pageSelKnobScaleTx.ScaleX = 1;
                    _pageSelKnobScaleTx.ScaleY = 1;
                }

                e.Handled = true;
            }
        };
    }
    /// <summary>
    /// Vector fallback for the select-all button, used when no bitmap icon is available.
    /// `tutteSelezionate` switches the inner mark, matching the bitmap choice in
    /// `AggiornaIconeModalePagine`.
    /// </summary>
    private Control CreaIconaToggleTuttePagine(bool tutteSelezionate) {
        IBrush stroke = _owner.OttieniBrushTestoPrimario();
        Canvas canvas = new() {
            Width = 16,
            Height = 16
        };
        canvas.Children.Add(new Path {
            Stroke = stroke,
            StrokeThickness = 1.4,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Opacity = 0.65,
            Data = Geometry.Parse("M 5.5,3.5 L 5.5,2.2 Q 5.5,1.5 6.2,1.5 L 13.3,1.5 Q 14.2,1.5 14.2,2.4 L 14.2,9.5 Q 14.2,10.2 13.5,10.2 L 12.2,10.2")
        });
        canvas.Children.Add(new Path {
            Stroke = stroke,
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M 2.4,4.5 L 10.6,4.5 Q 11.5,4.5 11.5,5.4 L 11.5,13.6 Q 11.5,14.5 10.6,14.5 L 2.4,14.5 Q 1.5,14.5 1.5,13.6 L 1.5,5.4 Q 1.5,4.5 2.4,4.5 Z")
        });
        if (tutteSelezionate) {
            canvas.Children.Add(new Path {
                Stroke = stroke,
                StrokeThickness = 1.55,
                StrokeLineCap = PenLineCap.Round,
                Data = Geometry.Parse("M 4.4,7.4 L 8.6,11.6 M 8.6,7.4 L 4.4,11.6")
            });
        } else {
            canvas.Children.Add(new Path {
                Stroke = stroke,
                StrokeThickness = 1.65,
                StrokeLineCap = PenLineCap.Round,
                StrokeJoin = PenLineJoin.Round,
                Data = Geometry.Parse("M 3.9,9.6 L 5.8,11.5 L 9.2,7.6")
            });
        }

        return canvas;
    }
    /// <summary>
    /// Vector fallback for the invert button: an outline and a filled path, both drawn in the
    /// primary text brush.
    /// </summary>
    private Control CreaIconaInvertiPagine() {
        IBrush stroke = _owner.OttieniBrushTestoPrimario();
        Canvas canvas = new() {
            Width = 16,
            Height = 16
        };
        canvas.Children.Add(new Path {
            Stroke = stroke,
            StrokeThickness = 1.5,
            StrokeJoin = PenLineJoin.Round,
            Data = Geometry.Parse("M 3,2 L 13,2 Q 14,2 14,3 L 14,13 Q 14,14 13,14 L 3,14 Q 2,14 2,13 L 2,3 Q 2,2 3,2 Z")
        });
        canvas.Children.Add(new Path {
            Fill = stroke,
            Data = Geometry.Parse("M 14,3 L 14,13 Q 14,14 13,14 L 3,14 Z")
        });

        return canvas;
    }
    /// <summary>
    /// Vector fallback for the zoom buttons: a lens, a handle and a horizontal stroke. Zoom-in adds
    /// the vertical stroke that turns it into a plus.
    /// </summary>
    private Control CreaIconaZoom(bool zoomIn) {
        IBrush stroke = _owner.OttieniBrushTestoPrimario();
        Canvas canvas = new() {
            Width = 14,
            Height = 14
        };
        canvas.Children.Add(new Ellipse {
            Width = 9.5,
            Height = 9.5,
            Stroke = stroke,
            StrokeThickness = 1.4,
            Margin = new Thickness(0.5, 0.5, 0, 0)
        });
        canvas.Children.Add(new Line {
            StartPoint = new Point(9, 9),
            EndPoint = new Point(13, 13),
            Stroke = stroke,
            StrokeThickness = 1.6,
            StrokeLineCap = PenLineCap.Round
        });
        canvas.Children.Add(new Line {
            StartPoint = new Point(3.3, 5.25),
            EndPoint = new Point(7.2, 5.25),
            Stroke = stroke,
            StrokeThickness = 1.35,
            StrokeLineCap = PenLineCap.Round
        });
        if (zoomIn) {
            canvas.Children.Add(new Line {
                StartPoint = new Point(5.25, 3.3),
                EndPoint = new Point(5.25, 7.2),
                Stroke = stroke,
                StrokeThickness = 1.35,
                StrokeLineCap = PenLineCap.Round
            });
        }

        return canvas;
    }
    /// <summary>
    /// Reloads each toolbar icon for the current theme. The contrast mode comes from the neutral
    /// control colour against the theme base colour. Bitmaps are requested larger than they are
    /// shown (36 for 18, 32 for 14). When the owner returns no bitmap, the vector drawings above
    /// are used instead.
    /// </summary>
    private void AggiornaIconeModalePagine() {
        Color hostBg = _owner.OttieniColoreControlloNeutro();
        // An empty list counts as not all selected, so the button then offers to select all.
        bool tutteSelezionate = _vociSelettore.Count > 0 && _vociSelettore.All(x => x.Selected);
        string iconaToggle = tutteSelezionate ? "deseleziona_tutte_pagine" : "seleziona_tutte_pagine";
        WriteableBitmap? bmpToggle = _owner.CaricaBitmapIcona(iconaToggle, 36, 36, NativeCore.ComputeContrastMode(hostBg, _owner.OttieniColoreBaseTema()));
        IconToggleTuttePagineHost.Content = bmpToggle is not null
            ? new Image { Source = bmpToggle, Width = 18, Height = 18, Stretch = Stretch.Uniform }
            : CreaIconaToggleTuttePagine(tutteSelezionate);
        ToolTip.SetTip(BtnToggleTuttePagine, tutteSelezionate ? "Deseleziona tutte le pagine" : "Seleziona tutte le pagine");
        const string iconaInverti = "inverti_pagine";
        WriteableBitmap? bmpInverti = _owner.CaricaBitmapIcona(iconaInverti, 36, 36, NativeCore.ComputeContrastMode(hostBg, _owner.OttieniColoreBaseTema()));
        IconInvertiPagineHost.Content = bmpInverti is not null
            ? new Image { Source = bmpInverti, Width = 18, Height = 18, Stretch = Stretch.Uniform }
            : CreaIconaInvertiPagine();
        IconPaginaBiancaHost.Content = _owner.CreaIconaAdattiva("pagina_bianca", 15, 15, hostBg, false, "+");
        WriteableBitmap? bmpZoomOut = _owner.CaricaBitmapIcona("zoom_out", 32, 32, NativeCore.ComputeContrastMode(hostBg, _owner.OttieniColoreBaseTema()));
        IconZoomOutHost.Content = bmpZoomOut is not null
            ? new Image { Source = bmpZoomOut, Width = 14, Height = 14, Stretch = Stretch.Uniform }
            : CreaIconaZoom(false);
        WriteableBitmap? bmpZoomIn = _owner.CaricaBitmapIcona("zoom_in", 32, 32, NativeCore.ComputeContrastMode(hostBg, _owner.OttieniColoreBaseTema()));
        IconZoomInHost.Content = bmpZoomIn is not null
            ? new Image { Source = bmpZoomIn, Width = 14, Height = 14, Stretch = Stretch.Uniform }
            : CreaIconaZoom(true);
    }
    /// <summary>
    /// Always writes the percentage. Only while the pill has the "zoom-expanded" class does it also
    /// set the fill bar: r maps 0.75–1.50 to 0–1, so zoom 1.0 gives r = 0.33 and a 56 px fill on a
    /// 168 px pill. From r = 0.66 (zoom about 1.25) the label turns white to stay readable on the
    /// fill.
    /// </summary>
    private void AggiornaSliderZoomPagine() {
        TxtPageZoomPercent.Text = $"{(int)Math.Round(_pageSelectorZoom * 100)}%";
        if (PageZoomPillHost.Classes.Contains("zoom-expanded")) {
            double r = Math.Clamp((_pageSelectorZoom - 0.75) / 0.75, 0.0, 1.0);
            // A pill measured at 10 px or less uses 168 px as its width.
            double totalW = PageZoomPillHost.Bounds.Width > 10 ? PageZoomPillHost.Bounds.Width : 168;
            PageZoomFillBar.Width = Math.Clamp(totalW * r, 0, totalW);
            TxtPageZoomPercent.Foreground = r >= 0.66 ? Brushes.White : _owner.OttieniBrushTestoPrimario();
        }
    }
    /// <summary>
    /// Every zoom change goes through here. It clamps to 0.75–1.50, updates the pill and resizes
    /// the existing cards without rebuilding them.
    /// </summary>
    private void ImpostaZoomPagine(double zoom) {
        _pageSelectorZoom = Math.Clamp(zoom, 0.75, 1.50);
        AggiornaSliderZoomPagine();
        AggiornaDimensioniGrigliaSelettoreInPlace();
    }
    /// <summary>
    /// Animates the zoom frame by frame through ImpostaZoomPagine. Taking a new id cancels any
    /// earlier animation, because each frame compares its id with the field and stops on a
    /// mismatch.
    /// </summary>
    private void AvviaZoomPagineMorbido(double targetZoom, double durationMs) {
        int animId = Interlocked.Increment(ref _pageZoomAnimId);
        double clampedTargetZoom = Math.Clamp(targetZoom, 0.75, 1.50);
        double startZoom = _pageSelectorZoom;
        double dist = clampedTargetZoom - startZoom;
        // Changes under 0.005, and windows without a top level, skip the animation and set the
        // value directly.
        if (Math.Abs(dist) < 0.005) {
            ImpostaZoomPagine(clampedTargetZoom);
            return;
        }

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) {
            ImpostaZoomPagine(clampedTargetZoom);
            return;
        }

        // The animation lasts at least 120 ms; cubic ease-out puts most of the change early.
        double dur = Math.Max(120.0, durationMs);
        Avalonia.Animation.Easings.CubicEaseOut ease = new();
        TimeSpan? firstTs = null;
        void OnAnimationFrame(TimeSpan ts) {
            if (animId != _pageZoomAnimId) {
                return;
            }

            // Time is measured from the first frame callback, not from this call, so a late first
            // frame does not skip part of the animation.
            firstTs ??= ts;
            double elapsedMs = (ts - firstTs.Value).TotalMilliseconds;
            double progress = Math.Clamp(elapsedMs / dur, 0.0, 1.0);
            double eased = ease.Ease(progress);
            ImpostaZoomPagine(startZoom + dist * eased);
            // Each frame requests the next one until progress reaches 1, so the last frame sets
            // exactly the target.
            if (progress < 1.0) {
                topLevel.RequestAnimationFrame(OnAnimationFrame);
            }
        }

        topLevel.RequestAnimationFrame(OnAnimationFrame);
    }
    /// <summary>
    /// Maps the scroll offset to the knob's centre on the slider. The track runs from 5 px to the
    /// height minus 5; on a 300 px host the centre is 5 + 290 × ratio, which is 150 at half scroll.
    /// With nothing to scroll the knob sits at the top, at 5 px.
    /// </summary>
    private double OttieniCentroIndicatoreSelettorePagine() {
        double maxOffset = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
        // Taking at least 24 keeps the track from becoming zero or negative.
        double sliderHeight = Math.Max(24, PageSelectorSliderHost.Bounds.Height);
        if (maxOffset <= 1) {
            return 5;
        }

        double track = Math.Max(1, sliderHeight - 10);
        double ratio = Math.Clamp(PageSelectorScrollViewer.Offset.Y / maxOffset, 0, 1);
        return 5 + track * ratio;
    }
    /// <summary>
    /// The inverse of OttieniCentroIndicatoreSelettorePagine. Pointer Y 150 on a 300 px host gives
    /// (150 − 5) / 290 = 0.5, which is half the max offset. Points above or below the track clamp
    /// to 0 and to the max.
    /// </summary>
    private double CalcolaScrollSelettorePagineDaPosizione(double pointerY) {
        double maxOffset = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
        if (maxOffset <= 1) {
            return 0;
        }

        double sliderHeight = Math.Max(24, PageSelectorSliderHost.Bounds.Height);
        double track = Math.Max(1, sliderHeight - 10);
        double ratio = Math.Clamp((pointerY - 5) / track, 0, 1);
        return ratio * maxOffset;
    }

    /// <summary>
    /// Discards all cards and builds one per entry in list order, so the card at index i always
    /// belongs to entry i; the drag, click and rotation handlers rely on that. Called after any
    /// change in count or order, and when the thumbnails arrive.
    /// </summary>
    private void RicostruisciGrigliaSelettore()
    {
        PageSelectorGridPanel.Children.Clear();
        _pageSelectorCards.Clear();
        double maxLato = CalcolaMaxLatoPaginaSelettore();
        for (int i = 0; i < _vociSelettore.Count; i++)
        {
            int slotIdx = i;
            PageSelEntry vp = _vociSelettore[slotIdx];
            bool blank = vp.OrigPageIdx < 0;
            // Blank entries, and pages whose thumbnail is not loaded, get no bitmap and use 595.28
            // × 841.89, a portrait A4 proportion, as their size.
            WriteableBitmap? bmp = (!blank && vp.OrigPageIdx < _miniatureSelettore.Count) ? _miniatureSelettore[vp.OrigPageIdx] : null;
            double pw = bmp != null ? Math.Max(1.0, bmp.PixelSize.Width) : 595.28;
            double ph = bmp != null ? Math.Max(1.0, bmp.PixelSize.Height) : 841.89;
            // A quarter turn swaps the recorded aspect. The sheet itself keeps the unrotated size
            // and is turned by `sheetRotate`.
            bool quarterTurn = vp.RotationDeg == 90 || vp.RotationDeg == 270;
            double aspectW = quarterTurn ? ph : pw;
            double aspectH = quarterTurn ? pw : ph;
            // The longer side is fitted to `maxLato`; e.g. a 1240 × 1754 thumbnail at zoom 1
            // (maxLato 170) becomes 120 × 170.
            double scale = maxLato / Math.Max(pw, ph);
            double imgW = Math.Round(pw * scale);
            double imgH = Math.Round(ph * scale);

            // Shifted during a drag to preview where this card will move; the 190 ms transition
            // makes the neighbours slide.
            var slotShift = new TranslateTransform(0, 0);
            slotShift.Transitions = new Transitions
            {
                new DoubleTransition { Property = TranslateTransform.XProperty, Duration = TimeSpan.FromMilliseconds(190), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = TranslateTransform.YProperty, Duration = TimeSpan.FromMilliseconds(190), Easing = new CubicEaseOut() }
            };

            var slotPanel = new StackPanel
            {
                Margin = new Thickness(4, 3, 4, 6),
                Spacing = 2,
                ClipToBounds = false,
                ZIndex = 1,
                Cursor = new Cursor(StandardCursorType.Hand),
                RenderTransform = slotShift
            };
            // The slot is a square of maxLato + 12 per side, so a sheet fits whether it is upright
            // or turned a quarter.
            var slotContainer = new Grid
            {
                Width = maxLato + 12,
                Height = maxLato + 12,
                ClipToBounds = false,
                Background = Brushes.Transparent
            };
            // Follows the pointer by a few pixels (AggiornaMagnetePaginaSelettore). Together with
            // the hover scale and the rotate transform below, each has its own transition so
            // changes made by plain property sets animate.
            var pageMagnetTx = new TranslateTransform(0, 0);
            pageMagnetTx.Transitions = new Transitions
            {
                new DoubleTransition { Property = TranslateTransform.XProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = TranslateTransform.YProperty, Duration = TimeSpan.FromMilliseconds(140), Easing = new CubicEaseOut() }
            };
            var pageHoverScale = new ScaleTransform(1, 1);
            pageHoverScale.Transitions = new Transitions
            {
                new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(180), Easing = new CubicEaseOut() }
            };
            var sheetRotate = new RotateTransform(vp.RotationDeg);
            sheetRotate.Transitions = new Transitions
            {
                new DoubleTransition { Property = RotateTransform.AngleProperty, Duration = TimeSpan.FromMilliseconds(220), Easing = new CubicEaseOut() }
            };
            // Scale and rotation are combined on the shadow shell around its centre
            // (RenderTransformOrigin 0.5, 0.5), so the page grows and turns in place.
            var pageSheetTransform = new TransformGroup();
            pageSheetTransform.Children.Add(pageHoverScale);
            pageSheetTransform.Children.Add(sheetRotate);

            var pageShadowShell = new Border
            {
                Width = imgW,
                Height = imgH,
                CornerRadius = new CornerRadius(4.0),
                ClipToBounds = false,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Background = Brushes.White,
                RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                RenderTransform = pageSheetTransform
            };

            // Clips the content to the rounded corners. Its Child is compared in
            // AggiornaAspettoPaginaSelettore to tell whether a card still belongs to the current
            // grid.
            var pageClip = new Border
            {
                Width = imgW,
                Height = imgH,
                CornerRadius = new CornerRadius(4.0),
                ClipToBounds = true,
                Background = Brushes.White
            };

            Image? pageImage = null;
            Control pageContentHost;
            if (blank)
            {
                // Pagina bianca: un foglio neutro con etichetta, niente file da leggere.
                var blankSheet = new Border
                {
                    Width = imgW,
                    Height = imgH,
                    Background = new SolidColorBrush(Color.FromRgb(250, 251, 254))
                };
                blankSheet.Child = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Spacing = 4,
                    Children =
                    {
                        new TextBlock { Text = "Pagina", FontSize = 11.5, FontWeight = FontWeight.SemiBold, Foreground = new SolidColorBrush(Color.FromRgb(120, 130, 145)), HorizontalAlignment = HorizontalAlignment.Center },
                        new TextBlock { Text = "Bianca", FontSize = 11.5, FontWeight = FontWeight.Bold, Foreground = new SolidColorBrush(_owner.OttieniColoreAccentoTema()), HorizontalAlignment = HorizontalAlignment.Center }
                    }
                };
                pageContentHost = blankSheet;
            }
            else
            {
                pageImage = new Image
                {
                    Source = bmp,
                    Width = imgW,
                    Height = imgH,
                    Stretch = Stretch.Fill,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                pageContentHost = new Grid { Width = imgW, Height = imgH, Background = Brushes.White, Children = { pageImage } };
            }

            // A semi-transparent layer shown over unselected pages. It and the outline ignore hit
            // testing, so presses reach the slot panel.
            var deselectedVeil = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(128, 16, 22, 34)),
                IsHitTestVisible = false
            };

            var pageBorderOverlay = new Border
            {
                CornerRadius = new CornerRadius(4.0),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(1.0),
                IsHitTestVisible = false
            };

            // Per-card buttons, invisible until hover and faded in over 130 ms. A real page gets
            // two rotate buttons; a blank sheet gets only a remove button.
            var miniTools = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 5, 0, 0),
                Spacing = 4,
                Opacity = 0,
                ZIndex = 8,
                Transitions = new Transitions
                {
                    new DoubleTransition { Property = OpacityProperty, Duration = TimeSpan.FromMilliseconds(130) }
                }
            };

            if (!blank)
            {
                miniTools.Children.Add(FabbricaIconPulsanteMini("↺", "Ruota di 90° in senso antiorario", false, () =>
                {
                    // The entry is rotated in place, as "Ruota tutte" does: the card's
                    // aspect, badge and rotate transform follow without rebuilding the grid.
                    RuotaPaginaInPlace(slotIdx, -90);
                }));
                miniTools.Children.Add(FabbricaIconPulsanteMini("↻", "Ruota di 90° in senso orario", false, () =>
                {
                    RuotaPaginaInPlace(slotIdx, 90);
                }));
            }
            if (blank)
            {
                // Le pagine bianche si possono solo togliere.
                miniTools.Children.Add(FabbricaIconPulsanteMini("✕", "Rimuovi pagina bianca", true, () =>
                {
                    // The list shrinks by one, so every later slot index changes and the grid has
                    // to be rebuilt. The captured `slotIdx` is still valid at this point because
                    // each rebuild creates new closures.
                    _vociSelettore.RemoveAt(slotIdx);
                    RicostruisciGrigliaSelettore();
                }));
            }

            var imageHost = new Grid();
            imageHost.Children.Add(pageContentHost);
            imageHost.Children.Add(deselectedVeil);
            imageHost.Children.Add(pageBorderOverlay);

            // Blank sheets have no rotation badge. For real pages the badge shows the angle and is
            // hidden at 0°.
            Border? rotationBadge = null;
            TextBlock? rotationBadgeText = null;
            if (!blank)
            {
                rotationBadgeText = new TextBlock
                {
                    Text = $"{vp.RotationDeg}°",
                    FontSize = 9.5,
                    FontWeight = FontWeight.Bold,
                    Foreground = Brushes.White
                };
                rotationBadge = new Border
                {
                    CornerRadius = new CornerRadius(5.0),
                    Padding = new Thickness(5, 1.5),
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Margin = new Thickness(0, 0, 8, 8),
                    Background = new SolidColorBrush(Color.FromArgb(228, 0, 103, 192)),
                    IsVisible = vp.RotationDeg != 0,
                    IsHitTestVisible = false,
                    ZIndex = 9,
                    Child = rotationBadgeText
                };
            }

            pageClip.Child = imageHost;
            pageShadowShell.Child = pageClip;
            // The page shell stacks the sheet, the hover tools at the top and the badge at the
            // bottom right, without clipping, so the hover scale and shadow can spill outside.
            var pageShell = new Grid { ClipToBounds = false };
            pageShell.Children.Add(pageShadowShell);
            miniTools.Margin = new Thickness(0, 10, 0, 0);
            pageShell.Children.Add(miniTools);
            if (rotationBadge != null)
            {
                pageShell.Children.Add(rotationBadge);
            }

            var pageMagnetWrap = new Border
            {
                ClipToBounds = false,
                Background = Brushes.Transparent,
                RenderTransform = pageMagnetTx,
                Child = pageShell
            };
            slotContainer.Children.Add(pageMagnetWrap);

            // Examples: a blank in slot 3 gives "#3 • Bianca"; page 5 moved to slot 2 gives "#2
            // (Pag. 5)"; page 5 still at index 4 gives "Pag. 5".
            string pagLabel = blank ? $"#{slotIdx + 1} • Bianca"
                : (slotIdx != vp.OrigPageIdx) ? $"#{slotIdx + 1} (Pag. {vp.OrigPageIdx + 1})" : $"Pag. {vp.OrigPageIdx + 1}";

            var lblPag = new TextBlock
            {
                Text = pagLabel,
                FontSize = 11.0,
                FontWeight = FontWeight.Bold,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var lblPagPill = new Border
            {
                CornerRadius = new CornerRadius(9.0),
                Padding = new Thickness(10, 2.5),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 2, 0, 0),
                Child = lblPag
            };

            // Each slot has its own hover flag. The enter and exit handlers share it with
            // `AggiornaAspetto`, which is called once the card is listed to set the starting
            // look.
            bool isHoveringPage = false;
            void AggiornaAspetto() => AggiornaAspettoPaginaSelettore(slotIdx, isHoveringPage, pageHoverScale, deselectedVeil, pageBorderOverlay, miniTools, lblPag, lblPagPill);

            // The card records every part that later code changes in place: sizes for zoom,
            // transforms for drag and rotation, and the closure that redraws the selection look.
            _pageSelectorCards.Add(new PageSelectorCardVisual
            {
                SlotIndex = slotIdx,
                RawWidth = pw,
                RawHeight = ph,
                AspectWidth = aspectW,
                AspectHeight = aspectH,
                ItemPanel = slotPanel,
                SlotShiftTx = slotShift,
                SlotContainer = slotContainer,
                PageShadowShell = pageShadowShell,
                PageClip = pageClip,
                PageContentHost = pageContentHost,
                PageImage = pageImage,
                SheetRotateTx = sheetRotate,
                VisualAngle = vp.RotationDeg,
                RotationBadge = rotationBadge,
                RotationBadgeText = rotationBadgeText,
                RefreshAppearance = AggiornaAspetto
            });
            AggiornaAspetto();

            slotPanel.Children.Add(slotContainer);
            slotPanel.Children.Add(lblPagPill);

            slotPanel.PointerEntered += (_, e) =>
            {
                isHoveringPage = true;
                AggiornaAspetto();
            };
            // The magnet effect reads the pointer relative to this slot's container.
            slotPanel.PointerMoved += (_, e) => AggiornaMagnetePaginaSelettore(slotIdx, slotContainer, pageMagnetTx, e);
            slotPanel.PointerExited += (_, e) =>
            {
                isHoveringPage = false;
                pageMagnetTx.X = 0;
                pageMagnetTx.Y = 0;
                AggiornaAspetto();
            };
            slotPanel.PointerPressed += (_, e) =>
            {
                // Only a left press starts a hold, and none while a landing tween is running.
                if (e.Handled || _psDragLanding) return;
                if (!e.GetCurrentPoint(slotPanel).Properties.IsLeftButtonPressed) return;
                // The press position is kept in modal coordinates because the pointer capture and
                // the drag overlay both use PageSelectorModal.
                AvviaAttesaHoldPaginaSelettore(slotIdx, e.GetPosition(PageSelectorModal), e.Pointer);
                // Marking the press handled stops the ScrollViewer's background handler from
                // starting a marquee for the same press.
                e.Handled = true;
            };
            PageSelectorGridPanel.Children.Add(slotPanel);
        }
        // Applies the column layout and margins for the current viewport to the new cards.
        AggiornaDimensioniGrigliaSelettoreInPlace();
    }

    /// <summary>
    /// Derives a card's look from its entry's Selected flag and the hover flag passed in. It keeps
    /// no state of its own, so it can run again at any time, e.g. after a theme change.
    /// </summary>
    private void AggiornaAspettoPaginaSelettore(int slotIdx, bool hovering, ScaleTransform pageHoverScale, Border deselectedVeil, Border pageBorderOverlay, StackPanel miniTools, TextBlock lblPag, Border lblPagPill)
    {
        // An index past the end of the list counts as unselected.
        bool isSel = slotIdx < _vociSelettore.Count && _vociSelettore[slotIdx].Selected;
        // Hover effects are off while any card is dragged or landing, so other cards do not grow
        // under the floating page.
        bool isHoveringPage = hovering && _psDragSlotIdx < 0 && !_psDragLanding;
        // The shadow shell and the slot panel come from this slot's card; an event from a
        // slot of an older grid finds another card there and leaves it alone.
        PageSelectorCardVisual? card = slotIdx < _pageSelectorCards.Count && _pageSelectorCards[slotIdx].PageClip.Child == deselectedVeil.Parent ? _pageSelectorCards[slotIdx] : null;

        bool dark = (this.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark);
        Avalonia.Media.Color accentCol = _owner.OttieniColoreAccentoTema();
        IBrush activeNavyAccent = new SolidColorBrush(accentCol);
        IBrush idleSlateOutline = dark ? new SolidColorBrush(Avalonia.Media.Color.FromArgb(70, 255, 255, 255)) : new SolidColorBrush(Avalonia.Media.Color.FromArgb(42, 15, 23, 42));

        deselectedVeil.IsVisible = !isSel;
        miniTools.Opacity = isHoveringPage ? 1.0 : 0;
        pageHoverScale.ScaleX = isHoveringPage ? 1.045 : 1.0;
        pageHoverScale.ScaleY = isHoveringPage ? 1.045 : 1.0;
        // A hovered card moves to ZIndex 20 so its 1.045× sheet and shadow are drawn over its
        // neighbours.
        if (card != null) card.ItemPanel.ZIndex = isHoveringPage ? 20 : 1;

        // Four shadow looks: selected and hovered, selected, unselected and hovered, and
        // unselected. The selected ones are tinted with the theme accent.
        if (card != null)
            card.PageShadowShell.BoxShadow = isSel ? (isHoveringPage ? new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 3.5, Blur = 19, Spread = 2.0, Color = Avalonia.Media.Color.FromArgb(148, accentCol.R, accentCol.G, accentCol.B) }, new[] { new BoxShadow { OffsetX = 0, OffsetY = 1.5, Blur = 9, Spread = 0.5, Color = Avalonia.Media.Color.FromArgb(98, 36, 152, 248) } }) : new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 3.5, Blur = 14, Spread = 1.0, Color = Avalonia.Media.Color.FromArgb(118, accentCol.R, accentCol.G, accentCol.B) }, new[] { new BoxShadow { OffsetX = 0, OffsetY = 1.5, Blur = 7, Spread = 0.3, Color = Avalonia.Media.Color.FromArgb(74, 36, 152, 248) } })) : (isHoveringPage ? new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 4.5, Blur = 15, Spread = 0.7, Color = Avalonia.Media.Color.FromArgb(124, 15, 23, 42) }) : new BoxShadows(new BoxShadow { OffsetX = 0, OffsetY = 3.5, Blur = 12, Spread = 0.5, Color = Avalonia.Media.Color.FromArgb(104, 15, 23, 42) }));

        pageBorderOverlay.BorderBrush = isSel ? activeNavyAccent : idleSlateOutline;

        if (isSel)
        {
            lblPagPill.Background = new SolidColorBrush(Avalonia.Media.Color.FromArgb(dark ? (byte)46 : (byte)30, accentCol.R, accentCol.G, accentCol.B));
            lblPag.Foreground = activeNavyAccent;
            lblPag.FontWeight = Avalonia.Media.FontWeight.Bold;
        }
        else
        {
            lblPagPill.Background = new SolidColorBrush(dark ? Avalonia.Media.Color.FromArgb(32, 182, 188, 198) : Avalonia.Media.Color.FromArgb(24, 92, 100, 112), 1);
            lblPag.Foreground = new SolidColorBrush(dark ? Avalonia.Media.Color.FromRgb(166, 172, 182) : Avalonia.Media.Color.FromRgb(104, 112, 124), 1);
            lblPag.FontWeight = Avalonia.Media.FontWeight.SemiBold;
        }
    }

    /// <summary>
    /// Shifts the sheet toward the pointer by the offset from the slot centre, normalised to −1…1
    /// on each axis, times 4.5 px. On the right edge of a 182 px slot normX is 1, so the sheet
    /// moves 4.5 px right.
    /// </summary>
    private void AggiornaMagnetePaginaSelettore(int slotIdx, Grid slotContainer, TranslateTransform pageMagnetTx, PointerEventArgs e)
    {
        if (_psDragSlotIdx >= 0 || _psDragLanding) return;
        Point pos = e.GetPosition(slotContainer);
        // Sizes are kept at least 1 so an unmeasured slot does not divide by zero.
        double cx = Math.Max(1, slotContainer.Bounds.Width);
        double cy = Math.Max(1, slotContainer.Bounds.Height);
        double normX = Math.Clamp((pos.X - (cx * 0.5)) / (cx * 0.5), -1, 1);
        double normY = Math.Clamp((pos.Y - (cy * 0.5)) / (cy * 0.5), -1, 1);
        pageMagnetTx.X = normX * 4.5;
        pageMagnetTx.Y = normY * 4.5;
    }

    /// <summary>
    /// Cancels any drag first, since the floating copy shows a thumbnail. It then disposes every
    /// thumbnail bitmap and forgets the cards.
    /// </summary>
    private void PulisciMiniatureSelettore()
    {
        AnnullaHoldEDragPaginaSelettore();
        _pageSelectorCards.Clear();
        foreach (WriteableBitmap b in _miniatureSelettore) b.Dispose();
        _miniatureSelettore.Clear();
    }

    /// <summary>
    /// Starts the 210 ms wait that separates a click from a drag. The modal captures the pointer,
    /// so the hold keeps receiving moves and the release wherever the pointer goes. If the button
    /// comes up first, OnPageSelectorModalPointerReleased treats it as a click.
    /// </summary>
    private void AvviaAttesaHoldPaginaSelettore(int slotIdx, Point posInModal, IPointer pointer)
    {
        // Clears any earlier session, including its capture and timer, before this one starts.
        AnnullaHoldEDragPaginaSelettore();
        _psHoldSlotIdx = slotIdx;
        _psPressPos = posInModal;
        _psLastPointerPos = posInModal;
        _psDragPointer = pointer;
        pointer.Capture(PageSelectorModal);
        _psHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(210) };
        _psHoldTimer.Tick += (_, __) =>
        {
            _psHoldTimer?.Stop();
            _psHoldTimer = null;
            // The tick can arrive after the hold was cancelled or the modal hidden. The drag
            // starts at the last position seen by the move handler, not at the press point.
            if (_psHoldSlotIdx >= 0 && _psDragSlotIdx < 0 && PageSelectorModal.IsVisible)
            {
                IniziaDragPaginaSelettore(_psHoldSlotIdx, _psLastPointerPos);
            }
        };
        _psHoldTimer.Start();
    }

    /// <summary>
    /// Puts every card back on its own slot; the shift transitions animate the return.
    /// </summary>
    private void ResetSpostamentiPagineSelettore()
    {
        foreach (PageSelectorCardVisual v in _pageSelectorCards)
        {
            v.SlotShiftTx.X = 0;
            v.SlotShiftTx.Y = 0;
        }
    }

    /// <summary>
    /// Returns every hold, drag and landing field to its idle value, drops the pointer capture,
    /// empties and hides the overlay, and restores the cursor.
    /// </summary>
    private void AnnullaHoldEDragPaginaSelettore()
    {
        _psHoldTimer?.Stop();
        _psHoldTimer = null;
        _psDragPointer?.Capture(null);
        _psDragPointer = null;
        _psHoldSlotIdx = -1;
        _psDragSlotIdx = -1;
        _psDragTargetIdx = -1;
        _psDragLanding = false;
        _psFloatingPage = null;
        _psSlotPlaceholder = null;
        _psFloatingScale = null;
        _psFloatingTilt = null;
        _psVelSamples.Clear();
        _psRestItemOrigins.Clear();
        _psRestShellOrigins.Clear();
        _psRestShellSizes.Clear();
        ResetSpostamentiPagineSelettore();
        PageSelectorDragOverlayCanvas.Children.Clear();
        PageSelectorDragOverlayCanvas.IsVisible = false;
        this.Cursor = Cursor.Default;
    }

    // Drag & drop pagine selettore
    private void IniziaDragPaginaSelettore(int slotIdx, Avalonia.Point pointerPos)
    {
        // The index must exist both among the entries and among the cards; otherwise no drag
        // starts.
        if (slotIdx < 0 || slotIdx >= _vociSelettore.Count || slotIdx >= _pageSelectorCards.Count) return;

        // Shifts are cleared before the snapshot, so each rest position is the card's own slot and
        // not a previewed one.
        ResetSpostamentiPagineSelettore();
        _psRestItemOrigins.Clear();
        _psRestShellOrigins.Clear();
        _psRestShellSizes.Clear();

        // Records, for each card in grid-panel coordinates, where its panel sits and where its
        // visible sheet lies. These rest positions stay fixed during the drag and drive both the
        // target search and the neighbours' shift.
        for (int i = 0; i < _pageSelectorCards.Count; i++)
        {
            var card = _pageSelectorCards[i];
            var itemOffset = card.ItemPanel.TranslatePoint(new Point(0, 0), PageSelectorGridPanel) ?? new Point(0, 0);
            // If a translation fails, the item offset or the origin is used instead, so the lists
            // keep one element per card.
            var slotOffset = card.SlotContainer.TranslatePoint(new Point(0, 0), PageSelectorGridPanel) ?? itemOffset;

            // Bounds of 1 px or less mean the control has not been measured yet. The assigned
            // Width or Height is used instead, and each size is at least 40 px.
            double slotW = Math.Max(40, card.SlotContainer.Bounds.Width > 1 ? card.SlotContainer.Bounds.Width : card.SlotContainer.Width);
            double slotH = Math.Max(40, card.SlotContainer.Bounds.Height > 1 ? card.SlotContainer.Bounds.Height : card.SlotContainer.Height);
            double visualW = Math.Max(40, card.PageShadowShell.Bounds.Width > 1 ? card.PageShadowShell.Bounds.Width : card.PageShadowShell.Width);
            double visualH = Math.Max(40, card.PageShadowShell.Bounds.Height > 1 ? card.PageShadowShell.Bounds.Height : card.PageShadowShell.Height);

            // Bounds ignore the render transform, so a quarter-turned sheet's footprint is found
            // by swapping its sides. For example, a 120 × 170 sheet at 90° covers 170 × 120 and,
            // centred in a 182 px slot, starts at (6, 31) from the slot's corner.
            bool rotated = i < _vociSelettore.Count && (_vociSelettore[i].RotationDeg == 90 || _vociSelettore[i].RotationDeg == 270);
            var shellW = rotated ? visualH : visualW;
            var shellH = rotated ? visualW : visualH;

            var shellOrigin = new Point(
                slotOffset.X + (slotW - shellW) * 0.5,
                slotOffset.Y + (slotH - shellH) * 0.5);

            _psRestItemOrigins.Add(itemOffset);
            _psRestShellOrigins.Add(shellOrigin);
            _psRestShellSizes.Add(new Size(shellW, shellH));
        }

        _psDragSlotIdx    = slotIdx;
        _psDragTargetIdx  = slotIdx;
        _psLastPointerPos = pointerPos;
        _psVelSamples.Clear();
        // Restarting the stopwatch gives the velocity samples a time base from the start of the
        // drag.
        _psDragSw.Restart();
        _psVelSamples.Add((pointerPos, 0L));

        var draggedCard = _pageSelectorCards[slotIdx];
        var voce  = _vociSelettore[slotIdx];
        bool isBlank = voce.OrigPageIdx < 0;
        var thumb = (!isBlank && voce.OrigPageIdx < _miniatureSelettore.Count)
            ? _miniatureSelettore[voce.OrigPageIdx] : null;

        // The floating copy takes the footprint of the dragged sheet, at least 60 px per side.
        _psFloatingW = Math.Max(60, _psRestShellSizes[slotIdx].Width);
        _psFloatingH = Math.Max(60, _psRestShellSizes[slotIdx].Height);

        // The copy first appears exactly over the card, and AggiornaPosizioneDragPaginaSelettore
        // then centres it on the pointer. If the grid cannot be mapped to the modal, it starts
        // centred on the pointer.
        var gridOriginInModal = PageSelectorGridPanel.TranslatePoint(new Point(0, 0), PageSelectorModal);
        var floatOrigin = gridOriginInModal.HasValue
            ? new Point(gridOriginInModal.Value.X + _psRestShellOrigins[slotIdx].X,
                        gridOriginInModal.Value.Y + _psRestShellOrigins[slotIdx].Y)
            : new Point(pointerPos.X - _psFloatingW * 0.5, pointerPos.Y - _psFloatingH * 0.5);

        // The source card is hidden but keeps its layout space, so the rest snapshot stays valid.
        draggedCard.ItemPanel.Opacity = 0.0;

        PageSelectorDragOverlayCanvas.Children.Clear();
        PageSelectorDragOverlayCanvas.IsVisible = true;

        // An outline marking the slot the page would land in. It moves to the nearest slot on each
        // update and fades to 0 when the landing starts.
        _psSlotPlaceholder = new Border
        {
            Width  = _psFloatingW,
            Height = _psFloatingH,
            CornerRadius = new Avalonia.CornerRadius(5),
            Background   = new SolidColorBrush(Color.FromArgb(30, _owner.AccentBaseColor.R, _owner.AccentBaseColor.G, _owner.AccentBaseColor.B)),
            BorderBrush  = new SolidColorBrush(Color.FromArgb(165, _owner.AccentBaseColor.R, _owner.AccentBaseColor.G, _owner.AccentBaseColor.B)),
            BorderThickness = new Avalonia.Thickness(1.8),
            IsHitTestVisible = false,
            Transitions = new Transitions
            {
                new DoubleTransition { Property = Visual.OpacityProperty, Duration = TimeSpan.FromMilliseconds(150), Easing = new CubicEaseOut() }
            }
        };
        Avalonia.Controls.Canvas.SetLeft(_psSlotPlaceholder, floatOrigin.X);
        Avalonia.Controls.Canvas.SetTop (_psSlotPlaceholder, floatOrigin.Y);
        PageSelectorDragOverlayCanvas.Children.Add(_psSlotPlaceholder);

        Control pageContent;
        if (isBlank)
        {
            pageContent = new Border
            {
                Width = _psFloatingW, Height = _psFloatingH,
                Background = new SolidColorBrush(Color.FromRgb(250, 251, 254)),
                Child = new TextBlock
                {
                    Text = "Pagina\nBianca", TextAlignment = TextAlignment.Center, FontSize = 11.5, FontWeight = FontWeight.Bold,
                    Foreground = new SolidColorBrush(_owner.OttieniColoreAccentoTema()),
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                }
            };
        }
        else
        {
            // Uniform stretch plus the entry's rotation: the box already has the turned footprint,
            // so the turned image fills it.
            pageContent = new Grid
            {
                Width = _psFloatingW, Height = _psFloatingH, Background = Brushes.White,
                Children =
                {
                    new Image { Source = thumb, Stretch = Stretch.Uniform, RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                        RenderTransform = voce.RotationDeg != 0 ? new RotateTransform(voce.RotationDeg) : null }
                }
            };
        }

        // The scale animates up to 1.07 to lift the page; the tilt is set directly from the drag
        // velocity.
        _psFloatingScale = new ScaleTransform(1.0, 1.0)
        {
            Transitions = new Transitions
            {
                new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseOut() },
                new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseOut() }
            }
        };
        _psFloatingTilt = new RotateTransform(0.0);

        var floatTransform = new Avalonia.Media.TransformGroup();
        floatTransform.Children.Add(_psFloatingScale);
        floatTransform.Children.Add(_psFloatingTilt);

        var floatPageClip = new Border
        {
            Width = _psFloatingW, Height = _psFloatingH,
            CornerRadius = new Avalonia.CornerRadius(5),
            ClipToBounds = true,
            Background  = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0, 114, 214)),
            BorderThickness = new Avalonia.Thickness(1.6),
            Child = pageContent
        };

        _psFloatingPage = new Border
        {
            Width  = _psFloatingW, Height = _psFloatingH,
            CornerRadius = new Avalonia.CornerRadius(5),
            ClipToBounds = false,
            RenderTransformOrigin = new Avalonia.RelativePoint(0.5, 0.5, Avalonia.RelativeUnit.Relative),
            RenderTransform = floatTransform,
            BoxShadow = new BoxShadows(
                new BoxShadow { OffsetY = 10, Blur = 26, Spread = 1.5, Color = Color.FromArgb(145, 0, 103, 192) },
                new[] { new BoxShadow { OffsetY =  4, Blur = 10, Color = Color.FromArgb(65, 0, 0, 0) } }),
            Child = floatPageClip
        };
        Avalonia.Controls.Canvas.SetLeft(_psFloatingPage, floatOrigin.X);
        Avalonia.Controls.Canvas.SetTop (_psFloatingPage, floatOrigin.Y);
        PageSelectorDragOverlayCanvas.Children.Add(_psFloatingPage);

        _psFloatingScale.ScaleX = 1.07;
        _psFloatingScale.ScaleY = 1.07;

        Cursor = new Cursor(StandardCursorType.DragMove);
        // Placing the copy at the pointer here also picks the first target and records the first
        // velocity sample after the press point.
        AggiornaPosizioneDragPaginaSelettore(pointerPos);
    }

    /// <summary>
    /// Starts a possible marquee on a left press over the empty grid area. A press already handled
    /// by a card, or one arriving during a hold, drag or landing, is ignored. The selection at this
    /// moment is copied, so later updates are computed from it rather than piled on top.
    /// </summary>
    private void OnPageSelectorBackgroundPointerPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e)
    {
        if (e.Handled || _psDragLanding || _psDragSlotIdx >= 0 || _psHoldSlotIdx >= 0) return;
        if (!e.GetCurrentPoint(PageSelectorScrollViewer).Properties.IsLeftButtonPressed) return;
        if (_vociSelettore.Count == 0) return;

        _psMarqueePending    = true;
        _psMarqueeActive     = false;
        _psMarqueeStartPos   = e.GetPosition(PageSelectorModal);
        _psMarqueePointer    = e.Pointer;
        _psMarqueeInitialSel = _vociSelettore.Select(v => v.Selected).ToArray();
        e.Pointer.Capture(PageSelectorModal);
        e.Handled = true;
    }

    /// <summary>
    /// Redraws the rubber band from the anchor to curPos and recomputes every entry's Selected flag
    /// from the snapshot taken on press. When the band shrinks off a page, that page returns to its
    /// first state.
    /// </summary>
    private void AggiornaMarqueeSelezionePagine(Point curPos, KeyModifiers modifiers)
    {
        var scrollOrigin         = PageSelectorScrollViewer.TranslatePoint(new Point(0, 0), PageSelectorModal);
        if (scrollOrigin == null) return;
        double sLeft             = scrollOrigin.Value.X;
        double sTop              = scrollOrigin.Value.Y;
        double sRight            = sLeft + PageSelectorScrollViewer.Bounds.Width;
        double sBottom           = sTop  + PageSelectorScrollViewer.Bounds.Height;

        // Auto-scroll verticale durante marquee vicino ai bordi del viewport
        {
            double maxSc = Math.Max(0, PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height);
            double offsetPrima = PageSelectorScrollViewer.Offset.Y;
            if (maxSc > 1.0)
            {
                // Within 26 px of the viewport's top or bottom edge, each move scrolls 10 px,
                // bounded by 0 and the max offset.
                if (curPos.Y < sTop + 26 && PageSelectorScrollViewer.Offset.Y > 0)
                    PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Max(0, PageSelectorScrollViewer.Offset.Y - 10));
                else if (curPos.Y > sBottom - 26 && PageSelectorScrollViewer.Offset.Y < maxSc)
                    PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Min(maxSc, PageSelectorScrollViewer.Offset.Y + 10));
            }
            // The anchor moves with the content, so the pages scrolled past stay in the marquee.
            _psMarqueeStartPos = new Point(_psMarqueeStartPos.X, _psMarqueeStartPos.Y - (PageSelectorScrollViewer.Offset.Y - offsetPrima));
        }

        // The drawn band is clamped to the viewport. For example, with the viewport top at 60, an
        // anchor scrolled up to y = 40 and the pointer at y = 200, the band is drawn from 60 to
        // 200.
        double mL = Math.Clamp(Math.Min(_psMarqueeStartPos.X, curPos.X), sLeft, sRight);
        double mT = Math.Clamp(Math.Min(_psMarqueeStartPos.Y, curPos.Y), sTop,  sBottom);
        double mR = Math.Clamp(Math.Max(_psMarqueeStartPos.X, curPos.X), sLeft, sRight);
        double mB = Math.Clamp(Math.Max(_psMarqueeStartPos.Y, curPos.Y), sTop,  sBottom);
        // A width and height of at least 1 keep the Rect valid when the pointer is back on the
        // anchor.
        var rect = new Rect(mL, mT, Math.Max(1, mR - mL), Math.Max(1, mB - mT));
        // Pages are hit up to the anchor even when it has scrolled out of the viewport.
        var rectSelezione = rect.Union(new Rect(_psMarqueeStartPos, new Size(1, 1)));

        // The band is created once per marquee on the overlay canvas, coloured from the theme
        // accent.
        if (_psMarqueeRect == null)
        {
            var accent = _owner.OttieniColoreAccentoTema();
            _psMarqueeRect = new Border
            {
                Background      = new SolidColorBrush(Color.FromArgb(46, accent.R, accent.G, accent.B)),
                BorderBrush     = new SolidColorBrush(Color.FromArgb(215, accent.R, accent.G, accent.B)),
                BorderThickness = new Avalonia.Thickness(1.5),
                CornerRadius    = new Avalonia.CornerRadius(5),
                IsHitTestVisible = false,
            };
            PageSelectorDragOverlayCanvas.Children.Add(_psMarqueeRect);
            PageSelectorDragOverlayCanvas.IsVisible = true;
        }

        Avalonia.Controls.Canvas.SetLeft(_psMarqueeRect, rect.X);
        Avalonia.Controls.Canvas.SetTop(_psMarqueeRect,  rect.Y);
        _psMarqueeRect.Width  = rect.Width;
        _psMarqueeRect.Height = rect.Height;

        bool ctrl  = (modifiers & KeyModifiers.Control) != 0;
        bool shift = (modifiers & KeyModifiers.Shift)   != 0;
        bool alt   = (modifiers & KeyModifiers.Alt)     != 0;

        bool changed = false;
        for (int i = 0; i < _pageSelectorCards.Count && i < _vociSelettore.Count; i++)
        {
            var slot = _pageSelectorCards[i].SlotContainer;
            var pos  = slot.TranslatePoint(new Point(0, 0), PageSelectorModal);
            if (!pos.HasValue) continue;
            var slotRect   = new Rect(pos.Value.X, pos.Value.Y, slot.Bounds.Width, slot.Bounds.Height);
            bool intersect = rectSelezione.Intersects(slotRect);
            bool initSel   = _psMarqueeInitialSel != null && i < _psMarqueeInitialSel.Length
                                 ? _psMarqueeInitialSel[i] : _vociSelettore[i].Selected;
            // The modifier rules work from the snapshot: Alt inverts the pages inside the band,
            // Ctrl adds them, Shift removes them, and with no modifier exactly the pages inside
            // are selected. Alt wins over Ctrl, and Ctrl wins over Shift.
            bool newSel = alt   ? (intersect ? !initSel  : initSel)
                        : ctrl  ? (initSel  |  intersect)
                        : shift ? (initSel  && !intersect)
                        :         intersect;
            // Only changed cards are redrawn, and the toolbar icons are refreshed only if
            // something changed.
            if (_vociSelettore[i].Selected != newSel)
            {
                _vociSelettore[i].Selected = newSel;
                _pageSelectorCards[i].RefreshAppearance();
                changed = true;
            }
        }
        if (changed) AggiornaIconeModalePagine();
    }

    /// <summary>
    /// Clears the marquee state and capture and removes the band. The overlay stays visible while a
    /// drag still uses it.
    /// </summary>
    private void TerminaMarqueeSelezionePagine()
    {
        _psMarqueePending = false;
        _psMarqueeActive  = false;
        _psMarqueeInitialSel = null;
        if (_psMarqueePointer != null)
        {
            try { _psMarqueePointer.Capture(null); } catch { }
            _psMarqueePointer = null;
        }
        if (_psMarqueeRect != null)
        {
            PageSelectorDragOverlayCanvas.Children.Remove(_psMarqueeRect);
            _psMarqueeRect = null;
        }
        if (_psDragSlotIdx < 0) PageSelectorDragOverlayCanvas.IsVisible = false;
    }

    /// <summary>
    /// Routes captured moves first to a marquee, otherwise to a hold or a drag.
    /// </summary>
    private void OnPageSelectorModalPointerMoved(object? sender, Avalonia.Input.PointerEventArgs e)
    {
        // Moves during a landing are ignored, so the floating copy is not pulled away from its
        // tween.
        if (!PageSelectorModal.IsVisible || _psDragLanding) return;

        // Marquee rubber-band in selezione pagine
        if (_psMarqueePending || _psMarqueeActive)
        {
            var curPos = e.GetPosition(PageSelectorModal);
            if (!e.GetCurrentPoint(PageSelectorModal).Properties.IsLeftButtonPressed)
            { TerminaMarqueeSelezionePagine(); return; }
            // A marquee becomes active after 5 px in either direction, so a small click on the
            // background changes nothing.
            if (!_psMarqueeActive
                && (Math.Abs(curPos.X - _psMarqueeStartPos.X) >= 5
                 || Math.Abs(curPos.Y - _psMarqueeStartPos.Y) >= 5))
                _psMarqueeActive = true;
            if (_psMarqueeActive)
                AggiornaMarqueeSelezionePagine(curPos, e.KeyModifiers);
            e.Handled = true;
            return;
        }

        if (_psHoldSlotIdx < 0 && _psDragSlotIdx < 0) return;

        var pos = e.GetPosition(PageSelectorModal);
        // Stored during the hold as well, so the timer starts the drag from the latest point.
        _psLastPointerPos = pos;

        // A move with the left button up means the release did not reach the release handler. A
        // drag is then finished as if released, and a hold is discarded.
        if (!e.GetCurrentPoint(PageSelectorModal).Properties.IsLeftButtonPressed)
        {
            if (_psDragSlotIdx >= 0) _ = TerminaDragPaginaSelettoreAsync(annulla: false);
            else AnnullaHoldEDragPaginaSelettore();
            return;
        }

        if (_psDragSlotIdx >= 0)
        {
            AggiornaPosizioneDragPaginaSelettore(pos);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Moves the floating copy under the pointer, tilts it with the horizontal speed, scrolls near
    /// the edges and picks the nearest slot as the target. When the target changes, the other cards
    /// shift to preview the order after the drop.
    /// </summary>
    private void AggiornaPosizioneDragPaginaSelettore(Point pointerPos)
    {
        if (_psFloatingPage == null || _psRestItemOrigins.Count == 0) return;

        long ms = _psDragSw.ElapsedMilliseconds;
        _psVelSamples.Add((pointerPos, ms));
        // Samples older than 100 ms are dropped, but at least two are kept, so the speed reflects
        // only the last tenth of a second.
        while (_psVelSamples.Count > 2 && ms - _psVelSamples[0].ms > 100)
            _psVelSamples.RemoveAt(0);

        Avalonia.Controls.Canvas.SetLeft(_psFloatingPage, pointerPos.X - _psFloatingW * 0.5);
        Avalonia.Controls.Canvas.SetTop (_psFloatingPage, pointerPos.Y - _psFloatingH * 0.5);

        if (_psFloatingTilt != null && _psVelSamples.Count >= 2)
        {
            var oldest = _psVelSamples[0];
            // At least 16 ms of elapsed time is assumed, so two samples close in time cannot give
            // a huge speed. Example: 100 px in 100 ms is 1000 px/s, a 6.5° target; each move
            // covers 35% of the gap, so the first step goes from 0 to about 2.3°.
            long dt = Math.Max(16, ms - oldest.ms);
            double rawVX = (pointerPos.X - oldest.pos.X) / (dt / 1000.0);
            double target = Math.Clamp(rawVX * 0.0065, -11, 11);
            _psFloatingTilt.Angle += (target - _psFloatingTilt.Angle) * 0.35;
        }

        // Auto-scroll durante il drag vicino ai bordi del viewport
        {
            var svpOrigin = PageSelectorScrollViewer.TranslatePoint(new Point(0, 0), PageSelectorModal);
            if (svpOrigin.HasValue)
            {
                double localY = pointerPos.Y - svpOrigin.Value.Y;
                double vpH    = PageSelectorScrollViewer.Bounds.Height;
                double maxSc  = Math.Max(0, PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height);
                if (maxSc > 1.0)
                {
                    // Within 42 px of the viewport's edges, each move scrolls 12 px. The grid
                    // origin below is read after this, so the target search sees the new scroll
                    // position.
                    if (localY < 42 && PageSelectorScrollViewer.Offset.Y > 0)
                        PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Max(0, PageSelectorScrollViewer.Offset.Y - 12));
                    else if (localY > vpH - 42 && PageSelectorScrollViewer.Offset.Y < maxSc)
                        PageSelectorScrollViewer.Offset = new Avalonia.Vector(0, Math.Min(maxSc, PageSelectorScrollViewer.Offset.Y + 12));
                }
            }
        }

        var gridOriginInModal = PageSelectorGridPanel.TranslatePoint(new Point(0, 0), PageSelectorModal);
        if (gridOriginInModal == null) return;
        var g = gridOriginInModal.Value;
        var pointerInGrid = new Point(pointerPos.X - g.X, pointerPos.Y - g.Y);

        // Nearest shell center
        int nearest = _psDragTargetIdx;
        // Finds the nearest sheet centre by squared distance, using the rest positions in grid
        // coordinates. Because rest positions are used, the targets do not move under the pointer
        // while the neighbours slide.
        double best = double.MaxValue;
        for (int i = 0; i < _psRestShellOrigins.Count; i++)
        {
            double cx = _psRestShellOrigins[i].X + _psRestShellSizes[i].Width * 0.5;
            double cy = _psRestShellOrigins[i].Y + _psRestShellSizes[i].Height * 0.5;
            double d  = Math.Pow(pointerInGrid.X - cx, 2) + Math.Pow(pointerInGrid.Y - cy, 2);
            if (d < best) { best = d; nearest = i; }
        }

        if (_psSlotPlaceholder != null && nearest >= 0 && nearest < _psRestShellOrigins.Count)
        {
            _psSlotPlaceholder.Width  = _psRestShellSizes[nearest].Width;
            _psSlotPlaceholder.Height = _psRestShellSizes[nearest].Height;
            Avalonia.Controls.Canvas.SetLeft(_psSlotPlaceholder, g.X + _psRestShellOrigins[nearest].X);
            Avalonia.Controls.Canvas.SetTop (_psSlotPlaceholder, g.Y + _psRestShellOrigins[nearest].Y);
        }

        // The preview matches the RemoveAt and Insert in TerminaDragPaginaSelettoreAsync. Dragging
        // from 2 to 5 moves cards 3, 4 and 5 onto the rest places of 2, 3 and 4; dragging from 5
        // to 2 moves cards 2, 3 and 4 onto 3, 4 and 5. All other cards keep a shift of 0.
        if (nearest != _psDragTargetIdx && nearest >= 0 && nearest < _pageSelectorCards.Count)
        {
            _psDragTargetIdx = nearest;
            for (int i = 0; i < _pageSelectorCards.Count; i++)
            {
                if (i == _psDragSlotIdx || i >= _psRestItemOrigins.Count) continue;
                int dest = i;
                if (nearest > _psDragSlotIdx && i > _psDragSlotIdx && i <= nearest)
                    dest = i - 1;
                else if (nearest < _psDragSlotIdx && i >= nearest && i < _psDragSlotIdx)
                    dest = i + 1;

                double tx = _psRestItemOrigins[dest].X - _psRestItemOrigins[i].X;
                double ty = _psRestItemOrigins[dest].Y - _psRestItemOrigins[i].Y;

                _pageSelectorCards[i].SlotShiftTx.X = tx;
                _pageSelectorCards[i].SlotShiftTx.Y = ty;
            }
        }
    }

    /// <summary>
    /// Ends whichever gesture the captured pointer belongs to, in this order: marquee, then drag,
    /// then a hold treated as a click.
    /// </summary>
    private void OnPageSelectorModalPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!PageSelectorModal.IsVisible) return;
        if (_psDragLanding) return; // Animazione di atterraggio in corso — ignora il rilascio

        // Chiude sempre una sessione di selezione marquee (attesa o attiva).
        if (_psMarqueePending || _psMarqueeActive)
        {
            TerminaMarqueeSelezionePagine();
            e.Handled = true;
            return;
        }

        // Stopping the timer first means a release during the hold cannot turn into a drag
        // afterwards.
        _psHoldTimer?.Stop();
        _psHoldTimer = null;

        if (_psDragSlotIdx >= 0)
        {
            _ = TerminaDragPaginaSelettoreAsync(annulla: false);
            e.Handled = true;
            return;
        }

        if (_psHoldSlotIdx >= 0)
        {
            // Click semplice sulla miniatura (release prima del timeout di hold) = seleziona/deseleziona.
            var slotHeld = _psHoldSlotIdx;
            AnnullaHoldEDragPaginaSelettore();
            if (slotHeld >= 0 && slotHeld < _vociSelettore.Count)
            {
                // Example: slot 2 was clicked last and is now selected, so Shift-clicking slot 6
                // selects slots 2 to 6. Without a valid earlier click, Shift-click acts as a plain
                // toggle.
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0 && _lastClickedSlotIdx >= 0 && _lastClickedSlotIdx < _vociSelettore.Count)
                {
                    // SHIFT+Click = range-select: applica lo stato dell'ultimo slot cliccato a tutti gli slot compresi tra i due (inclusi).
                    var stateTarget = _vociSelettore[_lastClickedSlotIdx].Selected;
                    int rangeStart = Math.Min(_lastClickedSlotIdx, slotHeld);
                    int rangeEnd = Math.Max(_lastClickedSlotIdx, slotHeld);
                    for (int j = rangeStart; j <= rangeEnd; j++)
                    {
                        _vociSelettore[j].Selected = stateTarget;
                        if (j < _pageSelectorCards.Count) _pageSelectorCards[j].RefreshAppearance();
                    }
                }
                else
                {
                    _vociSelettore[slotHeld].Selected = !_vociSelettore[slotHeld].Selected;
                    if (slotHeld < _pageSelectorCards.Count) _pageSelectorCards[slotHeld].RefreshAppearance();
                }
                // The clicked slot becomes the anchor for the next Shift-click, after a range as
                // well.
                _lastClickedSlotIdx = slotHeld;
                AggiornaIconeModalePagine();
            }
            e.Handled = true;
        }
    }
    /// <summary>Chiude una sessione di drag/hold: ferma il timer, rilascia il pointer capture, anima l'atterraggio e applica un eventuale riordino (se targetIdx è diverso da fromIdx).</summary>
    private async Task TerminaDragPaginaSelettoreAsync(bool annulla)
    {
        if (_psDragLanding) return; // Animazione di atterraggio già in corso — ignora rientri concorrenti
        var fromIdx = _psDragSlotIdx;
        // With annulla the page returns to its own slot; otherwise it lands on the last previewed
        // target.
        var targetIdx = annulla ? fromIdx : _psDragTargetIdx;

        _psHoldTimer?.Stop();
        _psHoldTimer = null;
        _psHoldSlotIdx = -1;
        _psDragSlotIdx = -1;
        _psDragTargetIdx = -1;
        // Releasing the capture raises PointerCaptureLost at once, so it comes after the indexes
        // are reset: the handler then does not take this drag for one still running.
        _psDragPointer?.Capture(null);
        _psDragPointer = null;
        Cursor = Cursor.Default;

        // On a cancelled drag the neighbours go back at once while the copy flies home.
        if (annulla) ResetSpostamentiPagineSelettore();

        // Animazione di atterraggio — la pagina flottante scivola dalla posizione di rilascio al suo slot prima del riordino.
        if (_psFloatingPage != null && fromIdx >= 0 && targetIdx >= 0 && targetIdx < _psRestShellOrigins.Count)
        {
            // The landing flag blocks new presses, moves, releases and repeated calls until the
            // tween ends; `finally` clears it even if an exception interrupts.
            _psDragLanding = true;
            try
            {
                var startX = Canvas.GetLeft(_psFloatingPage);
                var startY = Canvas.GetTop(_psFloatingPage);
                var startAngle = _psFloatingTilt?.Angle ?? 0;
                var originInModal = PageSelectorGridPanel.TranslatePoint(new Point(0, 0), PageSelectorModal);
                // The destination is the target's rest sheet position converted to modal
                // coordinates with the current grid origin, so scrolling during the drag is taken
                // into account.
                var destX = originInModal.HasValue ? originInModal.Value.X + _psRestShellOrigins[targetIdx].X : startX;
                var destY = originInModal.HasValue ? originInModal.Value.Y + _psRestShellOrigins[targetIdx].Y : startY;

                // Nasconde il segnaposto e riporta la scala della pagina flottante a 1 prima dell'atterraggio.
                if (_psSlotPlaceholder != null) _psSlotPlaceholder.Opacity = 0;
                if (_psFloatingScale != null) { _psFloatingScale.ScaleX = 1; _psFloatingScale.ScaleY = 1; }

                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel != null)
                {
                    TaskCompletionSource<bool> tcs = new();
                    var ease = new CubicEaseOut();
                    TimeSpan? firstTs = null;
                    // The first frame is requested before the await. Over 0.28 s the tween moves
                    // the copy with cubic ease-out, unwinds the tilt to 0 and completes the task
                    // on the last frame. Without a top level the copy is not animated.
                    topLevel.RequestAnimationFrame(OnLandingFrame);
                    await tcs.Task;
                    void OnLandingFrame(TimeSpan ts)
                    {
                        firstTs ??= ts;
                        var p = Math.Clamp((ts - firstTs.Value).TotalSeconds / 0.28, 0d, 1d);
                        var k = ease.Ease(p);
                        Canvas.SetLeft(_psFloatingPage, startX + (destX - startX) * k);
                        Canvas.SetTop(_psFloatingPage, startY + (destY - startY) * k);
                        if (_psFloatingTilt != null) _psFloatingTilt.Angle = startAngle * (1d - k);
                        if (p >= 1d) tcs.TrySetResult(true);
                        else topLevel.RequestAnimationFrame(OnLandingFrame);
                    }
                }
            }
            finally
            {
                _psDragLanding = false;
            }
        }

        // The overlay and all drag state are cleared before the list changes.
        AnnullaHoldEDragPaginaSelettore();
        // Example: in [A, B, C, D, E] a drag from 1 to 3 removes B, giving [A, C, D, E], then
        // inserts it at 3, giving [A, C, D, B, E]. B ends on the target slot, and the rebuilt grid
        // matches the preview.
        if (!annulla && fromIdx >= 0 && fromIdx < _vociSelettore.Count && targetIdx >= 0 && targetIdx < _vociSelettore.Count && targetIdx != fromIdx)
        {
            var voceItem = _vociSelettore[fromIdx];
            _vociSelettore.RemoveAt(fromIdx);
            _vociSelettore.Insert(targetIdx, voceItem);
            RicostruisciGrigliaSelettore();
            AggiornaIconeModalePagine();
        }
        else if (fromIdx >= 0 && fromIdx < _pageSelectorCards.Count)
        {
            // La pagina resta al suo posto: ripristina l'opacità della miniatura.
            _pageSelectorCards[fromIdx].ItemPanel.Opacity = 1;
        }
    }

    /// <summary>
    /// Turns a 1-based page list into 0-based indices. Empty text or "tutte" (any case) means all
    /// pages. Tokens are split on commas: "a-b" adds a to b clipped to 1..totale, a single number
    /// adds itself if it is in range, and anything else is ignored. With 10 pages, "1, 4-6, 9-20,
    /// x" gives {0, 3, 4, 5, 8, 9}, and "5-3" adds nothing.
    /// </summary>
    private static HashSet<int> ParseIntervallo(string testo, int totale)
    {
        var indici = new HashSet<int>();
        var norm = testo.Trim();
        if (string.IsNullOrEmpty(norm) || norm.Equals("tutte", StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 0; i < totale; i++) indici.Add(i);
            return indici;
        }
        foreach (var tok in norm.Split(','))
        {
            var t = tok.Trim();
            var dash = t.IndexOf('-');
            if (dash >= 0)
            {
                if (int.TryParse(t[..dash].Trim(), out var a) && int.TryParse(t[(dash + 1)..].Trim(), out var b))
                    for (var i = Math.Max(a, 1); i <= Math.Min(b, totale); i++) indici.Add(i - 1);
            }
            else
            {
                if (int.TryParse(t, out var page) && page >= 1 && page <= totale) indici.Add(page - 1);
            }
        }
        return indici;
    }
    /// <summary>
    /// Writes the working list back to the queue item: first the rotations, then either a custom
    /// sequence or a page-interval text.
    /// </summary>
    private void ApplicaModificheSelettoreAElemento(CodaItemDto item)
    {
        // Rotations are rebuilt from scratch, keyed by original page index, for every real page
        // with a non-zero angle, whether selected or not.
        item.RotazioniPagine.Clear();
        foreach (var entry in _vociSelettore)
            if (entry.OrigPageIdx >= 0 && entry.RotationDeg != 0) item.RotazioniPagine[entry.OrigPageIdx] = entry.RotationDeg;

        // L'ordine è quello visualizzato: niente ordinamento qui.
        var order = _vociSelettore.Where(v => v.Selected).ToList();
        // With nothing selected, both the sequence and the interval text are cleared.
        if (order.Count == 0)
        {
            item.SequenzaPagineCustom.Clear();
            item.IntervalloPagine = string.Empty;
            return;
        }

        var hasBlanksNow = order.Any(v => v.OrigPageIdx < 0);

        // Anche il riordino va salvato; se l'ordine coincide con quello originale non si salva una sequenza identità.
        var isIdentityOrder = !hasBlanksNow;
        // Strictly increasing original indices count as plain order: [0, 2, 5] is not custom, [2,
        // 0] is.
        if (isIdentityOrder)
        {
            for (int k = 1; k < order.Count; k++)
                if (order[k].OrigPageIdx <= order[k - 1].OrigPageIdx) { isIdentityOrder = false; break; }
        }

        if (hasBlanksNow || !isIdentityOrder)
        {
            // Blank sheets are stored as −1 in the sequence, which InizializzaVociDaElemento reads
            // back the same way. Labels: 5 selected including 1 blank gives "Custom (5 pag., +1
            // B)"; 2 reordered pages give "Ordine custom (2 pag.)".
            item.SequenzaPagineCustom = order.Select(v => v.OrigPageIdx).ToList();
            var bCount = order.Count(v => v.OrigPageIdx < 0);
            item.IntervalloPagine = bCount > 0 ? $"Custom ({order.Count} pag., +{bCount} B)" : $"Ordine custom ({order.Count} pag.)";
            return;
        }

        item.SequenzaPagineCustom.Clear();
        // In plain order, a count equal to the page count can only mean every page once.
        if (order.Count == item.NumPagine)
        {
            item.IntervalloPagine = "Tutte";
            return;
        }

        // Selezione non contigua: mostra l'elenco reale (es. "1, 4-6").
        var tokens = new List<string>();
        // Groups consecutive pages into ranges: the indices [0, 3, 4, 5] become "1" and "4-6",
        // joined as "1, 4-6".
        var runStart = order[0].OrigPageIdx + 1;
        var runEnd = runStart;
        for (int i = 1; i < order.Count; i++)
        {
            var curr = order[i].OrigPageIdx + 1;
            if (curr == runEnd + 1) { runEnd = curr; continue; }

            tokens.Add(runStart == runEnd ? $"{runStart}" : $"{runStart}-{runEnd}");
            runStart = curr;
            runEnd = curr;
        }
        tokens.Add(runStart == runEnd ? $"{runStart}" : $"{runStart}-{runEnd}");
        item.IntervalloPagine = string.Join(", ", tokens);
    }

    /// <summary>
    /// Builds a small white-glyph button for the card hover tools; `danger` picks the style class.
    /// </summary>
    internal static Button FabbricaIconPulsanteMini(string glyph, string tip, bool danger, Action onClick)
    {
        var btn = new Button { Content = new TextBlock { Text = glyph, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        btn.Classes.Add(danger ? "page-mini-action-danger" : "page-mini-action");
        ToolTip.SetTip(btn, tip);
        // Handling the press stops it from bubbling to the slot panel, whose handler would
        // otherwise start a hold. Click is also marked handled before the action runs.
        btn.PointerPressed += (_, pe) => { pe.Handled = true; };
        btn.Click += (_, ce) => { ce.Handled = true; onClick(); };
        return btn;
    }
}
