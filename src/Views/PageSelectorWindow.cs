using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Path = Avalonia.Controls.Shapes.Path;
using WelnoZa.UI;
using WelnoZa.UI.Controls;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Windows;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow {
    private void CollegaEventi() {
        BtnToggleTuttePagine.Click += (_, _) => {
            if (_vociSelettore.Count == 0) {
                return;
            }

            // If all pages are selected this deselects them all; otherwise it selects them all. An
            // empty list is left as it is.
            bool abilita = !_vociSelettore.All(x => x.Selected);
            foreach (PageSelEntry voce in _vociSelettore) {
                voce.Selected = abilita;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
        BtnInvertiPagine.Click += (_, _) => {
            foreach (PageSelEntry voce in _vociSelettore) {
                voce.Selected = !voce.Selected;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
        BtnRuotaTuttePagine.Click += (_, _) => {
            for (int i = 0; i < _vociSelettore.Count; i++) {
                // Blank pages (original index −1) are skipped, so only real pages are rotated.
                if (_vociSelettore[i].OrigPageIdx >= 0) {
                    RuotaPaginaInPlace(i, 90);
                }
            }
        };
        BtnSoloDispariPagine.Click += (_, _) => {
            // The indexes are positions in the current order, not original page numbers. Position
            // 0 is page 1, so even indexes are the odd pages.
            for (int i = 0; i < _vociSelettore.Count; i++) {
                _vociSelettore[i].Selected = i % 2 == 0;
            }

            foreach (PageSelectorCardVisual visual in _pageSelectorCards) {
                visual.RefreshAppearance();
            }

            AggiornaIconeModalePagine();
        };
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
            _vociSelettore.Add(new PageSelEntry { OrigPageIdx = -1, Selected = true, RotationDeg = 0 });
            RicostruisciGrigliaSelettore();
            AggiornaIconeModalePagine();
            // The new page only adds to the scroll extent after layout. Posting at Loaded priority
            // reads the updated extent before the view is scrolled smoothly to the bottom.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => {
                double maxOffset = Math.Max(0, PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height);
                if (maxOffset > 1) {
                    AvviaScrollSelettorePagineMorbido(maxOffset, 260);
                }
            }, Avalonia.Threading.DispatcherPriority.Loaded);
        };
        BtnResetOrdinePagine.Click += (_, _) => {
            // Discards reordering, rotations and added blank pages, and rebuilds one selected
            // entry per original page.
            _vociSelettore.Clear();
            for (int i = 0; i < _item.NumPagine; i++) {
                _vociSelettore.Add(new PageSelEntry { OrigPageIdx = i, Selected = true, RotationDeg = 0 });
            }

            RicostruisciGrigliaSelettore();
            AggiornaIconeModalePagine();
        };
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
                // Bumping the zoom animation id makes any running smooth zoom drop its next frame,
                // so the value dragged on the pill is not overwritten by a tween still in flight.
                Interlocked.Increment(ref _pageZoomAnimId);
                ImpostaZoomPagine(z);
            },
            () => AvviaZoomPagineMorbido(1.0, 240));
        BtnConfermaPagine.Click += (_, _) => {
            // Changes reach the item only on confirm. Cancel and Escape close without applying
            // them.
            ApplicaModificheSelettoreAElemento(_item);
            Confirmed = true;
            Close();
        };
        BtnAnnullaPagine.Click += (_, _) => {
            Confirmed = false;
            Close();
        };
        PageSelectorModal.PointerMoved += OnPageSelectorModalPointerMoved;
        PageSelectorModal.PointerReleased += OnPageSelectorModalPointerReleased;
        // When capture is lost, an open marquee takes priority and is closed. A page drag that has
        // not started landing is finished as a drop, and any other hold is cancelled.
        PageSelectorModal.PointerCaptureLost += (_, _) => {
            if (_psMarqueePending || _psMarqueeActive) {
                TerminaMarqueeSelezionePagine();
                return;
            }

            if (_psDragSlotIdx >= 0 && !_psDragLanding) {
                _ = TerminaDragPaginaSelettoreAsync(true);
            } else {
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

        PageSelectorScrollViewer.ScrollChanged += (_, _) => AggiornaSliderSelettorePagine();
        PageSelectorScrollViewer.PointerPressed += OnPageSelectorBackgroundPointerPressed;
        PageSelectorScrollViewer.PointerWheelChanged += (_, _) => FermaAnimazioneSelettorePagine();
        PageSelectorScrollViewer.SizeChanged += (_, _) => {
            AggiornaDimensioniGrigliaSelettoreInPlace();
            AggiornaSliderSelettorePagine();
        };
        PageSelectorSliderHost.SizeChanged += (_, _) => AggiornaSliderSelettorePagine();

        PageSelectorSliderHost.PointerPressed += (_, e) => {
            if (!e.GetCurrentPoint(PageSelectorSliderHost).Properties.IsLeftButtonPressed) {
                return;
            }

            if (PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height <= 1) {
                return;
            }

            Point p = e.GetPosition(PageSelectorSliderHost);
            double knobY = OttieniCentroIndicatoreSelettorePagine();
            // The pointer is captured in both branches so that moves and the release still reach
            // the host when the pointer leaves it.
            e.Pointer.Capture(PageSelectorSliderHost);
            // A press within 13 px of the knob centre grabs it straight away. A press elsewhere
            // animates towards that point and becomes a drag only if the pointer then moves more
            // than 5 px with the button held.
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
                // Duration grows with distance: 250 ms plus 0.35 ms per pixel, clamped to 260–560
                // ms. A 400 px jump takes 390 ms.
                AvviaScrollSelettorePagineMorbido(target, Math.Clamp(250 + delta * 0.35, 260, 560));
            }

            e.Handled = true;
        };
        PageSelectorSliderHost.PointerMoved += (_, e) => {
            Point p = e.GetPosition(PageSelectorSliderHost);
            if (_pageSelSliderPendingDrag) {
                if (e.GetCurrentPoint(PageSelectorSliderHost).Properties.IsLeftButtonPressed && Math.Abs(p.Y - _pageSelSliderPressY) > 5) {
                    FermaAnimazioneSelettorePagine();
                    _pageSelSliderPendingDrag = false;
                    _draggingPageSelSlider = true;
                }
            }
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

            double knobY = OttieniCentroIndicatoreSelettorePagine();
            // Away from a drag, the knob leans towards the pointer by a few pixels, at most 1.6
            // horizontally and 3.4 vertically, and grows more within 28 px.
            double dx = p.X - PageSelectorSliderHost.Bounds.Width * 0.5;
            double dy = p.Y - knobY;
            bool nearKnob = Math.Abs(dy) < 28;
            _pageSelKnobMagnetTx.X = Math.Clamp(dx * 0.14, -1.6, 1.6);
            _pageSelKnobMagnetTx.Y = Math.Clamp(dy * 0.09, -3.4, 3.4);
            double scale = nearKnob ? 1.22 : 1.10;
            _pageSelKnobScaleTx.ScaleX = scale;
            _pageSelKnobScaleTx.ScaleY = scale;
        };
        PageSelectorSliderHost.PointerExited += (_, _) => {
            if (_draggingPageSelSlider) {
                return;
            }

            _pageSelKnobMagnetTx.X = 0;
            _pageSelKnobMagnetTx.Y = 0;
            _pageSelKnobScaleTx.ScaleX = 1;
            _pageSelKnobScaleTx.ScaleY = 1;
        };
        PageSelectorSliderHost.PointerReleased += (_, e) => {
            if (_draggingPageSelSlider || _pageSelSliderPendingDrag) {
                _draggingPageSelSlider = false;
                _pageSelSliderPendingDrag = false;
                e.Pointer.Capture(null);
                // The magnet and scale are reset only if the pointer has already left. Otherwise
                // the hover state stays, and the next move recomputes it.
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
    private void AggiornaIconeModalePagine() {
        Color hostBg = _owner.OttieniColoreControlloNeutro();
        // An empty list counts as not all selected, so the toggle then offers "select all".
        bool tutteSelezionate = _vociSelettore.Count > 0 && _vociSelettore.All(x => x.Selected);
        string iconaToggle = tutteSelezionate ? "deseleziona_tutte_pagine" : "seleziona_tutte_pagine";
        // Bitmap icons are loaded at double the displayed size, with contrast chosen from the host
        // and theme colours. When none loads, the drawn vector icon is used instead.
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
    /// The fill ratio maps the 0.75 to 1.50 zoom range onto 0 to 1. For example, 1.00 gives (1.00 −
    /// 0.75) / 0.75 ≈ 0.33 of the pill width. Until the pill has been laid out (width of 10 or
    /// less), the expanded width of 168 is assumed.
    /// </summary>
    private void AggiornaSliderZoomPagine() {
        TxtPageZoomPercent.Text = $"{(int)Math.Round(_pageSelectorZoom * 100)}%";
        if (PageZoomPillHost.Classes.Contains("zoom-expanded")) {
            double r = Math.Clamp((_pageSelectorZoom - 0.75) / 0.75, 0.0, 1.0);
            double totalW = PageZoomPillHost.Bounds.Width > 10 ? PageZoomPillHost.Bounds.Width : 168;
            PageZoomFillBar.Width = Math.Clamp(totalW * r, 0, totalW);
            // From two thirds full the fill reaches under the percentage text, so the text
            // switches to white.
            TxtPageZoomPercent.Foreground = r >= 0.66 ? Brushes.White : _owner.OttieniBrushTestoPrimario();
        }
    }
    private void ImpostaZoomPagine(double zoom) {
        _pageSelectorZoom = Math.Clamp(zoom, 0.75, 1.50);
        AggiornaSliderZoomPagine();
        AggiornaDimensioniGrigliaSelettoreInPlace();
    }
    /// <summary>
    /// Each call takes a fresh id. A frame callback whose id no longer matches stops silently, so a
    /// newer animation or a direct pill set cancels the older one without extra state.
    /// </summary>
    private void AvviaZoomPagineMorbido(double targetZoom, double durationMs) {
        int animId = Interlocked.Increment(ref _pageZoomAnimId);
        double clampedTargetZoom = Math.Clamp(targetZoom, 0.75, 1.50);
        double startZoom = _pageSelectorZoom;
        double dist = clampedTargetZoom - startZoom;
        // Changes under half a percent are applied at once instead of being animated.
        if (Math.Abs(dist) < 0.005) {
            ImpostaZoomPagine(clampedTargetZoom);
            return;
        }

        // Frame callbacks need a top level. Without one, for example before the window is
        // attached, the zoom jumps straight to the target.
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null) {
            ImpostaZoomPagine(clampedTargetZoom);
            return;
        }

        double dur = Math.Max(120.0, durationMs);
        Avalonia.Animation.Easings.CubicEaseOut ease = new();
        TimeSpan? firstTs = null;
        void OnAnimationFrame(TimeSpan ts) {
            if (animId != _pageZoomAnimId) {
                return;
            }

            // Elapsed time is measured from the first frame's timestamp, not from the call, so the
            // first frame always draws at progress 0.
            firstTs ??= ts;
            double elapsedMs = (ts - firstTs.Value).TotalMilliseconds;
            double progress = Math.Clamp(elapsedMs / dur, 0.0, 1.0);
            double eased = ease.Ease(progress);
            ImpostaZoomPagine(startZoom + dist * eased);
            if (progress < 1.0) {
                topLevel.RequestAnimationFrame(OnAnimationFrame);
            }
        }

        topLevel.RequestAnimationFrame(OnAnimationFrame);
    }
    /// <summary>
    /// Maps the scroll offset onto the indicator track, which has a 5 px margin at each end. With a
    /// slider 210 px high the track is 200 px, so half scrolled gives 5 + 100 = 105. When the
    /// content fits (max offset of 1 px or less) the knob stays at the top, at 5.
    /// </summary>
    private double OttieniCentroIndicatoreSelettorePagine() {
        double maxOffset = PageSelectorScrollViewer.Extent.Height - PageSelectorScrollViewer.Viewport.Height;
        double sliderHeight = Math.Max(24, PageSelectorSliderHost.Bounds.Height);
        if (maxOffset <= 1) {
            return 5;
        }

        // Both the slider height floor of 24 and the track floor of 1 keep the division finite
        // before layout has given the host a real size.
        double track = Math.Max(1, sliderHeight - 10);
        double ratio = Math.Clamp(PageSelectorScrollViewer.Offset.Y / maxOffset, 0, 1);
        return 5 + track * ratio;
    }
    /// <summary>
    /// Inverse of the indicator mapping: the pointer Y minus the 5 px margin, over the track, gives
    /// the scroll offset. With a 200 px track, Y = 55 gives ratio 0.25 and so a quarter of the max
    /// offset. Positions above or below the track clamp to 0 or the max offset.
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
}
