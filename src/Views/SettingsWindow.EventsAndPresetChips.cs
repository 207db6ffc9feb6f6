/*
 * Connects the settings window's controls to the owning main window and builds the draggable list
 * of preset chips. CollegaEventi attaches handlers that mostly write a change into _owner.Settings
 * and call SalvaImpostazioniSuDisco, or await an owner action and then call AggiornaControlli to
 * re-read state. A custom vertical slider turns pointer positions into the settings scroll offset,
 * either by a direct drag or by an animated jump. Preset chips are rebuilt from the owner's
 * ordered list. A press on a chip captures the pointer on SettingsRootGrid, and moving far enough
 * lifts a floating copy into an overlay canvas while the original stays hidden in its slot.
 */
using System;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using System.Linq;

namespace WelnoZa.UI.Views
{
    public partial class SettingsWindow : AcrylicModalWindow
    {
        /// <summary>
        /// Subscribes every handler of the window in one pass; each one either persists a setting
        /// right away or delegates to _owner and refreshes the view afterwards.
        /// </summary>
        private void CollegaEventi()
        {
            // Navigation buttons select tabs by position, 0 through 4, in the order they are
            // listed here.
            BtnNavAspetto.Click += (_, _) => SelezionaScheda(0);
            BtnNavImpaginazione.Click += (_, _) => SelezionaScheda(1);
            BtnNavPreset.Click += (_, _) => SelezionaScheda(2);
            BtnNavMemoria.Click += (_, _) => SelezionaScheda(3);
            BtnNavChangelog.Click += (_, _) => SelezionaScheda(4);

            BtnRivediIntro.Click += (_, _) =>
            {
                // Closes this modal before calling the owner's reveal; the task the reveal returns
                // is discarded, so the handler does not wait for it.
                Close();
                _owner.AvviaBrandRevealAsync(mostraSempre: true);
            };
            BtnApriFeedback.Click += (_, _) => ApriOverlayFeedback();
            BtnChiudiFeedback.Click += (_, _) => FeedbackOverlay.IsVisible = false;

            // Each category button passes a fixed label string to ImpostaCategoriaFeedback.
            BtnFbCatBug.Click += (_, _) => ImpostaCategoriaFeedback("Segnalazione problema");
            BtnFbCatIdea.Click += (_, _) => ImpostaCategoriaFeedback("Suggerimento funzione");
            BtnFbCatAltro.Click += (_, _) => ImpostaCategoriaFeedback("Richiesta generale");

            // ── Endpoint webhook feedback ──
            BtnToggleFeedbackEndpoint.Click += (_, _) =>
            {
                // Only flips the panel's visibility; no setting is written.
                FeedbackEndpointPanel.IsVisible = !FeedbackEndpointPanel.IsVisible;
            };
            TxtFeedbackEndpointUrl.TextChanged += (_, _) =>
            {
                // Null text becomes empty and surrounding whitespace is trimmed before storing;
                // the save runs on every text change, so each keystroke writes the settings to
                // disk.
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
            // The send is awaited inside an async event-handler lambda, so the click returns to
            // the UI loop while the request is in flight.
            BtnFeedbackInviaDiretto.Click += async (_, _) => await InviaFeedbackDirettoAsync();

            BtnToggleUpdateConfig.Click += (_, _) =>
            {
                UpdateConfigPanel.IsVisible = !UpdateConfigPanel.IsVisible;
            };
            // The box is filled before TextChanged is attached, so loading the stored URL does not
            // trigger a save of that same value.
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
            // Theme buttons pass a fixed variant name together with persisti: true.
            BtnThemeDark.Click += (_, _) => _owner.ImpostaTemaApplicazione("Dark", persisti: true);
            BtnThemeSystem.Click += (_, _) => _owner.ImpostaTemaApplicazione("System", persisti: true);
            BtnAccentColorPicker.Click += (_, _) => MostraFlyoutSelettoreColoreAccento();
            ChkRememberWindow.IsCheckedChanged += (_, _) =>
            {
                // While _syncingControls is true, this handler and the other switch handlers below
                // return before touching Settings or saving.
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
                // Skips the save, the HDR monitor refresh and the badge update when the stored
                // value already matches the new state.
                if (_owner.Settings.AutoHdrGammaFix == abilitato)
                {
                    return;
                }

                _owner.Settings.AutoHdrGammaFix = abilitato;
                _owner.SalvaImpostazioniSuDisco();
                // Order matters: the value is stored and saved first, then the owner re-evaluates
                // the monitor with a forced UI refresh, and only then is the modal badge redrawn.
                _owner.AggiornaStatoHdrMonitor(forzaAggiornamentoUi: true);
                AggiornaBadgeStatoHdrModale();
            };
            ChkContextMenu.IsCheckedChanged += (_, _) =>
            {
                // Two guards apply here: the dedicated _syncContextMenuCheckbox flag and the
                // shared _syncingControls flag.
                if (_syncContextMenuCheckbox || _syncingControls) return;
                bool abilitato = ChkContextMenu.IsChecked == true;
                // Off Windows nothing is registered or removed; only the badge is refreshed.
                if (!OperatingSystem.IsWindows())
                {
                    AggiornaBadgeStatoContextMenuModale();
                    return;
                }

                if (abilitato)
                {
                    // Registers or removes the shell entry for MainWindow.EstensioniSupportate;
                    // unlike the other switches, this handler writes no Settings field.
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
                // The switch is compared with the owner's current mode, and the toggle runs only
                // when they disagree, so an event that repeats the current value does not flip the
                // mode. AggiornaControlli then re-reads the owner, so the switch shows the result.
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
                // Scale buttons pass a fixed mode string and refresh the controls once the owner
                // finishes.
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
                // Steps down by one from the owner's current MargineMm, e.g. 5 becomes 4; the plus
                // button below steps up the same way.
                await _owner.ImpostaMargineCellaAsync(_owner.MargineMm - 1);
                AggiornaControlli();
            };
            BtnMarginePiu.Click += async (_, _) =>
            {
                await _owner.ImpostaMargineCellaAsync(_owner.MargineMm + 1);
                AggiornaControlli();
            };
            BtnMargineZero.Click += async (_, _) =>
            {
                // These buttons set absolute margins of 0, 5 and 10 instead of stepping.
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
                // Stores the flag, lets the owner re-apply option visibility at once, then saves;
                // the quality and media-type switches follow the same sequence.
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
                // Saves a preset under the typed name (null text becomes empty), clears the box
                // and rebuilds the chips so the new preset appears; the Enter handler below
                // repeats these three steps.
                _owner.SalvaNuovoPresetUtente(TxtNuovoPresetNome.Text ?? string.Empty);
                TxtNuovoPresetNome.Text = string.Empty;
                RicostruisciListaPresetModale();
            };
            TxtNuovoPresetNome.KeyDown += (_, ke) =>
            {
                if (ke.Key == Avalonia.Input.Key.Enter)
                {
                    _owner.SalvaNuovoPresetUtente(TxtNuovoPresetNome.Text ?? string.Empty);
                    TxtNuovoPresetNome.Text = string.Empty;
                    RicostruisciListaPresetModale();
                    // Marking Enter handled stops the key from bubbling further after the save.
                    ke.Handled = true;
                }
            };

            // ── RAM / Cestino ──
            BtnTrashMinMeno.Click += (_, _) =>
            {
                // Retention minutes stay within 1..30, so at 1 the minus button keeps 1. After
                // saving, ApplicaPuliziaRamCestino is called with false, and then the controls are
                // refreshed.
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
                // The item limit is clamped to 1..20 in the same way, e.g. 20 plus 1 stays 20.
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
                // Called with true, ApplicaPuliziaRamCestino returns a count that picks the
                // feedback text; 0 shows the already-clean message.
                int rimossi = _owner.ApplicaPuliziaRamCestino(true);
                BtnPurgeRamNow.Content = rimossi > 0
                    ? $"Liberati {rimossi} file ✓"
                    : "RAM già pulita ✓";
                // The result text stays for 1400 ms before the label is restored. A second click
                // during the wait starts its own delay and restore.
                await System.Threading.Tasks.Task.Delay(1400);
                BtnPurgeRamNow.Content = "Svuota ora";
            };

            // ── Cronologia ──
            SwUndoRemovals.IsCheckedChanged += (_, _) =>
            {
                // Each undo-tracking switch maps one-to-one to a Settings flag and saves
                // immediately.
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
            // A chip press captures the pointer on SettingsRootGrid, so moves and releases outside
            // the chip still reach these root handlers.
            SettingsRootGrid.PointerReleased += OnSettingsRootPointerReleased;
            SettingsRootGrid.PointerCaptureLost += (_, _) =>
            {
                // If capture is lost during an active drag that is not landing, the drag is
                // finished as a drop rather than cancelled, and the finishing task is discarded.
                // With only a pending candidate, or during landing, the state is reset.
                if (_presetDragIdx >= 0 && !_presetDragLanding)
                    _ = TerminaDragPresetAsync(annulla: false);
                else
                    AnnullaDragPreset();
            };

            BtnChiudiSettings.Click += (_, _) => Close();
            KeyDown += (_, e) =>
            {
                // Escape first closes the feedback overlay if it is open; only a later Escape, or
                // Ctrl+comma, closes the window. KeyModifiers must equal Control exactly, so
                // Ctrl+Shift+comma does not match.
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

            // Scroll, viewport and track size changes all re-sync the custom slider. A mouse wheel
            // stops any running animated scroll.
            SettingsScrollViewer.ScrollChanged += (_, _) =>
                AggiornaSliderImpostazioni();
            SettingsScrollViewer.PointerWheelChanged += (_, _) =>
                FermaAnimazioneImpostazioni();
            SettingsScrollViewer.SizeChanged += (_, _) =>
                AggiornaSliderImpostazioni();
            SettingsSliderHost.SizeChanged += (_, _) =>
                AggiornaSliderImpostazioni();

            SettingsSliderHost.PointerPressed += (_, e) =>
            {
                var punto = e.GetCurrentPoint(SettingsSliderHost);
                // Only the left button starts slider interaction.
                if (!punto.Properties.IsLeftButtonPressed)
                {
                    return;
                }

                // Scrollable range: with 1 pixel or less to scroll there is nothing to move, so
                // the press is ignored.
                double massimo = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
                if (massimo <= 1)
                {
                    return;
                }

                Avalonia.Point posizione = e.GetPosition(SettingsSliderHost);
                double centroKnob = OttieniCentroIndicatoreImpostazioni();
                // Capturing on the host keeps move and release events coming even after the
                // pointer leaves the narrow track.
                e.Pointer.Capture(SettingsSliderHost);

                // A press within 13 px of the knob centre grabs the knob; with the centre at 100,
                // a press at 110 grabs and a press at 120 jumps.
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
                    // Duration grows with distance: 240 ms plus 0.35 ms per pixel, clamped to
                    // 250..520. For example, 100 px gives 275 ms, 40 px gives 254, 10 px gives
                    // 243.5 which clamps to 250, and 1000 px gives 590 which clamps to 520.
                    double durataMs = Math.Clamp(240 + distanza * 0.35, 250, 520);
                    AvviaScrollImpostazioniMorbido(destinazione, durataMs);
                }

                // Handled in both branches, so the press does not reach controls underneath.
                e.Handled = true;
            };
            SettingsSliderHost.PointerMoved += (_, e) =>
            {
                Avalonia.Point posizione = e.GetPosition(SettingsSliderHost);

                // A press off the knob becomes a drag once the pointer moves more than 5 px
                // vertically with the left button still down. The jump animation is stopped so the
                // drag continues from the current offset.
                if (_settingsSliderPendingDrag &&
                    e.GetCurrentPoint(SettingsSliderHost).Properties.IsLeftButtonPressed &&
                    Math.Abs(posizione.Y - _settingsSliderPressY) > 5)
                {
                    FermaAnimazioneImpostazioni();
                    _settingsSliderPendingDrag = false;
                    _draggingSettingsSlider = true;
                }

                if (_draggingSettingsSlider)
                {
                    // While dragging, the knob is scaled to 1.24 and its lean offset is zeroed, so
                    // it follows the pointer exactly.
                    ImpostaScrollImpostazioniDaPosizione(posizione.Y);
                    _settingsKnobMagnetTx.X = 0;
                    _settingsKnobMagnetTx.Y = 0;
                    _settingsKnobScaleTx.ScaleX = 1.24;
                    _settingsKnobScaleTx.ScaleY = 1.24;
                    e.Handled = true;
                    return;
                }

                // Hover lean: the X offset is 0.14 of the horizontal distance from the track
                // centre, capped at ±1.6. The Y offset is 0.09 of the distance from the knob
                // centre, capped at ±3.4. For example, 10 px to the right gives 1.4, and 50 px
                // below gives 4.5, which caps to 3.4.
                double massimo = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
                if (massimo > 1)
                {
                    double centroKnob = OttieniCentroIndicatoreImpostazioni();
                    double distanzaX = posizione.X - SettingsSliderHost.Bounds.Width * 0.5;
                    double distanzaY = posizione.Y - centroKnob;
                    bool sopraKnob = Math.Abs(distanzaY) < 28;

                    _settingsKnobMagnetTx.X = Math.Clamp(distanzaX * 0.14, -1.6, 1.6);
                    _settingsKnobMagnetTx.Y = Math.Clamp(distanzaY * 0.09, -3.4, 3.4);
                    // Within 28 px of the knob it scales to 1.22; elsewhere on the track it scales
                    // to 1.10.
                    double scala = sopraKnob ? 1.22 : 1.10;
                    _settingsKnobScaleTx.ScaleX = scala;
                    _settingsKnobScaleTx.ScaleY = scala;
                }
            };
            SettingsSliderHost.PointerExited += (_, _) =>
            {
                // Leaving the track during a drag keeps the enlarged knob; the release handler
                // resets it later.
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
                // Ends both the drag and the pending-jump states and releases capture. The hover
                // look is reset only if the pointer has left the track; otherwise the next move
                // re-applies it.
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
            // Without an owner there is no state to read, so nothing is refreshed.
            if (_owner == null) return;
            // Refreshes control states, then rebuilds the accent swatches and the preset chips
            // from scratch.
            AggiornaControlli();
            RicostruisciSwatchAccentoModale();
            RicostruisciListaPresetModale();
        }

        // ── Selettore colore accento ──
        /// <summary>
        /// Flyout under the accent button listing the palette, plus the system accent on Windows. A
        /// pick goes through ApplicaColoreAccento, which saves it and refreshes this window.
        /// </summary>
        private void MostraFlyoutSelettoreColoreAccento()
        {
            // A new flyout is built on every click, so it reflects the current accent and palette.
            var flyout = new Flyout
            {
                Placement = PlacementMode.BottomEdgeAlignedLeft,
                ShowMode = FlyoutShowMode.Standard,
            };
            flyout.FlyoutPresenterClasses.Add("fluent-preset-flyout");

            // A null AccentColor falls back to a fixed hex value, which only decides which row
            // gets the check mark.
            string attuale = _owner.Settings.AccentColor?.Trim() ?? "#0067C0";
            var voci = MainWindow.PaletteAccenti.Select(p => (p.Spec, p.Nome)).ToList();
            // On Windows, a system-accent entry is inserted first, keyed by a literal spec that is
            // used both for matching and for resolving the swatch.
            if (OperatingSystem.IsWindows())
                voci.Insert(0, ("Windows", "Windows (colore di sistema)"));

            var panel = new StackPanel { Spacing = 2 };
            foreach (var (spec, nome) in voci)
            {
                var riga = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                // Each row is a round swatch resolved through MainWindow.RisolviColoreAccento,
                // followed by the name.
                riga.Children.Add(new Border
                {
                    Width = 16,
                    Height = 16,
                    CornerRadius = new CornerRadius(8),
                    Background = new SolidColorBrush(MainWindow.RisolviColoreAccento(spec)),
                    VerticalAlignment = VerticalAlignment.Center,
                });
                riga.Children.Add(new TextBlock
                {
                    Text = spec.Equals(attuale, StringComparison.OrdinalIgnoreCase) ? nome + "  ✓" : nome,
                    FontSize = 12,
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                });

                var voce = new Button { Content = riga };
                voce.Classes.Add("fluent-menu-item");
                voce.Click += (_, _) =>
                {
                    // Hides the flyout before the pick is applied.
                    flyout.Hide();
                    _owner.ApplicaColoreAccento(spec);
                };
                panel.Children.Add(voce);
            }

            flyout.Content = panel;
            flyout.ShowAt(BtnAccentColorPicker);
        }
    }
}

namespace WelnoZa.UI.Views
{
public partial class SettingsWindow : AcrylicModalWindow
{
  // ─────────────────────────────────────────────────────────────────────
  // RICOSTRUISCI: rebuilda la lista dei chip preset
  // ─────────────────────────────────────────────────────────────────────
  private void RicostruisciListaPresetModale()
  {
    // Any drag in progress is cancelled first, because the chips and index lists it refers to are
    // about to be replaced.
    AnnullaDragPreset();

    AllPresetsPanel.Children.Clear();
    _presetChips.Clear();

    // After this loop, _currentOrderedPresets, _presetChips and the panel children line up by
    // index: chip i shows preset i.
    _currentOrderedPresets = _owner.OttieniPresetOrdinati();
    bool dark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
    // Theme colours are read once per rebuild and baked into the brushes, so chip colours change
    // only on the next rebuild.
    Color chipBgCol = dark ? Color.FromArgb(240, 53, 60, 78) : Color.FromArgb(245, 255, 255, 255);
    Color chipHoverCol = dark ? Color.FromArgb(248, 66, 75, 98) : Color.FromArgb(255, 255, 255, 255);
    Color chipBorderCol = dark ? Color.FromArgb(88, 255, 255, 255) : Color.FromArgb(32, 0, 0, 0);
    var accCol = _owner.OttieniColoreAccentoTema();

    for (int i = 0; i < _currentOrderedPresets.Count; i++)
    {
      // The loop index and the preset are copied for the closures below; a C# for-loop variable is
      // shared by every iteration, so capturing i directly would hand every handler the final
      // value.
      int chipIdx = i;
      var captured = _currentOrderedPresets[chipIdx];

      // Shift transform del chip, animato durante il riordino.
      var shiftTx = new TranslateTransform(0, 0);
      // 185 ms ease-out transitions on X and Y make every assignment to ShiftTx animate, both when
      // chips shift during a reorder and when they return to zero.
      shiftTx.Transitions = new Avalonia.Animation.Transitions
      {
        new Avalonia.Animation.DoubleTransition
        {
          Property = TranslateTransform.XProperty,
          Duration = TimeSpan.FromMilliseconds(185),
          Easing = new CubicEaseOut(),
        },
        new Avalonia.Animation.DoubleTransition
        {
          Property = TranslateTransform.YProperty,
          Duration = TimeSpan.FromMilliseconds(185),
          Easing = new CubicEaseOut(),
        },
      };

      // Grip and name are not hit-testable, so presses anywhere on them land on the chip border
      // itself.
      var gripTb = new TextBlock
      {
        Text = "⋮⋮",
        FontSize = 11,
        FontWeight = FontWeight.Bold,
        Foreground = new SolidColorBrush(
          dark
            ? Color.FromArgb(135, 198, 208, 224)
            : Color.FromArgb(120, 74, 86, 106)),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(0, 0, 2, 0),
        IsHitTestVisible = false,
      };

      // Built-in presets get a star prefix; the floating drag copy uses the same rule.
      var nameTb = new TextBlock
      {
        Text = captured.IsBuiltIn ? "★ " + captured.Nome : captured.Nome,
        FontSize = 11.5,
        FontWeight = FontWeight.SemiBold,
        Foreground = _owner.OttieniBrushTestoPrimario(),
        VerticalAlignment = VerticalAlignment.Center,
        IsHitTestVisible = false,
      };

      var pill = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 4,
        VerticalAlignment = VerticalAlignment.Center,
      };
      pill.Children.Add(gripTb);
      pill.Children.Add(nameTb);

      // X per cancellare (solo custom)
      if (!captured.IsBuiltIn)
      {
        // Custom presets only: a thin separator followed by a delete button.
        var sepBorder = new Border
        {
          Width = 1,
          Height = 14,
          Margin = new Thickness(6, 0, 2, 0),
          VerticalAlignment = VerticalAlignment.Center,
          Background = new SolidColorBrush(
            dark
              ? Color.FromArgb(46, 255, 255, 255)
              : Color.FromArgb(26, 0, 0, 0)),
          IsHitTestVisible = false,
        };
        pill.Children.Add(sepBorder);

        var delBtn = new Button
        {
          Content = new TextBlock { Text = "✕", FontSize = 10.5, FontWeight = FontWeight.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
          Margin = new Thickness(4, 0, 0, 0),
          VerticalAlignment = VerticalAlignment.Center,
        };
        delBtn.Classes.Add("preset-chip-del");
        ToolTip.SetTip(delBtn, $"Elimina preset \"{captured.Nome}\"");
        // Stop del drag: il chip non deve diventare draggabile quando si
        // preme il pulsante di cancellazione.
        delBtn.PointerPressed += (_, pe) => pe.Handled = true;

        // Removes every custom preset with the same name, ignoring case, and every matching key in
        // PresetOrder, then saves and rebuilds, which also cancels any drag. The key is computed
        // from the captured preset before anything is removed.
        delBtn.Click += (_, ce) =>
        {
          ce.Handled = true;
          string key = MainWindow.ChiavePreset(captured);
          _owner.Settings.CustomPresets.RemoveAll(p => p.Nome.Equals(captured.Nome, StringComparison.OrdinalIgnoreCase));
          _ = _owner.Settings.PresetOrder.RemoveAll(k => k.Equals(key, StringComparison.OrdinalIgnoreCase));
          _owner.SalvaImpostazioniSuDisco();
          RicostruisciListaPresetModale();
        };

        pill.Children.Add(delBtn);
      }

      // Right padding is narrower for custom presets, where the delete button's own margin fills
      // the gap.
      var chip = new Border
      {
        Height = 32,
        CornerRadius = new CornerRadius(7),
        Padding = captured.IsBuiltIn ? new Thickness(9, 0, 11, 0) : new Thickness(9, 0, 5, 0),
        Margin = new Thickness(0, 0, 8, 8),
        Cursor = new Cursor(StandardCursorType.Hand),
        Background = new SolidColorBrush(chipBgCol),
        BorderBrush = new SolidColorBrush(chipBorderCol),
        BorderThickness = new Thickness(1),
        BoxShadow = new BoxShadows(
          new BoxShadow
          {
            OffsetY = 3,
            Blur = 10,
            Color = Color.FromArgb(38, 15, 23, 42),
          },
          new[] { new BoxShadow { OffsetY = 1, Blur = 3, Color = Color.FromArgb(26, 15, 23, 42) } }),
        RenderTransform = shiftTx,
        Child = pill,
      };

      // Tooltip sintetico con i dettagli del preset.
      string pagesStr = captured.ModalitaOpuscolo
          ? "Opuscolo"
          : $"{captured.PaginePerFoglio} pag./foglio";
      // Tooltip summarises paper format, pages and sides; booklet mode replaces the
      // pages-per-sheet count.
      string fronteRetroStr = captured.FronteRetro ? "F/R" : "Solo Fronte";
      ToolTip.SetTip(chip,
          $"Click: applica \"{captured.Nome}\" ({captured.FormatoCarta} • {pagesStr} • {fronteRetroStr}) • Trascina per riordinare");

      // Hover (solo non-drag).
      chip.PointerEntered += (_, _) =>
      {
        // Hover changes are skipped while a drag or landing is running.
        if (_presetDragIdx >= 0 || _presetDragLanding) return;
        chip.Background = new SolidColorBrush(chipHoverCol);
        // Hover border uses the theme accent at alpha 165.
        chip.BorderBrush = new SolidColorBrush(Color.FromArgb(165, accCol.R, accCol.G, accCol.B));
      };
      chip.PointerExited += (_, _) =>
      {
        if (_presetDragIdx >= 0 || _presetDragLanding) return;
        chip.Background = new SolidColorBrush(chipBgCol);
        chip.BorderBrush = new SolidColorBrush(chipBorderCol);
      };

      chip.PointerPressed += (_, e) =>
      {
        // Ignores presses already handled (such as the delete button's), presses during a landing,
        // and any button other than the left.
        if (e.Handled) return;
        if (_presetDragLanding) return;
        if (!e.GetCurrentPoint(chip).Properties.IsLeftButtonPressed) return;
        // Only records a candidate; the drag itself starts in OnSettingsRootPointerMoved once the
        // pointer has travelled 6 px. The press position is in root-grid coordinates, and the grab
        // offset is inside the chip.
        _presetDragCandidateIdx = chipIdx;
        _presetPressPos = e.GetPosition(SettingsRootGrid);
        _presetGrabOffset = e.GetPosition(chip);
        _presetDragPointer = e.Pointer;
        // Capturing on the root grid sends later moves and the release to the root handlers, even
        // outside the chip.
        e.Pointer.Capture(SettingsRootGrid);
        e.Handled = true;
      };

      // Keeps index, preset, chip and shift transform together so the drag code can reach them by
      // position.
      _presetChips.Add(new PresetChipVisual
      {
        Index = chipIdx,
        Preset = captured,
        RootChip = chip,
        ShiftTx = shiftTx,
      });
      AllPresetsPanel.Children.Add(chip);
    }
  }

  /// <summary>
  /// Zeroing the shifts lets the 185 ms transitions slide every chip back to its layout slot.
  /// </summary>
  private void ResetSpostamentiPreset()
  {
    foreach (var item in _presetChips)
    {
      item.ShiftTx.X = 0;
      item.ShiftTx.Y = 0;
    }
  }

  /// <summary>
  /// Returns all drag state to idle: it releases capture, sets every index to -1, drops the overlay
  /// visuals and geometry lists, and restores the cursor. It also runs when nothing is being
  /// dragged, e.g. at the start of each rebuild.
  /// </summary>
  private void AnnullaDragPreset()
  {
    _presetDragPointer?.Capture(null);
    _presetDragPointer = null;
    _presetDragCandidateIdx = -1;
    _presetDragIdx = -1;
    _presetDragTargetIdx = -1;
    _presetDragLanding = false;
    _presetFloatingChip = null;
    _presetPlaceholder = null;
    _presetFloatingScale = null;
    _presetFloatingTilt = null;
    _presetRestOrigins.Clear();
    _presetRestSizes.Clear();
    _presetVelSamples.Clear();
    ResetSpostamentiPreset();
    // Rimuove placeholder e chip flottante dall'overlay.
    SettingsDragOverlayCanvas.Children.Clear();
    SettingsDragOverlayCanvas.IsVisible = false;
    // Restores the window cursor, which IniziaDragPreset sets to DragMove.
    Cursor = Cursor.Default;
  }

  // Solleva il chip di idx in un overlay flottante, nascondendo l'originale
  // (Opacity=0).
  private void IniziaDragPreset(int idx, Point pointerPos)
  {
    // Indices outside _presetChips are ignored.
    if (idx < 0 || idx >= _presetChips.Count) return;

    // Shifts are cleared before measuring. Each chip's origin relative to AllPresetsPanel and its
    // size are then recorded in the same order as _presetChips.
    ResetSpostamentiPreset();
    _presetRestOrigins.Clear();
    _presetRestSizes.Clear();

    for (int i = 0; i < _presetChips.Count; i++)
    {
      var r = _presetChips[i].RootChip;
      var rootPos = r.TranslatePoint(new Point(0, 0), AllPresetsPanel) ?? new Point(0, 0);
      // Sizes have a floor of 60 by 30; a chip reporting 0 width is treated as 60 wide.
      double w = Math.Max(60, r.Bounds.Width);
      double h = Math.Max(30, r.Bounds.Height);
      _presetRestOrigins.Add(rootPos);
      _presetRestSizes.Add(new Size(w, h));
    }

    _presetDragIdx = idx;
    _presetDragTargetIdx = idx;
    _presetVelSamples.Clear();
    // Velocity sampling restarts: the first sample is the start point at time 0 on the restarted
    // stopwatch.
    _presetDragSw.Restart();
    _presetVelSamples.Add((pointerPos, 0));

    var srcChip = _presetChips[idx];
    // Opacity 0 hides the source while it keeps its slot in the layout, so the other chips do not
    // reflow.
    srcChip.RootChip.Opacity = 0;

    // The start position is in root-grid coordinates: the panel origin plus the chip's rest
    // origin, e.g. a panel at (20, 100) and a chip at (150, 40) give (170, 140). If the panel
    // cannot be translated, the pointer minus the grab offset is used instead.
    var relOrigin = AllPresetsPanel.TranslatePoint(new Point(0, 0), SettingsRootGrid);
    Point startPos = relOrigin is Point origin
      ? new Point(origin.X + _presetRestOrigins[idx].X, origin.Y + _presetRestOrigins[idx].Y)
      : new Point(pointerPos.X - _presetGrabOffset.X, pointerPos.Y - _presetGrabOffset.Y);

    SettingsDragOverlayCanvas.Children.Clear();
    SettingsDragOverlayCanvas.IsVisible = true;

    // Placeholder nella posizione di partenza del chip.
    var accentRaw = _owner.OttieniColoreAccentoBase();
    // The placeholder marks the source slot with a tinted, accent-bordered box the size of the
    // chip; it ignores hit testing, so it never takes the pointer.
    _presetPlaceholder = new Border
    {
      Width = _presetRestSizes[idx].Width,
      Height = _presetRestSizes[idx].Height,
      CornerRadius = new CornerRadius(7),
      Background = new SolidColorBrush(Color.FromArgb(32, accentRaw.R, accentRaw.G, accentRaw.B)),
      BorderBrush = new SolidColorBrush(Color.FromArgb(165, accentRaw.R, accentRaw.G, accentRaw.B)),
      BorderThickness = new Thickness(1.5),
      IsHitTestVisible = false,
      Transitions = new Avalonia.Animation.Transitions
      {
        new Avalonia.Animation.DoubleTransition
        {
          Property = Border.OpacityProperty,
          Duration = TimeSpan.FromMilliseconds(140),
        },
      },
    };
    Canvas.SetLeft(_presetPlaceholder, startPos.X);
    Canvas.SetTop(_presetPlaceholder, startPos.Y);
    SettingsDragOverlayCanvas.Children.Add(_presetPlaceholder);

    // Scale starts at 1.0 with 140 ms transitions, so setting 1.06 after the chip is added
    // animates the lift.
    _presetFloatingScale = new ScaleTransform(1.0, 1.0)
    {
      Transitions = new Avalonia.Animation.Transitions
      {
        new Avalonia.Animation.DoubleTransition
        {
          Property = ScaleTransform.ScaleXProperty,
          Duration = TimeSpan.FromMilliseconds(140),
          Easing = new CubicEaseOut(),
        },
        new Avalonia.Animation.DoubleTransition
        {
          Property = ScaleTransform.ScaleYProperty,
          Duration = TimeSpan.FromMilliseconds(140),
          Easing = new CubicEaseOut(),
        },
      },
    };
    // Tilt starts at 0; both scale and tilt pivot on the chip centre through
    // RenderTransformOrigin.
    _presetFloatingTilt = new RotateTransform(0);
    var t = new TransformGroup();
    t.Children.Add(_presetFloatingScale);
    t.Children.Add(_presetFloatingTilt);

    bool dark = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
    // The floating copy has the source's size and shows only grip and name, with no delete button.
    _presetFloatingChip = new Border
    {
      Width = _presetRestSizes[idx].Width,
      Height = _presetRestSizes[idx].Height,
      CornerRadius = new CornerRadius(7),
      Padding = new Thickness(10, 0),
      Background = new SolidColorBrush(dark ? Color.FromArgb(248, 56, 65, 86) : Colors.White),
      BorderBrush = new SolidColorBrush(accentRaw),
      BorderThickness = new Thickness(1.6),
      BoxShadow = new BoxShadows(
        new BoxShadow
        {
          OffsetY = 8,
          Blur = 22,
          Spread = 1,
          Color = Color.FromArgb(128, accentRaw.R, accentRaw.G, accentRaw.B),
        },
        new[] { new BoxShadow
        {
          OffsetY = 3,
          Blur = 8,
          Color = Color.FromArgb(55, 0, 0, 0),
        } }),
      RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
      RenderTransform = t,
      Child = new StackPanel
      {
        Orientation = Orientation.Horizontal,
        Spacing = 5,
        VerticalAlignment = VerticalAlignment.Center,
        Children =
        {
          new TextBlock
          {
            Text = "⋮⋮",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Foreground = new SolidColorBrush(
              dark
                ? Color.FromArgb(180, 220, 230, 248)
                : Color.FromArgb(150, 50, 62, 82)),
            VerticalAlignment = VerticalAlignment.Center,
          },
          new TextBlock
          {
            Text = srcChip.Preset.IsBuiltIn ? "★ " + srcChip.Preset.Nome : srcChip.Preset.Nome,
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            Foreground = _owner.OttieniBrushTestoPrimario(),
            VerticalAlignment = VerticalAlignment.Center,
          },
        },
      },
    };
    Canvas.SetLeft(_presetFloatingChip, startPos.X);
    Canvas.SetTop(_presetFloatingChip, startPos.Y);
    SettingsDragOverlayCanvas.Children.Add(_presetFloatingChip);

    _presetFloatingScale.ScaleX = 1.06;
    _presetFloatingScale.ScaleY = 1.06;
    Cursor = new Cursor(StandardCursorType.DragMove);
    // Positions the floating chip for the current pointer straight away instead of waiting for the
    // next move.
    AggiornaPosizioneDragPreset(pointerPos);
  }

  /// <summary>
  /// Root-grid move handler for preset dragging; it acts only while a candidate or a drag exists
  /// and no landing is running.
  /// </summary>
  private void OnSettingsRootPointerMoved(object? sender, PointerEventArgs e)
  {
    if (_presetDragLanding) return;
    if (_presetDragCandidateIdx < 0 && _presetDragIdx < 0) return;

    var pos = e.GetPosition(SettingsRootGrid);
    // If the left button is no longer down, the release was missed: an active drag is finished as
    // a drop, and a mere candidate is discarded.
    if (!e.GetCurrentPoint(SettingsRootGrid).Properties.IsLeftButtonPressed)
    {
      if (_presetDragIdx >= 0)
        _ = TerminaDragPresetAsync(annulla: false);
      else
        AnnullaDragPreset();
      return;
    }

    // Soglia di trascinamento: evita di scambiare un semplice click per un
    // riordino.
    if (_presetDragIdx < 0 && _presetDragCandidateIdx >= 0)
    {
      // Euclidean distance from the press point. A drag starts at 6 px or more, and only with at
      // least two chips; a move of (3, 4) is 5 px and stays a click, while (6, 0) starts the drag.
      // Below the threshold the method returns without marking the event handled.
      double dist = Math.Sqrt(Math.Pow(pos.X - _presetPressPos.X, 2) + Math.Pow(pos.Y - _presetPressPos.Y, 2));
      if (dist >= 6 && _presetChips.Count >= 2)
      {
        IniziaDragPreset(_presetDragCandidateIdx, pos);
        e.Handled = true;
      }
      return;
    }

    // Once dragging, every move repositions the floating chip and is marked handled.
    if (_presetDragIdx >= 0)
    {
      AggiornaPosizioneDragPreset(pos);
      e.Handled = true;
    }
  }
}
}
