using System;

namespace WelnoZa.UI.Views
{
    public partial class SettingsWindow : AcrylicModalWindow
    {
        /// <summary>
        /// Wires every control of the dialog to its handler; the handlers assume _owner is set, so
        /// this must run after _owner is assigned.
        /// </summary>
        private void CollegaEventi()
        {
            BtnNavAspetto.Click += (_, _) => SelezionaScheda(0);
            BtnNavImpaginazione.Click += (_, _) => SelezionaScheda(1);
            BtnNavPreset.Click += (_, _) => SelezionaScheda(2);
            BtnNavMemoria.Click += (_, _) => SelezionaScheda(3);
            BtnNavChangelog.Click += (_, _) => SelezionaScheda(4);

            // The dialog closes before the intro is replayed. The returned task is not awaited.
            BtnRivediIntro.Click += (_, _) =>
            {
                Close();
                _owner.AvviaBrandRevealAsync(mostraSempre: true);
            };
            BtnApriFeedback.Click += (_, _) => ApriOverlayFeedback();
            BtnChiudiFeedback.Click += (_, _) => FeedbackOverlay.IsVisible = false;

            BtnFbCatBug.Click += (_, _) => ImpostaCategoriaFeedback("Segnalazione problema");
            BtnFbCatIdea.Click += (_, _) => ImpostaCategoriaFeedback("Suggerimento funzione");
            BtnFbCatAltro.Click += (_, _) => ImpostaCategoriaFeedback("Richiesta generale");

            // ── Endpoint webhook feedback ──
            BtnToggleFeedbackEndpoint.Click += (_, _) =>
            {
                FeedbackEndpointPanel.IsVisible = !FeedbackEndpointPanel.IsVisible;
            };
            // Every keystroke writes the trimmed text to the settings and saves to disk. A null
            // text is stored as an empty string.
            TxtFeedbackEndpointUrl.TextChanged += (_, _) =>
            {
                _owner.Settings.FeedbackEndpointUrl = (TxtFeedbackEndpointUrl.Text ?? string.Empty).Trim();
                _owner.SalvaImpostazioniSuDisco();
            };
            TxtFeedbackRecipientEmail.TextChanged += (_, _) =>
            {
                _owner.Settings.FeedbackRecipientEmail = (TxtFeedbackRecipientEmail.Text ?? string.Empty).Trim();
                _owner.SalvaImpostazioniSuDisco();
            };
            BtnFeedbackCopia.Click += (_, _) => CopiaFeedbackNegliAppunti();
            BtnFeedbackEmail.Click += (_, _) => ApriClientEmailFeedback();
            BtnFeedbackInviaDiretto.Click += async (_, _) => await InviaFeedbackDirettoAsync();

            BtnToggleUpdateConfig.Click += (_, _) =>
            {
                UpdateConfigPanel.IsVisible = !UpdateConfigPanel.IsVisible;
            };
            TxtUpdateManifestUrl.Text = _owner.Settings.UpdateManifestUrl;
            TxtUpdateManifestUrl.TextChanged += (_, _) =>
            {
                _owner.Settings.UpdateManifestUrl = (TxtUpdateManifestUrl.Text ?? string.Empty).Trim();
                _owner.SalvaImpostazioniSuDisco();
            };
            BtnControllaAggiornamenti.Click += async (_, _) => await ControllaAggiornamentiManualeAsync();
            BtnScaricaAggiornamento.Click += (_, _) => ApriUrlDownloadAggiornamento();

            // ── Aspetto ──
            BtnThemeLight.Click += (_, _) => _owner.ImpostaTemaApplicazione("Light", persisti: true);
            BtnThemeDark.Click += (_, _) => _owner.ImpostaTemaApplicazione("Dark", persisti: true);
            BtnThemeSystem.Click += (_, _) => _owner.ImpostaTemaApplicazione("System", persisti: true);
            BtnAccentColorPicker.Click += (_, _) => MostraFlyoutSelettoreColoreAccento();
            ChkRememberWindow.IsCheckedChanged += (_, _) =>
            {
                // _syncingControls is set while controls are filled from the settings, so
                // programmatic updates do not save again or trigger side effects.
                if (_syncingControls) return;
                _owner.Settings.RememberWindow = ChkRememberWindow.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            ChkRememberPrintSettings.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.RememberPrintSettings = ChkRememberPrintSettings.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };

            // ── Opzioni visibili ──
            ChkHdrGammaFix.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                bool abilitato = ChkHdrGammaFix.IsChecked == true;
                // Saving and the HDR test are skipped when the value is unchanged.
                if (_owner.Settings.AutoHdrGammaFix == abilitato)
                {
                    return;
                }

                _owner.Settings.AutoHdrGammaFix = abilitato;
                _owner.SalvaImpostazioniSuDisco();
                _owner.AggiornaStatoHdrMonitor(eseguiTest: true);
                AggiornaBadgeStatoHdrModale();
            };
            ChkContextMenu.IsCheckedChanged += (_, _) =>
            {
                // _syncContextMenuCheckbox suppresses the handler when the checkbox is set from
                // the registry state. On systems other than Windows only the badge is refreshed
                // and nothing is registered.
                if (_syncContextMenuCheckbox || _syncingControls) return;
                bool abilitato = ChkContextMenu.IsChecked == true;
                if (!OperatingSystem.IsWindows())
                {
                    AggiornaBadgeStatoContextMenuModale();
                    return;
                }

                if (abilitato)
                {
                    Menu.Shell.WindowsContextMenuRegistrar.Registra(MainWindow.EstensioniSupportate);
                }
                else
                {
                    Menu.Shell.WindowsContextMenuRegistrar.Rimuovi(MainWindow.EstensioniSupportate);
                }
                AggiornaBadgeStatoContextMenuModale();
            };
            ChkConfirmDuplicateFiles.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.ConfirmDuplicateFiles =
                    ChkConfirmDuplicateFiles.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            ChkConfirmCloseWithQueue.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.ConfirmCloseWithQueue =
                    ChkConfirmCloseWithQueue.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };

            // ── Impaginazione ──
            SwOpuscolo.IsCheckedChanged += async (_, _) =>
            {
                if (_syncingControls) return;
                // The toggle runs only when the switch disagrees with the owner's current state. A
                // resync that already matches therefore does not flip the mode back.
                if ((SwOpuscolo.IsChecked == true) != _owner.ModalitaOpuscolo)
                {
                    await _owner.ToggleOpuscoloAsync();
                    AggiornaControlli();
                }
            };
            SwCrociniTaglio.IsCheckedChanged += async (_, _) =>
            {
                if (_syncingControls) return;
                if ((SwCrociniTaglio.IsChecked == true) != _owner.StampaCrociniTaglio)
                {
                    await _owner.ToggleCrociniTaglioAsync();
                    AggiornaControlli();
                }
            };
            BtnScalaFit.Click += async (_, _) =>
            {
                await _owner.ImpostaScalaCellaAsync("fit"); AggiornaControlli();
            };
            BtnScalaActual.Click += async (_, _) =>
            {
                await _owner.ImpostaScalaCellaAsync("actual"); AggiornaControlli();
            };
            BtnScalaFill.Click += async (_, _) =>
            {
                await _owner.ImpostaScalaCellaAsync("fill"); AggiornaControlli();
            };
            BtnMargineMeno.Click += async (_, _) =>
            {
                // The margin moves by 1 mm from the owner's current value. Any range limit is left
                // to ImpostaMargineCellaAsync.
                await _owner.ImpostaMargineCellaAsync((float)_owner.MargineMm - 1);
                AggiornaControlli();
            };
            BtnMarginePiu.Click += async (_, _) =>
            {
                await _owner.ImpostaMargineCellaAsync((float)_owner.MargineMm + 1);
                AggiornaControlli();
            };
            BtnMargineZero.Click += async (_, _) =>
            {
                await _owner.ImpostaMargineCellaAsync(0f); AggiornaControlli();
            };
            BtnMargine5.Click += async (_, _) =>
            {
                await _owner.ImpostaMargineCellaAsync(5f); AggiornaControlli();
            };
            BtnMargine10.Click += async (_, _) =>
            {
                await _owner.ImpostaMargineCellaAsync(10f); AggiornaControlli();
            };

            // ── Barre: Range pagine ──
            SwShowSheetRange.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.ShowSheetRangeSelector = SwShowSheetRange.IsChecked == true;
                _owner.ApplicaVisibilitaControlliOpzioni();
                _owner.SalvaImpostazioniSuDisco();
            };
            SwShowQuality.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.ShowQualitySelector = SwShowQuality.IsChecked == true;
                _owner.ApplicaVisibilitaControlliOpzioni();
                _owner.SalvaImpostazioniSuDisco();
            };
            SwShowMediaType.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.ShowMediaTypeSelector = SwShowMediaType.IsChecked == true;
                _owner.ApplicaVisibilitaControlliOpzioni();
                _owner.SalvaImpostazioniSuDisco();
            };

            // ── Preset utente ──
            BtnSalvaPreset.Click += (_, _) =>
            {
                _owner.SalvaNuovoPresetUtente(TxtNuovoPresetNome.Text ?? string.Empty);
                TxtNuovoPresetNome.Text = string.Empty;
                RicostruisciListaPresetModale();
            };
            // Enter does the same as the save button and is marked handled so the key goes no
            // further.
            TxtNuovoPresetNome.KeyDown += (_, ke) =>
            {
                if (ke.Key == Avalonia.Input.Key.Enter)
                {
                    _owner.SalvaNuovoPresetUtente(TxtNuovoPresetNome.Text ?? string.Empty);
                    TxtNuovoPresetNome.Text = string.Empty;
                    RicostruisciListaPresetModale();
                    ke.Handled = true;
                }
            };

            // ── RAM / Cestino ──
            BtnTrashMinMeno.Click += (_, _) =>
            {
                // Trash retention stays within 1 to 30 minutes. After each change the trash is
                // pruned at once with the new limit.
                _owner.Settings.TrashRetentionMinutes =
                    Math.Clamp(_owner.Settings.TrashRetentionMinutes - 1, 1, 30);
                _owner.SalvaImpostazioniSuDisco();
                _owner.ApplicaPuliziaRamCestino(false);
                AggiornaControlli();
            };
            BtnTrashMinPiu.Click += (_, _) =>
            {
                _owner.Settings.TrashRetentionMinutes =
                    Math.Clamp(_owner.Settings.TrashRetentionMinutes + 1, 1, 30);
                _owner.SalvaImpostazioniSuDisco();
                _owner.ApplicaPuliziaRamCestino(false);
                AggiornaControlli();
            };
            BtnTrashMaxMeno.Click += (_, _) =>
            {
                // The trash item count stays within 1 to 20.
                _owner.Settings.TrashMaxItems =
                    Math.Clamp(_owner.Settings.TrashMaxItems - 1, 1, 20);
                _owner.SalvaImpostazioniSuDisco();
                _owner.ApplicaPuliziaRamCestino(false);
                AggiornaControlli();
            };
            BtnTrashMaxPiu.Click += (_, _) =>
            {
                _owner.Settings.TrashMaxItems =
                    Math.Clamp(_owner.Settings.TrashMaxItems + 1, 1, 20);
                _owner.SalvaImpostazioniSuDisco();
                _owner.ApplicaPuliziaRamCestino(false);
                AggiornaControlli();
            };
            BtnPurgeRamNow.Click += async (_, _) =>
            {
                // The label shows the result for 1.4 seconds and then goes back to its default
                // text.
                int rimossi = _owner.ApplicaPuliziaRamCestino(true);
                BtnPurgeRamNow.Content = rimossi > 0
                    ? $"Liberati {rimossi} file ✓"
                    : "RAM già pulita ✓";
                await System.Threading.Tasks.Task.Delay(1400);
                BtnPurgeRamNow.Content = "Svuota ora";
            };

            // ── Cronologia ──
            SwUndoRemovals.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.UndoTrackRemovals =
                    SwUndoRemovals.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            SwUndoReorder.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.UndoTrackReorder =
                    SwUndoReorder.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            SwUndoCopies.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.UndoTrackCopies =
                    SwUndoCopies.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            SwUndoColor.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.UndoTrackColor =
                    SwUndoColor.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            SwUndoLinks.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.UndoTrackLinksAndLocks =
                    SwUndoLinks.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };
            SwUndoPages.IsCheckedChanged += (_, _) =>
            {
                if (_syncingControls) return;
                _owner.Settings.UndoTrackPages =
                    SwUndoPages.IsChecked == true;
                _owner.SalvaImpostazioniSuDisco();
            };

            // ── Drag & drop globale per il riordino preset ──
            SettingsRootGrid.PointerMoved += OnSettingsRootPointerMoved;
            SettingsRootGrid.PointerReleased += OnSettingsRootPointerReleased;
            // If capture is lost mid-drag, the preset swap is still completed unless the drop
            // animation is already landing. In every other case the drag is cancelled.
            SettingsRootGrid.PointerCaptureLost += (_, _) =>
            {
                if (_presetDragIdx >= 0 && !_presetDragLanding)
                    _ = TerminaDragPresetAsync(eseguiSwap: true);
                else
                    AnnullaDragPreset();
            };

            BtnChiudiSettings.Click += (_, _) => Close();
            // Escape first closes the feedback overlay if it is open. Otherwise Escape or
            // Ctrl+Comma closes the dialog.
            KeyDown += (_, e) =>
            {
                if (e.Key == Avalonia.Input.Key.Escape && FeedbackOverlay.IsVisible)
                {
                    FeedbackOverlay.IsVisible = false;
                    e.Handled = true;
                }
                else if (e.Key == Avalonia.Input.Key.Escape ||
                    (e.KeyModifiers == Avalonia.Input.KeyModifiers.Control && e.Key == Avalonia.Input.Key.OemComma))
                {
                    Close();
                    e.Handled = true;
                }
            };

            SettingsScrollViewer.ScrollChanged += (_, _) =>
                AggiornaSliderImpostazioni();
            // A wheel scroll cancels any running animated scroll so the two do not fight.
            SettingsScrollViewer.PointerWheelChanged += (_, _) =>
                FermaAnimazioneImpostazioni();
            SettingsScrollViewer.SizeChanged += (_, _) =>
                AggiornaSliderImpostazioni();
            SettingsSliderHost.SizeChanged += (_, _) =>
                AggiornaSliderImpostazioni();

            // A press near the knob starts a direct drag, while a press elsewhere starts an
            // animated scroll that becomes a drag only once the pointer moves. Nothing happens
            // when the content is no more than one pixel taller than the viewport.
            SettingsSliderHost.PointerPressed += (_, e) =>
            {
                var punto = e.GetCurrentPoint(SettingsSliderHost);
                if (!punto.Properties.IsLeftButtonPressed)
                {
                    return;
                }

                double massimo = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
                if (massimo <= 1)
                {
                    return;
                }

                Avalonia.Point posizione = e.GetPosition(SettingsSliderHost);
                double centroKnob = OttieniCentroIndicatoreImpostazioni();
                e.Pointer.Capture(SettingsSliderHost);

                // 13 is the grab radius in pixels around the knob centre. Inside it the scroll
                // offset follows the pointer at once.
                if (Math.Abs(posizione.Y - centroKnob) <= 13)
                {
                    // Presa diretta: nessun salto visivo, nessuna animazione in conflitto.
                    FermaAnimazioneImpostazioni();
                    _draggingSettingsSlider = true;
                    _settingsSliderPendingDrag = false;
                    ImpostaScrollImpostazioniDaPosizione(posizione.Y);
                }
                else
                {
                    // Click deliberato fuori dal knob: snap/scroll animato e controllato.
                    _draggingSettingsSlider = false;
                    _settingsSliderPendingDrag = true;
                    _settingsSliderPressY = posizione.Y;
                    double destinazione = CalcolaScrollImpostazioniDaPosizione(posizione.Y);
                    double distanza = Math.Abs(destinazione - SettingsScrollViewer.Offset.Y);
                    // The duration grows with the distance and is clamped: a 200 px jump gives 240
                    // + 70 = 310 ms, and any jump past about 800 px takes the 520 ms cap.
                    double durataMs = Math.Clamp(240 + distanza * 0.35, 250, 520);
                    AvviaScrollImpostazioniMorbido(destinazione, durataMs);
                }

                e.Handled = true;
            };
            SettingsSliderHost.PointerMoved += (_, e) =>
            {
                Avalonia.Point posizione = e.GetPosition(SettingsSliderHost);

                // A pending press turns into a drag only after more than 5 px of vertical travel
                // with the left button still held. Smaller jitter leaves the animated scroll
                // running.
                if (_settingsSliderPendingDrag &&
                    e.GetCurrentPoint(SettingsSliderHost).Properties.IsLeftButtonPressed &&
                    Math.Abs(posizione.Y - _settingsSliderPressY) > 5)
                {
                    // The animation must stop before dragging takes over, or the two would compete
                    // for the scroll offset.
                    FermaAnimazioneImpostazioni();
                    _settingsSliderPendingDrag = false;
                    _draggingSettingsSlider = true;
                }

                if (_draggingSettingsSlider)
                {
                    ImpostaScrollImpostazioniDaPosizione(posizione.Y);
                    // While dragging, the magnet offset is zeroed and the knob is held enlarged at
                    // 1.24.
                    _settingsKnobMagnetTx.X = 0;
                    _settingsKnobMagnetTx.Y = 0;
                    _settingsKnobScaleTx.ScaleX = 1.24;
                    _settingsKnobScaleTx.ScaleY = 1.24;
                    e.Handled = true;
                    return;
                }

                // Hover effect: the knob leans toward the pointer by at most 1.6 px horizontally
                // and 3.4 px vertically. It grows to 1.22 within 28 px of its centre and to 1.10
                // elsewhere in the host.
                double massimo = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
                if (massimo > 1)
                {
                    double centroKnob = OttieniCentroIndicatoreImpostazioni();
                    double distanzaX = posizione.X - SettingsSliderHost.Bounds.Width * 0.5;
                    double distanzaY = posizione.Y - centroKnob;
                    bool sopraKnob = Math.Abs(distanzaY) < 28;

                    _settingsKnobMagnetTx.X = Math.Clamp(distanzaX * 0.14, -1.6, 1.6);
                    _settingsKnobMagnetTx.Y = Math.Clamp(distanzaY * 0.09, -3.4, 3.4);
                    double scala = sopraKnob ? 1.22 : 1.10;
                    _settingsKnobScaleTx.ScaleX = scala;
                    _settingsKnobScaleTx.ScaleY = scala;
                }
            };
            SettingsSliderHost.PointerExited += (_, _) =>
            {
                // The hover reset is skipped during a drag so the knob stays enlarged while the
                // pointer is captured outside the host.
                if (_draggingSettingsSlider)
                {
                    return;
                }

                _settingsKnobMagnetTx.X = 0;
                _settingsKnobMagnetTx.Y = 0;
                _settingsKnobScaleTx.ScaleX = 1;
                _settingsKnobScaleTx.ScaleY = 1;
            };
            SettingsSliderHost.PointerReleased += (_, e) =>
            {
                // Both drag flags are cleared and capture is released only if this host started an
                // interaction. The hover look is kept if the pointer is still over the host.
                if (_draggingSettingsSlider || _settingsSliderPendingDrag)
                {
                    _draggingSettingsSlider = false;
                    _settingsSliderPendingDrag = false;
                    e.Pointer.Capture(null);

                    if (!SettingsSliderHost.IsPointerOver)
                    {
                        _settingsKnobMagnetTx.X = 0;
                        _settingsKnobMagnetTx.Y = 0;
                        _settingsKnobScaleTx.ScaleX = 1;
                        _settingsKnobScaleTx.ScaleY = 1;
                    }

                    e.Handled = true;
                }
            };
        }

        // ── Aggiornamento ──
        public void AggiornaTutto()
        {
            // Returns without doing anything while no owner is set.
            if (_owner == null) return;
            AggiornaControlli();
            RicostruisciSwatchAccentoModale();
            RicostruisciListaPresetModale();
        }
    }
}
