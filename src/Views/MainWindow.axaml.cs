using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using WelnoZa.UI.Interop;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using System;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.TextFormatting;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    private readonly NativeCore _core;
    private bool _sincronizzazioneComboInCorso;
    private float _margineMm = 5f;
    private bool _ribaltamentoVerticale = false;
    private bool _stampaCrociniTaglio = false;
    private bool _modalitaOpuscolo = false;
    private short _cassettoId = 0;
    private uint _tipoCartaId = 0;
    private ushort _qualitaDpi = 300;
    private bool _stampanteSoloBw = false;
    private static readonly int[] PpfOpzioni = { 1, 2, 4 };
    private bool _distribuzioneCollassata;
    private bool _opzioniCollassate;
    private int _syncGeneration;
    private int _totaleFogliFisiciCorrenti;
    private int _ultimoSlotVuotiTotali;

    private void ApplicaCapacitaStampanteLocale(bool forzaAggiornamentoCoda = false)
    {
        // Printers are treated as virtual by name alone, whatever their reported capabilities say.
        var pdfOnly = _stampanteSelezionata.Contains("PDF", StringComparison.OrdinalIgnoreCase) ||
                      _stampanteSelezionata.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
                      _stampanteSelezionata.Contains("OneNote", StringComparison.OrdinalIgnoreCase);

        // A printer with no capability entry is assumed able to do colour and two-sided printing,
        // with the full format list.
        if (!_printerCapabilities.TryGetValue(_stampanteSelezionata, out var caps))
        {
            // Fallback hardcoded if not found
            caps = new StampanteInfoDto
            {
                Nome = _stampanteSelezionata,
                IsVirtualPdf = pdfOnly,
                SupportaColore = true,
                SupportaFronteRetro = true,
                FormatiCarta = new List<string> { "A3", "A4", "A5", "A6", "Legale", "Cartolina", "Busta DL", "Busta C5", "Busta C6", "Busta B5", "Busta #10", "Busta Monarch" },
                Risoluzioni = !pdfOnly ? new List<RisoluzioneStampanteDto>
                {
                    new() { DpiX = 300, DpiY = 300, Etichetta = "300 DPI (Standard)" },
                    new() { DpiX = 600, DpiY = 600, Etichetta = "600 DPI (Alta qualità)" }
                } : RisoluzioniDefaultPdf(),
                Cassetti = CassettiDefaultAuto()
            };
        }

        // Virtual means either the reported flag or the name match, whichever is true.
        var isVirtual = caps.IsVirtualPdf || pdfOnly;
        var oldSoloBw = _stampanteSoloBw;
        _stampanteSoloBw = !caps.SupportaColore;
        _stampanteSupportaDuplex = caps.SupportaFronteRetro;

        var badges = new List<string>();
        if (_stampanteSoloBw) badges.Add("Solo B/W");
        if (!_stampanteSupportaDuplex) badges.Add("Solo Fronte");
        if (isVirtual) badges.Add("PDF/X-4");
        TxtInfoStampante.Text = string.Join(" • ", badges);

        // 1) Formati carta
        var formatiDisp = caps.FormatiCarta is { Count: > 0 }
            ? caps.FormatiCarta.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string> { "A3", "A4", "A5", "A6", "Legale", "Cartolina", "Busta DL", "Busta C5", "Busta C6", "Busta B5", "Busta #10", "Busta Monarch" };
        if (!formatiDisp.Contains(_formatoCarta, StringComparer.OrdinalIgnoreCase))
        {
            // A remembered format the printer does not list is replaced by A4 when available,
            // otherwise by the first listed format.
            _formatoCarta = formatiDisp.Contains("A4", StringComparer.OrdinalIgnoreCase) ? "A4" : formatiDisp[0];
        }

        // 2) Risoluzioni
        _risoluzioniCorrenti = caps.Risoluzioni is { Count: > 0 }
            ? caps.Risoluzioni.ToList()
            : (!isVirtual
                ? new List<RisoluzioneStampanteDto>
                {
                    new() { DpiX = 300, DpiY = 300, Etichetta = "300 DPI (Standard)" },
                    new() { DpiX = 600, DpiY = 600, Etichetta = "600 DPI (Alta qualità)" }
                }
                : RisoluzioniDefaultPdf());
        int resIdx;
        if (isVirtual)
        {
            // Virtual printers take the first listed resolution when the remembered DPI is absent,
            // with no preference for 300 or 600.
            resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == _qualitaDpi);
            if (resIdx < 0) resIdx = 0;
        }
        else
        {
            // A stored quality of 0 never matches on a physical printer, so the search falls
            // through to 300, then 600, then the first entry.
            resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == _qualitaDpi && _qualitaDpi > 0);
            if (resIdx < 0) resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == 300);
            if (resIdx < 0) resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == 600);
            if (resIdx < 0) resIdx = 0;
        }
        // resIdx is always a valid index here, so the chosen entry's DpiX overwrites the
        // remembered quality. A remembered 1200 on a printer offering 300 and 600 becomes 300.
        _qualitaDpi = _risoluzioniCorrenti[resIdx].DpiX;

        // 3) Cassetti

        _cassettiCorrenti = caps.Cassetti is { Count: > 0 }
            ? caps.Cassetti.ToList()
            : CassettiDefaultAuto();
        // Garantisci sempre l'esistenza del cassetto Automatico (ID 0) in ogni stampante selezionata.
        if (!_cassettiCorrenti.Any(c => c.Id == 0))
        {
            // Id 0 is inserted at the front so the automatic tray is always offered and becomes
            // index 0, which the fallback below relies on.
            _cassettiCorrenti.Insert(0, new CassettoStampanteDto { Id = 0, Nome = "Automatico (Stampante)" });
        }
        int cassIdx = _cassettiCorrenti.FindIndex(c => c.Id == _cassettoId);
        if (cassIdx < 0)
        {
            cassIdx = 0;
            // With an unknown remembered tray, selection drops to index 0, which is always the
            // automatic tray after the insert above.
            _cassettoId = _cassettiCorrenti[0].Id;
        }

        // 4) Tipi carta
        _tipiCartaCorrenti = caps.TipiCarta is { Count: > 0 }
            ? caps.TipiCarta.ToList()
            : new List<TipoCartaStampanteDto>
            {
                new() { Id = 0, Nome = "Carta: Automatica (Stampante)" }
            };
        if (!_tipiCartaCorrenti.Any(t => t.Id == 0))
        {
            _tipiCartaCorrenti.Insert(0, new TipoCartaStampanteDto { Id = 0, Nome = "Carta: Automatica (Stampante)" });
        }
        int tipoIdx = _tipiCartaCorrenti.FindIndex(t => t.Id == _tipoCartaId);
        if (tipoIdx < 0)
        {
            tipoIdx = 0;
            // Same rule as trays: an unknown media id falls back to the automatic entry with id 0.
            _tipoCartaId = _tipiCartaCorrenti[0].Id;
        }


        // Saves the previous flag instead of forcing false afterwards, because ConfiguraComboBox
        // calls this method with the flag already set and clears it itself at the end.
        var sincronizzazionePrecedente = _sincronizzazioneComboInCorso;
        // While the flag is set, the combo assignments below must not be handled as user choices;
        // resetting ItemsSource and SelectedIndex raises selection changes.
        _sincronizzazioneComboInCorso = true;
        try
        {
            ComboFormatoCarta.ItemsSource = formatiDisp.Select(FormattaEtichettaFormatoCarta).ToList();
            int fmtIdx = formatiDisp.FindIndex(f => f.Equals(_formatoCarta, StringComparison.OrdinalIgnoreCase));
            // Max guards against -1; fmtIdx should always be found since _formatoCarta was taken
            // from formatiDisp above.
            ComboFormatoCarta.SelectedIndex = Math.Max(0, fmtIdx);
            ToolTip.SetTip(ComboFormatoCarta, "Formato dei fogli di stampa (A3–A6, Legale, Cartolina, Buste)");

            // 5) Risoluzioni
            ComboQualita.ItemsSource = _risoluzioniCorrenti.Select(r => r.Etichetta).ToList();
            ComboQualita.SelectedIndex = resIdx;

            // 6) Cassetti
            ComboCassettoCarta.ItemsSource = _cassettiCorrenti.Select(c => c.Nome).ToList();
            ComboCassettoCarta.SelectedIndex = cassIdx;
            // The tray list always holds the automatic entry, so a count of 1 means there is
            // nothing to choose and the combo stays disabled.
            ComboCassettoCarta.IsEnabled = !isVirtual && _cassettiCorrenti.Count > 1;
            ToolTip.SetTip(ComboCassettoCarta, !isVirtual
                ? (_cassettiCorrenti.Count > 1
                    ? "Cassetto / Vassoio carta (Automatico gestito dalla stampante, oppure selezione manuale/bypass)"
                    : "Automatico: la stampante seleziona il cassetto in base al formato carta")
                : "Selezione cassetto gestita solo su stampanti fisiche");

            // 7) Tipi carta
            ComboTipoCarta.ItemsSource = _tipiCartaCorrenti.Select(t => t.Nome).ToList();
            ComboTipoCarta.SelectedIndex = tipoIdx;
            ComboTipoCarta.IsEnabled = !isVirtual && _tipiCartaCorrenti.Count > 1;
            ToolTip.SetTip(ComboTipoCarta, !isVirtual
                ? (_tipiCartaCorrenti.Count > 1
                    ? "Tipo di supporto caricato nel cassetto (es. Comune/Opaca, Lucida/Fotografica, Cartoncino)"
                    : "Automatico: usa il supporto predefinito della stampante")
                : "Selezione tipo carta gestita solo su stampanti fisiche");
        }
        finally
        {
            _sincronizzazioneComboInCorso = sincronizzazionePrecedente;
        }

        // Inibizione Fronte-Retro se la stampante non lo supporta affatto
        if (!_stampanteSupportaDuplex && _fronteRetro)
        {
            _fronteRetro = false;
            // Turning off two-sided printing halves the slot count, so the slot order is rebuilt
            // for single-sided sheets, ignoring vertical flip.
            _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, false, false);
        }

        // Runs after the format combo has been filled, so the format constraints see the final
        // _formatoCarta.
        ApplicaVincoliFormatoCartaLocale();

        // Sincronizzazione automatico forzato/libero read-only dei documenti in coda
        if (_stampanteSoloBw)
        {
            foreach (var item in _coda)
            {
                // Colour is cleared on each queued document itself, so it stays black and white
                // even if a colour printer is chosen later.
                item.AColori = false; // Imposta forzatamente il documento a solo B/N
                if (_colorSwitches.TryGetValue(item.Id, out var visual))
                {
                    // Each switch is shown off and locked while the printer is black and white
                    // only.
                    visual.SetState(false, true);
                }
            }
        }
        else if (oldSoloBw)
        {
            foreach (var item in _coda)
            {
                if (_colorSwitches.TryGetValue(item.Id, out var visual))
                {
                    visual.SetState(item.AColori, false);
                }
            }
        }

        AggiornaIconeToolbarDinamiche();

        // The queue is refreshed only on request and only when colour was just forced off;
        // ConfiguraComboBox passes false.
        if (forzaAggiornamentoCoda && _stampanteSoloBw && _coda.Count > 0)
        {
            AggiornaSoloColoriIstantaneo();
        }
    }

    private void ConfiguraComboBox()
    {
        _sincronizzazioneComboInCorso = true;
        try
        {
            var printers = _core.GetPrinters();
            // With no installed printers the list still holds one name, so listaStampanti[0] below
            // cannot fail.
            var listaStampanti = printers.Stampanti.Count > 0
                ? printers.Stampanti
                : new List<string> { "Microsoft Print to PDF" };

            _printerCapabilities.Clear();
            foreach (var cap in printers.Dettagli)
            {
                _printerCapabilities[cap.Nome] = cap;
            }

            ComboStampante.ItemsSource = listaStampanti;
            if (_settings.RememberPrintSettings && !string.IsNullOrWhiteSpace(_settings.LastPrinter) &&
                listaStampanti.Any(p => p.Equals(_settings.LastPrinter, StringComparison.OrdinalIgnoreCase)))
            {
                // The stored name is matched ignoring case, but the list's own spelling is kept so
                // SelectedItem finds it.
                _stampanteSelezionata = listaStampanti.First(p => p.Equals(_settings.LastPrinter, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // Without a usable remembered printer, the system default is used, or the first
                // listed printer if there is none.
                _stampanteSelezionata = !string.IsNullOrWhiteSpace(printers.Predefinita) ? printers.Predefinita : listaStampanti[0];
            }
            ComboStampante.SelectedItem = _stampanteSelezionata;

            if (_settings.RememberPrintSettings)
            {
                _formatoCarta = string.IsNullOrWhiteSpace(_settings.FormatoCarta) ? "A4" : _settings.FormatoCarta;
                _cassettoId = _settings.CassettoId;
                _tipoCartaId = _settings.TipoCartaId;
                _qualitaDpi = _settings.QualitaDpi;
                // Only 1, 2 or 4 pages per sheet are accepted; any other stored value becomes 2.
                _paginePerFoglio = PpfOpzioni.Contains(_settings.PaginePerFoglio) ? _settings.PaginePerFoglio : 2;
                _fronteRetro = _settings.FronteRetro;
                _ribaltamentoVerticale = _settings.RibaltamentoVerticale;
                _stampaCrociniTaglio = _settings.StampaCrociniTaglio;
                _modalitaOpuscolo = _settings.ModalitaOpuscolo;
                _modalitaScala = string.IsNullOrWhiteSpace(_settings.ModalitaScala) ? "fit" : _settings.ModalitaScala;
                // The stored margin is kept within 0 to 20 mm.
                _margineMm = Math.Clamp(_settings.MargineMm, 0f, 20f);

                // Two-sided printing needs slots for both faces: 4 pages per sheet gives 8 slots.
                int expectedSlots = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
                // A stored order of the wrong length is regenerated instead of reused, so the slot
                // count always matches the layout.
                _ordineSlot = _settings.OrdineSlot is { Count: > 0 } && _settings.OrdineSlot.Count == expectedSlots
                    ? new List<int>(_settings.OrdineSlot)
                    : GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
            }

            // Capabilities are applied after the remembered settings are loaded, so unsupported
            // formats, trays, media, resolutions and duplex get corrected.
            ApplicaCapacitaStampanteLocale(false);

            // The layout is sent to the core only after the capability corrections above.
            _core.SetLayoutConfig(CostruisciLayoutConfigDto());
        }
        finally
        {
            _sincronizzazioneComboInCorso = false;
        }
    }

    private static readonly Dictionary<string, string> MisureFormatiCarta = new(StringComparer.OrdinalIgnoreCase)
    {
        ["A3"] = "297 × 420 mm",
        ["A4"] = "210 × 297 mm",
        ["A5"] = "148 × 210 mm",
        ["A6"] = "105 × 148 mm",
        ["Legale"] = "216 × 356 mm",
        ["Cartolina"] = "100 × 148 mm",
        ["Busta DL"] = "110 × 220 mm",
        ["Busta C5"] = "162 × 229 mm",
        ["Busta C6"] = "114 × 162 mm",
        ["Busta B5"] = "176 × 250 mm",
        ["Busta #10"] = "105 × 241 mm",
        ["Busta Monarch"] = "98 × 191 mm",
    };

    /// <summary>
    /// Combo label of a paper format, e.g. "A4 (210 × 297 mm)". A format without known measures
    /// keeps its bare name. EstraiFormatoDaEtichetta reads the name back.
    /// </summary>
    private static string FormattaEtichettaFormatoCarta(string formato) =>
        MisureFormatiCarta.TryGetValue(formato, out var misure) ? $"{formato} ({misure})" : formato;

    private static string EstraiFormatoDaEtichetta(string etichetta)
    {
        // Format names never contain " (", so the name is everything before it.
        int fine = etichetta.IndexOf(" (", StringComparison.Ordinal);
        return (fine >= 0 ? etichetta[..fine] : etichetta).Trim();
    }

    /// <summary>
    /// Envelope formats ("Busta DL", "Busta C5", …) print one page per sheet on one side only.
    /// </summary>
    private static bool IsFormatoBusta(string formato) =>
        formato.StartsWith("Busta", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The automatic single format ("Automatico", "Auto"): one page per sheet, each sheet sized to
    /// its page, so neither booklet nor a slot layout applies.
    /// </summary>
    internal static bool IsFormatoSingoloAuto(string formato) =>
        formato.StartsWith("Auto", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Cell grid of one sheet face, filled row by row. Two pages sit side by side on a landscape
    /// sheet (isBiFronte); one and four pages use a portrait sheet.
    /// </summary>
    internal static (int cols, int rows, bool isBiFronte) OttieniGrigliaPpf(int ppf) => ppf switch
    {
        2 => (2, 1, true),
        4 => (2, 2, false),
        _ => (1, 1, false),
    };

    /// <summary>
    /// Back slot physically behind front cell p once the sheet is turned: a horizontal (book) flip
    /// mirrors the column, a vertical (notepad) flip mirrors the row. Back slots follow the ppf
    /// front slots.
    /// </summary>
    private static int SlotRetroDietroFronte(int ppf, int p, bool ribaltamentoVerticale)
    {
        var (cols, rows, _) = OttieniGrigliaPpf(ppf);
        int riga = p / cols;
        int colonna = p % cols;
        return ribaltamentoVerticale
            ? ppf + (rows - 1 - riga) * cols + colonna
            : ppf + riga * cols + (cols - 1 - colonna);
    }

    /// <summary>
    /// "Taglio &amp; Impila": every cut piece is a leaf of two consecutive pages, front cell p gets
    /// page 2p and the back behind it page 2p+1 (ppf 2, book flip: 0,2,3,1). Single-sided sheets
    /// take the pages in cell order.
    /// </summary>
    internal static List<int> GeneraOrdineSlotPredefinito(int ppf, bool fronteRetro, bool ribaltamentoVerticale)
    {
        if (!fronteRetro)
            return Enumerable.Range(0, ppf).ToList();
        var ordine = new List<int>(new int[ppf * 2]);
        for (int p = 0; p < ppf; p++)
        {
            ordine[p] = 2 * p;
            ordine[SlotRetroDietroFronte(ppf, p, ribaltamentoVerticale)] = 2 * p + 1;
        }
        return ordine;
    }

    /// <summary>
    /// Fronts first, then backs: front cell p gets page p and the back behind it page ppf+p, so
    /// each back mirrors its front (ppf 2, book flip: 0,1,3,2).
    /// </summary>
    internal static List<int> GeneraOrdineSlotRetroSpecchiato(int ppf, bool fronteRetro, bool ribaltamentoVerticale)
    {
        if (!fronteRetro)
            return Enumerable.Range(0, ppf).ToList();
        var ordine = new List<int>(new int[ppf * 2]);
        for (int p = 0; p < ppf; p++)
        {
            ordine[p] = p;
            ordine[SlotRetroDietroFronte(ppf, p, ribaltamentoVerticale)] = ppf + p;
        }
        return ordine;
    }

    private static List<RisoluzioneStampanteDto> RisoluzioniDefaultPdf() => new()
    {
        // 0 keeps the vector pages as they are; the print button shows it as "Originale".
        new() { DpiX = 0, DpiY = 0, Etichetta = "Originale (vettoriale)" },
        new() { DpiX = 150, DpiY = 150, Etichetta = "150 DPI (Bozza)" },
        new() { DpiX = 300, DpiY = 300, Etichetta = "300 DPI (Standard)" },
        new() { DpiX = 600, DpiY = 600, Etichetta = "600 DPI (Alta qualità)" },
    };

    private static List<CassettoStampanteDto> CassettiDefaultAuto() => new()
    {
        new() { Id = 0, Nome = "Automatico (Stampante)" },
    };

    private LayoutConfigDto CostruisciLayoutConfigDto() => new()
    {
        PaginePerFoglio = _paginePerFoglio,
        FronteRetro = _fronteRetro,
        FormatoCarta = _formatoCarta,
        StampaCrociniTaglio = _stampaCrociniTaglio,
        ModalitaOpuscolo = _modalitaOpuscolo,
        OrdineSlot = new List<int>(_ordineSlot),
        ModalitaScala = _modalitaScala,
        MargineMm = _margineMm,
        RibaltamentoVerticale = _ribaltamentoVerticale,
        CassettoId = _cassettoId,
        TipoCartaId = _tipoCartaId,
    };

    /// <summary>
    /// Envelopes and the automatic single format take one page per sheet and no booklet;
    /// envelopes are also single-sided. The slot order is rebuilt when the layout changed.
    /// </summary>
    private void ApplicaVincoliFormatoCartaLocale()
    {
        bool busta = IsFormatoBusta(_formatoCarta);
        if (busta || IsFormatoSingoloAuto(_formatoCarta))
        {
            bool cambiato = _paginePerFoglio != 1 || _modalitaOpuscolo || (busta && _fronteRetro);
            _paginePerFoglio = 1;
            _modalitaOpuscolo = false;
            if (busta)
                _fronteRetro = false;
            if (cambiato)
                _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
        }

        AggiornaListaPaginePerFoglio();
        AggiornaStatoTastoFronteRetro();
        AggiornaBadgeImpaginazioneAvanzata();
    }

    private void AggiornaListaPaginePerFoglio()
    {
        var sincronizzazionePrecedente = _sincronizzazioneComboInCorso;
        _sincronizzazioneComboInCorso = true;
        try
        {
            // The combo lists PpfOpzioni in order. Booklet, envelopes and the automatic single
            // format fix the pages per sheet, so the choice is locked there.
            ComboPaginePerFoglio.SelectedIndex = Math.Max(0, Array.IndexOf(PpfOpzioni, _paginePerFoglio));
            ComboPaginePerFoglio.IsEnabled = !_modalitaOpuscolo && !IsFormatoBusta(_formatoCarta) && !IsFormatoSingoloAuto(_formatoCarta);
        }
        finally
        {
            _sincronizzazioneComboInCorso = sincronizzazionePrecedente;
        }
    }

    private void AggiornaStatoTastoFronteRetro()
    {
        bool busta = IsFormatoBusta(_formatoCarta);
        // Booklet keeps duplex on, so the toggle is locked there like on envelopes and printers
        // without duplex.
        BtnFronteRetro.IsEnabled = _stampanteSupportaDuplex && !busta && !_modalitaOpuscolo;
        BtnFronteRetro.Classes.Set("toggle-active", _fronteRetro);
        ToolTip.SetTip(BtnFronteRetro, !_stampanteSupportaDuplex
            ? "La stampante selezionata stampa solo fronte"
            : busta
                ? "Le buste si stampano solo fronte"
                : _fronteRetro ? "Fronte/Retro attivo: clicca per stampare solo fronte" : "Solo fronte: clicca per attivare il Fronte/Retro");

        var sincronizzazionePrecedente = _sincronizzazioneComboInCorso;
        _sincronizzazioneComboInCorso = true;
        try
        {
            // Index 0 is the horizontal (book) flip, index 1 the vertical (notepad) flip.
            ComboRibaltamento.SelectedIndex = _ribaltamentoVerticale ? 1 : 0;
            ComboRibaltamento.IsEnabled = _fronteRetro && _stampanteSupportaDuplex && !busta && !_modalitaOpuscolo;
        }
        finally
        {
            _sincronizzazioneComboInCorso = sincronizzazionePrecedente;
        }

        AggiornaBarreRibaltamentoAnteprima();
    }
}
