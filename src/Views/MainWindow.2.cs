using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using WelnoZa.UI.Interop;
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    private void CollegaEventi()
    {
        BtnAggiungiFile.Click += async (_, _) => await ApriDialogoAggiungiFileAsync(false);
        BtnWelcomeCarica.Click += async (_, _) => await ApriDialogoAggiungiFileAsync(true);
        BtnAggiungiCartella.Click += async (_, _) => await ApriDialogoAggiungiCartellaAsync(false);
        BtnWelcomeCaricaCartella.Click += async (_, _) => await ApriDialogoAggiungiCartellaAsync(true);

        AbilitaAcrylicSuComboBox(ComboStampante);
        AbilitaAcrylicSuComboBox(ComboFormatoCarta);
        AbilitaAcrylicSuComboBox(ComboCassettoCarta);
        AbilitaAcrylicSuComboBox(ComboTipoCarta);
        AbilitaAcrylicSuComboBox(ComboQualita);
        AbilitaAcrylicSuComboBox(ComboRibaltamento);
        AbilitaAcrylicSuComboBox(ComboPaginePerFoglio);

        BtnSvuotaCoda.Click += (_, _) =>
        {
            // Clearing the queue is blocked while loading or during the lock animation, and it
            // does nothing on an empty queue.
            if (_caricamentoAttivo || _animazioneLucchettoInCorso || _coda.Count == 0) return;
            // The tour's demo queue cannot be cleared from here; the user is shown a hint instead.
            if (_isTourDemoQueue)
            {
                MostraUndoToast("I documenti dimostrativi servono solo per il tour guidato. Chiudi il tour e carica i tuoi file per stampare.", false);
                return;
            }
            ChiudiDrawerCopie();
            MostraConfermaSvuotaCoda();
        };

        BtnPresetRapidi.Click += (_, _) => MostraFlyoutPresetRapidi(BtnPresetRapidi);
        BtnOpzioniSistema.Click += (_, _) => ApriModaleImpostazioni(false, null);
        BtnAggiornamentoDisponibile.Click += (_, _) => ApriModaleImpostazioni(false, 4);
        CollegaEventiTourEReveal();
        BtnToggleDistribuzione.Click += (_, _) =>
        {
            _distribuzioneCollassata = !_distribuzioneCollassata;
            ApplicaStatoDistribuzioneCollassata();
            SalvaImpostazioniSuDisco();
        };
        BtnToggleOpzioni.Click += (_, _) =>
        {
            _opzioniCollassate = !_opzioniCollassate;
            ApplicaStatoOpzioniCollassate();
            SalvaImpostazioniSuDisco();
        };

        BadgeEfficienzaSlot.PointerPressed += async (_, e) =>
        {
            if (!e.GetCurrentPoint(BadgeEfficienzaSlot).Properties.IsLeftButtonPressed) return;
            if (_caricamentoAttivo || _animazioneLucchettoInCorso || _coda.Count < 2) return;
            bool todosJuntos = false;
            // This badge only ever adds links and never removes them. The first document is
            // skipped because it has nothing before it.
            for (int k = 1; k < _coda.Count; k++)
                if (!_coda[k].UnisciAlPrecedente) { _coda[k].UnisciAlPrecedente = true; _coda[k].BloccaFineFoglio = false; todosJuntos = true; }
            // The queue is resynced only if at least one link actually changed.
            if (todosJuntos) await SincronizzaCodaAsync(false);
            e.Handled = true;
        };

        BtnUndoToastAction.Click += async (_, _) => await EseguiUndoEliminazioneAsync();
        BtnUndoQueue.Click       += async (_, _) => await EseguiUndoEliminazioneAsync();
        BtnRedoQueue.Click       += async (_, _) => await EseguiRedoAsync();

        BtnPreviewZoomOut.Click += (_, _) => AvviaZoomAnteprimaMorbido(_previewZoom - 0.25, 180);
        BtnPreviewZoomIn.Click  += (_, _) => AvviaZoomAnteprimaMorbido(_previewZoom + 0.25, 180);

        ConfiguraZoomPillUnificato(
            PreviewZoomPillHost,
            PreviewZoomFillBar,
            TxtPreviewZoomPercent,
            52,
            164,
            true,
            1.0,
            3.5,
            0.2,
            () => _previewZoom,
            z => { Interlocked.Increment(ref _previewZoomAnimId); ImpostaZoomAnteprima(z); },
            () => AvviaZoomAnteprimaMorbido(1.0, 220));

        PreviewViewportGrid.PointerWheelChanged += (_, e) =>
        {
            if (e.KeyModifiers.HasFlag(KeyModifiers.Control))
            {
                // Same invalidation here: a wheel zoom overrides any smooth zoom that is still
                // running.
                Interlocked.Increment(ref _previewZoomAnimId);
                // The step is a fixed 0.2 per notch regardless of wheel magnitude, and the zoom is
                // anchored at the mouse position.
                double step = e.Delta.Y > 0 ? 0.2 : -0.2;
                var mouse = e.GetPosition(PreviewViewportGrid);
                ImpostaZoomAnteprimaConAncora(_previewZoom + step, mouse);
                e.Handled = true;
            }
        };

        PreviewSheetShell.PointerPressed += (_, e) =>
        {
            if (_totaleFacciate <= 0) return;
            if (!e.GetCurrentPoint(PreviewSheetShell).Properties.IsLeftButtonPressed) return;

            if (e.ClickCount == 2)
            {
                var pos = e.GetPosition(PreviewViewportGrid);
                // A double-click toggles the zoom. Above 1.05 it returns to 1.0 without an anchor
                // point; otherwise it zooms to 2.0 centred on the click.
                if (_previewZoom > 1.05)
                    AvviaZoomAnteprimaMorbidoSuPunto(1.0, null, 200);
                else
                    AvviaZoomAnteprimaMorbidoSuPunto(2.0, pos, 210);
                e.Handled = true;
                return;
            }

            _panningPreview = true;
            _previewDidPan = false;
            _previewPanStartPos = e.GetPosition(PreviewViewportGrid);
            _previewPanOrigX = _previewPanX;
            _previewPanOrigY = _previewPanY;
            // The pointer is captured only when zoomed in. At about 1.0 there is nothing to pan,
            // and the 1.02 margin absorbs leftovers from the animation.
            if (_previewZoom > 1.02)
                e.Pointer.Capture(PreviewSheetShell);
        };

        PreviewSheetShell.PointerMoved += (_, e) =>
        {
            if (!_panningPreview || _previewZoom <= 1.02) return;
            var pos = e.GetPosition(PreviewViewportGrid);
            var dx = pos.X - _previewPanStartPos.X;
            var dy = pos.Y - _previewPanStartPos.Y;
            // A 4 px dead zone separates a click from a pan. Once exceeded, the gesture counts as
            // a pan until release.
            if (Math.Abs(dx) > 4 || Math.Abs(dy) > 4) _previewDidPan = true;
            if (_previewDidPan)
            {
                ImpostaPanAnteprima(_previewPanOrigX + dx, _previewPanOrigY + dy);
                e.Handled = true;
            }
        };

        PreviewSheetShell.PointerReleased += (_, e) =>
        {
            if (!_panningPreview) return;
            // The flag is read before it is reset, because the release decides from it whether
            // this was a click that should select a card.
            var didPan = _previewDidPan;
            _panningPreview = false;
            _previewDidPan = false;
            e.Pointer.Capture(null);

            if (!didPan && _paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count)
            {
                var clickPos = e.GetPosition(PreviewImageContainer);
                // Max(1, …) avoids dividing by zero before the container has been laid out.
                var ctrlW = Math.Max(1, PreviewImageContainer.Bounds.Width);
                var ctrlH = Math.Max(1, PreviewImageContainer.Bounds.Height);
                if (clickPos.X >= 0 && clickPos.Y >= 0 && clickPos.X <= ctrlW && clickPos.Y <= ctrlH)
                {
                    var (cols, rows, _) = OttieniGrigliaPpf(_paginePerFoglio);
                    // Map the click to a grid slot in row-major order. For example, a 400 px wide
                    // container with 2 columns and a click at X=250 gives floor(250/400*2)=1, the
                    // right column. The clamp keeps a click on the exact far edge inside the last
                    // column.
                    var slotC = Math.Clamp((int)Math.Floor(clickPos.X / ctrlW * cols), 0, cols - 1);
                    var slotR = Math.Clamp((int)Math.Floor(clickPos.Y / ctrlH * rows), 0, rows - 1);
                    var idxSheetSlot = slotR * cols + slotC;
                    var info = _infoFacciate[_paginaCorrenteIdx];
                    // When FileCelle is missing or shorter than the slot index, the code falls
                    // back to the two-sided fields: slot 0 maps to FileSinistra and any other slot
                    // maps to FileDestra.
                    var gridCell = info.FileCelle is { Count: > 0 } fc && idxSheetSlot < fc.Count
                        ? fc[idxSheetSlot]
                        : idxSheetSlot == 0 ? info.FileSinistra : info.FileDestra;
                    // The cell may be null, or it may point past the current queue, so the index
                    // is range-checked before scrolling to its card.
                    if (gridCell is { } queueIdx && queueIdx >= 0 && queueIdx < _coda.Count)
                        ScorriEEvidenziaCardInCoda(queueIdx);
                }
            }
        };

        BtnCollegaTutti.Click += async (_, _) =>
        {
            if (_caricamentoAttivo || _animazioneLucchettoInCorso || _coda.Count == 0) return;
            ChiudiDrawerCopie();
            // linksAllOn is true only when no document after the first is linked. In that case
            // every document gets linked; if any link already exists, every link is removed
            // instead.
            var linksAllOn = !System.Linq.Enumerable.Any(System.Linq.Enumerable.Skip(_coda, 1), x => x.UnisciAlPrecedente);
            RegistraStatoUndo(UndoCategory.LinksAndLocks, linksAllOn ? "Collega tutti i documenti" : "Scollega tutti i documenti");
            for (var i = 0; i < _coda.Count; i++)
            {
                // The first document never links to a predecessor, whichever way the toggle goes.
                _coda[i].UnisciAlPrecedente = i > 0 && linksAllOn;
                // A linked document cannot also keep an end-of-sheet lock, so linking clears it.
                // Unlinking leaves locks as they were.
                if (linksAllOn)
                    _coda[i].BloccaFineFoglio = false;
            }
            await SincronizzaCodaAsync(false);
        };

        BtnColoriTutti.Click += (_, _) =>
        {
            if (_caricamentoAttivo || _animazioneLucchettoInCorso || _eliminazioneCardInCorso || _stampanteSoloBw || _coda.Count == 0) return;
            ChiudiDrawerCopie();
            // If any document is in colour, all of them go to B/W. Only a queue that is already
            // entirely B/W flips back to colour. This action is blocked when the printer is
            // B/W-only.
            var willAllBw = _coda.Any(x => x.AColori);
            RegistraStatoUndo(UndoCategory.Color, willAllBw ? "Imposta tutti in B/W" : "Imposta tutti a Colori");
            foreach (var it in _coda)
            {
                it.AColori = !willAllBw;
                // Each card's switch is set without animation so the whole batch updates at once,
                // and a missing switch is simply skipped.
                if (_colorSwitches.TryGetValue(it.Id, out var sw))
                    sw.SetState(it.AColori, animate: false);
            }
            AggiornaSoloColoriIstantaneo();
        };

        ComboStampante.SelectionChanged += async (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            if (ComboStampante.SelectedItem is string s)
            {
                _stampanteSelezionata = s;
                // The probe runs in the background and is not awaited, so the capability check
                // below does not wait on it.
                _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
                // Snapshot the four settings before the new printer's capabilities are applied. A
                // relayout runs only if the capabilities forced one of them to change.
                var fronteRetroPrima = _fronteRetro;
                var formatoPrima = _formatoCarta;
                var cassettoPrima = _cassettoId;
                var tipoPrima = _tipoCartaId;
                ApplicaCapacitaStampanteLocale(forzaAggiornamentoCoda: true);
                var cambiato =
                    fronteRetroPrima != _fronteRetro ||
                    formatoPrima != _formatoCarta ||
                    cassettoPrima != _cassettoId ||
                    tipoPrima != _tipoCartaId;
                if (cambiato)
                    await ApplicaConfigImpaginazioneAsync();
            }
        };

        BadgeStatoStampante.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(BadgeStatoStampante).Properties.IsLeftButtonPressed) return;
            _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
            e.Handled = true;
        };

        ComboCassettoCarta.SelectionChanged += async (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            var idx = ComboCassettoCarta.SelectedIndex;
            if (idx < 0 || idx >= _cassettiCorrenti.Count) return;
            var nuovoVal = _cassettiCorrenti[idx].Id;
            // Reselecting the same tray returns early, so it neither lays out the pages again nor
            // writes settings to disk.
            if (nuovoVal == _cassettoId) return;
            _cassettoId = nuovoVal;
            await ApplicaConfigImpaginazioneAsync();
            SalvaImpostazioniSuDisco();
        };

        ComboTipoCarta.SelectionChanged += async (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            var idx = ComboTipoCarta.SelectedIndex;
            if (idx < 0 || idx >= _tipiCartaCorrenti.Count) return;
            var nuovoVal = _tipiCartaCorrenti[idx].Id;
            // Same early return as for the tray, so an unchanged paper type causes no relayout and
            // no save.
            if (nuovoVal == _tipoCartaId) return;
            _tipoCartaId = nuovoVal;
            await ApplicaConfigImpaginazioneAsync();
            SalvaImpostazioniSuDisco();
        };

        ComboFormatoCarta.SelectionChanged += async (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            if (ComboFormatoCarta.SelectedItem is string etichetta)
            {
                var nomePulito = EstraiFormatoDaEtichetta(etichetta);
                // Format names are compared case-insensitively. An empty name extracted from the
                // label is ignored.
                if (!string.IsNullOrEmpty(nomePulito) && !nomePulito.Equals(_formatoCarta, StringComparison.OrdinalIgnoreCase))
                {
                    _formatoCarta = nomePulito;
                    ApplicaVincoliFormatoCartaLocale();
                    await ApplicaConfigImpaginazioneAsync();
                }
            }
        };

        ComboPaginePerFoglio.SelectionChanged += async (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            ChiudiDrawerCopie();
            var ppfIdx = ComboPaginePerFoglio.SelectedIndex;
            // An out-of-range index, including -1 when nothing is selected, falls back to 2 pages
            // per sheet.
            var nuovoPpf = ppfIdx >= 0 && ppfIdx < PpfOpzioni.Length ? PpfOpzioni[ppfIdx] : 2;
            if (nuovoPpf == _paginePerFoglio) return;
            _paginePerFoglio = nuovoPpf;
            // The slot order depends on pages per sheet, duplex and flip, so it is regenerated
            // before the layout is applied.
            _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
            await ApplicaConfigImpaginazioneAsync();
        };

        BtnFronteRetro.Click += async (_, _) =>
        {
            if (_caricamentoAttivo || _animazioneLucchettoInCorso) return;
            // Duplex cannot be toggled when the printer lacks it or the format is an envelope.
            if (!_stampanteSupportaDuplex || IsFormatoBusta(_formatoCarta)) return;
            ChiudiDrawerCopie();
            _fronteRetro = !_fronteRetro;
            // Ripristina gli slot di default compatibili col nuovo modo
            _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
            AggiornaStatoTastoFronteRetro();
            await ApplicaConfigImpaginazioneAsync();
        };

        BtnDisposizionePagine.Click += (_, _) =>
        {
            if (_caricamentoAttivo || _animazioneLucchettoInCorso) return;
            // The page layout dialog is not offered for automatic single-page formats.
            if (IsFormatoSingoloAuto(_formatoCarta)) return;
            ChiudiDrawerCopie();
            ApriModaleDisposizionePagine();
        };

        ComboQualita.SelectionChanged += (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            var idx = ComboQualita.SelectedIndex;
            if (idx < 0 || idx >= _risoluzioniCorrenti.Count) return;
            // Only the horizontal DPI of the chosen resolution is stored.
            _qualitaDpi = _risoluzioniCorrenti[idx].DpiX;
        };

        ComboRibaltamento.SelectionChanged += async (_, _) =>
        {
            if (_sincronizzazioneComboInCorso) return;
            // Index 1 means vertical flip, and every other index, including -1, means horizontal.
            var verticale = ComboRibaltamento.SelectedIndex == 1;
            await ImpostaRibaltamentoFoglioAsync(verticale);
        };

        ImpostaZonaFlipTestata(FlipZoneTop, true);
        ImpostaZonaFlipTestata(FlipZoneBottom, true);
        ImpostaZonaFlipTestata(FlipZoneLeft, false);
        ImpostaZonaFlipTestata(FlipZoneRight, false);

        BtnFacciataPrecedente.Click += (_, _) =>
        {
            if (_paginaCorrenteIdx > 0) { _paginaCorrenteIdx--; AggiornaAnteprimaCorrente(centraGalleria: true); }
        };

        BtnFacciataSuccessiva.Click += (_, _) =>
        {
            if (_paginaCorrenteIdx + 1 < _totaleFacciate) { _paginaCorrenteIdx++; AggiornaAnteprimaCorrente(centraGalleria: true); }
        };


        BtnFogliTutti.Click += (_, _) => ImpostaModalitaIntervalloFogli("all");
        BtnFogliCorrente.Click += (_, _) => ImpostaModalitaIntervalloFogli("current");
        BtnFogliIntervallo.Click += (_, _) =>
        {
            ImpostaModalitaIntervalloFogli("custom");
            // Focus is posted at Input priority so it runs after this click has finished, once the
            // custom-range mode has been applied.
            Avalonia.Threading.Dispatcher.UIThread.Post(() => TxtIntervalloFogli.Focus(), Avalonia.Threading.DispatcherPriority.Input);
        };
        TxtIntervalloFogli.TextChanged += (_, _) =>
        {
            AggiornaBadgeIntervalloFogli();
            AggiornaStatoBottoneStampa();
        };

        // Shimmer + spring press del bottone Stampa
        BtnStampaShimmer.RenderTransform = _btnStampaShimmerTx;
        var tgBtn = new TransformGroup();
        tgBtn.Children.Add(_btnStampaPressScale);
        tgBtn.Children.Add(_btnStampaShakeTx);
        BtnStampaContainer.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        BtnStampaContainer.RenderTransform = tgBtn;

        // The shimmer runs only when there is something to print and nothing is loading.
        BtnStampaEsporta.PointerEntered += (_, _) => { if (!_caricamentoAttivo && _coda.Count > 0) AvviaShimmerBottoneStampa(); };
        BtnStampaEsporta.PointerPressed += (_, _) =>
        {
            if (!_caricamentoAttivo && _coda.Count > 0)
            {
                // Scale-down istantaneo al touch
                _btnStampaPressScale.ScaleX = 0.986;
                _btnStampaPressScale.ScaleY = 0.975;
            }
        };
        BtnStampaEsporta.PointerReleased += (_, _) => { _btnStampaPressScale.ScaleX = 1.0; _btnStampaPressScale.ScaleY = 1.0; };
        BtnStampaEsporta.PointerExited   += (_, _) => { _btnStampaPressScale.ScaleX = 1.0; _btnStampaPressScale.ScaleY = 1.0; };
        BtnAnnullaStampaAttiva.Click += async (_, e) =>
        {
            e.Handled = true;
            await AnnullaStampaInCorsoAsync();
        };

        BtnStampaEsporta.Click += async (_, _) =>
        {
            await EseguiStampaOEsportaAsync();
            // Printer status is probed again after every print or export, whatever the outcome,
            // and the probe is not awaited.
            _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
        };

        GalleryScrollViewer.ScrollChanged += (_, _) => AggiornaOmbreScrollGalleria();
        GalleryScrollViewer.SizeChanged += (_, _) => AggiornaSliderGalleria();
        GalleryScrollViewer.PointerWheelChanged += (_, e) => GestisciWheelConModifier(e);
        GalleryDockBorder.PointerWheelChanged += (_, e) => GestisciWheelConModifier(e);


        GallerySliderHost.SizeChanged += (_, _) =>
        {
            AggiornaSliderGalleria();
        };

        GallerySliderHost.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(GallerySliderHost).Properties.IsLeftButtonPressed) return;
            // With zero or one sheet there is nothing to scrub, so the press is ignored.
            if (_totaleFacciate <= 1 || _animazioneLucchettoInCorso) return;
            var p = e.GetPosition(GallerySliderHost);
            e.Pointer.Capture(GallerySliderHost);
            _draggingGallerySlider = true;
            _gallerySliderPendingDrag = false;
            _gallerySliderPressX = p.X;
            // The gallery jumps to the pressed position immediately, snapping to a whole sheet.
            ImpostaFacciataGalleriaDaPosizione(p.X, aggiornaManigliaLive: true);
            e.Handled = true;
        };

        GallerySliderHost.PointerMoved += (_, e) =>
        {
            var p = e.GetPosition(GallerySliderHost);

            if (_draggingGallerySlider)
            {
                ImpostaFacciataGalleriaDaPosizione(p.X, aggiornaManigliaLive: true);
                _galleryKnobMagnetTx.X = 0;
                _galleryKnobMagnetTx.Y = 0;
                _galleryKnobScaleTx.ScaleX = 1.24;
                _galleryKnobScaleTx.ScaleY = 1.24;
                e.Handled = true;
                return;
            }

            if (_totaleFacciate > 1)
            {
                var knobCenterX = OttieniCentroIndicatoreGalleria();
                var diffX = p.X - knobCenterX;
                var diffY = p.Y - GallerySliderHost.Bounds.Height * 0.5;
                var vicino = Math.Abs(diffX) < 28.0;
                // The knob leans toward the pointer by a fraction of the offset, capped. For
                // example, a 20 px horizontal offset moves it 1.8 px, and 50 px hits the 3.4 px
                // cap.
                _galleryKnobMagnetTx.X = Math.Clamp(diffX * 0.09, -3.4, 3.4);
                _galleryKnobMagnetTx.Y = Math.Clamp(diffY * 0.14, -1.6, 1.6);
                double sc = vicino ? 1.22 : 1.10;
                _galleryKnobScaleTx.ScaleX = sc;
                _galleryKnobScaleTx.ScaleY = sc;
            }
        };

        GallerySliderHost.PointerExited += (_, _) =>
        {
            if (_draggingGallerySlider) return;
            _galleryKnobMagnetTx.X = 0;
            _galleryKnobMagnetTx.Y = 0;
            _galleryKnobScaleTx.ScaleX = 1.0;
            _galleryKnobScaleTx.ScaleY = 1.0;
        };

        GallerySliderHost.PointerReleased += (_, e) =>
        {
            if (_draggingGallerySlider || _gallerySliderPendingDrag)
            {
                _draggingGallerySlider = false;
                _gallerySliderPendingDrag = false;
                e.Pointer.Capture(null);
                AggiornaSliderGalleria();

                // Hover visuals are reset only if the pointer has left. Otherwise the next move
                // restores the hover scale.
                if (!GallerySliderHost.IsPointerOver)
                {
                    _galleryKnobMagnetTx.X = 0;
                    _galleryKnobMagnetTx.Y = 0;
                    _galleryKnobScaleTx.ScaleX = 1.0;
                    _galleryKnobScaleTx.ScaleY = 1.0;
                }
                e.Handled = true;
            }
        };

        // Trascinamento finestra dalla schermata di benvenuto.
        WelcomeBackdropBlocker.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(WelcomeBackdropBlocker).Properties.IsLeftButtonPressed) return;
            BeginMoveDrag(e);
            e.Handled = true;
        };

        PointerExited += (_, _) =>
        {
            // Leaving the window closes the copies drawer if one is open.
            if (_drawerCopieIdx >= 0) ChiudiDrawerCopie();
        };

        QueueScrollViewer.ScrollChanged += (_, _) =>
        {
            var cur = QueueScrollViewer.Offset.Y;
            // Only a real scroll of more than 1.5 px closes the copies drawer, so layout jitter
            // leaves it open.
            if (Math.Abs(cur - _lastQueueScrollY) > 1.5) { _lastQueueScrollY = cur; ChiudiDrawerCopie(); }
            AggiornaSliderCoda();
        };
        // Tunnel arriva prima del bubble dello ScrollViewer.
        QueueScrollViewer.AddHandler(InputElement.PointerWheelChangedEvent, OnQueueScrollViewerTunnelWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);
        CopiesDrawerCanvas.AddHandler(InputElement.PointerWheelChangedEvent, OnQueueScrollViewerTunnelWheel, Avalonia.Interactivity.RoutingStrategies.Tunnel, handledEventsToo: false);

        QueueScrollViewer.SizeChanged += (_, _) => AggiornaSliderCoda();
        QueueSliderHost.SizeChanged += (_, _) => AggiornaSliderCoda();

        QueueSliderHost.PointerPressed += (_, e) =>
        {
            if (!e.GetCurrentPoint(QueueSliderHost).Properties.IsLeftButtonPressed) return;
            // When the content fits within 1 px of the viewport there is nothing to scroll, so the
            // slider ignores presses.
            if (QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height <= 1.0) return;
            ChiudiDrawerCopie();
            var p = e.GetPosition(QueueSliderHost);
            var knobCenterY = OttieniCentroIndicatoreCoda();
            e.Pointer.Capture(QueueSliderHost);
            // A press within 13 px of the knob centre grabs it for direct dragging. A press
            // elsewhere starts a smooth scroll that can still turn into a drag.
            if (Math.Abs(p.Y - knobCenterY) <= 13.0)
            {
                FermaAnimazioneCoda();
                _draggingQueueSlider = true;
                _queueSliderPendingDrag = false;
                ImpostaScrollCodaDaPosizione(p.Y);
            }
            else
            {
                _draggingQueueSlider = false;
                _queueSliderPendingDrag = true;
                _queueSliderPressY = p.Y;
                var target = CalcolaScrollCodaDaPosizione(p.Y);
                var dist = Math.Abs(target - QueueScrollViewer.Offset.Y);
                // The duration grows with distance, clamped to 260–560 ms. For example, a 400 px
                // jump gives 250+140=390 ms, and anything under about 29 px is raised to the 260
                // ms floor.
                AvviaScrollCodaMorbido(target, Math.Clamp(250.0 + dist * 0.35, 260.0, 560.0));
            }
            e.Handled = true;
        };

        QueueSliderHost.PointerMoved += (_, e) =>
        {
            var p = e.GetPosition(QueueSliderHost);

            if (_queueSliderPendingDrag)
            {
                // A pending press becomes a drag only once the button is still held and the
                // pointer has moved more than 5 px. The running smooth scroll is stopped first so
                // the two don't conflict.
                if (e.GetCurrentPoint(QueueSliderHost).Properties.IsLeftButtonPressed &&
                    Math.Abs(p.Y - _queueSliderPressY) > 5.0)
                {
                    FermaAnimazioneCoda();
                    _queueSliderPendingDrag = false;
                    _draggingQueueSlider = true;
                }
            }

            if (_draggingQueueSlider)
            {
                ImpostaScrollCodaDaPosizione(p.Y);
                _queueKnobMagnetTx.X = 0;
                _queueKnobMagnetTx.Y = 0;
                _queueKnobScaleTx.ScaleX = 1.24;
                _queueKnobScaleTx.ScaleY = 1.24;
                e.Handled = true;
                return;
            }

            if (QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height > 1.0)
            {
                var knobCenterY = OttieniCentroIndicatoreCoda();
                var diffX = p.X - QueueSliderHost.Bounds.Width * 0.5;
                var diffY = p.Y - knobCenterY;
                var vicino = Math.Abs(diffY) < 28.0;
                _queueKnobMagnetTx.X = Math.Clamp(diffX * 0.14, -1.6, 1.6);
                _queueKnobMagnetTx.Y = Math.Clamp(diffY * 0.09, -3.4, 3.4);
                double sc = vicino ? 1.22 : 1.10;
                _queueKnobScaleTx.ScaleX = sc;
                _queueKnobScaleTx.ScaleY = sc;
            }
        };

        QueueSliderHost.PointerExited += (_, _) =>
        {
            if (_draggingQueueSlider) return;
            _queueKnobMagnetTx.X = 0;
            _queueKnobMagnetTx.Y = 0;
            _queueKnobScaleTx.ScaleX = 1.0;
            _queueKnobScaleTx.ScaleY = 1.0;
        };

        QueueSliderHost.PointerReleased += (_, e) =>
        {
            if (_draggingQueueSlider || _queueSliderPendingDrag)
            {
                _draggingQueueSlider = false;
                _queueSliderPendingDrag = false;
                e.Pointer.Capture(null);

                if (!QueueSliderHost.IsPointerOver)
                {
                    _queueKnobMagnetTx.X = 0;
                    _queueKnobMagnetTx.Y = 0;
                    _queueKnobScaleTx.ScaleX = 1.0;
                    _queueKnobScaleTx.ScaleY = 1.0;
                }
                e.Handled = true;
            }
        };

        RootGrid.PointerMoved += OnRootPointerMoved;
        RootGrid.PointerReleased += OnRootPointerReleased;
        // Losing capture ends an active card drag as a cancellation, unless a landing animation
        // already owns the finish. The drag candidate and pointer are cleared in every case.
        RootGrid.PointerCaptureLost += (_, _) => { if (_dragCardIdx >= 0 && !_dragLandingInProgress) TerminaDragCard(true); _dragCandidateIdx = -1; _dragPointer = null; };

    }
}
