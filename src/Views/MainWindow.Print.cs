/*
 * Keeps the main window's printer-related state in step with the user. It applies the accent color
 * and repaints whatever depends on it, polls the selected printer's live status on a dispatcher
 * timer and colors a status badge by severity, and resets everything to factory values. It also
 * builds, orders and applies print presets and shows quick flyouts for presets and for clearing
 * the queue. The polling path runs from the timer tick through AggiornaStatoStampanteLiveAsync,
 * which queries off the UI thread and hands the result to ApplicaBadgeStatoStampante, which then
 * retunes the timer interval. The scale, margin and preset setters share one sequence: update
 * fields, refresh an open settings window, reapply the layout asynchronously, then save settings
 * to disk.
 */
namespace WelnoZa.UI.Views;

using System.Text;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using WelnoZa.UI.Interop;

/// <summary>
/// Stato live della stampante, preset di stampa, conferma svuotamento coda e Reset di fabbrica.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Applies an accent color spec, falling back to "#0067C0" when the spec is blank, derives the
    /// harmonic secondary color from the resolved accent and pushes both into the theme resources.
    /// With salvaSuDisco false the caller owns the save, which lets the factory reset save only
    /// once at its end.
    /// </summary>
    internal void ApplicaColoreAccento(string spec, bool salvaSuDisco = true)
    {
        var cleaned = string.IsNullOrWhiteSpace(spec) ? "#0067C0" : spec.Trim();
        _settings.AccentColor = cleaned;
        _accentBaseColor = RisolviColoreAccento(cleaned);
        _secondaryBaseColor = CalcolaColoreSecondarioArmonico(_accentBaseColor);

        // Nessun popup/selettore aperto all'avvio o sul cambio accento globale: i preview
        // partono dal valore appena applicato finche' l'utente non interagisce.
        _activeAccentForPopups = _accentBaseColor;
        AggiornaAccentoSuSnapshotBase(_accentBaseColor, _secondaryBaseColor);
        SincronizzaRisorseTemaConCompensazioneHdr();
        AggiornaStatoTastoFronteRetro();
        AggiornaColoreTitoloFacciata();

        // Cards and carousel are only touched when the queue holds something. The stored structure
        // and gallery signatures are emptied right before each rebuild, so a rebuild caused only
        // by a color change is not matched against the last recorded structure.
        if (_coda.Count > 0)
        {
            _lastQueueCardStructureSignature = string.Empty;
            RicostruisciCardCoda();
            // With at least one page counted, the whole carousel is rebuilt. With zero pages, only
            // its active state is refreshed.
            if (_totaleFacciate > 0)
            {
                _lastGallerySignature = string.Empty;
                RicostruisciCarosello();
            }
            else
            {
                AggiornaStatoAttivoCarosello();
            }
        }

        _activeSettingsWindow?.AggiornaTutto();
        // A forced, unawaited status refresh lets the badge pick up the new accent right away,
        // because its Busy palette is read from the theme accent.
        _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);

        if (salvaSuDisco)
        {
            SalvaImpostazioniSuDisco();
        }
    }

    /// <summary>
    /// Starts or restarts the status poll at 2.5 seconds. Any earlier timer is stopped first so an
    /// old one does not keep ticking. A forced query at the end fills the badge without waiting for
    /// the first tick.
    /// </summary>
    private void AvviaMonitorStatoStampante()
    {
        _printerStatusTimer?.Stop();
        _printerStatusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
        _printerStatusTimer.Tick += (_, _) =>
        {
            // Ticks do nothing while the window is closing or minimized, so neither the HDR check
            // nor the printer query runs then.
            if (_windowClosing)
            {
                return;
            }

            if (WindowState == WindowState.Minimized)
            {
                return;
            }

            // The same tick also refreshes the HDR monitor state before the unforced printer
            // query.
            AggiornaStatoHdrMonitor();

            _ = AggiornaStatoStampanteLiveAsync(forzaSubito: false);
        };
        _printerStatusTimer.Start();
        _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
    }

    /// <summary>
    /// Reads the selected printer's live status and shows it on the badge. forzaSubito separates
    /// explicit refreshes from timer ticks only in the in-flight guard below.
    /// </summary>
    private async Task AggiornaStatoStampanteLiveAsync(bool forzaSubito)
    {
        if (_windowClosing)
        {
            return;
        }

        // The name is captured once, so a selection change during the await can be detected
        // afterwards.
        var printerName = _stampanteSelezionata;
        if (string.IsNullOrWhiteSpace(printerName))
        {
            BadgeStatoStampante.IsVisible = false;
            return;
        }

        // Because && binds tighter than ||, a printer counts as virtual when its cached
        // capabilities say IsVirtualPdf, or when its name contains PDF, XPS or OneNote in any
        // case, e.g. "Office PDF Writer". caps is only read for that flag.
        StampanteInfoDto? caps;

        // Stampanti virtuali PDF: non c'e un job su hardware, ma mostriamo che stiamo
        // esportando il PDF in corso.
        if (_printerCapabilities.TryGetValue(printerName, out caps) && caps.IsVirtualPdf ||
            printerName.Contains("PDF", StringComparison.OrdinalIgnoreCase) ||
            printerName.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
            printerName.Contains("OneNote", StringComparison.OrdinalIgnoreCase))
        {
            // Virtual printers get a fixed Busy badge built locally, and no system query is made
            // for them.
            ApplicaBadgeStatoStampante(new PrinterLiveStatusInfo(
                PrinterStatusSeverity.Busy,
                "PDF Virtuale",
                printerName + "\nStampante virtuale PDF: esportazione diretta su file (nessuna coda hardware).",
                0,
                0u,
                "",
                0u,
                0u,
                false));
            return;
        }

        // The live query is Windows-only. Elsewhere, non-virtual printers simply have no badge.
        if (!OperatingSystem.IsWindows())
        {
            BadgeStatoStampante.IsVisible = false;
            return;
        }

        // _printerStatusQueryInFlight is 1 while a query runs. A timer tick claims it only if it
        // was 0, via CompareExchange.
        if (!forzaSubito && Interlocked.CompareExchange(ref _printerStatusQueryInFlight, 1, 0) != 0)
        {
            return;
        }
        // A forced refresh sets the flag to 1 outright, but still returns when the old value was
        // already 1. In both paths at most one query runs at a time, and a refresh arriving during
        // a query is dropped rather than queued.
        if (forzaSubito && Interlocked.Exchange(ref _printerStatusQueryInFlight, 1) == 1)
        {
            return;
        }

        try
        {
            // QueryStatus runs on the thread pool to keep the UI thread free. The result is thrown
            // away if the window began closing or a different printer, compared
            // case-insensitively, was selected during the wait.
            var status = await Task.Run(() => WindowsPrinterStatusMonitor.QueryStatus(printerName));
            if (_windowClosing || !string.Equals(printerName, _stampanteSelezionata, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ApplicaBadgeStatoStampante(status);
        }
        finally
        {
            // Releasing the flag in finally keeps later polls possible even when the query throws.
            Interlocked.Exchange(ref _printerStatusQueryInFlight, 0);
        }
    }

    /// <summary>
    /// Shows label and tooltip, then colors dot, background, border and text by severity and theme.
    /// Error, Warning and Busy have their own palettes, and any other severity falls to the green
    /// ready palette. Dark theme uses higher alpha for background and border and lighter text.
    /// </summary>
    private void ApplicaBadgeStatoStampante(PrinterLiveStatusInfo info)
    {
        var isDark = ActualThemeVariant == ThemeVariant.Dark;
        BadgeStatoStampante.IsVisible = true;
        TxtStatoStampante.Text = info.ShortLabel;
        ToolTip.SetTip(BadgeStatoStampante, info.TooltipDetails);

        switch (info.Severity)
        {
            case PrinterStatusSeverity.Error:
                var errDot = Color.FromRgb(239, 68, 68);
                var errBg = isDark ? Color.FromArgb(62, 239, 68, 68) : Color.FromArgb(28, 220, 38, 38);
                var errBorder = isDark ? Color.FromArgb(145, 248, 113, 113) : Color.FromArgb(92, 220, 38, 38);
                var errText = isDark ? Color.FromRgb(254, 202, 202) : Color.FromRgb(153, 27, 27);
                DotStatoStampante.Fill = new SolidColorBrush(errDot);
                BadgeStatoStampante.Background = new SolidColorBrush(errBg);
                BadgeStatoStampante.BorderBrush = new SolidColorBrush(errBorder);
                TxtStatoStampante.Foreground = new SolidColorBrush(errText);
                break;
            case PrinterStatusSeverity.Warning:
                var warnDot = Color.FromRgb(245, 158, 11);
                var warnBg = isDark ? Color.FromArgb(62, 255, 184, 77) : Color.FromArgb(30, 217, 119, 6);
                var warnBorder = isDark ? Color.FromArgb(148, 255, 201, 102) : Color.FromArgb(95, 217, 119, 6);
                var warnText = isDark ? Color.FromRgb(255, 228, 158) : Color.FromRgb(146, 64, 14);
                DotStatoStampante.Fill = new SolidColorBrush(warnDot);
                BadgeStatoStampante.Background = new SolidColorBrush(warnBg);
                BadgeStatoStampante.BorderBrush = new SolidColorBrush(warnBorder);
                TxtStatoStampante.Foreground = new SolidColorBrush(warnText);
                break;
            case PrinterStatusSeverity.Busy:
                // Busy colors come from the theme accent. In dark theme the background is the
                // accent RGB at alpha 54 and the border at alpha 130, and the text is the accent
                // moved halfway toward white. In light theme the alphas are 28 and 85, and the
                // text uses the base accent.
                var accentBusy = OttieniColoreAccentoTema();
                var busyDot = accentBusy;
                var busyBg = Color.FromArgb(isDark ? (byte)54 : (byte)28, accentBusy.R, accentBusy.G, accentBusy.B);
                var busyBorder = Color.FromArgb(isDark ? (byte)130 : (byte)85, accentBusy.R, accentBusy.G, accentBusy.B);
                var busyText = isDark ? LerpColor(accentBusy, Colors.White, 0.5) : OttieniColoreAccentoBase();
                DotStatoStampante.Fill = new SolidColorBrush(busyDot);
                BadgeStatoStampante.Background = new SolidColorBrush(busyBg);
                BadgeStatoStampante.BorderBrush = new SolidColorBrush(busyBorder);
                TxtStatoStampante.Foreground = new SolidColorBrush(busyText);
                break;
            default:
                var readyDot = Color.FromRgb(34, 197, 94);
                var readyBg = isDark ? Color.FromArgb(46, 34, 197, 94) : Color.FromArgb(24, 22, 163, 74);
                var readyBorder = isDark ? Color.FromArgb(120, 74, 222, 128) : Color.FromArgb(78, 22, 163, 74);
                var readyText = isDark ? Color.FromRgb(187, 247, 208) : Color.FromRgb(21, 128, 61);
                DotStatoStampante.Fill = new SolidColorBrush(readyDot);
                BadgeStatoStampante.Background = new SolidColorBrush(readyBg);
                BadgeStatoStampante.BorderBrush = new SolidColorBrush(readyBorder);
                TxtStatoStampante.Foreground = new SolidColorBrush(readyText);
                break;
        }

        _lastPrinterStatusInfo = info;

        // The interval is only changed when a timer exists and the value differs. For example, it
        // drops from 2.5 s to 1 s as soon as IsHardwarePrinting turns true and goes back when it
        // turns false.
        if (_printerStatusTimer != null)
        {
            // Durante una stampa hardware il poll passa a 1s; torna all'intervallo normale appena finisce.
            var interval = info.IsHardwarePrinting
                ? TimeSpan.FromSeconds(1)
                : TimeSpan.FromSeconds(2.5);
            if (_printerStatusTimer.Interval != interval)
            {
                _printerStatusTimer.Interval = interval;
            }
        }

        // The print button and the preview flip bars are refreshed on every applied status.
        AggiornaStatoBottoneStampa();
        AggiornaBarreRibaltamentoAnteprima();
    }

    /// <summary>
    /// Factory reset. It deletes the settings file, replaces settings and every layout field with
    /// defaults, and clears undo/redo, trash state and the toast. It then restores theme, accent
    /// and window size, empties the queue, reapplies the layout, and saves exactly once at the end.
    /// </summary>
    internal async Task EseguiResetDiFabbricaAsync()
    {
        try
        {
            var settingsPath = OttieniPercorsoSettings();
            if (File.Exists(settingsPath))
            {
                File.Delete(settingsPath);
            }
        }
        catch
        {
            // Se il cancellamento fallisce, sovrascriviamo con le impostazioni di fabbrica
        }

        // The settings object is replaced first, so the theme, HDR and accent calls below write
        // into the new defaults. For instance, ApplicaColoreAccento stores AccentColor in the
        // fresh object.
        _settings = new WelnoZaSettings();
        _undoQueueStack.Clear();
        _redoQueueStack.Clear();
        ApplicaPuliziaRamCestino(resetStato: true);
        _undoToastTimer?.Stop();
        ChiudiUndoToast();
        _distribuzioneCollassata = false;
        _opzioniCollassate = false;
        _formatoCarta = "A4";
        _cassettoId = 0;
        _tipoCartaId = 0u;
        _qualitaDpi = 0;
        _paginePerFoglio = 2;
        _fronteRetro = true;
        _ribaltamentoVerticale = false;
        _stampaCrociniTaglio = false;
        _modalitaOpuscolo = false;
        _modalitaScala = "fit";
        _margineMm = 0f;
        // The slot order is regenerated from the values just reset: 2 pages per sheet, duplex on,
        // no vertical flip.
        _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
        PageSelectorSavedWidth = 780;
        PageSelectorSavedHeight = 560;
        ResetZoomPanAnteprima();
        // Both theme and accent are applied without saving. There is a single save after the
        // queue is cleared and resynced.
        ImpostaTemaApplicazione("Light", persisti: false);
        _settings.AutoHdrGammaFix = true;
        ApplicaColoreAccento("#0067C0", salvaSuDisco: false);
        AggiornaStatoHdrMonitor(forzaAggiornamentoUi: true);
        ApplicaStatoDistribuzioneCollassata();
        ApplicaStatoOpzioniCollassate();
        ApplicaVisibilitaControlliOpzioni();
        AggiornaBadgeImpaginazioneAvanzata();
        AggiornaStatoBottoneStampa();
        ConfiguraComboBox();
        // The window is set back to Normal before sizing, so 1300×900 applies to the restored
        // window and not to a maximized one.
        WindowState = WindowState.Normal;
        Width = 1300;
        Height = 900;

        // Unlike the clear-queue flyout, this empties the queue without registering an undo step.
        // The undo stacks were already cleared above.
        ChiudiDrawerCopie();
        _coda.Clear();
        _cardGiaAnimate.Clear();
        _prevCardLinkStates.Clear();
        await SincronizzaCodaAsync(animaAggiunta: false);
        await ApplicaConfigImpaginazioneAsync();
        SalvaImpostazioniSuDisco();
        AggiornaFinestraWelcome();
    }

    /// <summary>
    /// Opens the settings window modally, unless loading is active, the lock animation is running,
    /// or another modal is open. As an async void method, it routes any exception to
    /// GestisciEccezioneOperazione instead of letting it escape.
    /// </summary>
    private async void ApriModaleImpostazioni(bool focusPresets = false, int? initialTab = null)
    {
        try
        {
            if (_caricamentoAttivo)
            {
                return;
            }
            if (_animazioneLucchettoInCorso)
            {
                return;
            }
            if (_modalDialogOpen)
            {
                return;
            }

            ChiudiDrawerCopie();

            // The window reference and _modalDialogOpen are set before the dialog shows and reset
            // after it closes. AggiornaFinestraWelcome is called on both sides so it sees each
            // change.
            var dlg = new SettingsWindow(this, focusPresets, initialTab);
            _activeSettingsWindow = dlg;
            _modalDialogOpen = true;
            AggiornaFinestraWelcome();

            try
            {
                await dlg.ShowDialog(this);
            }
            finally
            {
                // The reference is cleared only if it still points to this dialog, so a settings
                // window registered later is not dropped.
                if (_activeSettingsWindow == dlg)
                {
                    _activeSettingsWindow = null;
                }

                _modalDialogOpen = false;
                AggiornaFinestraWelcome();
                AggiornaBottoniUndoRedoToolbar();
            }
        }
        catch (Exception ex)
        {
            GestisciEccezioneOperazione("Errore Impostazioni", ex);
        }
    }

    private void AggiornaBadgeImpaginazioneAvanzata()
    {
        // Each badge mirrors one advanced layout flag: booklet mode and cut marks.
        BadgeOpuscoloAttivo.IsVisible = _modalitaOpuscolo;
        BadgeCrociniAttivi.IsVisible = _stampaCrociniTaglio;
    }

    /// <summary>
    /// A value equal by ordinal comparison is a no-op. Values seen in this file are "fit", the
    /// default, and "actual", shown as "100%" in the preset flyout.
    /// </summary>
    internal async Task ImpostaScalaCellaAsync(string nuovaScala)
    {
        if (_modalitaScala == nuovaScala)
        {
            return;
        }

        _modalitaScala = nuovaScala;
        _activeSettingsWindow?.AggiornaControlli();
        await ApplicaConfigImpaginazioneAsync();
        SalvaImpostazioniSuDisco();
    }

    internal async Task ImpostaMargineCellaAsync(float nuovoMargineMm)
    {
        const float maxMm = 20f;
        // The margin is clamped to 0–20 mm and rounded to a whole millimetre: 7.6 → 8, 25 → 20, -3
        // → 0. The 0.05 tolerance then treats an unchanged rounded value as no change.
        var clamped = MathF.Round(Math.Clamp(nuovoMargineMm, 0f, maxMm));
        if (Math.Abs(clamped - _margineMm) < 0.05f)
        {
            return;
        }

        _margineMm = clamped;
        _activeSettingsWindow?.AggiornaControlli();
        await ApplicaConfigImpaginazioneAsync();
        SalvaImpostazioniSuDisco();
    }

    /// <summary>
    /// Saves the current layout as a custom preset. A blank or null name gets a generated one, e.g.
    /// "Opuscolo A4" in booklet mode, or "A4 4-in-1 F/R" and "A4 1-in-1 Fronte" otherwise.
    /// </summary>
    internal void SalvaNuovoPresetUtente(string nomeInput)
    {
        var nome = (nomeInput ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(nome))
        {
            nome = _modalitaOpuscolo
                ? $"Opuscolo {_formatoCarta}"
                : $"{_formatoCarta} {_paginePerFoglio}-in-1 {(_fronteRetro ? "F/R" : "Fronte")}";
        }

        // A custom preset with the same name in any case is removed first, so saving overwrites
        // it. OrdineSlot is copied so later edits to _ordineSlot do not alter the saved preset.
        _settings.CustomPresets.RemoveAll(p => p.Nome.Equals(nome, StringComparison.OrdinalIgnoreCase));
        _settings.CustomPresets.Add(new WelnoZaPreset
        {
            Nome = nome,
            Stampante = _stampanteSelezionata,
            FormatoCarta = _formatoCarta,
            CassettoId = _cassettoId,
            TipoCartaId = _tipoCartaId,
            QualitaDpi = _qualitaDpi,
            PaginePerFoglio = _paginePerFoglio,
            FronteRetro = _fronteRetro,
            RibaltamentoVerticale = _ribaltamentoVerticale,
            OrdineSlot = new List<int>(_ordineSlot),
            StampaCrociniTaglio = _stampaCrociniTaglio,
            ModalitaOpuscolo = _modalitaOpuscolo,
            ModalitaScala = _modalitaScala,
            MargineMm = _margineMm,
            IsBuiltIn = false,
        });
        // The key is appended to PresetOrder only when absent, so an overwritten preset keeps its
        // place and a new one goes to the end.
        var nuovaChiave = "custom:" + nome;
        if (!_settings.PresetOrder.Any(k => k.Equals(nuovaChiave, StringComparison.OrdinalIgnoreCase)))
        {
            _settings.PresetOrder.Add(nuovaChiave);
        }
        SalvaImpostazioniSuDisco();
    }

    /// <summary>
    /// The prefix keeps built-in and custom presets with the same name apart, e.g.
    /// "builtin:Opuscolo A4" versus "custom:Opuscolo A4".
    /// </summary>
    internal static string ChiavePreset(WelnoZaPreset p) => p.IsBuiltIn ? "builtin:" + p.Nome : "custom:" + p.Nome;

    /// <summary>
    /// Built-in presets: common layouts bound to no printer. QualitaDpi 0 keeps the current
    /// quality when one is applied.
    /// </summary>
    private static IEnumerable<WelnoZaPreset> OttieniPresetBuiltIn()
    {
        // Members left unset here keep their WelnoZaPreset defaults. The booklet entry has a fixed
        // four-slot order, matching 2 pages per sheet times 2 sides, which is the count
        // ApplicaPresetAsync checks for duplex.
        yield return new WelnoZaPreset
        {
            Nome = "A4 2-in-1 F/R",
            PaginePerFoglio = 2,
            FronteRetro = true,
            OrdineSlot = GeneraOrdineSlotPredefinito(2, true, false),
            IsBuiltIn = true,
        };
        yield return new WelnoZaPreset
        {
            Nome = "A4 4-in-1 F/R",
            PaginePerFoglio = 4,
            FronteRetro = true,
            OrdineSlot = GeneraOrdineSlotPredefinito(4, true, false),
            IsBuiltIn = true,
        };
        yield return new WelnoZaPreset
        {
            Nome = "Opuscolo A4",
            PaginePerFoglio = 2,
            FronteRetro = true,
            ModalitaOpuscolo = true,
            OrdineSlot = new() { 0, 1, 2, 3 },
            IsBuiltIn = true,
        };
        yield return new WelnoZaPreset
        {
            Nome = "A4 1 pag. Fronte",
            PaginePerFoglio = 1,
            FronteRetro = false,
            OrdineSlot = new() { 0 },
            IsBuiltIn = true,
        };
    }

    /// <summary>
    /// Built-ins come first, then custom presets. That order is returned as is when PresetOrder is
    /// null or empty. Otherwise, keys listed in PresetOrder come first in their listed order,
    /// skipping unknown or repeated keys, and every preset not listed is appended in its original
    /// position. Example: ["custom:X", "builtin:A4 4-in-1 F/R"] yields X, 4-in-1, then 2-in-1,
    /// Opuscolo A4 and 1 pag. Fronte.
    /// </summary>
    internal List<WelnoZaPreset> OttieniPresetOrdinati()
    {
        var combinati = new List<WelnoZaPreset>();
        combinati.AddRange(OttieniPresetBuiltIn());
        combinati.AddRange(_settings.CustomPresets);
        if (_settings.PresetOrder is not { Count: > 0 })
        {
            return combinati;
        }

        var perChiave = new Dictionary<string, WelnoZaPreset>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in combinati)
        {
            perChiave[ChiavePreset(p)] = p;
        }

        var ordinati = new List<WelnoZaPreset>(combinati.Count);
        var usati = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var chiave in _settings.PresetOrder)
        {
            if (perChiave.TryGetValue(chiave, out var p) && usati.Add(chiave))
            {
                ordinati.Add(p);
            }
        }

        foreach (var p in combinati)
        {
            var chiave = ChiavePreset(p);
            if (usati.Add(chiave))
            {
                ordinati.Add(p);
            }
        }
        return ordinati;
    }

    /// <summary>
    /// _sincronizzazioneComboInCorso stays raised while the printer combo and the layout fields
    /// change, and is lowered in finally even if a step throws. The printer switches only when the
    /// preset names one present in the combo list, case-insensitively, and the list's own spelling
    /// is stored.
    /// </summary>
    internal async Task ApplicaPresetAsync(WelnoZaPreset preset)
    {
        _sincronizzazioneComboInCorso = true;
        try
        {
            if (!string.IsNullOrWhiteSpace(preset.Stampante) && ComboStampante.ItemsSource is IEnumerable<string> stampanti)
            {
                var coincidente = stampanti.FirstOrDefault(nome => nome.Equals(preset.Stampante, StringComparison.OrdinalIgnoreCase));
                if (coincidente is not null)
                {
                    _stampanteSelezionata = coincidente;
                    ComboStampante.SelectedItem = coincidente;
                }
            }

            _formatoCarta = string.IsNullOrWhiteSpace(preset.FormatoCarta) ? "A4" : preset.FormatoCarta;
            _cassettoId = preset.CassettoId;
            _tipoCartaId = preset.TipoCartaId;
            // Missing values fall back: QualitaDpi 0 keeps the current quality, a pages-per-sheet
            // value outside PpfOpzioni becomes 2, a blank scale becomes "fit", and the margin is
            // clamped to 0–20 without rounding.
            if (preset.QualitaDpi > 0)
            {
                _qualitaDpi = preset.QualitaDpi;
            }
            _paginePerFoglio = PpfOpzioni.Contains(preset.PaginePerFoglio) ? preset.PaginePerFoglio : 2;
            _fronteRetro = preset.FronteRetro;
            _ribaltamentoVerticale = preset.RibaltamentoVerticale;
            _stampaCrociniTaglio = preset.StampaCrociniTaglio;
            _modalitaOpuscolo = preset.ModalitaOpuscolo;
            _modalitaScala = string.IsNullOrWhiteSpace(preset.ModalitaScala) ? "fit" : preset.ModalitaScala;
            _margineMm = Math.Clamp(preset.MargineMm, 0f, 20f);

            // Duplex doubles the slot count: 4 pages duplex needs 8 slots. The preset's order is
            // copied only when its length matches; otherwise a default order is generated.
            var numeroSlot = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
            _ordineSlot = preset.OrdineSlot is { Count: > 0 } && preset.OrdineSlot.Count == numeroSlot
                ? new List<int>(preset.OrdineSlot)
                : GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);

            // Printer capabilities are applied after all fields are set, and still inside the
            // guarded block.
            ApplicaCapacitaStampanteLocale();
        }
        finally
        {
            _sincronizzazioneComboInCorso = false;
        }

        // Ripopola i chip/toggle del fly-out riflettendo lo stato appena applicato.
        _activeSettingsWindow?.AggiornaControlli();
        AggiornaBadgeImpaginazioneAvanzata();

        await ApplicaConfigImpaginazioneAsync();
        SalvaImpostazioniSuDisco();
    }

    /// <summary>
    /// Builds and shows a transient confirmation flyout for emptying the queue, anchored to
    /// BtnSvuotaCoda. Nothing is shown when the queue is already empty. The message uses the
    /// singular form for one document.
    /// </summary>
    private void MostraConfermaSvuotaCoda()
    {
        if (_coda.Count == 0)
        {
            return;
        }

        var isDark = ActualThemeVariant == ThemeVariant.Dark;
        var count = _coda.Count;
        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ShowMode = FlyoutShowMode.Transient,
        };
        flyout.FlyoutPresenterClasses.Add("fluent-preset-flyout");

        var panel = new StackPanel
        {
            Spacing = 10,
            MinWidth = 230,
            Margin = new Thickness(4, 3, 4, 3),
            Children =
            {
                new TextBlock
                {
                    Text = "Svuotare la coda di stampa?",
                    FontSize = 12.5,
                    FontWeight = FontWeight.Bold,
                    Classes = { "text-primary" },
                },
                new TextBlock
                {
                    Text = count == 1
                        ? "1 documento verrà rimosso dalla coda (annullabile con Ctrl+Z)."
                        : $"{count} documenti verranno rimossi dalla coda (annullabile con Ctrl+Z).",
                    FontSize = 11.0,
                    TextWrapping = TextWrapping.Wrap,
                    MaxWidth = 236,
                    Foreground = new SolidColorBrush(isDark
                        ? Color.FromRgb(198, 206, 220)
                        : Color.FromRgb(64, 74, 90)),
                },
            },
        };

        var actionsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
        };

        var cancelBtn = new Button
        {
            Height = 30,
            MinHeight = 30,
            Padding = new Thickness(12, 0),
            Content = "Annulla",
            FontSize = 11.5,
            FontWeight = FontWeight.SemiBold,
        };
        cancelBtn.Classes.Add("fluent-glass");
        cancelBtn.Click += (_, _) => flyout.Hide();

        var confirmBtn = new Button
        {
            Height = 30,
            MinHeight = 30,
            Padding = new Thickness(14, 0),
            Content = "Svuota",
            FontSize = 11.5,
            FontWeight = FontWeight.Bold,
            Foreground = Brushes.White,
        };
        confirmBtn.Classes.Add("card-acrylic-danger");
        // State is checked again at click time, since loading, the lock animation or the queue may
        // have changed while the flyout was open. The undo entry is recorded before clearing so
        // Ctrl+Z can bring the documents back.
        confirmBtn.Click += async (_, _) =>
        {
            flyout.Hide();
            if (_caricamentoAttivo || _animazioneLucchettoInCorso || _coda.Count == 0)
            {
                return;
            }

            ChiudiDrawerCopie();
            var countBeforeClear = _coda.Count;
            RegistraUndoEliminazione(countBeforeClear == 1 ? "1 file rimosso" : $"Coda svuotata ({countBeforeClear} file)");
            _coda.Clear();
            _cardGiaAnimate.Clear();
            _prevCardLinkStates.Clear();
            await SincronizzaCodaAsync(animaAggiunta: false);
        };

        flyout.Content = panel;

        actionsPanel.Children.Add(cancelBtn);
        actionsPanel.Children.Add(confirmBtn);
        panel.Children.Add(actionsPanel);

        flyout.ShowAt(BtnSvuotaCoda);
    }

    /// <summary>
    /// Quick preset flyout: one button per preset in OttieniPresetOrdinati order, each with a name
    /// and a summary line. A click hides the flyout and applies that preset. The last button opens
    /// settings focused on presets.
    /// </summary>
    private void MostraFlyoutPresetRapidi(Button anchor)
    {
        if (_caricamentoAttivo)
        {
            return;
        }

        ChiudiDrawerCopie();

        var flyout = new Flyout
        {
            Placement = PlacementMode.BottomEdgeAlignedRight,
            ShowMode = FlyoutShowMode.Standard,
        };
        flyout.FlyoutPresenterClasses.Add("fluent-preset-flyout");

        var panel = new StackPanel { Spacing = 2 };
        var titolo = new TextBlock
        {
            Text = "Preset di stampa (1 click)",
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            Margin = new Thickness(10, 4, 10, 4),
        };
        titolo.Classes.Add("text-secondary");
        panel.Children.Add(titolo);

        foreach (var preset in OttieniPresetOrdinati())
        {
            var captured = preset;
            var riga = new StackPanel { Spacing = 1 };
            var nome = new TextBlock
            {
                Text = captured.Nome,
                FontSize = 12,
                FontWeight = FontWeight.SemiBold,
            };
            nome.Classes.Add("text-primary");

            // Builds the summary line, e.g. "A4 • 4 pag./foglio • F/R", or "A4 • Opuscolo • F/R •
            // Crocini • 100%" for a booklet preset with cut marks and "actual" scale.
            var info = new StringBuilder();
            info.Append(captured.FormatoCarta);
            info.Append(" • ");
            info.Append(captured.ModalitaOpuscolo ? "Opuscolo" : $"{captured.PaginePerFoglio} pag./foglio");
            info.Append(" • ");
            info.Append(captured.FronteRetro ? "F/R" : "Solo Fronte");
            if (captured.StampaCrociniTaglio)
            {
                info.Append(" • Crocini");
            }
            if (captured.ModalitaScala == "actual")
            {
                info.Append(" • 100%");
            }

            var meta = new TextBlock
            {
                Text = info.ToString(),
                FontSize = 10.5,
                FontWeight = FontWeight.Medium,
                Foreground = new SolidColorBrush(ActualThemeVariant == ThemeVariant.Dark
                    ? Color.FromRgb(198, 206, 220)
                    : Color.FromRgb(64, 74, 90)),
            };

            riga.Children.Add(nome);
            riga.Children.Add(meta);

            var itemBtn = new Button { Content = riga };
            itemBtn.Classes.Add("fluent-menu-item");
            itemBtn.Click += async (_, _) =>
            {
                flyout.Hide();
                await ApplicaPresetAsync(captured);
            };
            panel.Children.Add(itemBtn);
        }

        panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(6, 4),
            Background = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128)),
        });

        var gestisciBtn = new Button
        {
            Content = new TextBlock { Text = "⚙ Gestisci preset e impostazioni...", FontSize = 11.5, FontWeight = FontWeight.SemiBold },
        };
        gestisciBtn.Classes.Add("fluent-menu-item");
        gestisciBtn.Click += (_, _) =>
        {
            flyout.Hide();
            // ApriModaleImpostazioni is async void, so the click returns at once and any error is
            // handled inside it.
            ApriModaleImpostazioni(focusPresets: true);
        };
        panel.Children.Add(gestisciBtn);

        flyout.Content = panel;
        flyout.ShowAt(anchor);
    }

    /// <summary>
    /// Created by AvviaMonitorStatoStampante. Its interval switches between 2.5 s and 1 s in
    /// ApplicaBadgeStatoStampante.
    /// </summary>
    private DispatcherTimer? _printerStatusTimer;
    /// <summary>
    /// A 0/1 flag meaning a status query is running. It is an int so the Interlocked calls can test
    /// and set it atomically.
    /// </summary>
    private int _printerStatusQueryInFlight;
}
