using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Avalonia.Layout;
using Avalonia.Platform.Storage;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    private void AggiornaBadgeIntervalloFogli()
    {
        BtnFogliTutti.Classes.Set("toggle-active", _sheetRangeMode == "all");
        BtnFogliCorrente.Classes.Set("toggle-active", _sheetRangeMode == "current");
        BtnFogliIntervallo.Classes.Set("toggle-active", _sheetRangeMode == "custom");
        TxtIntervalloFogli.IsVisible = _sheetRangeMode == "custom";

        var isDarkTheme = ActualThemeVariant == ThemeVariant.Dark;

        // With no sheets known the badge shows "Tutti" whatever the mode, since there is no total
        // to clamp or count against.
        if (_totaleFogliFisiciCorrenti <= 0 || _sheetRangeMode == "all")
        {
            TxtBadgeFogliSelezionati.Text = _totaleFogliFisiciCorrenti > 0
                ? $"Tutti ({_totaleFogliFisiciCorrenti})"
                : "Tutti";
            BadgeFogliSelezionati.BorderBrush = new SolidColorBrush(
                Color.FromArgb(120, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B));
            TxtBadgeFogliSelezionati.Foreground = OttieniBrushTestoPrimario();
            return;
        }

        if (_sheetRangeMode == "current")
        {
            // Clamped so the badge never shows a sheet beyond the total, e.g. 5 with 4 sheets
            // shows "Foglio 4/4".
            var current   = Math.Clamp(OttieniNumeroFoglioFisicoCorrente(), 1, _totaleFogliFisiciCorrenti);
            TxtBadgeFogliSelezionati.Text       = $"Foglio {current}/{_totaleFogliFisiciCorrenti}";
            BadgeFogliSelezionati.BorderBrush   = new SolidColorBrush(
                Color.FromArgb(145, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B));
            TxtBadgeFogliSelezionati.Foreground = OttieniBrushTestoPrimario();
            return;
        }

        var testo  = (TxtIntervalloFogli.Text ?? string.Empty).Trim();
        var valido = ContaFogliValidiInIntervallo(testo, _totaleFogliFisiciCorrenti);

        if (valido > 0)
        {
            TxtBadgeFogliSelezionati.Text       = valido == 1 ? "1 foglio" : $"{valido} fogli";
            BadgeFogliSelezionati.BorderBrush   = new SolidColorBrush(
                Color.FromArgb(145, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B));
            TxtBadgeFogliSelezionati.Foreground = OttieniBrushTestoPrimario();
        }
        else
        {
            // An empty field asks for input; any text giving zero valid sheets is shown in red as
            // invalid.
            TxtBadgeFogliSelezionati.Text       = string.IsNullOrEmpty(testo) ? "Inserisci..." : "Non valido";
            BadgeFogliSelezionati.BorderBrush   = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            TxtBadgeFogliSelezionati.Foreground = new SolidColorBrush(isDarkTheme
                ? Color.FromRgb(255, 165, 174)   // rosso caldo su scuro
                : Color.FromRgb(185, 28, 28));
        }
    }

    private async Task EseguiStampaOEsportaAsync()
    {
        // Ignores the request while another load is running, the lock animation is playing, or the
        // queue is empty.
        if (_caricamentoAttivo || _animazioneLucchettoInCorso || _coda.Count == 0)
        {
            return;
        }

        ChiudiDrawerCopie();
        var exportPath = string.Empty;
        // Any printer whose name contains "PDF" is treated as export: it asks for a save path and
        // skips spooler cancel and live status.
        var isPdf = _stampanteSelezionata.Contains("PDF", StringComparison.OrdinalIgnoreCase);

        if (isPdf)
        {
            var pdfFile = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Salva PDF impaginato",
                SuggestedFileName = "WelnoZa_Impaginato.pdf",
                DefaultExtension = "pdf",
                FileTypeChoices =
                [
                    new FilePickerFileType("PDF")
                    {
                        Patterns = ["*.pdf"]
                    }
                ]
            });

            if (pdfFile is null)
            {
                return;
            }

            // A picked file with no local path (e.g. a non-local storage item) cancels the export
            // silently instead of passing an empty path to the core.
            exportPath = pdfFile.TryGetLocalPath() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(exportPath))
            {
                return;
            }
        }

        // Checked after the save dialog, so an invalid range is reported only once a PDF path has
        // been chosen.
        var sheetRange = CalcolaStringaIntervalloFogliPerStampa(out var isValid);
        if (!isValid)
        {
            MostraErroreConEvidenziazione(
                "Intervallo fogli non valido",
                $"Inserisci un intervallo compreso tra 1 e {_totaleFogliFisiciCorrenti} (es. 1-3, 5, 7-).",
                null,
                null);
            TxtIntervalloFogli.Focus();
            return;
        }

        // Settings are copied into locals before the background lambda runs, so later UI changes
        // cannot alter the job already sent.
        var stampante = _stampanteSelezionata;
        var ppf = _paginePerFoglio;
        var dpi = _qualitaDpi;

        // Rimuovi evidenziazione errore precedente se c'è
        if (_errorHighlightedItemId is not null)
        {
            _errorHighlightedItemId = null;
            _lastQueueCardStructureSignature = string.Empty;
            RicostruisciCardCoda();
        }
        ChiudiErrorToast();

        // Cleared in the finally below even when the job throws, so cancel handling tied to a
        // physical send never outlives it.
        _stampaFisicaInInvio = !isPdf;
        if (_stampaFisicaInInvio)
        {
            BtnAnnullaStampaAttiva.IsVisible = true;
            BtnStampaCancelSpacer.IsVisible = true;
        }

        EsitoOperazioneDto esito;
        try
        {
            esito = await EseguiConCaricamentoAsync(
                inSchermataDrop: false,
                titolo: isPdf ? "Esportazione PDF" : "Invio alla stampante",
                messaggioIniziale: isPdf ? "Esportazione PDF..." : "Invio alla stampante...",
                messaggioFinale: isPdf ? "PDF salvato" : "Stampa inviata",
                lavoroBackground: () => _core.PrintOrExport(stampante, ppf, dpi, exportPath, sheetRange));
        }
        finally
        {
            _stampaFisicaInInvio = false;
        }

        if (esito.Ok)
        {
            _queueModifiedSinceLastPrint = false;
            if (!isPdf)
            {
                _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
            }
        }
        else
        {
            // An empty error from the core still gets a generic message, so the toast and the name
            // search below always have text to work with.
            var messaggioErrore = string.IsNullOrWhiteSpace(esito.Errore)
                ? "Si è verificato un errore imprevisto durante la preparazione del lavoro."
                : esito.Errore;

            // A user cancel is recognised only by the word "annullata" in the error text, which
            // decides between the error toast with shake and the quieter cancelled state.
            var annullataDaUtente = messaggioErrore.Contains("annullata", StringComparison.OrdinalIgnoreCase);

            if (!annullataDaUtente)
            {
                var titoloErrore = isPdf ? "Errore esportazione PDF" : "Errore di stampa";
                MostraErroreConEvidenziazione(
                    titoloErrore,
                    messaggioErrore,
                    esito.FileErroreId,
                    esito.FileErroreNome);
            }

            await MostraStatoErroreBottoneStampaAsync(
                annullataDaUtente ? "STAMPA ANNULLATA" : (isPdf ? "ERRORE ESPORTAZIONE" : "ERRORE STAMPA"),
                annullataDaUtente ? "Lavoro interrotto dall'utente" : "Controlla il dettaglio nell'avviso in basso",
                !annullataDaUtente);
        }

        AggiornaStatoBottoneStampa();
    }

    private async Task AnnullaStampaInCorsoAsync()
    {
        // Tells the core to stop first; for real printers, jobs already in the Windows spooler are
        // then removed on a worker thread, since that call blocks.
        _core.CancelPrint();

        var printer = _stampanteSelezionata;
        var rimossi = 0;
        if (!string.IsNullOrWhiteSpace(printer) && !printer.Contains("PDF", StringComparison.OrdinalIgnoreCase))
        {
            rimossi = await Task.Run(() => WindowsPrinterStatusMonitor.CancelActiveJobs(printer));
        }

        // rimossi > 0 only when spooler jobs were removed; otherwise the notice just says cancel
        // was requested.
        MostraUndoToast(
            rimossi > 0
                ? "Lavoro rimosso dalla coda Windows (eventuali fogli già nella memoria della stampante verranno completati)"
                : "Annullamento stampa richiesto...",
            false);

        _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
        AggiornaStatoBottoneStampa();
    }

    private void ApplicaAcrylicSuErrorToast()
    {
        // The callback gets whether acrylic is active: with it the background stays partly
        // see-through (alpha 232/240), without it nearly opaque (250).
        ApplicaTransientAcrylicSuTopLevel(ErrorToastCard, this, (acrylicAttivo, isDark) =>
        {
            var bgColor = acrylicAttivo
                ? (isDark
                    ? Color.FromArgb(232, 46, 16, 23)
                    : Color.FromArgb(240, 255, 242, 244))
                : (isDark
                    ? Color.FromArgb(250, 46, 16, 23)
                    : Color.FromArgb(250, 255, 244, 246));

            var borderColor = isDark
                ? Color.FromArgb(170, 255, 112, 128)
                : Color.FromArgb(190, 214, 34, 56);

            ErrorToastCard.Background = new SolidColorBrush(CompensaColoreHdrStatic(bgColor));
            ErrorToastCard.BorderBrush = new SolidColorBrush(CompensaColoreHdrStatic(borderColor));
            TxtErrorToastTitle.Foreground = new SolidColorBrush(CompensaColoreHdrStatic(
                isDark ? Colors.White : Color.FromRgb(128, 14, 28)));
            TxtErrorToastMessage.Foreground = new SolidColorBrush(CompensaColoreHdrStatic(
                isDark
                    ? Color.FromRgb(242, 218, 224)
                    : Color.FromRgb(58, 22, 28)));
        });
    }

    private void ChiudiErrorToast()
    {
        _errorToastTimer?.Stop();
        ErrorToastPopup.IsOpen = false;
    }

    private void MostraErroreConEvidenziazione(
        string titolo,
        string messaggio,
        ulong? fileErroreId = null,
        string? fileErroreNome = null)
    {
        // Chiudi eventuale undo toast in corso
        ChiudiUndoToast();

        // Cerca per ID (fonte più affidabile)
        var erroredIdx = -1;
        // An id of 0 is treated as "no file", so lookup falls through to name matching.
        if (fileErroreId is ulong fid && fid > 0)
            erroredIdx = _coda.FindIndex(x => x.Id == fid);

        // Fallback: cerca per nome esatto
        if (erroredIdx < 0 && !string.IsNullOrWhiteSpace(fileErroreNome))
            erroredIdx = _coda.FindIndex(x =>
                x.Nome.Equals(fileErroreNome, StringComparison.OrdinalIgnoreCase));

        // Fallback: cerca nome nel messaggio d'errore
        if (erroredIdx < 0 && !string.IsNullOrWhiteSpace(messaggio))
            erroredIdx = _coda.FindIndex(x =>
                !string.IsNullOrWhiteSpace(x.Nome) &&
                messaggio.Contains(x.Nome, StringComparison.OrdinalIgnoreCase));

        var nomeRaw = erroredIdx >= 0 ? _coda[erroredIdx].Nome : fileErroreNome;
        TxtErrorToastTitle.Text = !string.IsNullOrWhiteSpace(nomeRaw) ? $"{titolo} — {nomeRaw}" : titolo;
        TxtErrorToastMessage.Text = messaggio;
        // When the popup is already open its opened handler does not run again, so the theme
        // brushes are reapplied by hand.
        if (!ErrorToastPopup.IsOpen)
        {
            ErrorToastPopup.IsOpen = true;
        }
        else
        {
            ApplicaAcrylicSuErrorToast();
        }

        // Timer di auto-chiusura: 9 secondi
        _errorToastTimer?.Stop();
        _errorToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
        _errorToastTimer.Tick += (_, _) => ChiudiErrorToast();
        _errorToastTimer.Start();

        if (erroredIdx >= 0 && erroredIdx < _coda.Count)
        {
            _errorHighlightedItemId = _coda[erroredIdx].Id;
            _lastQueueCardStructureSignature = string.Empty;
            RicostruisciCardCoda();

            var targetIdx = erroredIdx;
            // Scrolling waits until Loaded priority so the rebuilt cards exist and have been laid
            // out.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ScorriEEvidenziaCardInCoda(targetIdx),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Can be called from any thread; the UI work is posted to the dispatcher, and _windowClosing
    /// is checked again there because the window may start closing in between.
    /// </summary>
    private void GestisciEccezioneOperazioneAsync(string contesto, Exception ex)
    {
        if (_windowClosing)
        {
            return;
        }

        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            if (!_windowClosing)
            {
                MostraErroreConEvidenziazione(contesto, ex.Message, null, null);
            }
        });
    }

    private async Task<T> EseguiConCaricamentoAsync<T>(
        bool inSchermataDrop,
        string titolo,
        string messaggioIniziale,
        Func<T> lavoroBackground,
        string? messaggioFinale = null)
    {
        _caricamentoAttivo = true;
        ChiudiDrawerCopie();
        var progressVal = 0.08;
        using var progressCts = new CancellationTokenSource();
        if (inSchermataDrop)
        {
            WelcomeOverlay.IsVisible = true;
            AggiornaSfocaturaEBloccoSfondo();
            WelcomeIdlePanel.IsVisible = false;
            WelcomeProgressPanel.IsVisible = true;
            TxtWelcomeLoadTitle.Text = titolo;
            TxtWelcomeLoadStatus.Text = messaggioIniziale;
            ImpostaProgressoWelcome(progressVal);
        }
        else
        {
            IniziaProgressoSuBottoneStampa(messaggioIniziale, progressVal);
        }

        var ticksElapsed = 0;
        var tickTask = Task.Run(async () =>
        {
            while (!progressCts.Token.IsCancellationRequested)
            {
                await Task.Delay(TimeSpan.FromMilliseconds(200), progressCts.Token);
                ticksElapsed++;
                // Progress is simulated rather than measured: each 200 ms tick adds 0.52/30, so
                // after 15 ticks (3 s) the bar shows 0.08 + 0.26 = 0.34 and after 30 ticks (6 s)
                // it holds at 0.60 until the job ends.
                progressVal = ticksElapsed < 30
                    ? 0.08 + (ticksElapsed / 30.0) * 0.52   // 0.08 → 0.60 in 6s
                    : 0.60;
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (inSchermataDrop) ImpostaProgressoWelcome(progressVal);
                    else AggiornaProgressoSuBottoneStampa(progressVal);
                });
            }
        });

        var swStart = Stopwatch.StartNew();
        // _coreLock serialises every call into _core, so a print started while another core
        // operation runs waits here instead of overlapping it.
        await _coreLock.WaitAsync();
        T risultato;
        try
        {
            risultato = await Task.Run(lavoroBackground);
        }
        finally
        {
            _coreLock.Release();
        }

        // Stop the ticker only after the job returns, so the bar keeps creeping toward 0.60 for as
        // long as the work runs; the exception from the cancelled Delay is swallowed just below.
        await progressCts.CancelAsync();
        try { await tickTask; } catch { }

        var completionMsg = string.IsNullOrWhiteSpace(messaggioFinale) ? "Completato!" : messaggioFinale;
        // Only an EsitoOperazioneDto result can mark a failure; for any other T the success
        // animation always plays.
        var haErrore = risultato is EsitoOperazioneDto esitoStampa && !esitoStampa.Ok;
        if (inSchermataDrop)
        {
            TxtWelcomeLoadStatus.Text = completionMsg;
            ImpostaProgressoWelcome(1.0);
            await Task.Delay(260);
            WelcomeProgressPanel.IsVisible = false;
            WelcomeIdlePanel.IsVisible = true;
        }
        else
        {
            _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
            if (!haErrore)
            {
                AggiornaProgressoSuBottoneStampa(1.0, $"✓ {completionMsg}", completato: true);
                var elapsedMs = (int)swStart.ElapsedMilliseconds;
                // Keeps the success state on screen for at least 650 ms and at most 1100 ms; a job
                // that took 300 ms waits 800 ms, one that took 2 s waits the 650 ms floor.
                await Task.Delay(Math.Clamp(1100 - elapsedMs, 650, 1100));
            }
            RipristinaBottoneStampa();
        }

        // Set only on normal completion; if lavoroBackground throws, _caricamentoAttivo stays true
        // and EseguiStampaOEsportaAsync keeps returning early.
        _caricamentoAttivo = false;
        return risultato;
    }

    private void ImpostaProgressoWelcome(double ratio)
    {
        var clamped = Math.Clamp(ratio, 0, 1);
        // 380 is the full track width in pixels, so a ratio of 0.5 fills 190.
        WelcomeProgressFill.Width = 380 * clamped;
        TxtWelcomeLoadPercent.Text = $"{(int)Math.Round(clamped * 100)}%";
    }

    private LinearGradientBrush CreaGradientePrimarioSecondario(bool brillante = false)
    {
        var a = OttieniColoreAccentoBase();
        var b = OttieniColoreSecondarioBase();
        if (brillante)
        {
            a = LerpColor(a, Colors.White, 0.14);
            b = LerpColor(b, Colors.White, 0.14);
        }

        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0.15, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(a, 0),
                new GradientStop(b, 1)
            }
        };
    }

    private void AvviaShimmerBottoneStampa()
    {
        // At least 240 wide, so the sweep still crosses the button before its width has been
        // measured; it ends 40 px past the right edge.
        var width = Math.Max(240, BtnStampaEsporta.Bounds.Width);
        var shimmerAnimation = new Animation
        {
            Duration = TimeSpan.FromMilliseconds(620),
            Easing = new CubicEaseOut(),
            Children =
            {
                new KeyFrame
                {
                    Cue = new Cue(0),
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 0.0),
                        new Setter(TranslateTransform.XProperty, -110.0)
                    }
                },
                new KeyFrame
                {
                    Cue = new Cue(0.35),
                    Setters = { new Setter(Visual.OpacityProperty, 0.95) }
                },
                new KeyFrame
                {
                    Cue = new Cue(1),
                    Setters =
                    {
                        new Setter(Visual.OpacityProperty, 0.0),
                        new Setter(TranslateTransform.XProperty, width + 40)
                    }
                }
            }
        };

        _ = shimmerAnimation.RunAsync(BtnStampaShimmer);
    }

    private async Task MostraStatoErroreBottoneStampaAsync(string titolo, string sottotitolo, bool shake)
    {
        // Holds the red feedback for the shake plus 1.7 s, then hands the button back to the
        // normal state logic.
        _stampaFeedbackTemporaneo = true;
        BtnStampaBaseBg.Background = new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
            GradientStops =
            {
                new GradientStop(Color.FromRgb(186, 26, 48), 0),
                new GradientStop(Color.FromRgb(224, 42, 66), 1)
            }
        };

        TxtBtnStampaEsporta.Text = titolo;
        TxtBtnStampaSub.Text = sottotitolo;

        if (shake)
        {
            var animazioneScuotimento = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(280),
                Children =
                {
                    new KeyFrame
                    {
                        Cue = new Cue(0),
                        Setters = { new Setter(TranslateTransform.XProperty, 0.0) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(0.20),
                        Setters = { new Setter(TranslateTransform.XProperty, -7.0) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(0.42),
                        Setters = { new Setter(TranslateTransform.XProperty, 7.0) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(0.65),
                        Setters = { new Setter(TranslateTransform.XProperty, -4.5) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(0.84),
                        Setters = { new Setter(TranslateTransform.XProperty, 3.0) }
                    },
                    new KeyFrame
                    {
                        Cue = new Cue(1),
                        Setters = { new Setter(TranslateTransform.XProperty, 0.0) }
                    }
                }
            };

            await animazioneScuotimento.RunAsync(BtnStampaContainer);
        }

        await Task.Delay(1700);
        _stampaFeedbackTemporaneo = false;
        AggiornaStatoBottoneStampa();
    }
}
