/*
 * Drives the print-layout window. It reads printers and their capabilities from the native core
 * and fills the paper, quality, tray and media combos. It keeps pages-per-sheet, duplex and
 * booklet consistent with the chosen format, then pushes a layout config back to the core. The
 * queue is drawn as animated cards rebuilt from _coda; per-card handlers, colour switches, the
 * copies drawer and the drag overlay all read and change that list and the index-aligned row
 * lists. Print, export and the tour's demo load and removal run core work on a background task
 * under _coreLock, while progress ticks on the UI thread.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using WelnoZa.UI.Interop;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using System;
using Avalonia.Input;
using Avalonia.Layout;
using System.Diagnostics;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using Avalonia.Threading;
using System.IO;
using System.Threading.Tasks;
using System.Text;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Native core handle. Printing, the demo add and queue sync run on a background task under
    /// _coreLock. GetPrinters, SetLayoutConfig and CancelPrint are called on it directly from the
    /// UI thread.
    /// </summary>
    private readonly NativeCore _core;
    /// <summary>
    /// Raised while code, not the user, sets combo items or indices.
    /// ApplicaCapacitaStampanteLocale, AggiornaListaPaginePerFoglio and
    /// AggiornaStatoTastoFronteRetro save the value they find and put it back, so when
    /// ConfiguraComboBox calls them the flag stays raised until ConfiguraComboBox itself clears it.
    /// </summary>
    private bool _sincronizzazioneComboInCorso;
    /// <summary>
    /// Sheet margin in millimetres sent to the core. A remembered value is clamped to 0–20, so a
    /// saved 25 becomes 20 and a saved -3 becomes 0.
    /// </summary>
    private float _margineMm = 5f;
    /// <summary>
    /// Flip edge for duplex output: false is the horizontal book flip (combo index 0), true the
    /// vertical notepad flip (index 1). SlotRetroDietroFronte uses it to pick which back slot lies
    /// behind each front cell.
    /// </summary>
    private bool _ribaltamentoVerticale = false;
    private bool _stampaCrociniTaglio = false;
    /// <summary>
    /// Booklet mode. While it is set, the pages-per-sheet combo, the duplex toggle and the flip
    /// combo are all disabled. Envelope and automatic formats force it off in
    /// ApplicaVincoliFormatoCartaLocale.
    /// </summary>
    private bool _modalitaOpuscolo = false;
    /// <summary>
    /// Selected tray id, where 0 is the automatic tray. ApplicaCapacitaStampanteLocale inserts that
    /// tray into any list lacking it. An id the new printer does not list is replaced by the id of
    /// the first listed tray.
    /// </summary>
    private short _cassettoId = 0;
    /// <summary>
    /// Selected media type id, where 0 is the automatic type. Kept in step with the printer's list
    /// the same way as the tray id: id 0 is added if missing, and an unknown id falls back to the
    /// first entry.
    /// </summary>
    private uint _tipoCartaId = 0;
    /// <summary>
    /// Output resolution, stored as the DpiX of the chosen entry. The value 0 only appears in the
    /// virtual-printer list. The starting 300 is replaced by whatever entry
    /// ApplicaCapacitaStampanteLocale settles on for the selected printer.
    /// </summary>
    private ushort _qualitaDpi = 300;
    /// <summary>
    /// True when the selected printer reports no colour support. Every card's colour switch is then
    /// shown locked on B/W, and its click handler returns without changing anything.
    /// </summary>
    private bool _stampanteSoloBw = false;
    /// <summary>
    /// Pages-per-sheet values offered to the user. A remembered value outside this list is restored
    /// as 2. AggiornaListaPaginePerFoglio maps the current value to its combo position with
    /// Array.IndexOf.
    /// </summary>
    private static readonly int[] PpfOpzioni = { 1, 2, 4 };
    private bool _distribuzioneCollassata;
    private bool _opzioniCollassate;
    private int _syncGeneration;
    /// <summary>
    /// Physical sheet count of the current layout. At 0 or less the range badge shows plain
    /// "Tutti". It also caps the current-sheet number and appears in the valid-range error text.
    /// </summary>
    private int _totaleFogliFisiciCorrenti;
    private int _ultimoSlotVuotiTotali;

    /// <summary>
    /// Applies the selected printer's capabilities to stored choices and combos. An unknown printer
    /// gets a built-in profile. Format, resolution, tray and media are each kept if offered, else
    /// replaced by a default, and the combos are refilled with matching indices. Then unsupported
    /// duplex is turned off, format limits are enforced, and queue colour switches are locked or
    /// unlocked when the B/W state changes.
    /// </summary>
    private void ApplicaCapacitaStampanteLocale(bool forzaAggiornamentoCoda = false)
    {
        // A name containing any of these three markers, in any case, counts as a virtual printer
        // even when the core does not flag it. That choice also selects the virtual resolution
        // list in the built-in profile below.
        var pdfOnly = _stampanteSelezionata.Contains("PDF", StringComparison.OrdinalIgnoreCase) ||
                      _stampanteSelezionata.Contains("XPS", StringComparison.OrdinalIgnoreCase) ||
                      _stampanteSelezionata.Contains("OneNote", StringComparison.OrdinalIgnoreCase);

        // A printer missing from the capability map gets a profile claiming colour and duplex, the
        // twelve standard formats and only the automatic tray. Resolutions are 300/600 DPI for a
        // physical printer or the PDF list for a virtual one.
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

        // Virtual printers are recognised either from the core's flag or from the name check, so
        // either source alone is enough.
        var isVirtual = caps.IsVirtualPdf || pdfOnly;
        // The previous B/W state is kept so that switches are unlocked only on the change from a
        // B/W printer to a colour one, not on every call.
        var oldSoloBw = _stampanteSoloBw;
        _stampanteSoloBw = !caps.SupportaColore;
        _stampanteSupportaDuplex = caps.SupportaFronteRetro;

        // The badge lists only limitations, joined by " • ". A B/W simplex printer shows "Solo B/W
        // • Solo Fronte"; a physical printer with colour and duplex gives an empty text.
        var badges = new List<string>();
        if (_stampanteSoloBw) badges.Add("Solo B/W");
        if (!_stampanteSupportaDuplex) badges.Add("Solo Fronte");
        if (isVirtual) badges.Add("PDF/X-4");
        TxtInfoStampante.Text = string.Join(" • ", badges);

        // Formati carta
        var formatiDisp = caps.FormatiCarta is { Count: > 0 }
            ? caps.FormatiCarta.Distinct(StringComparer.OrdinalIgnoreCase).ToList()
            : new List<string> { "A3", "A4", "A5", "A6", "Legale", "Cartolina", "Busta DL", "Busta C5", "Busta C6", "Busta B5", "Busta #10", "Busta Monarch" };
        // Format names were de-duplicated ignoring case, and an empty capability list falls back
        // to the twelve standard names, so formatiDisp is never empty here. A format the printer
        // lacks becomes A4 if offered, else the first offered format.
        if (!formatiDisp.Contains(_formatoCarta, StringComparer.OrdinalIgnoreCase))
        {
            _formatoCarta = formatiDisp.Contains("A4", StringComparer.OrdinalIgnoreCase) ? "A4" : formatiDisp[0];
        }

        // Risoluzioni
        _risoluzioniCorrenti = caps.Risoluzioni is { Count: > 0 }
            ? caps.Risoluzioni.ToList()
            : (!isVirtual
                ? new List<RisoluzioneStampanteDto>
                {
                    new() { DpiX = 300, DpiY = 300, Etichetta = "300 DPI (Standard)" },
                    new() { DpiX = 600, DpiY = 600, Etichetta = "600 DPI (Alta qualità)" }
                }
                : RisoluzioniDefaultPdf());
        // Physical printers ignore a stored 0 and try the stored DPI, then 300, then 600, then the
        // first entry. Virtual printers accept any matching DpiX, including 0. For example, coming
        // from a virtual printer set to 0 onto a physical printer listing 600 and 1200 selects 600
        // at index 0.
        int resIdx;
        if (isVirtual)
        {
            resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == _qualitaDpi);
            if (resIdx < 0) resIdx = 0;
        }
        else
        {
            resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == _qualitaDpi && _qualitaDpi > 0);
            if (resIdx < 0) resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == 300);
            if (resIdx < 0) resIdx = _risoluzioniCorrenti.FindIndex(r => r.DpiX == 600);
            if (resIdx < 0) resIdx = 0;
        }
        // _qualitaDpi is rewritten from the chosen entry, so it always matches an entry of the
        // current list. The list is never empty, because a missing list is replaced by one of the
        // two defaults.
        _qualitaDpi = _risoluzioniCorrenti[resIdx].DpiX;

        // Cassetti

        _cassettiCorrenti = caps.Cassetti is { Count: > 0 }
            ? caps.Cassetti.ToList()
            : CassettiDefaultAuto();
        // Garantisci sempre l'esistenza del cassetto Automatico (ID 0) in ogni stampante selezionata.
        if (!_cassettiCorrenti.Any(c => c.Id == 0))
        {
            // Inserting at the front puts the automatic tray first when the printer's own list has
            // no id 0, so the fallback below then picks it.
            _cassettiCorrenti.Insert(0, new CassettoStampanteDto { Id = 0, Nome = "Automatico (Stampante)" });
        }
        // A tray id the current list lacks falls back to index 0, and _cassettoId is rewritten to
        // that entry's id. That id is 0 unless the printer listed id 0 somewhere other than first.
        int cassIdx = _cassettiCorrenti.FindIndex(c => c.Id == _cassettoId);
        if (cassIdx < 0)
        {
            cassIdx = 0;
            _cassettoId = _cassettiCorrenti[0].Id;
        }

        // Tipi carta
        _tipiCartaCorrenti = caps.TipiCarta is { Count: > 0 }
            ? caps.TipiCarta.ToList()
            : new List<TipoCartaStampanteDto>
            {
                new() { Id = 0, Nome = "Carta: Automatica (Stampante)" }
            };
        // The automatic media type (id 0) is guaranteed the same way as the automatic tray,
        // inserted at the front when missing.
        if (!_tipiCartaCorrenti.Any(t => t.Id == 0))
        {
            _tipiCartaCorrenti.Insert(0, new TipoCartaStampanteDto { Id = 0, Nome = "Carta: Automatica (Stampante)" });
        }
        // An unknown media id falls back to the first entry, and _tipoCartaId is rewritten to that
        // entry's id.
        int tipoIdx = _tipiCartaCorrenti.FindIndex(t => t.Id == _tipoCartaId);
        if (tipoIdx < 0)
        {
            tipoIdx = 0;
            _tipoCartaId = _tipiCartaCorrenti[0].Id;
        }


        // The flag is restored rather than cleared, because ConfiguraComboBox calls this method
        // with the flag already raised and clears it only at its own end.
        var sincronizzazionePrecedente = _sincronizzazioneComboInCorso;
        _sincronizzazioneComboInCorso = true;
        try
        {
            // The combo shows labels with measures while formatiDisp keeps bare names in the same
            // order, so an index means the same format in both lists.
            ComboFormatoCarta.ItemsSource = formatiDisp.Select(FormattaEtichettaFormatoCarta).ToList();
            int fmtIdx = formatiDisp.FindIndex(f => f.Equals(_formatoCarta, StringComparison.OrdinalIgnoreCase));
            ComboFormatoCarta.SelectedIndex = Math.Max(0, fmtIdx);
            ToolTip.SetTip(ComboFormatoCarta, "Formato dei fogli di stampa (A3–A6, Legale, Cartolina, Buste)");

            // Risoluzioni
            ComboQualita.ItemsSource = _risoluzioniCorrenti.Select(r => r.Etichetta).ToList();
            ComboQualita.SelectedIndex = resIdx;

            // Cassetti
            ComboCassettoCarta.ItemsSource = _cassettiCorrenti.Select(c => c.Nome).ToList();
            ComboCassettoCarta.SelectedIndex = cassIdx;
            // Tray and media pickers are disabled for virtual printers, and also when only the
            // automatic entry exists, since there would be nothing to choose.
            ComboCassettoCarta.IsEnabled = !isVirtual && _cassettiCorrenti.Count > 1;
            ToolTip.SetTip(ComboCassettoCarta, !isVirtual
                ? (_cassettiCorrenti.Count > 1
                    ? "Cassetto / Vassoio carta (Automatico gestito dalla stampante, oppure selezione manuale/bypass)"
                    : "Automatico: la stampante seleziona il cassetto in base al formato carta")
                : "Selezione cassetto gestita solo su stampanti fisiche");

            // Tipi carta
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
            // Turning duplex off also rebuilds the slot order for single-sided sheets. The duplex
            // order has twice as many entries as front cells and would no longer match.
            _fronteRetro = false;
            _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, false, false);
        }

        // Format limits run after the format may have changed above. They also refresh the
        // pages-per-sheet combo, the duplex toggle and the flip combo.
        ApplicaVincoliFormatoCartaLocale();

        // Sincronizzazione automatico forzato/libero read-only dei documenti in coda
        if (_stampanteSoloBw)
        {
            // Each queue item is set to B/W in the data, not just in the view, and its switch is
            // shown locked on B/W.
            foreach (var item in _coda)
            {
                item.AColori = false; // Imposta forzatamente il documento a solo B/N
                if (_colorSwitches.TryGetValue(item.Id, out var visual))
                {
                    visual.SetState(false, true);
                }
            }
        }
        else if (oldSoloBw)
        {
            // Back on a colour printer, switches unlock and show each item's stored choice again.
            // Items that were forced to B/W earlier stay B/W, because their data was changed.
            foreach (var item in _coda)
            {
                if (_colorSwitches.TryGetValue(item.Id, out var visual))
                {
                    visual.SetState(item.AColori, false);
                }
            }
        }

        AggiornaIconeToolbarDinamiche();

        // The colour refresh runs only when the caller asks for it, the printer is B/W and the
        // queue is not empty. ConfiguraComboBox passes false.
        if (forzaAggiornamentoCoda && _stampanteSoloBw && _coda.Count > 0)
        {
            AggiornaSoloColoriIstantaneo();
        }
    }

    /// <summary>
    /// Initial printer setup. It loads printers and capabilities from the core and picks the
    /// remembered printer if still present, else the default or the first one. When remembering is
    /// on it restores the saved layout, then applies the printer's capabilities and sends the final
    /// layout to the core, all with the combo-sync flag raised.
    /// </summary>
    private void ConfiguraComboBox()
    {
        _sincronizzazioneComboInCorso = true;
        try
        {
            var printers = _core.GetPrinters();
            // When the core lists no printers, a single built-in printer name is used, so
            // listaStampanti is never empty and index 0 below is always valid.
            var listaStampanti = printers.Stampanti.Count > 0
                ? printers.Stampanti
                : new List<string> { "Microsoft Print to PDF" };

            // The map is rebuilt from scratch, so capabilities of printers no longer present do
            // not linger. A later entry with the same name overwrites an earlier one.
            _printerCapabilities.Clear();
            foreach (var cap in printers.Dettagli)
            {
                _printerCapabilities[cap.Nome] = cap;
            }

            ComboStampante.ItemsSource = listaStampanti;
            // The remembered name is matched ignoring case, but the list's own spelling is stored.
            // That keeps ComboStampante.SelectedItem equal to an actual item.
            if (_settings.RememberPrintSettings && !string.IsNullOrWhiteSpace(_settings.LastPrinter) &&
                listaStampanti.Any(p => p.Equals(_settings.LastPrinter, StringComparison.OrdinalIgnoreCase)))
            {
                _stampanteSelezionata = listaStampanti.First(p => p.Equals(_settings.LastPrinter, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // A blank default printer name falls back to the first listed printer.
                _stampanteSelezionata = !string.IsNullOrWhiteSpace(printers.Predefinita) ? printers.Predefinita : listaStampanti[0];
            }
            ComboStampante.SelectedItem = _stampanteSelezionata;

            if (_settings.RememberPrintSettings)
            {
                _formatoCarta = string.IsNullOrWhiteSpace(_settings.FormatoCarta) ? "A4" : _settings.FormatoCarta;
                _cassettoId = _settings.CassettoId;
                _tipoCartaId = _settings.TipoCartaId;
                _qualitaDpi = _settings.QualitaDpi;
                // For example, a saved 3 pages per sheet is not an offered option and becomes 2.
                _paginePerFoglio = PpfOpzioni.Contains(_settings.PaginePerFoglio) ? _settings.PaginePerFoglio : 2;
                _fronteRetro = _settings.FronteRetro;
                _ribaltamentoVerticale = _settings.RibaltamentoVerticale;
                _stampaCrociniTaglio = _settings.StampaCrociniTaglio;
                _modalitaOpuscolo = _settings.ModalitaOpuscolo;
                _modalitaScala = string.IsNullOrWhiteSpace(_settings.ModalitaScala) ? "fit" : _settings.ModalitaScala;
                // The margin clamp keeps a stored value within 0–20 mm before it reaches the core.
                _margineMm = Math.Clamp(_settings.MargineMm, 0f, 20f);

                // A saved slot order is kept only if its length fits the restored layout: ppf
                // entries single-sided, twice that in duplex. With 2 pages per sheet in duplex, 4
                // entries are expected, so a saved list of 2 is replaced by the default order.
                int expectedSlots = _fronteRetro ? _paginePerFoglio * 2 : _paginePerFoglio;
                _ordineSlot = _settings.OrdineSlot is { Count: > 0 } && _settings.OrdineSlot.Count == expectedSlots
                    ? new List<int>(_settings.OrdineSlot)
                    : GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
            }

            // Capabilities are applied after the restore, so the restored format, tray, media and
            // DPI are checked against the selected printer and replaced where it lacks them.
            ApplicaCapacitaStampanteLocale(false);

            // The core receives the layout only after every adjustment, including the format
            // limits applied inside ApplicaCapacitaStampanteLocale.
            _core.SetLayoutConfig(CostruisciLayoutConfigDto());
        }
        finally
        {
            _sincronizzazioneComboInCorso = false;
        }
    }

    /// <summary>
    /// Lookup ignores case, so "a4" also finds "210 × 297 mm". Formats missing from this table are
    /// shown without measures.
    /// </summary>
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

    /// <summary>
    /// Inverse of FormattaEtichettaFormatoCarta: "Busta C5 (162 × 229 mm)" yields "Busta C5", and a
    /// label with no " (" is returned trimmed.
    /// </summary>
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
        // The front cell is split into row and column. For ppf 4 (2×2) and p = 1 (row 0, column
        // 1): the book flip gives 4 + 0·2 + 0 = 4, and the notepad flip gives 4 + 1·2 + 1 = 7.
        // With ppf 1 both flips give slot 1.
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
        // A single-sided order ignores the flip: slot i simply takes page i.
        if (!fronteRetro)
            return Enumerable.Range(0, ppf).ToList();
        // The list starts as zeros sized for fronts plus backs. Each front cell maps to a
        // different back slot, so the loop writes every slot exactly once.
        var ordine = new List<int>(new int[ppf * 2]);
        for (int p = 0; p < ppf; p++)
        {
            // Example for ppf 4 with the book flip: fronts get 0, 2, 4, 6 and back slots 4–7 get
            // 3, 1, 7, 5, giving the order 0,2,4,6,3,1,7,5.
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
            // Example for ppf 4 with the book flip: fronts get 0, 1, 2, 3 and back slots 4–7 get
            // 5, 4, 7, 6, so each back mirrors its front's column.
            ordine[p] = p;
            ordine[SlotRetroDietroFronte(ppf, p, ribaltamentoVerticale)] = ppf + p;
        }
        return ordine;
    }

    /// <summary>
    /// Resolution list for virtual printers, also used when such a printer reports none. Unlike the
    /// physical fallback, it adds the 0 and 150 DPI entries.
    /// </summary>
    private static List<RisoluzioneStampanteDto> RisoluzioniDefaultPdf() => new()
    {
        // 0 keeps the vector pages as they are; the print button shows it as "Originale".
        new() { DpiX = 0, DpiY = 0, Etichetta = "Originale (vettoriale)" },
        new() { DpiX = 150, DpiY = 150, Etichetta = "150 DPI (Bozza)" },
        new() { DpiX = 300, DpiY = 300, Etichetta = "300 DPI (Standard)" },
        new() { DpiX = 600, DpiY = 600, Etichetta = "600 DPI (Alta qualità)" },
    };

    /// <summary>
    /// Tray list holding only the automatic tray. Each call returns a new list, so callers can
    /// insert into it without affecting other lists.
    /// </summary>
    private static List<CassettoStampanteDto> CassettiDefaultAuto() => new()
    {
        new() { Id = 0, Nome = "Automatico (Stampante)" },
    };

    /// <summary>
    /// Snapshot of the layout state for the core. The slot order is copied into a new list, so
    /// later edits to _ordineSlot do not reach a config that was already handed over.
    /// </summary>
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
            // cambiato records whether a forced value differs from the current one, so a slot
            // order the user arranged survives when nothing changed. For example, "Busta DL" at 2
            // pages per sheet in duplex sets cambiato; ppf becomes 1, duplex turns off and the
            // order becomes [0].
            bool cambiato = _paginePerFoglio != 1 || _modalitaOpuscolo || (busta && _fronteRetro);
            _paginePerFoglio = 1;
            _modalitaOpuscolo = false;
            if (busta)
                _fronteRetro = false;
            if (cambiato)
                _ordineSlot = GeneraOrdineSlotPredefinito(_paginePerFoglio, _fronteRetro, _ribaltamentoVerticale);
        }

        // These refreshes run on every call, even when no limit applied, so the controls unlock
        // again after switching from an envelope back to a normal format.
        AggiornaListaPaginePerFoglio();
        AggiornaStatoTastoFronteRetro();
        AggiornaBadgeImpaginazioneAvanzata();
    }

    /// <summary>
    /// Selects the entry matching _paginePerFoglio, falling back to index 0 when the value is not
    /// an offered option. The sync flag is raised for the change and then restored to the value it
    /// had.
    /// </summary>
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

    /// <summary>
    /// Refreshes the duplex toggle's enabled state, active class and tooltip, then the flip combo,
    /// then the preview flip bars. Tooltip priority: a printer without duplex first, then
    /// envelopes, then the current on/off state.
    /// </summary>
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
            // The flip only matters for duplex output, so the combo is enabled only when duplex is
            // on and every condition that enables the toggle also holds.
            ComboRibaltamento.IsEnabled = _fronteRetro && _stampanteSupportaDuplex && !busta && !_modalitaOpuscolo;
        }
        finally
        {
            _sincronizzazioneComboInCorso = sincronizzazionePrecedente;
        }

        AggiornaBarreRibaltamentoAnteprima();
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Updates the three sheet-range toggles and the badge summarising what will print. "all", or
    /// an unknown total, shows "Tutti"; "current" shows the current sheet out of the total.
    /// "custom" shows how many sheets of the typed range are valid, or a red empty/invalid state.
    /// </summary>
    private void AggiornaBadgeIntervalloFogli()
    {
        BtnFogliTutti.Classes.Set("toggle-active", _sheetRangeMode == "all");
        BtnFogliCorrente.Classes.Set("toggle-active", _sheetRangeMode == "current");
        BtnFogliIntervallo.Classes.Set("toggle-active", _sheetRangeMode == "custom");
        TxtIntervalloFogli.IsVisible = _sheetRangeMode == "custom";

        var isDarkTheme = ActualThemeVariant == ThemeVariant.Dark;

        // The badge falls back to "Tutti" whenever the total is not known, whatever mode is set,
        // and adds the count only when it is known, e.g. "Tutti (12)".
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
            // The current sheet is clamped into 1..total: with 12 sheets a reported 0 shows
            // "Foglio 1/12" and 15 shows "Foglio 12/12".
            var current   = Math.Clamp(OttieniNumeroFoglioFisicoCorrente(), 1, _totaleFogliFisiciCorrenti);
            TxtBadgeFogliSelezionati.Text       = $"Foglio {current}/{_totaleFogliFisiciCorrenti}";
            BadgeFogliSelezionati.BorderBrush   = new SolidColorBrush(
                Color.FromArgb(145, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B));
            TxtBadgeFogliSelezionati.Foreground = OttieniBrushTestoPrimario();
            return;
        }

        // Null text counts as empty. An empty field shows "Inserisci...", and any text yielding no
        // valid sheet shows "Non valido" with a red border.
        var testo  = (TxtIntervalloFogli.Text ?? string.Empty).Trim();
        var fogliValidi = ContaFogliValidiInIntervallo(testo, _totaleFogliFisiciCorrenti);

        if (fogliValidi > 0)
        {
            TxtBadgeFogliSelezionati.Text       = fogliValidi == 1 ? "1 foglio" : $"{fogliValidi} fogli";
            BadgeFogliSelezionati.BorderBrush   = new SolidColorBrush(
                Color.FromArgb(145, _accentBaseColor.R, _accentBaseColor.G, _accentBaseColor.B));
            TxtBadgeFogliSelezionati.Foreground = OttieniBrushTestoPrimario();
        }
        else
        {
            TxtBadgeFogliSelezionati.Text       = string.IsNullOrEmpty(testo) ? "Inserisci..." : "Non valido";
            BadgeFogliSelezionati.BorderBrush   = new SolidColorBrush(Color.FromRgb(239, 68, 68));
            // The red text colour differs by theme: a light red on dark backgrounds, a deep red on
            // light ones.
            TxtBadgeFogliSelezionati.Foreground = new SolidColorBrush(isDarkTheme
                ? Color.FromRgb(255, 165, 174)   // rosso caldo su scuro
                : Color.FromRgb(185, 28, 28));
        }
    }

    /// <summary>
    /// Runs one print or PDF export of the whole queue. It returns early while loading, during the
    /// lock animation or with an empty queue. For PDF it asks for a local save path first, then
    /// validates the sheet range, clears any earlier error highlight and runs the core job through
    /// EseguiConCaricamentoAsync. Success clears the modified-since-print flag; failure shows
    /// feedback on the print button.
    /// </summary>
    private async Task EseguiStampaOEsportaAsync()
    {
        if (_caricamentoAttivo || _animazioneLucchettoInCorso || _coda.Count == 0)
        {
            return;
        }

        ChiudiDrawerCopie();
        var exportPath = string.Empty;
        // Any printer whose name contains "PDF" exports to a file instead of printing, so a save
        // path is requested before anything else.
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

            // Cancelling the picker, or picking an item without a local path, ends the run without
            // any message.
            if (pdfFile is null)
            {
                return;
            }

            exportPath = pdfFile.TryGetLocalPath() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(exportPath))
            {
                return;
            }
        }

        // The sheet range is validated after the save dialog. An invalid range shows the error
        // toast and moves focus to the range field for correction.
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

        // Printer, pages per sheet and DPI are copied before the await. The background job
        // therefore uses the values from the moment printing started, even if the UI changes
        // meanwhile.
        var stampante = _stampanteSelezionata;
        var ppf = _paginePerFoglio;
        var dpi = _qualitaDpi;

        // Rimuovi evidenziazione errore precedente se c'è
        if (_errorHighlightedItemId is not null)
        {
            // Clearing the highlight id and the structure signature makes RicostruisciCardCoda
            // rebuild the cards without the red error style.
            _errorHighlightedItemId = null;
            _lastQueueCardStructureSignature = string.Empty;
            RicostruisciCardCoda();
        }
        ChiudiErrorToast();

        // The flag is true only while a physical print is being sent; the cancel button and its
        // spacer are shown for it. The finally resets the flag even when the job throws.
        _stampaFisicaInInvio = !isPdf;
        if (_stampaFisicaInInvio)
        {
            BtnAnnullaStampaAttiva.IsVisible = true;
            BtnStampaCancelSpacer.IsVisible = true;
        }

        EsitoOperazioneDto esito;
        try
        {
            // Progress is shown on the print button rather than the welcome overlay. The core call
            // captures only the local copies taken above.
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
            // A successful job clears the modified-since-print flag. A physical print also
            // triggers an immediate printer status refresh that is not awaited.
            _queueModifiedSinceLastPrint = false;
            if (!isPdf)
            {
                _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
            }
        }
        else
        {
            // An empty error from the core is replaced by a generic message, so the toast always
            // has text.
            var messaggioErrore = string.IsNullOrWhiteSpace(esito.Errore)
                ? "Si è verificato un errore imprevisto durante la preparazione del lavoro."
                : esito.Errore;

            // A message containing "annullata" counts as a user cancellation: no toast, the text
            // "STAMPA ANNULLATA" on the button and no shake.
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

        // The button is refreshed again at the end of every outcome, after the awaited error
        // feedback has finished.
        AggiornaStatoBottoneStampa();
    }

    /// <summary>
    /// Cancels the running print. It tells the core to stop, then, for a physical printer, removes
    /// that printer's active jobs from the system print queue. A toast then tells whether any job
    /// was actually removed.
    /// </summary>
    private async Task AnnullaStampaInCorsoAsync()
    {
        _core.CancelPrint();

        var printer = _stampanteSelezionata;
        var rimossi = 0;
        // Jobs are removed from the print queue only for a non-blank printer name that does not
        // contain "PDF".
        if (!string.IsNullOrWhiteSpace(printer) && !printer.Contains("PDF", StringComparison.OrdinalIgnoreCase))
        {
            // The queue removal runs on a worker thread, so the UI thread does not wait on the
            // print queue.
            rimossi = await Task.Run(() => WindowsPrinterStatusMonitor.CancelActiveJobs(printer));
        }

        MostraUndoToast(
            rimossi > 0
                ? "Lavoro rimosso dalla coda Windows (eventuali fogli già nella memoria della stampante verranno completati)"
                : "Annullamento stampa richiesto...",
            false);

        _ = AggiornaStatoStampanteLiveAsync(forzaSubito: true);
        AggiornaStatoBottoneStampa();
    }

    /// <summary>
    /// Colours the error toast for the current theme and acrylic state through
    /// ApplicaTransientAcrylicSuTopLevel. The background alpha is 232 (dark) or 240 (light) with
    /// acrylic and 250 without it, and every colour passes through CompensaColoreHdrStatic.
    /// </summary>
    private void ApplicaAcrylicSuErrorToast()
    {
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

    /// <summary>
    /// Stops the auto-close timer and closes the toast. Safe to call before any timer exists,
    /// thanks to the null-conditional Stop.
    /// </summary>
    private void ChiudiErrorToast()
    {
        _errorToastTimer?.Stop();
        ErrorToastPopup.IsOpen = false;
    }

    /// <summary>
    /// Shows the error toast and, when the failing document is found in the queue, marks its card
    /// red and scrolls to it. The lookup goes by id, then by exact name ignoring case, then by the
    /// first queue item whose name appears in the message.
    /// </summary>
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
        // An id of 0 is not used for lookup, so such an error goes straight to the name-based
        // searches.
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

        // The title gets the name from the queue when found, else the name the core reported, e.g.
        // "Errore di stampa — Report.pdf". Without either it is just the title.
        var nomeRaw = erroredIdx >= 0 ? _coda[erroredIdx].Nome : fileErroreNome;
        TxtErrorToastTitle.Text = !string.IsNullOrWhiteSpace(nomeRaw) ? $"{titolo} — {nomeRaw}" : titolo;
        TxtErrorToastMessage.Text = messaggio;
        // An already open popup is not reopened; only its colours are reapplied.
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
        // Each error creates a new timer after stopping the old one, so the countdown always
        // restarts from the latest error and the earlier timer cannot close the new toast.
        _errorToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
        _errorToastTimer.Tick += (_, _) => ChiudiErrorToast();
        _errorToastTimer.Start();

        if (erroredIdx >= 0 && erroredIdx < _coda.Count)
        {
            _errorHighlightedItemId = _coda[erroredIdx].Id;
            // Clearing the structure signature forces a full card rebuild, so the red style
            // reaches the card.
            _lastQueueCardStructureSignature = string.Empty;
            RicostruisciCardCoda();

            var targetIdx = erroredIdx;
            // Scrolling is posted at Loaded priority so it runs after the rebuilt cards have been
            // laid out and their positions can be measured.
            Avalonia.Threading.Dispatcher.UIThread.Post(
                () => ScorriEEvidenziaCardInCoda(targetIdx),
                Avalonia.Threading.DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// Reports an exception from a background operation as an error toast on the UI thread. Nothing
    /// is shown while the window is closing, checked both before posting and again when the post
    /// runs.
    /// </summary>
    private void GestisciEccezioneOperazione(string contesto, Exception ex)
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

    /// <summary>
    /// Runs lavoroBackground on a worker thread under _coreLock while showing progress in the
    /// welcome overlay or on the print button. A ticker advances the bar until the work ends; then
    /// the bar shows completion, waits briefly and restores the idle UI. A failed
    /// EsitoOperazioneDto skips the button's success state. If the work throws, the UI is reset and
    /// the exception rethrown.
    /// </summary>
    private async Task<T> EseguiConCaricamentoAsync<T>(
        bool inSchermataDrop,
        string titolo,
        string messaggioIniziale,
        Func<T> lavoroBackground,
        string? messaggioFinale = null)
    {
        _caricamentoAttivo = true;
        ChiudiDrawerCopie();
        // The bar starts at 8% and is captured by the ticker and the posted UI callbacks below.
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
                // Task.Delay throws when the token is cancelled, which ends the loop. Both awaits
                // of tickTask below swallow that exception.
                await Task.Delay(TimeSpan.FromMilliseconds(200), progressCts.Token);
                ticksElapsed++;
                // Each 200 ms tick adds 0.52/30: after 15 ticks (3 s) the bar is at 0.08 + 0.26 =
                // 0.34. From tick 30 on it holds at 0.60 until the work ends.
                progressVal = ticksElapsed < 30
                    ? 0.08 + (ticksElapsed / 30.0) * 0.52   // 0.08 → 0.60 in 6s
                    : 0.60;
                // UI changes are posted to the dispatcher because this loop runs on a thread-pool
                // thread.
                Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                {
                    if (inSchermataDrop) ImpostaProgressoWelcome(progressVal);
                    else AggiornaProgressoSuBottoneStampa(progressVal);
                });
            }
        });

        // Elapsed time is measured from before the lock wait, so waiting on another core job
        // counts toward the minimum success display below.
        var swStart = Stopwatch.StartNew();
        // Only one core job runs at a time. Here the progress animation is already running while
        // the lock is awaited.
        await _coreLock.WaitAsync();
        T risultato;
        try
        {
            risultato = await Task.Run(lavoroBackground);
        }
        catch
        {
            // A job that throws still stops the ticker, puts the progress UI back and ends the
            // loading state, so later requests are not ignored; the caller reports the error.
            await progressCts.CancelAsync();
            try { await tickTask; } catch { }
            if (inSchermataDrop) { WelcomeProgressPanel.IsVisible = false; WelcomeIdlePanel.IsVisible = true; }
            else RipristinaBottoneStampa();
            _caricamentoAttivo = false;
            throw;
        }
        finally
        {
            // The lock is released on both paths, before any completion delay, so the next core
            // job does not wait on the animations below.
            _coreLock.Release();
        }

        await progressCts.CancelAsync();
        try { await tickTask; } catch { }

        var completionMsg = string.IsNullOrWhiteSpace(messaggioFinale) ? "Completato!" : messaggioFinale;
        // Only an EsitoOperazioneDto with Ok false counts as an error here; any other result type
        // is treated as success.
        var haErrore = risultato is EsitoOperazioneDto esitoStampa && !esitoStampa.Ok;
        if (inSchermataDrop)
        {
            TxtWelcomeLoadStatus.Text = completionMsg;
            ImpostaProgressoWelcome(1.0);
            // The overlay holds at 100% for 260 ms before switching back to the idle panel.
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
                // The success state stays between 650 and 1100 ms, counting from start: a 300 ms
                // job waits 800 ms, and a 2 s job still waits 650 ms.
                await Task.Delay(Math.Clamp(1100 - elapsedMs, 650, 1100));
            }
            RipristinaBottoneStampa();
        }

        // The loading flag is cleared only after the UI is restored, so new requests are refused
        // until the completion display ends.
        _caricamentoAttivo = false;
        return risultato;
    }

    /// <summary>
    /// Maps a 0..1 ratio onto the 380-wide fill and a rounded percentage: 0.6 gives width 228 and
    /// "60%", and 1.3 is clamped to 380 and "100%".
    /// </summary>
    private void ImpostaProgressoWelcome(double ratio)
    {
        var clamped = Math.Clamp(ratio, 0, 1);
        WelcomeProgressFill.Width = 380 * clamped;
        TxtWelcomeLoadPercent.Text = $"{(int)Math.Round(clamped * 100)}%";
    }

    /// <summary>
    /// Gradient from the accent to the secondary colour, slanted slightly by its end point (1,
    /// 0.15). brillante moves both colours 14% toward white.
    /// </summary>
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

    /// <summary>
    /// Sweeps the shimmer layer once across the print button. It fades in while moving from -110,
    /// peaks at 0.95 opacity at 35% of 620 ms, and fades out past width + 40, with width at least
    /// 240. The animation is not awaited.
    /// </summary>
    private void AvviaShimmerBottoneStampa()
    {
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

    /// <summary>
    /// Shows a red error state on the print button for 1.7 s, after the 280 ms shake when
    /// requested. _stampaFeedbackTemporaneo is set for that whole time, then the normal button
    /// state is rebuilt.
    /// </summary>
    private async Task MostraStatoErroreBottoneStampaAsync(string titolo, string sottotitolo, bool shake)
    {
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

    /// <summary>
    /// Queue item drawn with the red error style after a failed print or load.
    /// </summary>
    private ulong? _errorHighlightedItemId;
    /// <summary>
    /// Auto-close timer of the error toast, replaced by a new instance on every error.
    /// </summary>
    private DispatcherTimer? _errorToastTimer;
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Restituisce una coppia di colori degradé (scuro, chiaro) per la copertina della card
    /// coda, a seconda dell'estensione del file. L'utente può vedere da lontano il tipo di file
    /// senza dover leggere l'estensione.
    /// </summary>
    private static (Color scuro, Color chiaro) OttieniGradienteCard(string nomeFile)
    {
        // GetExtension returns an empty string for a name without an extension, which falls to the
        // grey default. Upper-casing makes ".pdf" and ".PDF" match the same case.
        string ext = (System.IO.Path.GetExtension(nomeFile) ?? string.Empty).ToUpperInvariant();
        (Color c1, Color c2) = ext switch
        {
            ".PDF" => (Color.FromRgb(138, 0, 0), Color.FromRgb(245, 0, 0)),
            ".JPG" or ".JPEG" or ".BMP" => (Color.FromRgb(42, 22, 135), Color.FromRgb(88, 56, 232)),
            ".PNG" or ".TIF" or ".TIFF" or ".WEBP" => (Color.FromRgb(0, 108, 118), Color.FromRgb(0, 186, 202)),
            ".DOC" or ".DOCX" or ".ODT" => (Color.FromRgb(0, 72, 148), Color.FromRgb(0, 134, 245)),
            ".PPT" or ".PPTX" or ".ODP" => (Color.FromRgb(184, 50, 10), Color.FromRgb(242, 92, 34)),
            _ => (Color.FromRgb(52, 58, 70), Color.FromRgb(96, 106, 124)),
        };
        // Both colours pass through CompensaColoreHdrStatic, so card gradients are adjusted the
        // same way as the other colours of the window.
        return (CompensaColoreHdrStatic(c1), CompensaColoreHdrStatic(c2));
    }
}

    public partial class MainWindow
    {
        /// <summary>
        /// Rebuilds every queue card from _coda. The per-row lists (grids, transforms, chain
        /// controls, surfaces, shimmers) are cleared and refilled in queue order, so index i in
        /// each belongs to _coda[i]; colour switches and copies boxes are keyed by item id. Link
        /// indicators, glow lines and the slide-in animation compare against state kept across
        /// rebuilds, so only changes animate.
        /// </summary>
        private void RicostruisciCardCoda()
        {
            QueueCardsPanel.Children.Clear();
            _rowGrids.Clear();
            _rowCardSurfaces.Clear();
            _rowCardShimmers.Clear();
            // The hovered copies card is reset because the old controls are gone; pointer events
            // on the new cards set it again.
            _hoveredCopiesCardIdx = -1;
            _rowTransforms.Clear();
            _chainControls.Clear();
            _colorSwitches.Clear();
            _copiesTextBoxes.Clear();
            var colorControlNeutral = OttieniColoreControlloNeutro();
            var isDarkTheme = ActualThemeVariant == ThemeVariant.Dark;
            // The control base colour is the blend target used below to derive each card's
            // colorEnd, the tint of its icons and copies text.
            var baseControlColor = isDarkTheme
                ? Color.FromRgb(20, 24, 34)
                : Colors.White;
            // Shared background of the copies boxes on every card: a faint dark glass in the dark
            // theme, a faint white glass in the light one.
            IBrush switchHostBackgroundBrush = isDarkTheme
                ? new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(76, 20, 24, 34), 0),
                        new GradientStop(Color.FromArgb(54, 14, 18, 26), 1)
                    }
                }
                : new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(86, 255, 255, 255), 0),
                        new GradientStop(Color.FromArgb(54, 255, 255, 255), 1)
                    }
                };
            var deleteAccentColor = Color.FromRgb(200, 20, 30);
            // Every card's handlers share one scope: this window and the ids of this build.
            var scope = new QueueCardsScope { owner = this, activeCardIds = new HashSet<ulong>(_coda.Select(x => x.Id)) };

            // Each pass builds one row: chain column, shadow shell, card surface with icon, title,
            // controls and overlays. The row is then appended to QueueCardsPanel in queue order.
            for (int i = 0; i < _coda.Count; i++)
            {
                var item = _coda[i];
                var (colorA, colorB) = OttieniGradienteCard(item.Nome);
                // The card's events go to one handler object; the controls it acts on are set
                // once they are built, below.
                var handlers = new QueueCardHandlers { idx = i, item = item, scope = scope };
                // colorMid tints the card shadows. colorEnd is the right-hand card colour blended
                // 32% (dark) or 28% (light) toward the control base; icons and copies text are
                // contrasted against it.
                var colorMid = LerpColor(colorA, colorB, 0.55);
                var colorEnd = LerpColor(colorB, baseControlColor, isDarkTheme ? 0.32 : 0.28);
                // Copies text is dark when the core's contrast check says dark icons fit colorEnd
                // on the theme base, white otherwise.
                IBrush copiesTextBrush = NativeCore.ComputeContrastMode(colorEnd, OttieniColoreBaseTema()) == IconContrastMode.Dark
                    ? new SolidColorBrush(Color.FromRgb(24, 30, 42))
                    : Brushes.White;
                // Hover scale with 180 ms eased transitions on both axes, so handler changes to
                // the scale animate.
                var cardHoverScale = new ScaleTransform(1, 1)
                {
                    Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleXProperty,
                            Duration = TimeSpan.FromMilliseconds(180),
                            Easing = new CubicEaseOut()
                        },
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleYProperty,
                            Duration = TimeSpan.FromMilliseconds(180),
                            Easing = new CubicEaseOut()
                        }
                    }
                };

                // The 34-wide first column holds the chain link to the previous card; the card
                // sits in the second column. The 10 bottom margin plus the 95-high card gives the
                // 105 row pitch used when rows slide.
                var rowGrid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("34,*"),
                    Margin = new Thickness(0, 0, 0, 10),
                    ClipToBounds = false,
                    ZIndex = 1,
                    RenderTransform = new TranslateTransform
                    {
                        Transitions = new Transitions
                        {
                            new DoubleTransition
                            {
                                Property = TranslateTransform.YProperty,
                                Duration = TimeSpan.FromMilliseconds(210),
                                Easing = new CubicEaseOut()
                            }
                        }
                    }
                };
                // Every row adds a grid and a transform, including the first row, which has no
                // chain. The 210 ms Y transition lets RimuoviCardConAnimazioneAsync slide later
                // rows up.
                _rowGrids.Add(rowGrid);
                _rowTransforms.Add((TranslateTransform)rowGrid.RenderTransform!);

                // hasTop: this item is joined to the previous one; hasBottom: the next item is
                // joined to this one. Comparing with the state stored at the previous build gives
                // the just-linked and just-unlinked flags. An item never seen before counts every
                // present link as just linked.
                bool hasTop = i > 0 && item.UnisciAlPrecedente;
                bool hasBottom = i + 1 < _coda.Count && _coda[i + 1].UnisciAlPrecedente;
                bool hadPrev = _prevCardLinkStates.TryGetValue(item.Id, out var prevState);
                bool justLinkedTop = hasTop && (!hadPrev || !prevState.Top);
                bool justLinkedBottom = hasBottom && (!hadPrev || !prevState.Bottom);
                bool justUnlinkedTop = !hasTop && hadPrev && prevState.Top;
                bool justUnlinkedBottom = !hasBottom && hadPrev && prevState.Bottom;

                var linkActiveAccentColor = OttieniColoreAccentoTema();
                Control? chainCol = null;
                // Only cards after the first get a chain column, since the first card has no
                // previous document to join.
                if (i > 0)
                {
                    bool itemConnected = item.UnisciAlPrecedente;
                    // The 113-high canvas starts 61.5 above the row, so its bracket reaches from
                    // beside the previous card down beside this one.
                    var chainCanvas = new Grid
                    {
                        Width = 34,
                        Height = 113,
                        Margin = new Thickness(0, -61.5, 0, 0),
                        VerticalAlignment = VerticalAlignment.Top,
                        Transitions = new Avalonia.Animation.Transitions
                        {
                            new Avalonia.Animation.DoubleTransition
                            {
                                Property = Avalonia.Visual.OpacityProperty,
                                Duration = TimeSpan.FromMilliseconds(150)
                            }
                        }
                    };

                    // A joined card gets a solid accent bracket, an unjoined one two dashed
                    // segments. The gap between y 42 and 71 leaves room for the 28-high toggle
                    // centred in the 113-high canvas.
                    if (itemConnected)
                    {
                        var chainStroke = new SolidColorBrush(linkActiveAccentColor, 1.0);

                        var chainPath = new Avalonia.Controls.Shapes.Path
                        {
                            Stroke = chainStroke,
                            StrokeThickness = 1.9,
                            StrokeLineCap = PenLineCap.Round,
                            StrokeJoin = PenLineJoin.Round,
                            Data = Avalonia.Media.Geometry.Parse("M 34,4 L 24,4 Q 16,4 16,12 L 16,42 M 16,71 L 16,101 Q 16,109 24,109 L 34,109"),
                            IsHitTestVisible = false
                        };
                        // The solid bracket fades in over 320 ms only on the build where the link
                        // first appears; later rebuilds draw it at full opacity.
                        if (justLinkedTop)
                        {
                            chainPath.Opacity = 0;
                            var fadeInChain = new Avalonia.Animation.Animation
                            {
                                Duration = TimeSpan.FromMilliseconds(320),
                                Easing = new CubicEaseOut(),
                                FillMode = FillMode.Forward,
                                Children =
                                {
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(0.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 0.0) } },
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(1.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 1.0) } }
                                }
                            };
                            fadeInChain.RunAsync(chainPath);
                        }
                        chainCanvas.Children.Add(chainPath);
                    }
                    else
                    {
                        var chainStroke = new SolidColorBrush(Color.FromArgb(135, 92, 102, 118), 1.0);

                        chainCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
                        {
                            StartPoint = new Avalonia.Point(16, 12),
                            EndPoint = new Avalonia.Point(16, 42),
                            Stroke = chainStroke,
                            StrokeThickness = 1.35,
                            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double>(3.0, 3.0),
                            IsHitTestVisible = false
                        });
                        chainCanvas.Children.Add(new Avalonia.Controls.Shapes.Line
                        {
                            StartPoint = new Avalonia.Point(16, 71),
                            EndPoint = new Avalonia.Point(16, 101),
                            Stroke = chainStroke,
                            StrokeThickness = 1.35,
                            StrokeDashArray = new Avalonia.Collections.AvaloniaList<double>(3.0, 3.0),
                            IsHitTestVisible = false
                        });
                        // A link removed since the last build leaves a solid copy of the bracket
                        // over the dashed lines, which fades out in 340 ms.
                        if (justUnlinkedTop)
                        {
                            var fadeOutBreak = new Avalonia.Animation.Animation
                            {
                                Duration = TimeSpan.FromMilliseconds(340),
                                Easing = new CubicEaseInOut(),
                                FillMode = FillMode.Forward,
                                Children =
                                {
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(0.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 1.0) } },
                                    new KeyFrame { Cue = new Avalonia.Animation.Cue(1.0), Setters = { new Setter(Avalonia.Visual.OpacityProperty, 0.0) } }
                                }
                            };
                            var breakPath = new Avalonia.Controls.Shapes.Path
                            {
                                Stroke = new SolidColorBrush(linkActiveAccentColor, 1.0),
                                StrokeThickness = 1.9,
                                StrokeLineCap = PenLineCap.Round,
                                StrokeJoin = PenLineJoin.Round,
                                Data = Avalonia.Media.Geometry.Parse("M 34,4 L 24,4 Q 16,4 16,12 L 16,42 M 16,71 L 16,101 Q 16,109 24,109 L 34,109"),
                                IsHitTestVisible = false
                            };
                            chainCanvas.Children.Add(breakPath);
                            fadeOutBreak.RunAsync(breakPath);
                        }
                    }

                    // The toggle shows a chain icon in the accent colour when joined and a cut
                    // icon in the neutral colour when not. The class and tooltip follow the same
                    // state.
                    var linkToggleButton = new Button
                    {
                        Width = 28,
                        Height = 28,
                        CornerRadius = new CornerRadius(6),
                        Padding = new Thickness(0),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Center,
                        Margin = new Thickness(2, 0, 0, 0),
                        Content = itemConnected ? CreaIconaAdattiva("Link Icon", 15, 19, linkActiveAccentColor, false, "⛓") : CreaIconaAdattiva("unlink icon", 15, 15, colorControlNeutral, false, "✂")
                    };
                    linkToggleButton.Classes.Add(itemConnected ? "link-active-btn" : "fluent-glass");
                    ToolTip.SetTip(linkToggleButton, itemConnected ? "Scollega dal documento precedente" : "Unisci al documento precedente");
                    linkToggleButton.Click += handlers.OnLinkClick;
                    linkToggleButton.PointerEntered += handlers.OnLinkButtonPointerEntered;
                    chainCanvas.Children.Add(linkToggleButton);

                    Grid.SetColumn(chainCanvas, 0);
                    rowGrid.Children.Add(chainCanvas);
                    chainCol = chainCanvas;
                }
                // The first card stores null, keeping _chainControls index-aligned with the queue
                // for the removal and drag code.
                _chainControls.Add(chainCol);

                var cardMagnetTransform = new TranslateTransform
                {
                    Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = TranslateTransform.XProperty,
                            Duration = TimeSpan.FromMilliseconds(140),
                            Easing = new CubicEaseOut()
                        },
                        new DoubleTransition
                        {
                            Property = TranslateTransform.YProperty,
                            Duration = TimeSpan.FromMilliseconds(140),
                            Easing = new CubicEaseOut()
                        }
                    }
                };
                // Resting shadow tinted with the card's mid colour plus a faint black shadow.
                // shadowHover is the deeper, wider pair used while the pointer is over the card.
                var shadowBase = new BoxShadows(
                    new BoxShadow
                    {
                        OffsetX = 0,
                        OffsetY = 4,
                        Blur = 14,
                        Spread = 0,
                        Color = Color.FromArgb(118, colorMid.R, colorMid.G, colorMid.B)
                    },
                    new[]
                    {
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 2,
                            Blur = 6,
                            Spread = 0,
                            Color = Color.FromArgb(32, 0, 0, 0)
                        }
                    });
                var shadowHover = new BoxShadows(
                    new BoxShadow
                    {
                        OffsetX = 0,
                        OffsetY = 7,
                        Blur = 20,
                        Spread = 1.2,
                        Color = Color.FromArgb(165, colorMid.R, colorMid.G, colorMid.B)
                    },
                    new[]
                    {
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 3,
                            Blur = 8,
                            Spread = 0,
                            Color = Color.FromArgb(42, 0, 0, 0)
                        }
                    });

                var cardSlideWrapper = new Border { ClipToBounds = false };
                var cardShadowShell = new Border
                {
                    Height = 95,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = false,
                    BoxShadow = shadowBase,
                    RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
                    RenderTransform = cardHoverScale
                };
                // The error style wins over the undo pulse: an item that is both gets only the red
                // style.
                bool isErrorHighlight = _errorHighlightedItemId.HasValue && item.Id == _errorHighlightedItemId.Value;
                bool isUndoPulseHighlight = !isErrorHighlight && _undoPulseItemId.HasValue && item.Id == _undoPulseItemId.Value;
                if (isErrorHighlight)
                {
                    cardShadowShell.BorderBrush = Brushes.White;
                    cardShadowShell.BorderThickness = new Thickness(1.6);
                    cardShadowShell.BoxShadow = new BoxShadows(
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 0,
                            Blur = 18,
                            Spread = 2.4,
                            Color = Color.FromArgb(220, 255, 56, 76)
                        },
                        new[]
                        {
                            new BoxShadow
                            {
                                OffsetX = 0,
                                OffsetY = 3,
                                Blur = 10,
                                Color = Color.FromArgb(160, 0, 0, 0)
                            }
                        });
                }
                else if (isUndoPulseHighlight)
                {
                    // "Ripristina" feedback: an accent-colored halo pulses around the item that came back.
                    var pulseAccent = OttieniColoreAccentoTema();
                    cardShadowShell.BoxShadow = new BoxShadows(
                        new BoxShadow
                        {
                            OffsetX = 0,
                            OffsetY = 0,
                            Blur = 18,
                            Spread = 2,
                            Color = Color.FromArgb(205, pulseAccent.R, pulseAccent.G, pulseAccent.B)
                        },
                        new[]
                        {
                            new BoxShadow
                            {
                                OffsetX = 0,
                                OffsetY = 3,
                                Blur = 8,
                                Color = Color.FromArgb(65, 0, 0, 0)
                            }
                        });
                }
                // The surface border is red for an error, white for an undo pulse and transparent
                // otherwise, over the card's left-to-right gradient.
                var cardSurface = new Border
                {
                    Height = 95,
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    BorderBrush = isErrorHighlight ? new SolidColorBrush(Color.FromRgb(255, 50, 70)) : isUndoPulseHighlight ? new SolidColorBrush(Colors.White) : Brushes.Transparent,
                    BorderThickness = isErrorHighlight ? new Thickness(2.4) : isUndoPulseHighlight ? new Thickness(2) : new Thickness(0),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(colorA, 0),
                            new GradientStop(colorB, 1)
                        }
                    }
                };

                var cardInnerRoot = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("94,*")
                };
                // The icon is 84×100 in a 94-wide column of a 95-high card, and the negative
                // bottom margin on its hit box lets it reach below the card edge.
                var fileIconControl = CreaIconaFileEsterna(item.Nome, 84, 100);

                var iconScale = new ScaleTransform(1, 1)
                {
                    Transitions = new Transitions
                    {
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleXProperty,
                            Duration = TimeSpan.FromMilliseconds(130),
                            Easing = new CubicEaseOut()
                        },
                        new DoubleTransition
                        {
                            Property = ScaleTransform.ScaleYProperty,
                            Duration = TimeSpan.FromMilliseconds(130),
                            Easing = new CubicEaseOut()
                        }
                    }
                };
                var iconHitBox = new Border
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(6, 10, 0, -20),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    RenderTransformOrigin = new RelativePoint(0.5, 1.0, RelativeUnit.Relative),
                    RenderTransform = iconScale,
                    Child = fileIconControl
                };
                ToolTip.SetTip(iconHitBox, "Mostra la prima pagina di questo documento");
                iconHitBox.PointerEntered += handlers.OnIconPointerEntered;
                iconHitBox.PointerExited += handlers.OnIconPointerExited;
                iconHitBox.PointerPressed += handlers.OnIconPointerPressed;
                iconHitBox.PointerReleased += handlers.OnIconPointerReleased;
                Grid.SetColumn(iconHitBox, 0);
                cardInnerRoot.Children.Add(iconHitBox);

                var textAndTopRow = new Grid
                {
                    Margin = new Thickness(4, 8, 8, 8),
                    RowDefinitions = new RowDefinitions("Auto,Auto,*")
                };
                // The drag zone covers the name and subtitle rows but stops 42 from the right,
                // where the delete button sits.
                var dragZone = new Border
                {
                    Background = Brushes.Transparent,
                    Cursor = new Cursor(StandardCursorType.Hand),
                    Margin = new Thickness(-4, -8, 42, 4)
                };
                Grid.SetRow(dragZone, 0);
                Grid.SetRowSpan(dragZone, 2);
                ToolTip.SetTip(dragZone, "Trascina per riordinare nella coda • Slide rapido a destra/sinistra per rimuovere");

                dragZone.PointerExited += handlers.OnDragZonePointerExited;
                dragZone.PointerPressed += handlers.OnDragZonePointerPressed;

                textAndTopRow.Children.Add(dragZone);

                var fileNameAndDeleteRow = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("*,Auto")
                };
                var fileNameText = new TextBlock
                {
                    Text = item.Nome,
                    FontSize = 14,
                    FontWeight = FontWeight.SemiBold,
                    Foreground = Brushes.White,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 6, 0),
                    IsHitTestVisible = false
                };
                Grid.SetColumn(fileNameText, 0);
                fileNameAndDeleteRow.Children.Add(fileNameText);

                var deleteButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Content = CreaIconaAdattiva("cancella_card", 15, 15, deleteAccentColor, false, "✕")
                };
                deleteButton.Classes.Add("card-acrylic-danger");
                ToolTip.SetTip(deleteButton, "Rimuovi file dalla coda");
                // Hovering the delete button sets its opacity to 1, in addition to the handler's
                // own reaction.
                deleteButton.PointerEntered += (sender, _) => ((Button)sender!).Opacity = 1.0;
                deleteButton.PointerEntered += handlers.OnRemoveButtonPointerEntered;
                deleteButton.Click += handlers.OnRemoveClick;
                Grid.SetColumn(deleteButton, 1);
                fileNameAndDeleteRow.Children.Add(deleteButton);
                Grid.SetRow(fileNameAndDeleteRow, 0);
                textAndTopRow.Children.Add(fileNameAndDeleteRow);

                // Subtitle of selected over total pages and the page range, e.g. "Pag. (3/10)  •
                // 1-3".
                var subtitleText = new TextBlock
                {
                    Text = $"Pag. ({item.PagineSelezionateCount}/{item.NumPagine})  •  {item.IntervalloPagine}",
                    FontSize = 11,
                    Foreground = new SolidColorBrush(Color.FromArgb(218, 255, 255, 255)),
                    Margin = new Thickness(0, -4, 0, 0),
                    IsHitTestVisible = false
                };
                Grid.SetRow(subtitleText, 1);
                textAndTopRow.Children.Add(subtitleText);

                var bottomActionRow = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Spacing = 6
                };

                var selectPageButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Content = CreaIconaAdattiva("seleziona_pagine", 17, 17, colorEnd, false, "📄")
                };
                selectPageButton.Classes.Add("card-acrylic");
                ToolTip.SetTip(selectPageButton, "Seleziona pagine da stampare");
                selectPageButton.Click += handlers.OnPageSelectorClick;
                bottomActionRow.Children.Add(selectPageButton);

                var copiesTextBox = new TextBox
                {
                    Text = $"{item.Copie}",
                    Foreground = copiesTextBrush,
                    CaretBrush = copiesTextBrush,
                    Width = 36,
                    Height = 32,
                    MaxLength = 3
                };
                copiesTextBox.Classes.Add("card-acrylic-copies");
                // Copies boxes are stored by item id, so a box can still be found after queue
                // indices change.
                _copiesTextBoxes[item.Id] = copiesTextBox;
                copiesTextBox.GotFocus += handlers.OnCopiesGotFocus;
                copiesTextBox.KeyDown += handlers.OnCopiesKeyDown;
                copiesTextBox.LostFocus += handlers.OnCopiesLostFocus;

                var copiesBoxHost = new Border
                {
                    Width = 36,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Background = switchHostBackgroundBrush,
                    BorderThickness = new Thickness(0),
                    BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 2, Blur = 6, Color = Color.FromArgb(38, 0, 0, 0) }),
                    Child = copiesTextBox
                };
                ToolTip.SetTip(copiesBoxHost, "Numero copie (digita direttamente, scorri con rotellina o usa +/-)");
                // Hovering the box records it for the wheel and opens the +/- drawer.
                copiesBoxHost.PointerEntered += handlers.OnCopiesPointerEntered;
                copiesBoxHost.PointerExited += handlers.OnCopiesPointerExited;
                bottomActionRow.Children.Add(copiesBoxHost);

                // The switch is built with the queue index i; its click handler reads _coda[i] at
                // click time and ignores the click when i is past the end of the queue.
                var colorSwitcher = CreaSwitcherColoreAnimato(i, item);
                _colorSwitches[item.Id] = colorSwitcher;
                bottomActionRow.Children.Add(colorSwitcher.RootBorder);

                // The lock button's icon and tooltip show whether the document's sheets stay
                // grouped or its pages flow on.
                bool blockSheetEnd = item.BloccaFineFoglio;
                var lockButton = new Button
                {
                    Width = 32,
                    Height = 32,
                    CornerRadius = new CornerRadius(6),
                    Padding = new Thickness(0),
                    Content = blockSheetEnd
                        ? CreaIconaAdattiva("lucchetto_chiuso", 16, 16, colorEnd, false, "🔒")
                        : CreaIconaAdattiva("lucchetto_aperto", 16, 16, colorEnd, false, "🔓")
                };
                lockButton.Classes.Add("card-acrylic");
                ToolTip.SetTip(lockButton, blockSheetEnd
                    ? "Lucchetto chiuso: i fogli restano raggruppati e le copie ripetono la stampa"
                    : "Lucchetto aperto: flusso continuo delle pagine sui fogli");
                lockButton.Click += handlers.OnLockClick;
                lockButton.PointerEntered += handlers.OnLockButtonPointerEntered;
                bottomActionRow.Children.Add(lockButton);

                var topRowBottomPadding = new Border
                {
                    Background = Brushes.Transparent,
                    Margin = new Thickness(-4, 0, -8, -8),
                    Padding = new Thickness(4, 2, 8, 8),
                    Child = bottomActionRow
                };
                Grid.SetRow(topRowBottomPadding, 2);
                textAndTopRow.Children.Add(topRowBottomPadding);

                Grid.SetColumn(textAndTopRow, 1);
                cardInnerRoot.Children.Add(textAndTopRow);

                // The glow overlay is built only when there is a link or a just-removed link, so
                // plain cards keep the simpler child tree.
                if (hasTop | hasBottom | justUnlinkedTop | justUnlinkedBottom)
                {
                    var innerOverlayCanvas = new Grid { ClipToBounds = true };
                    cardInnerRoot.ZIndex = 1;
                    innerOverlayCanvas.Children.Add(cardInnerRoot);

                    // Glow brushes come from theme resources. When a resource is missing, its glow
                    // line is not drawn at all.
                    IBrush? glowTopBrush = this.TryFindResource("Win11CardLinkGlowTopBrush", ActualThemeVariant, out var glowTopResource)
                        ? glowTopResource as IBrush
                        : null;
                    IBrush? glowBottomBrush = this.TryFindResource("Win11CardLinkGlowBottomBrush", ActualThemeVariant, out var glowBottomResource)
                        ? glowBottomResource as IBrush
                        : null;

                    if ((hasTop || justUnlinkedTop) && glowTopBrush != null)
                    {
                        var topGlowLine = new Border { Background = glowTopBrush, IsHitTestVisible = false, ZIndex = 2 };
                        // The origin sits on the card's top edge, so the scale in AnimaGlowLink
                        // grows the line out of that edge; the bottom line uses the bottom edge.
                        topGlowLine.RenderTransformOrigin = new RelativePoint(0, 0, RelativeUnit.Relative);
                        innerOverlayCanvas.Children.Add(topGlowLine);
                        if (justLinkedTop)
                        {
                            AnimaGlowLink(topGlowLine, true);
                        }
                        else if (justUnlinkedTop)
                        {
                            AnimaGlowLink(topGlowLine, false);
                        }
                    }
                    if ((hasBottom || justUnlinkedBottom) && glowBottomBrush != null)
                    {
                        var bottomGlowLine = new Border { Background = glowBottomBrush, IsHitTestVisible = false, ZIndex = 2 };
                        bottomGlowLine.RenderTransformOrigin = new RelativePoint(0, 1, RelativeUnit.Relative);
                        innerOverlayCanvas.Children.Add(bottomGlowLine);
                        if (justLinkedBottom)
                        {
                            AnimaGlowLink(bottomGlowLine, true);
                        }
                        else if (justUnlinkedBottom)
                        {
                            AnimaGlowLink(bottomGlowLine, false);
                        }
                    }
                    cardSurface.Child = innerOverlayCanvas;
                }
                else
                {
                    cardSurface.Child = cardInnerRoot;
                }

                // The sheen bar parks at -160, left of the card, and is skewed 22° so its sweep
                // runs at a slant.
                var cardSheenTransform = new TranslateTransform(-160, 0);
                var cardSheenSkew = new TransformGroup
                {
                    Children =
                    {
                        new SkewTransform(-22, 0),
                        cardSheenTransform
                    }
                };
                // Skewed sweep bar of the card sheen.
                var cardSheenBar = new Border
                {
                    Width = 118,
                    Height = 135,
                    HorizontalAlignment = HorizontalAlignment.Left,
                    VerticalAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, -20, 0, -20),
                    Background = new LinearGradientBrush
                    {
                        StartPoint = new RelativePoint(0.0, 0.35, RelativeUnit.Relative),
                        EndPoint = new RelativePoint(1.0, 0.65, RelativeUnit.Relative),
                        GradientStops =
                        {
                            new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.0),
                            new GradientStop(Color.FromArgb(72, 255, 255, 255), 0.32),
                            new GradientStop(Color.FromArgb(210, 255, 255, 255), 0.5),
                            new GradientStop(Color.FromArgb(72, 255, 255, 255), 0.68),
                            new GradientStop(Color.FromArgb(0, 255, 255, 255), 1.0)
                        }
                    },
                    IsHitTestVisible = false,
                    RenderTransform = cardSheenSkew
                };

                // Soft diagonal glow behind the sweep bar, clipped to the card like the bar.
                var cardSheenAmbient = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    IsHitTestVisible = false,
                    Opacity = 0.0
                };
                cardSheenAmbient.Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
                    EndPoint = new RelativePoint(1.0, 1.0, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(62, 255, 255, 255), 0.0),
                        new GradientStop(Color.FromArgb(14, 255, 255, 255), 0.52),
                        new GradientStop(Color.FromArgb(44, 255, 255, 255), 1.0)
                    }
                };
                var cardSheenHost = new Grid
                {
                    ClipToBounds = true,
                    IsHitTestVisible = false
                };
                cardSheenHost.Children.Add(cardSheenAmbient);
                cardSheenHost.Children.Add(cardSheenBar);

                var cardSheenOverlay = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    ClipToBounds = true,
                    Opacity = 0.0,
                    IsHitTestVisible = false,
                    ZIndex = 10,
                    Child = cardSheenHost
                };

                // Shimmer entries are added in queue order with no activity and no boost.
                // AggiornaEvidenziazioneCardDaFacciata and ScorriEEvidenziaCardInCoda set those
                // fields later.
                _rowCardShimmers.Add(new CardShimmerVisual
                {
                    ItemId = item.Id,
                    RootHost = cardSheenOverlay,
                    SheenBar = cardSheenBar,
                    AmbientGlow = cardSheenAmbient,
                    SheenTx = cardSheenTransform,
                    IsActive = false,
                    BoostStartMs = 0,
                    BoostUntilMs = 0
                });

                var sheenClipHost = new Grid
                {
                    ClipToBounds = true
                };
                // The content already in cardSurface is moved into sheenClipHost, so the sheen
                // overlay and the error chip sit above it in the same clip. It is detached first
                // because a control can have only one parent.
                var underlyingCardContentControl = cardSurface.Child;
                cardSurface.Child = null;
                if (underlyingCardContentControl != null)
                    sheenClipHost.Children.Add(underlyingCardContentControl);
                sheenClipHost.Children.Add(cardSheenOverlay);
                if (isErrorHighlight)
                {
                    sheenClipHost.Children.Add(new Border
                    {
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(6, 1.5),
                        HorizontalAlignment = HorizontalAlignment.Left,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(8, 6, 0, 0),
                        Background = new SolidColorBrush(Color.FromArgb(236, 224, 36, 56)),
                        BorderBrush = new SolidColorBrush(Color.FromArgb(180, 255, 190, 196)),
                        BorderThickness = new Thickness(1),
                        IsHitTestVisible = false,
                        Child = new TextBlock
                        {
                            Text = "⚠ Errore file",
                            FontSize = 9.5,
                            FontWeight = FontWeight.Bold,
                            Foreground = Brushes.White
                        }
                    });
                }
                cardSurface.Child = sheenClipHost;
                // The link state of this build is stored for the next rebuild's just-linked and
                // just-unlinked checks.
                _prevCardLinkStates[item.Id] = (hasTop, hasBottom);

                _rowCardSurfaces.Add(cardSurface);

                cardShadowShell.Child = cardSurface;
                var cardMagnetHost = new Border
                {
                    ClipToBounds = false,
                    RenderTransform = cardMagnetTransform,
                    Child = cardShadowShell
                };
                cardSlideWrapper.Child = cardMagnetHost;

                // The handler object gets the controls it animates only now, after all of them
                // exist.
                handlers.iconScale = iconScale;
                handlers.iconHitBox = iconHitBox;
                handlers.cardHoverScale = cardHoverScale;
                handlers.cardMagnetTx = cardMagnetTransform;
                handlers.cardShadowShell = cardShadowShell;
                // The shadow the card returns to after hover: the error or undo-pulse halo when set.
                handlers.shadowBase = cardShadowShell.BoxShadow;
                handlers.shadowHover = shadowHover;
                handlers.rowGrid = rowGrid;
                handlers.dragZone = dragZone;
                handlers.cardSurface = cardSurface;
                handlers.copieTextBox = copiesTextBox;
                handlers.copieHost = copiesBoxHost;
                handlers.cardSlideWrapper = cardSlideWrapper;
                // Hover scales the card, lifts its shadow and pulls it a little toward the pointer.
                cardShadowShell.PointerEntered += handlers.OnCardPointerEntered;
                cardShadowShell.PointerMoved += handlers.OnCardPointerMoved;
                cardShadowShell.PointerExited += handlers.OnCardPointerExited;

                // Entry animation - slide in from the left
                if (!_cardGiaAnimate.Contains(item.Id))
                {
                    // Only the first build that shows an item slides it in from -380; later
                    // rebuilds leave it in place. RimuoviCardConAnimazioneAsync drops the id, so
                    // an item brought back slides in again.
                    _cardGiaAnimate.Add(item.Id);
                    cardSlideWrapper.RenderTransform = new TranslateTransform(-380, 0);
                    var fromLeftTimeline = new Avalonia.Animation.Animation
                    {
                        Duration = TimeSpan.FromMilliseconds(420),
                        Easing = new QuarticEaseOut(),
                        FillMode = FillMode.Forward,
                        Children =
                        {
                            new KeyFrame
                            {
                                Cue = new Avalonia.Animation.Cue(0.0),
                                Setters = { new Setter(TranslateTransform.XProperty, -380.0) }
                            },
                            new KeyFrame
                            {
                                Cue = new Avalonia.Animation.Cue(1.0),
                                Setters = { new Setter(TranslateTransform.XProperty, 0.0) }
                            }
                        }
                    };
                    // The slide-in is not awaited, so the loop goes on building rows while earlier
                    // ones animate.
                    fromLeftTimeline.RunAsync(cardSlideWrapper);
                }

                Grid.SetColumn(cardSlideWrapper, 1);
                rowGrid.Children.Add(cardSlideWrapper);
                QueueCardsPanel.Children.Add(rowGrid);
            }

            // Link states of items no longer in the queue are dropped, so the map does not grow
            // with removed items. If an id comes back later, it is treated as never seen.
            // The keys are copied with ToList before removing, because removing from a dictionary
            // while enumerating its keys would throw.
            foreach (var missingCardId in _prevCardLinkStates.Keys.Where(id => !scope.activeCardIds.Contains(id)).ToList())
                _prevCardLinkStates.Remove(missingCardId);
        }

        /// <summary>
        /// Set while a frame for the card sheen is requested, so a second call does not start a
        /// second frame chain.
        /// </summary>
        private bool _shimmerFrameRichiesto;

        /// <summary>
        /// Grows a link glow line out of the edge its RenderTransformOrigin names (comparsa) or
        /// shrinks it back into it, fading with the scale.
        /// </summary>
        private void AnimaGlowLink(Border glow, bool comparsa)
        {
            // When comparsa is true, opacity and vertical scale go 0 → 1 in 300 ms with ease-out;
            // otherwise they go 1 → 0 with ease-in. FillMode.Forward keeps the end values.
            double da = comparsa ? 0.0 : 1.0;
            double a = comparsa ? 1.0 : 0.0;
            glow.Opacity = da;
            glow.RenderTransform = new ScaleTransform(1.0, da);
            var glowAnim = new Avalonia.Animation.Animation
            {
                Duration = TimeSpan.FromMilliseconds(300),
                Easing = comparsa ? new CubicEaseOut() : new CubicEaseIn(),
                FillMode = FillMode.Forward,
                Children =
                {
                    new KeyFrame { Cue = new Avalonia.Animation.Cue(0.0), Setters = { new Setter(ScaleTransform.ScaleYProperty, da), new Setter(Avalonia.Visual.OpacityProperty, da) } },
                    new KeyFrame { Cue = new Avalonia.Animation.Cue(1.0), Setters = { new Setter(ScaleTransform.ScaleYProperty, a), new Setter(Avalonia.Visual.OpacityProperty, a) } }
                }
            };
            glowAnim.RunAsync(glow);
        }

        /// <summary>
        /// A face shows document docIdx when one of its cells holds it; faces without cell lists
        /// name their documents in FileSinistra and FileDestra.
        /// </summary>
        private static bool FacciataContieneFile(InfoFacciataDto info, int docIdx)
        {
            // Cell lists take precedence: a face with cells [0, 0, 2] contains documents 0 and 2,
            // whatever FileSinistra and FileDestra say.
            if (info.FileCelle is { Count: > 0 })
                return info.FileCelle.Contains(docIdx);
            return info.FileSinistra == docIdx || info.FileDestra == docIdx;
        }

        /// <summary>
        /// Marks with the soft card glow the documents on the current face; with scorri the queue
        /// scrolls to the first of them, and with anima that card also flashes.
        /// </summary>
        private void AggiornaEvidenziazioneCardDaFacciata(bool scorri, bool anima)
        {
            // An out-of-range current face, such as -1, leaves info null, which switches every
            // card's glow off.
            InfoFacciataDto? info = _paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count
                ? _infoFacciate[_paginaCorrenteIdx]
                : null;
            int primaCard = -1;
            for (int i = 0; i < _rowCardShimmers.Count; i++)
            {
                // Card i is checked against document index i, so this relies on _rowCardShimmers
                // being in queue order, as RicostruisciCardCoda builds it.
                bool attiva = info != null && FacciataContieneFile(info, i);
                _rowCardShimmers[i].IsActive = attiva;
                if (attiva && primaCard < 0)
                    primaCard = i;
            }
            AggiornaShimmerCard();
            if (scorri && primaCard >= 0)
            {
                if (anima)
                    ScorriEEvidenziaCardInCoda(primaCard);
                else
                    CentraCardNellaCoda(primaCard);
            }
        }

        /// <summary>
        /// Scrolls the queue smoothly so card idx sits in the middle of the viewport, as far as
        /// the scroll range allows.
        /// </summary>
        private void CentraCardNellaCoda(int idx)
        {
            if (idx < 0 || idx >= _rowGrids.Count)
                return;
            // Nothing scrolls when all content fits the viewport (a range of 1 px or less).
            double maxOffset = QueueScrollViewer.Extent.Height - QueueScrollViewer.Viewport.Height;
            if (maxOffset <= 1d)
                return;
            // The row's top in viewport coordinates; before layout the 105 px row pitch stands in.
            double rowTop = _rowGrids[idx].TranslatePoint(new Point(0, 0), QueueScrollViewer)?.Y
                ?? idx * 105.0 - QueueScrollViewer.Offset.Y;
            // The target puts the card's middle (47.5, half its 95 height) at the viewport middle:
            // offset 200, row top 300 and viewport 400 give 200 + 300 + 47.5 − 200 = 347.5, then
            // the result is clamped to 0..maxOffset.
            double target = Math.Clamp(QueueScrollViewer.Offset.Y + rowTop + 47.5 - QueueScrollViewer.Viewport.Height * 0.5, 0, maxOffset);
            double delta = Math.Abs(target - QueueScrollViewer.Offset.Y);
            // Duration grows with distance as 340 + 0.35·delta, clamped to 360–680 ms: 50 px takes
            // 360 ms and 600 px takes 550 ms.
            AvviaScrollCodaMorbido(target, Math.Clamp(340d + (delta * 0.35d), 360d, 680d));
        }

        /// <summary>
        /// Brings card idx into view and sweeps its sheen across it once.
        /// </summary>
        private void ScorriEEvidenziaCardInCoda(int idx)
        {
            CentraCardNellaCoda(idx);
            if (idx < 0 || idx >= _rowCardShimmers.Count)
                return;
            var shimmer = _rowCardShimmers[idx];
            // Opens a 900 ms boost window from now; AggiornaShimmerCard draws the sweep frame by
            // frame while the clock is inside it.
            shimmer.BoostStartMs = _shimmerClock.Elapsed.TotalMilliseconds;
            shimmer.BoostUntilMs = shimmer.BoostStartMs + 900;
            AggiornaShimmerCard();
        }

        /// <summary>
        /// Draws every card's sheen: active cards keep the ambient glow, a card inside its boost
        /// window has the bar sweep across it. Frames are requested only while a sweep runs.
        /// </summary>
        private void AggiornaShimmerCard()
        {
            double now = _shimmerClock.Elapsed.TotalMilliseconds;
            bool sweepInCorso = false;
            foreach (var shimmer in _rowCardShimmers)
            {
                bool boost = now < shimmer.BoostUntilMs;
                // p is the sweep progress. At 450 ms into the 900 ms boost, p = 0.5, the ambient
                // glow is 0.8 and, on a 300-wide card, the bar is at -160 + 0.5·500 = 90.
                double p = boost ? Math.Clamp((now - shimmer.BoostStartMs) / (shimmer.BoostUntilMs - shimmer.BoostStartMs), 0, 1) : 0;
                sweepInCorso |= boost;
                // The overlay is visible for an active card (glow 0.6) or during a boost;
                // otherwise it is hidden entirely.
                shimmer.RootHost.Opacity = shimmer.IsActive || boost ? 1.0 : 0.0;
                shimmer.AmbientGlow.Opacity = boost ? 1.0 - 0.4 * p : shimmer.IsActive ? 0.6 : 0.0;
                // The bar parks at -160, left of the card, and crosses to past its right edge.
                shimmer.SheenTx.X = boost ? -160 + p * (shimmer.RootHost.Bounds.Width + 200) : -160;
            }
            // One frame is requested at a time. Each callback clears the flag and redraws, which
            // asks for another frame only while a sweep still runs, so the chain stops once every
            // boost has expired.
            if (sweepInCorso && !_shimmerFrameRichiesto && !_windowClosing && TopLevel.GetTopLevel(this) is { } topLevel)
            {
                _shimmerFrameRichiesto = true;
                topLevel.RequestAnimationFrame(_ =>
                {
                    _shimmerFrameRichiesto = false;
                    AggiornaShimmerCard();
                });
            }
        }
    }

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Removes queue item idx with a shrink-and-fade animation, records an undo entry, deletes
        /// the item from _coda and resyncs with the core. _eliminazioneCardInCorso stays set for
        /// the whole run and is cleared in finally. Since the queue may change during the 260 ms
        /// animation, the item is checked by id before removal.
        /// </summary>
        private async Task RimuoviCardConAnimazioneAsync(int idx, ulong itemId, Border cardShadowShell)
        {
            if (idx < 0 || idx >= _coda.Count) return;
            _eliminazioneCardInCorso = true;
            ChiudiDrawerCopie();
            try
            {
                if (idx < _rowGrids.Count)
                {
                    // The fading row stops taking input and is drawn above its neighbours while it
                    // shrinks.
                    _rowGrids[idx].IsHitTestVisible = false;
                    _rowGrids[idx].ZIndex = 30;
                }
                // Nasconde gli indicatori di connessione adiacenti per evitare
                // la doppia linea verticale durante la scomparsa della card.
                if (idx < _chainControls.Count && _chainControls[idx] != null)
                    _chainControls[idx]!.Opacity = 0;
                if (idx + 1 < _chainControls.Count && _chainControls[idx + 1] != null)
                    _chainControls[idx + 1]!.Opacity = 0;

                // The card shrinks to 6% toward the point (0.94, 0.20), near the delete button in
                // the top-right corner.
                cardShadowShell.RenderTransformOrigin = new RelativePoint(0.94, 0.20, RelativeUnit.Relative);
                cardShadowShell.RenderTransform = new ScaleTransform(1.0, 1.0);
                var animazioneDistruzione = new Animation
                {
                    Duration = TimeSpan.FromMilliseconds(260),
                    Easing = new CubicEaseIn(),
                    FillMode = FillMode.Forward
                };
                animazioneDistruzione.Children.Add(new KeyFrame { Cue = new Cue(0.0), Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 1.0),
                        new Setter(ScaleTransform.ScaleYProperty, 1.0),
                        new Setter(Visual.OpacityProperty, 1.0)
                    } });
                animazioneDistruzione.Children.Add(new KeyFrame { Cue = new Cue(1.0), Setters =
                    {
                        new Setter(ScaleTransform.ScaleXProperty, 0.06),
                        new Setter(ScaleTransform.ScaleYProperty, 0.06),
                        new Setter(Visual.OpacityProperty, 0.0)
                    } });
                // Every following row moves up by 105 (the 95 card plus its 10 margin) through its
                // 210 ms Y transition, closing the gap while the card shrinks.
                for (int i = idx + 1; i < _rowTransforms.Count; i++) _rowTransforms[i].Y = -105;
                await animazioneDistruzione.RunAsync(cardShadowShell);
                // The undo label uses the item at idx if it is still the same id, else a search by
                // id, else "Documento".
                var nome = idx < _coda.Count && _coda[idx].Id == itemId ? _coda[idx].Nome : _coda.FirstOrDefault(x => x.Id == itemId)?.Nome ?? "Documento";
                // The undo entry is recorded before the item leaves _coda, so its snapshot still
                // contains the item at its index.
                RegistraUndoEliminazione($"Rimosso \"{nome}\"", itemId, idx);
                // Dropping the id lets a restored item slide in again and start with no stored
                // link state.
                _cardGiaAnimate.Remove(itemId);
                _prevCardLinkStates.Remove(itemId);
                // The item is removed at idx when it is still there, otherwise wherever its id now
                // is; if it is gone already, nothing is removed.
                if (idx < _coda.Count && _coda[idx].Id == itemId) _coda.RemoveAt(idx);
                else
                {
                    var ri = _coda.FindIndex(x => x.Id == itemId);
                    if (ri >= 0) _coda.RemoveAt(ri);
                }
                // The core is resynced without the add animation; the rebuilt cards replace the
                // shifted rows.
                await SincronizzaCodaAsync(animaAggiunta: false);
            }
            finally
            {
                _eliminazioneCardInCorso = false;
            }
        }

        /// <summary>
        /// Builds the Colour/B&amp;W switch of a card and returns its parts. Layers stack bottom to
        /// top: grey track, colour track, inner shade, the two labels, the knob. A state change is
        /// therefore only opacities and the knob's X. A left click toggles the item's colour with
        /// an undo entry, unless loading, a lock animation, a card removal or a B/W-only printer
        /// blocks it.
        /// </summary>
        private ColorSwitchVisual CreaSwitcherColoreAnimato(int idx, CodaItemDto item)
        {
            const double swW = 64, swH = 32;
            const double knobW = 22, knobH = 26;
            const double leftOff = 3;
            // The knob travels 64 − 22 − 2·3 = 36, the same X that ColorSwitchVisual.SetState uses
            // for the colour position.
            const double knobTravel = swW - knobW - leftOff * 2;
            var dur = TimeSpan.FromMilliseconds(220);
            bool aColori = item.AColori;

            var swRoot = new Border
            {
                Width = swW, Height = swH, CornerRadius = new CornerRadius(6.5),
                ClipToBounds = true,
                Cursor = new Cursor(StandardCursorType.Hand),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1.2, Blur = 4, Color = Color.FromArgb(36, 0, 0, 0) })
            };
            var host = new Grid();
            var swInsetShadow = new BoxShadow { IsInset = true, OffsetX = 0, OffsetY = 1.2, Blur = 3.5, Spread = 0, Color = Color.FromArgb(56, 0, 0, 0) };
            var swInsetLight = new BoxShadows(swInsetShadow, new[] { new BoxShadow { IsInset = true, OffsetX = 0, OffsetY = -0.8, Blur = 2, Spread = 0, Color = Color.FromArgb(28, 255, 255, 255) } });
            var swBgGray = new Border
            {
                CornerRadius = new CornerRadius(6.5),
                BoxShadow = swInsetLight,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.FromRgb(168, 172, 180), 0), new GradientStop(Color.FromRgb(86, 90, 98), 1) }
                }
            };
            var swBgBlue = new Border
            {
                CornerRadius = new CornerRadius(6.5), Opacity = aColori ? 1 : 0,
                BoxShadow = swInsetLight,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                    GradientStops = { new GradientStop(Color.FromRgb(98, 152, 248), 0), new GradientStop(Color.FromRgb(16, 214, 142), 1) }
                },
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swHighlight = new Border
            {
                CornerRadius = new CornerRadius(6.5),
                BorderBrush = new SolidColorBrush(Color.FromArgb(24, 0, 0, 0), 1),
                BorderThickness = new Thickness(1),
                IsHitTestVisible = false,
                Background = new LinearGradientBrush
                {
                    StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative), EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(32, 0, 0, 0), 0),
                        new GradientStop(Color.FromArgb(8, 0, 0, 0), 0.28),
                        new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.65),
                        new GradientStop(Color.FromArgb(14, 0, 0, 0), 1)
                    }
                }
            };
            var swColorText = new TextBlock
            {
                Text = "Color", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(7, 0, 0, 0), Opacity = aColori ? 1 : 0, IsHitTestVisible = false,
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swBwText = new TextBlock
            {
                Text = "B/W", FontSize = 10, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0), Opacity = aColori ? 0 : 1, IsHitTestVisible = false,
                Transitions = new Transitions { new DoubleTransition { Property = Visual.OpacityProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swKnobTransform = new TranslateTransform(aColori ? knobTravel : 0, 0)
            {
                Transitions = new Transitions { new DoubleTransition { Property = TranslateTransform.XProperty, Duration = dur, Easing = new CubicEaseInOut() } }
            };
            var swKnob = new Border
            {
                Width = knobW, Height = knobH, CornerRadius = new CornerRadius(4.2),
                Background = new SolidColorBrush(Color.FromRgb(246, 248, 252)),
                HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(leftOff, 0, 0, 0),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 3, Color = Color.FromArgb(40, 0, 0, 0) }),
                RenderTransform = swKnobTransform,
                IsHitTestVisible = false
            };
            host.Children.Add(swBgGray);
            host.Children.Add(swBgBlue);
            host.Children.Add(swHighlight);
            host.Children.Add(swColorText);
            host.Children.Add(swBwText);
            host.Children.Add(swKnob);
            swRoot.Child = host;

            var visual = new ColorSwitchVisual
            {
                ColorBgLayer = swBgBlue,
                ColorText = swColorText,
                BwText = swBwText,
                KnobTransform = swKnobTransform,
                RootBorder = swRoot
            };
            // The initial state is locked on B/W when the selected printer cannot print colour.
            visual.SetState(aColori, _stampanteSoloBw);

            swRoot.PointerPressed += (_, e) =>
            {
                if (_caricamentoAttivo || _animazioneLucchettoInCorso || _eliminazioneCardInCorso || _stampanteSoloBw) return;
                if (idx >= _coda.Count) return;
                if (!e.GetCurrentPoint(swRoot).Properties.IsLeftButtonPressed) return;
                var nextColor = !_coda[idx].AColori;
                // The undo state is recorded before the flag changes, so undo restores the
                // previous colour.
                RegistraStatoUndo(
                    UndoCategory.Color,
                    nextColor ? $"A Colori \"{_coda[idx].Nome}\"" : $"B/W \"{_coda[idx].Nome}\"",
                    false, _coda[idx].Id, idx);
                _coda[idx].AColori = nextColor;
                visual.SetState(nextColor, false);
                // Aggiorna solo le opzioni colore dipendenti.
                AggiornaSoloColoriIstantaneo();
                e.Handled = true;
            };
            return visual;
        }

        /// <summary>
        /// Opens the +/- drawer over a card's copies box: both buttons start on the box and slide
        /// out above and below it. For the same card with the drawer open, only the anchor and text
        /// box are refreshed. The stored hover rectangle covers both buttons and the box with
        /// StackSidePad of slack.
        /// </summary>
        private void ApriDrawerCopie(int idx, Border anchorCopieHost, TextBox copiesTextBox, Border untransformedCardWrapper, Border cardSurface)
        {
            if (idx < 0 || idx >= _coda.Count) return;

            if (_drawerCopieIdx == idx && CopiesDrawerCanvas.IsVisible)
            {
                // Drawer già aperto sulla stessa card: aggiorna solo anchor e textbox
                _drawerAnchorHost = anchorCopieHost;
                _drawerCopiesTextBox = copiesTextBox;
                return;
            }

            Point anchorGlobal;
            // The position is the wrapper's place in the workspace plus the box's offset inside
            // the card surface, so hover and magnet transforms applied inside the wrapper do not
            // move the drawer. If either point is missing, the box's own position is used, and
            // without that nothing opens.
            var pCell = untransformedCardWrapper.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
            var pInside = anchorCopieHost.TranslatePoint(new Point(0, 0), cardSurface);
            if (pCell is { } cellPt && pInside is { } insidePt)
            {
                anchorGlobal = new Point(cellPt.X + insidePt.X, cellPt.Y + insidePt.Y);
            }
            else
            {
                var pFallback = anchorCopieHost.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
                if (pFallback is not { } fbPt) return;
                anchorGlobal = fbPt;
            }

            const double drawerBtnH = 28;
            var w = Math.Round(Math.Max(36, anchorCopieHost.Bounds.Width));
            var h = Math.Round(Math.Max(32, anchorCopieHost.Bounds.Height));
            var plusW = w;
            var minusW = w;
            var plusLeft = Math.Round(anchorGlobal.X);
            var top = Math.Round(anchorGlobal.Y);
            // plusTop centres the 28-high buttons on the box: with h = 32, plusTop = top + 2. gap
            // = (32 + 28)/2 + 2 = 32, so each button ends 2 px clear of the box.
            var plusTop = Math.Round(top + (h - drawerBtnH) * 0.5);
            var gap = (h + drawerBtnH) * 0.5 + 2;

            // With w = 36 and h = 32, the rectangle spans from 30 above the box to 30 below it
            // (height 92 + StackSidePad), centred on the buttons' column.
            _drawerHoverRect = new Rect(
                plusLeft - StackSidePad / 2,
                top - 2 - drawerBtnH - StackSidePad / 2,
                Math.Max(plusW, minusW) + StackSidePad,
                h + (drawerBtnH * 2) + 4 + StackSidePad
            );

            // Cattura click (capture per indice e Id: evita off-by-one)
            var targetItemId = _coda[idx].Id;
            // The item id is captured so each click finds the item again by id, even if its index
            // changed since the drawer opened.
            _drawerCopieIdx = idx;
            _drawerAnchorHost = anchorCopieHost;
            _drawerCopiesTextBox = copiesTextBox;

            CopiesDrawerCanvas.Children.Clear();
            CopiesDrawerCanvas.IsVisible = true;

            var plusBtn = new Button
            {
                Width = plusW,
                Height = drawerBtnH,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0),
                FontSize = 15,
                FontWeight = FontWeight.Bold,
                Content = "+",
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 0)
            };
            plusBtn.Classes.Add("drawer-copies-btn");
            Canvas.SetLeft(plusBtn, plusLeft);
            Canvas.SetTop(plusBtn, plusTop);
            ToolTip.SetTip(plusBtn, "Aumenta copie (+1)");
            plusBtn.Click += (_, e) =>
            {
                // A click on an item no longer in the queue does nothing.
                var listIdx = _coda.FindIndex(x => x.Id == targetItemId);
                if (listIdx < 0) return;
                RegistraStatoUndo(UndoCategory.Copies, $"{_coda[listIdx].Nome}: {_coda[listIdx].Copie}+1", false, _coda[listIdx].Id, listIdx);
                // The drawer's text box shows the new count at once; the core update follows
                // asynchronously.
                _coda[listIdx].Copie++;
                _drawerCopiesTextBox!.Text = _coda[listIdx].Copie.ToString();
                e.Handled = true;
                // The new count goes to the core; the drawer stays open over the updated card.
                _ = ApplicaCambioConAnimazioneLucchettoAsync(listIdx, true);
            };

            var minusBtn = new Button
            {
                Width = minusW,
                Height = drawerBtnH,
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0),
                FontSize = 17,
                FontWeight = FontWeight.Bold,
                Content = "−",
                Opacity = 0,
                RenderTransform = new TranslateTransform(0, 0)
            };
            minusBtn.Classes.Add("drawer-copies-btn");
            Canvas.SetLeft(minusBtn, plusLeft);
            Canvas.SetTop(minusBtn, plusTop);
            ToolTip.SetTip(minusBtn, "Riduci copie (-1)");
            minusBtn.Click += (_, e) =>
            {
                var listIdx = _coda.FindIndex(x => x.Id == targetItemId);
                // One copy is the least, as the box and the wheel keep it.
                if (listIdx < 0 || _coda[listIdx].Copie <= 1) return;
                // The undo label records the step, e.g. "Report.pdf: 3-1".
                RegistraStatoUndo(UndoCategory.Copies, $"{_coda[listIdx].Nome}: {_coda[listIdx].Copie}-1", false, _coda[listIdx].Id, listIdx);
                _coda[listIdx].Copie--;
                _drawerCopiesTextBox!.Text = _coda[listIdx].Copie.ToString();
                e.Handled = true;
                _ = ApplicaCambioConAnimazioneLucchettoAsync(listIdx, true);
            };
            _drawerPlusBtn = plusBtn;
            _drawerMinusBtn = minusBtn;

            CopiesDrawerCanvas.Children.Add(plusBtn);
            CopiesDrawerCanvas.Children.Add(minusBtn);

            // Animazioni di apertura: "+" sale, "−" scende
            var animPlus = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(165),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Forward
            };
            // Keyframes per il popup
            var plusFrom = new KeyFrame { Cue = new Cue(0.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, 0.0),
                new Setter(Visual.OpacityProperty, 0.0)
            }};
            var plusTo = new KeyFrame { Cue = new Cue(1.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, -gap),
                new Setter(Visual.OpacityProperty, 1.0)
            }};
            animPlus.Children.Add(plusFrom);
            animPlus.Children.Add(plusTo);

            var animMinus = new Animation
            {
                Duration = TimeSpan.FromMilliseconds(165),
                Easing = new CubicEaseOut(),
                FillMode = FillMode.Forward
            };
            var minusFrom = new KeyFrame { Cue = new Cue(0.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, 0.0),
                new Setter(Visual.OpacityProperty, 0.0)
            }};
            var minusTo = new KeyFrame { Cue = new Cue(1.0), Setters =
            {
                new Setter(TranslateTransform.YProperty, gap),
                new Setter(Visual.OpacityProperty, 1.0)
            }};
            animMinus.Children.Add(minusFrom);
            animMinus.Children.Add(minusTo);

            // Both open animations run in parallel and are not awaited: "+" moves up by gap and
            // "−" down, each fading in over 165 ms.
            _ = animPlus.RunAsync(plusBtn);
            _ = animMinus.RunAsync(minusBtn);
        }

        /// <summary>
        /// Wheel on the queue, seen before the ScrollViewer: over a copies box or the open +/-
        /// drawer each notch adds or takes one copy (1 to 999, as the box holds) instead of scrolling.
        /// </summary>
        private void OnQueueScrollViewerTunnelWheel(object? sender, PointerWheelEventArgs e)
        {
            // The target card is the hovered copies box first, else the drawer's card when the
            // event comes from the drawer canvas.
            int idx = _hoveredCopiesCardIdx >= 0
                ? _hoveredCopiesCardIdx
                : ReferenceEquals(sender, CopiesDrawerCanvas) ? _drawerCopieIdx : -1;
            if (idx < 0 || idx >= _coda.Count || e.Delta.Y == 0)
                return;
            // The event is marked handled before the busy check, so a notch ignored during loading
            // still does not scroll the queue.
            e.Handled = true;
            if (_caricamentoAttivo || _animazioneLucchettoInCorso)
                return;
            // A notch up adds one, a notch down removes one, within 1–999: 999 plus a notch up
            // stays 999 and, being unchanged, records no undo entry.
            int copie = Math.Clamp(_coda[idx].Copie + (e.Delta.Y > 0 ? 1 : -1), 1, 999);
            if (copie == _coda[idx].Copie)
                return;
            RegistraStatoUndo(UndoCategory.Copies, $"{_coda[idx].Nome}: {_coda[idx].Copie}{(copie > _coda[idx].Copie ? "+1" : "-1")}", false, _coda[idx].Id, idx);
            _coda[idx].Copie = copie;
            AggiornaTestoDrawerCopieSeAperto(idx);
            _ = ApplicaCambioConAnimazioneLucchettoAsync(idx, true);
        }

        // Copies drawer: the card it is open on, its +/- buttons and the area that keeps it open.
        private Control? _drawerAnchorHost;
        private TextBox? _drawerCopiesTextBox;
        /// <summary>
        /// Area in MainWorkspaceLayer coordinates, set in ApriDrawerCopie, covering the box and
        /// both drawer buttons.
        /// </summary>
        private Rect _drawerHoverRect;
        private Button? _drawerPlusBtn;
        private Button? _drawerMinusBtn;
        /// <summary>
        /// A card removal (button or fling) is animating; the colour switches ignore clicks.
        /// </summary>
        private bool _eliminazioneCardInCorso;
    }

public partial class MainWindow : Window
{
    /// <summary>
    /// Starts dragging card idx. It records the start state and captures the pointer, hides the
    /// real row and dims the chain controls. It then builds on CardDragOverlayCanvas a floating
    /// copy of the card and a placeholder clipped to the queue viewport, and starts auto-scroll and
    /// a 220 ms morph.
    /// </summary>
    private void IniziaDragCard(int idx, Point pointerPos)
    {
        if (idx < 0 || idx >= _coda.Count) return;
        ChiudiDrawerCopie();

        // The drop target starts at the card's own slot, so a release without movement leaves the
        // order unchanged.
        _dragCardIdx = idx;
        _dragTargetIdx = idx;
        _dragLastPointerPos = pointerPos;
        _dragMorphT = 0;
        _dragInDismissZone = false;
        _dragVelocitySamples.Clear();
        _dragStopwatch.Restart();
        // The first velocity sample is the press point at time 0 on the restarted stopwatch.
        _dragVelocitySamples.Add((pointerPos, 0));
        _dragPointer?.Capture(RootGrid);

        // Posizione e larghezza REALI della card nella coda, ottenute dal
        // rettangolo renderizzato della riga. Evita ogni stima sullo
        // scostamento del click e previene deformazioni quando overlay,
        // scrollbar o area consigliata cambiano il viewport.
        Point cardStart = new Point(48, pointerPos.Y - 47.5);
        // The width falls back to the panel width minus the 34 chain column, with 320 as the
        // minimum. A measured surface wider than 100 replaces it.
        _dragOrigWidth = Math.Max(320, QueueCardsPanel.Bounds.Width - 34);
        if (idx < _rowCardSurfaces.Count)
        {
            Border realSurface = _rowCardSurfaces[idx];
            if (realSurface.Bounds.Width > 100)
                _dragOrigWidth = realSurface.Bounds.Width;

            Point? realStart = realSurface.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
            if (realStart != null) cardStart = realStart.Value;
        }
        // Confine sinistro della colonna card (pad sinistro = 34 in
        // entrambe le alternative): serve a Morph/placeholder/drop. La
        // larghezza usa _dragOrigWidth, gia' pari alla larghezza reale.
        Point? qStart = QueueCardsPanel.TranslatePoint(new Point(0, 0), MainWorkspaceLayer);
        _dragQueueLeftX = qStart != null ? qStart.Value.X + 34 : cardStart.X;
        _dragQueueRightX = _dragQueueLeftX + _dragOrigWidth;
        // The grab point is kept at least 24 from either side of the card and vertically between
        // 12 and 83, so the floating card never jumps far from the pointer when the
        // press landed on an edge.
        _dragGrabOffsetX = Math.Clamp(_dragStartPoint.X - cardStart.X, 24, _dragOrigWidth - 24);
        // For example, a 400-wide card pressed 10 from its left edge and 90 below its top keeps
        // grab offsets 24 and 83.
        _dragGrabOffsetY = Math.Clamp(_dragStartPoint.Y - cardStart.Y, 12, 83);

        // The real row is made invisible but keeps its place, so the layout does not shift while
        // the floating copy moves.
        if (idx < _rowGrids.Count) _rowGrids[idx].Opacity = 0;
        // All chain controls fade to 0.18 during the drag, since the links between rows no longer
        // line up.
        foreach (Control? sibling in _chainControls)
            if (sibling != null) sibling.Opacity = 0.18;

        CardDragOverlayCanvas.Children.Clear();
        CardDragOverlayCanvas.IsVisible = true;

        CodaItemDto item = _coda[idx];
        // La card fluttuante parte dai colori del gradiente della card
        // stessa; il tono di ombra e' una via di mezzo fra i due estremi.
        (Color colorA, Color colorB) = OttieniGradienteCard(item.Nome);
        // The mid colour tints the floating card's shadow, as it does for the resting card.
        Color colorMid = LerpColor(colorA, colorB, 0.55);

        // Testo e chip calcolati sul colore della card mescolato con lo
        // sfondo del tema, perché sopra la blur un colore pastello cambia
        // luminosità e per il testo bianco i vetri chiari vengono rifiutati.
        bool isDarkTheme = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark;
        Color baseControlColor = isDarkTheme
            ? Color.FromRgb(20, 24, 34)
            : Colors.White;
        Color colorEnd = LerpColor(
            colorB,
            baseControlColor,
            isDarkTheme ? 0.32 : 0.28);
        IBrush copiesTextBrush = NativeCore.ComputeContrastMode(colorEnd, OttieniColoreBaseTema())
                            == IconContrastMode.Dark
            ? new SolidColorBrush(Color.FromRgb(24, 30, 42))
            : Brushes.White;
        IBrush chipBackgroundBrush = ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark
            ? new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(76, 20, 24, 34), 0),
                    new GradientStop(Color.FromArgb(54, 14, 18, 26), 1)
                }
            }
            : new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(86, 255, 255, 255), 0),
                    new GradientStop(Color.FromArgb(54, 255, 255, 255), 1)
                }
            };
        Color deleteAccentColor = Color.FromRgb(200, 20, 30);

        // --- Placeholder dello slot di destinazione, ritagliato al
        //     viewport della coda. ---------------------------------------
        Point queueCanvasOrigin = QueueScrollViewer
                                .TranslatePoint(new Point(0, 0), MainWorkspaceLayer)
                            ?? new Point(0, 0);
        // The clip host matches the scroll viewer, at least 100×100, so the placeholder is cut off
        // where the queue viewport ends.
        double clipWidth = Math.Max(
            100,
            QueueScrollViewer.Bounds.Width);
        double clipHeight = Math.Max(
            100,
            QueueScrollViewer.Bounds.Height);

        _dragPlaceholderClipHost = new Canvas
        {
            Width = clipWidth,
            Height = clipHeight,
            ClipToBounds = true,
            IsHitTestVisible = false
        };
        Canvas.SetLeft(_dragPlaceholderClipHost, queueCanvasOrigin.X);
        Canvas.SetTop(
            _dragPlaceholderClipHost,
            queueCanvasOrigin.Y);

        _dragSlotPlaceholder = new Border
        {
            Width = _dragOrigWidth,
            Height = 95,
            CornerRadius = new Avalonia.CornerRadius(8),
            Background = new SolidColorBrush(
                Color.FromArgb(
                    28,
                    _accentBaseColor.R,
                    _accentBaseColor.G,
                    _accentBaseColor.B)),
            BorderBrush = new SolidColorBrush(
                Color.FromArgb(
                    155,
                    _accentBaseColor.R,
                    _accentBaseColor.G,
                    _accentBaseColor.B)),
            BorderThickness = new Avalonia.Thickness(1.6),
            IsHitTestVisible = false,
            Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(160),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            }
        };
        // The placeholder starts at the card's real position, converted into the clip host's
        // coordinates.
        Canvas.SetLeft(
            _dragSlotPlaceholder,
            cardStart.X - queueCanvasOrigin.X);
        Canvas.SetTop(
            _dragSlotPlaceholder,
            cardStart.Y - queueCanvasOrigin.Y);
        _dragPlaceholderClipHost.Children.Add(
            _dragSlotPlaceholder);
        CardDragOverlayCanvas.Children.Add(
            _dragPlaceholderClipHost);

        // --- Card scheletro con icona, titolo e controlli come le card vere
        var contentCanvas = new Canvas { ClipToBounds = true };

        // The icon's own scale is kept in a field so the morph can shrink it separately from the
        // rest.
        _dragIconScale = new ScaleTransform(1.0, 1.0);
        var iconBorder = new Border
        {
            Width = 84,
            Height = 100,
            RenderTransformOrigin = new RelativePoint(0.0, 0.0, RelativeUnit.Relative),
            RenderTransform = _dragIconScale,
            // Il drag fluttuante mostra la stessa icona reale del file.
            Child = CreaIconaFileEsterna(item.Nome, 84, 100)
        };
        _dragIconHost = iconBorder;
        contentCanvas.Children.Add(iconBorder);

        _dragTitleBlock = new TextBlock
        {
            Text = item.Nome,
            FontSize = 14,
            FontWeight = FontWeight.SemiBold,
            Foreground = Brushes.White,
            TextTrimming = TextTrimming.CharacterEllipsis,
            MaxWidth = Math.Max(120, _dragOrigWidth - 146)
        };
        contentCanvas.Children.Add(_dragTitleBlock);

        // --- Colonna controlli, con una scala propria per il morph --------
        _dragControlsScale = new ScaleTransform(1.0, 1.0);
        // The controls column scales toward (0.82, 0.65), the area of the bottom action row,
        // during the morph.
        var controlsColumn = new Grid
        {
            Width = _dragOrigWidth,
            Height = 95,
            IsHitTestVisible = false,
            RenderTransformOrigin = new RelativePoint(0.82, 0.65, RelativeUnit.Relative),
            RenderTransform = _dragControlsScale
        };
        controlsColumn.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(0, 8, 8, 0),
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(Color.FromArgb(189, 220, 24, 36), 0),
                    new GradientStop(Color.FromArgb(154, 164, 10, 20), 1)
                }
            },
            Child = CreaIconaAdattiva("cancella_card", 15, 15, deleteAccentColor, false, "✕")
        });
        controlsColumn.Children.Add(new TextBlock
        {
            Text = $"Pag. ({item.PagineSelezionateCount}/{item.NumPagine})  •  {item.IntervalloPagine}",
            FontSize = 11.0,
            Foreground = new SolidColorBrush(Color.FromArgb(218, 255, 255, 255)),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Avalonia.Thickness(98, 36, 46, 0),
            TextTrimming = TextTrimming.CharacterEllipsis
        });

        var controlsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Avalonia.Thickness(0, 0, 8, 8),
            Spacing = 6
        };
        controlsPanel.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = chipBackgroundBrush,
            Child = CreaIconaAdattiva(
                "seleziona_pagine", 17, 17, colorEnd, false, "📄")
        });
        controlsPanel.Children.Add(new Border
        {
            Width = 36, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = chipBackgroundBrush,
            Child = new TextBlock
            {
                Text = $"{item.Copie}",
                FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = copiesTextBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        });
        // The floating copy gets a real colour switch for the same index. It sits in a column that
        // is not hit-testable, so it only shows the state.
        controlsPanel.Children.Add(CreaSwitcherColoreAnimato(idx, item).RootBorder);
        controlsPanel.Children.Add(new Border
        {
            Width = 32, Height = 32, CornerRadius = new Avalonia.CornerRadius(6),
            Background = chipBackgroundBrush,
            Child = item.BloccaFineFoglio
                ? CreaIconaAdattiva("lucchetto_chiuso", 16, 16, colorEnd, false, "🔒")
                : CreaIconaAdattiva("lucchetto_aperto", 16, 16, colorEnd, false, "🔓")
        });
        controlsColumn.Children.Add(controlsPanel);

        _dragControlsFadeHost = controlsColumn;
        contentCanvas.Children.Add(controlsColumn);

        // --- Overlay "Rilascia per rimuovere", visibile nella zona di
        //     rimozione.
        var dismissIndicator = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 7,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
                {
                    CreaIconaAdattiva(
                        "svuota", 15, 16, deleteAccentColor, false, "✕"),
                    new TextBlock
                    {
                        Text = "Rilascia per rimuovere",
                        FontSize = 12.5, FontWeight = FontWeight.SemiBold, Foreground = Brushes.White,
                        VerticalAlignment = VerticalAlignment.Center
                    }
                }
        };

        // The red "Rilascia per rimuovere" overlay starts hidden and fades in 130 ms while the
        // pointer is in the dismiss zone.
        _dragDismissOverlay = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xCC, 212, 24, 38)),
            Opacity = 0,
            Transitions = new Avalonia.Animation.Transitions
            {
                new Avalonia.Animation.DoubleTransition
                {
                    Property = Visual.OpacityProperty,
                    Duration = TimeSpan.FromMilliseconds(130),
                    Easing = new Avalonia.Animation.Easings.CubicEaseOut()
                }
            },
            IsHitTestVisible = false,
            Child = dismissIndicator
        };

        var layersGrid = new Grid();
        layersGrid.Children.Add(contentCanvas);
        layersGrid.Children.Add(_dragDismissOverlay);

        // Cornice con il gradiente orizzontale della card, ritagliata agli
        // angoli arrotondati.
        var gradientFrame = new Border
        {
            CornerRadius = new Avalonia.CornerRadius(8),
            ClipToBounds = true,
            Background = new LinearGradientBrush
            {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(1, 0, RelativeUnit.Relative),
                GradientStops =
                {
                    new GradientStop(colorA, 0.0),
                    new GradientStop(colorB, 1.0)
                }
            },
            Child = layersGrid
        };

        // Fling scale and tilt share a group centred on the card, so both act around its middle.
        _dragFlingScale = new ScaleTransform(1.0, 1.0);
        _dragTiltRotate = new RotateTransform(0);
        _floatingDragCard = new Border
        {
            Width = _dragOrigWidth,
            Height = 95,
            CornerRadius = new Avalonia.CornerRadius(8),
            ClipToBounds = false,
            BorderThickness = new Avalonia.Thickness(0),
            RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative),
            RenderTransform = new TransformGroup
            {
                Children = { _dragFlingScale, _dragTiltRotate }
            },
            BoxShadow = new BoxShadows(
                new BoxShadow { OffsetY = 9, Blur = 24, Spread = 1.2, Color = Color.FromArgb(158, colorMid.R, colorMid.G, colorMid.B) },
                new[] { new BoxShadow { OffsetY = 3, Blur = 8, Color = Color.FromArgb(48, 0, 0, 0) } }
                ),
            Child = gradientFrame
        };
        CardDragOverlayCanvas.Children.Add(_floatingDragCard);

        Cursor = new Cursor(StandardCursorType.DragMove);
        // The morph is applied at 0 with the real card start first, then the card is placed for
        // the pointer, then auto-scroll and the 220 ms morph to 1 begin.
        ApplicaStatoMorphCardDrag(0.0, cardStart);
        AggiornaPosizioneDragCard(pointerPos);
        AvviaAutoScrollDragCard();
        AvviaMorphDragCard(1.0, 220);
    }

    /// <summary>
    /// Moves the floating card for a new pointer position and picks one of three outcomes. A fast
    /// horizontal fling throws the card away at once. A position outside the queue, or a quicker
    /// sideways swipe, arms the dismiss zone. Otherwise the placeholder follows the target slot.
    /// </summary>
    private void AggiornaPosizioneDragCard(Point pointerPos)
    {
        _dragLastPointerPos = pointerPos;
        long now = _dragStopwatch.ElapsedMilliseconds;
        _dragVelocitySamples.Add((pointerPos, now));
        // Samples older than 130 ms are dropped, but at least two always remain, so a recent
        // velocity can always be computed.
        while (_dragVelocitySamples.Count > 2 && now - _dragVelocitySamples[0].ms > 130)
            _dragVelocitySamples.RemoveAt(0);

        // Riapplica il morph allo stato corrente.
        if (_floatingDragCard != null)
            ApplicaStatoMorphCardDrag(_dragMorphT);

        (double vx, double vy, double dx, double _, double angleDeg, bool hasFlingVelocity) =
            CalcolaVelocitaRecenteDrag(now);
        double midScreenX = (_dragQueueLeftX + _dragQueueRightX) / 2.0;
        if (_dragTiltRotate != null)
        {
            // Un po' di rotazione proporzionale alla velocità orizzontale
            // rende viva la card trascinata.
            double targetTilt = hasFlingVelocity ? Math.Clamp(vx * 0.0075, -14, 14) : 0;
            // Tilt moves 35% of the way to its target on each move: from 0 toward 14° it goes
            // 4.9°, then 8.1°. The 14° cap is reached at |vx| ≈ 1867.
            _dragTiltRotate.Angle += (targetTilt - _dragTiltRotate.Angle) * 0.35;
        }

        // Fling: slancio orizzontale molto alto durante l'ultimo scatto —
        // la card vola soltanto in questo caso, non trascinando normalmente.
        bool vicinoCentroCardCoda =
            Math.Abs(pointerPos.X - midScreenX) < 85;
        // A throw needs all of: |vx| ≥ 1450, |dx| ≥ 120, an angle of at most 36° as reported by
        // CalcolaVelocitaRecenteDrag, and a pointer at least 85 from the queue's centre line. Near
        // the centre, even a fast swipe only drags.
        if (hasFlingVelocity && Math.Abs(vx) >= 1450
            && Math.Abs(dx) >= 120 && angleDeg <= 36
            && !vicinoCentroCardCoda)
        {
            // The throw runs without being awaited, and this move ends here, with no dismiss-zone
            // or target update.
            EseguiLancioEliminazioneCardAsync(vx, vy);
            return;
        }

        // Outside the queue means more than 42 left of its left edge or more than 75 right of its
        // right edge.
        bool outsideQueueX = pointerPos.X < _dragQueueLeftX - 42
                          || pointerPos.X > _dragQueueRightX + 75;
        // A softer swipe also arms the dismiss zone: |vx| ≥ 720, |dx| ≥ 55 and at most 38°,
        // without throwing the card.
        bool rapidHorizontalDismiss = hasFlingVelocity
                                  && Math.Abs(vx) >= 720
                                  && Math.Abs(dx) >= 55
                                  && angleDeg <= 38;
        _dragInDismissZone = outsideQueueX || rapidHorizontalDismiss;

        if (_dragDismissOverlay != null) _dragDismissOverlay.Opacity = _dragInDismissZone ? 1.0 : 0.0;
        // In the dismiss zone the placeholder is hidden and the target slot is not recomputed, so
        // the other rows keep their last offsets.
        if (_dragInDismissZone)
        {
            if (_dragSlotPlaceholder != null) _dragSlotPlaceholder.Opacity = 0;
            return;
        }
        if (_dragSlotPlaceholder != null) _dragSlotPlaceholder.Opacity = 1.0;
        AggiornaTargetESpostamentiDragCard(pointerPos);
    }
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Six tour steps in display order. Each target is a resolver, so the control is looked up when
    /// the step is drawn. CardOnRight picks the side of the spotlight for the card, except for the
    /// gallery step, which is always placed above.
    /// </summary>
    private List<TourStepSpec> OttieniTappeTour()
    {
        return new List<TourStepSpec>
        {
            new TourStepSpec(
                "1. Coda documenti e controlli rapidi",
                "Trascina qui PDF, immagini, Word o PowerPoint. Su ogni card puoi scegliere Colore o Bianco/Nero, impostare il numero di copie, selezionare singole pagine e collegare i file (icona catena) per riempire gli slot vuoti.",
                () => QueueAreaHost,
                CardOnRight: true),
            new TourStepSpec(
                "2. Distribuzione e riempimento fogli",
                "Questa barra mostra in tempo reale come le pagine riempiono i fogli fisici. Clicca sull'intestazione per comprimerla o espanderla; se rimangono slot vuoti, un avviso permette di ottimizzare subito l'impaginazione.",
                () => DistribuzioneSection,
                CardOnRight: true),
            new TourStepSpec(
                "3. Anteprima live, ribaltamento e zoom 1:1",
                "Sfoglia ogni facciata Fronte (Primario) e Retro (Secondario) esattamente come verrà stampata. Clicca sulle barre colorate ai bordi per cambiare il ribaltamento e usa la rotellina per ingrandire fino al 350%.",
                () => PreviewViewportGrid,
                CardOnRight: false),
            new TourStepSpec(
                "4. Galleria facciate e navigazione rapida",
                "La galleria inferiore raccoglie le miniature live di tutte le facciate Fronte e Retro impaginate. Scorri con la rotellina o con la barra sottostante e clicca su qualsiasi miniatura per saltare subito a quel foglio.",
                () => GalleryDockBorder,
                CardOnRight: false),
            new TourStepSpec(
                "5. Opzioni di stampa e impaginazione",
                "Scegli la stampante fisica o PDF, il formato carta, le pagine per foglio (N-in-1, Taglio & Impila, Opuscolo), il Fronte/Retro e l'intervallo di fogli da stampare. Puoi nascondere i controlli che non usi dalle Impostazioni.",
                () => OpzioniSection,
                CardOnRight: true),
            new TourStepSpec(
                "6. Tasto Stampa / Esporta vivo",
                "Il pulsante mostra sempre l'azione attiva (Stampa Ora o Esporta PDF) con il riepilogo live di fogli, formato e risoluzione. Durante la stampa fisica visualizza l'avanzamento e il tasto Annulla immediato.",
                () => BtnStampaContainer,
                CardOnRight: true)
        };
    }

    /// <summary>
    /// Starts the tour. It skips the brand reveal, closes the copies drawer and fills an empty
    /// queue with demo documents first, then hides the welcome overlay and shows step 0. The demo
    /// badge follows _isTourDemoQueue.
    /// </summary>
    internal async Task AvviaTourInterattivoAsync()
    {
        // Re-entry guard: a running tour, a tour still loading its demo or an active load must
        // not start a second tour.
        if (_caricamentoAttivo || _tourAttivo || _tourInAvvio) return;
        
        SaltaBrandReveal();
        ChiudiDrawerCopie();
        
        if (_coda.Count == 0)
        {
            // _tourInAvvio stays raised for the whole demo load, including a failed one, so a
            // second start is refused meanwhile.
            _tourInAvvio = true;
            try { await CaricaDocumentiDemoTourAsync(); }
            finally { _tourInAvvio = false; }
        }
        
        _tourAttivo = true;
        _tourStepIndex = 0;
        
        WelcomeOverlay.IsVisible = false;
        AggiornaSfocaturaEBloccoSfondo();
        
        TourDemoNoteBadge.IsVisible = _isTourDemoQueue;
        TourOverlay.IsVisible = true;
        
        MostraTappaTour(0);
    }

    /// <summary>
    /// Ends the tour once. Demo documents loaded for it are removed from the queue before the
    /// welcome window state is refreshed.
    /// </summary>
    internal async Task TerminaTourInterattivoAsync()
    {
        if (!_tourAttivo) return;
        
        _tourAttivo = false;
        TourOverlay.IsVisible = false;
        
        if (_isTourDemoQueue)
        {
            await RimuoviDocumentiDemoTourAsync();
        }
        AggiornaFinestraWelcome();
    }

    /// <summary>
    /// Shows one step: the index is clamped (7 → 5, -1 → 0), texts and buttons are filled, and the
    /// dot row is redrawn with the active dot 16 wide. A forced spotlight update is then posted to
    /// the dispatcher.
    /// </summary>
    private void MostraTappaTour(int stepIdx)
    {
        var steps = OttieniTappeTour();
        _tourStepIndex = Math.Clamp(stepIdx, 0, steps.Count - 1);
        
        var step = steps[_tourStepIndex];
        
        TxtTourStepBadge.Text = $"Tappa {_tourStepIndex + 1} di {steps.Count}";
        TxtTourTitolo.Text = step.Titolo;
        TxtTourDescrizione.Text = step.Descrizione;
        
        BtnTourIndietro.IsEnabled = _tourStepIndex > 0;
        // On the first step, Back is disabled and dimmed to 0.45; the last step renames Next to
        // "Fine ✓".
        BtnTourIndietro.Opacity = _tourStepIndex > 0 ? 1.0 : 0.45;
        
        TxtBtnTourAvanti.Text = _tourStepIndex == steps.Count - 1 ? "Fine ✓" : "Avanti →";
        
        TourDotsPanel.Children.Clear();
        var accentColor = OttieniColoreAccentoTema();
        for (int i = 0; i < steps.Count; i++)
        {
            bool isActive = i == _tourStepIndex;
            var dot = new Border
            {
                Width = isActive ? 16 : 6,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Background = isActive ? new SolidColorBrush(accentColor) : new SolidColorBrush(Color.FromArgb(95, 255, 255, 255))
            };
            TourDotsPanel.Children.Add(dot);
        }

        _lastTourSpotlightRect = new Rect();
        Dispatcher.UIThread.Post(() => AggiornaGeometriaSpotlightTour(true), DispatcherPriority.Render);
    }

    /// <summary>
    /// Cuts a spotlight around the current step's target: four dim rectangles around a padded
    /// target rectangle, a ring on it, and the tour card beside it. Without forza, a change under
    /// 0.5 in every edge and in the backdrop size skips the redraw.
    /// </summary>
    private void AggiornaGeometriaSpotlightTour(bool forza = false)
    {
        if (!_tourAttivo) return;
        var steps = OttieniTappeTour();
        if (_tourStepIndex < 0 || _tourStepIndex >= steps.Count) return;

        double minimoLarghezza = 400;
        double minimoAltezza = 300;
        
        // The backdrop is at least 400×300, even if the root grid is smaller or not yet measured.
        double width = Math.Max(minimoLarghezza, RootGrid.Bounds.Width);
        double height = Math.Max(minimoAltezza, RootGrid.Bounds.Height);

        var step = steps[_tourStepIndex];
        var target = step.TargetResolver();

        // A target that cannot be mapped to the root grid is placed at (20, 60).
        Point targetPos = target.TranslatePoint(new Point(0, 0), RootGrid) ?? new Point(20, 60);
        
        double padding = 6;
        double spotX = Math.Clamp(targetPos.X - padding, 0, width - 20);
        // The spot never starts above 32. For example, a 200×100 target at (10, 10) in an 800×600
        // window gives the spot (4, 32, 212, 112).
        double spotY = Math.Clamp(targetPos.Y - padding, 32, height - 20);
        double spotW = Math.Clamp(target.Bounds.Width + padding * 2, 24, width - spotX);
        double spotH = Math.Clamp(target.Bounds.Height + padding * 2, 24, height - spotY);
        var newRect = new Rect(spotX, spotY, spotW, spotH);

        if (!forza && 
            Math.Abs(newRect.X - _lastTourSpotlightRect.X) < 0.5 &&
            Math.Abs(newRect.Y - _lastTourSpotlightRect.Y) < 0.5 &&
            Math.Abs(newRect.Width - _lastTourSpotlightRect.Width) < 0.5 &&
            Math.Abs(newRect.Height - _lastTourSpotlightRect.Height) < 0.5 &&
            Math.Abs(TourBackdropCanvas.Width - width) < 0.5 &&
            Math.Abs(TourBackdropCanvas.Height - height) < 0.5)
        {
            return;
        }

        _lastTourSpotlightRect = newRect;

        TourBackdropCanvas.Width = width;
        TourBackdropCanvas.Height = height;

        // The top and bottom dims span the full width; the left and right dims only span the
        // spot's height, so the four never overlap.
        Canvas.SetLeft(TourDimTop, 0);
        Canvas.SetTop(TourDimTop, 0);
        TourDimTop.Width = width;
        TourDimTop.Height = Math.Max(0, spotY);

        Canvas.SetLeft(TourDimBottom, 0);
        Canvas.SetTop(TourDimBottom, spotY + spotH);
        TourDimBottom.Width = width;
        TourDimBottom.Height = Math.Max(0, height - (spotY + spotH));

        Canvas.SetLeft(TourDimLeft, 0);
        Canvas.SetTop(TourDimLeft, spotY);
        TourDimLeft.Width = Math.Max(0, spotX);
        TourDimLeft.Height = spotH;

        Canvas.SetLeft(TourDimRight, spotX + spotW);
        Canvas.SetTop(TourDimRight, spotY);
        TourDimRight.Width = Math.Max(0, width - (spotX + spotW));
        TourDimRight.Height = spotH;

        Canvas.SetLeft(TourSpotlightRing, spotX);
        Canvas.SetTop(TourSpotlightRing, spotY);
        TourSpotlightRing.Width = spotW;
        TourSpotlightRing.Height = spotH;

        double cardW = 360;
        // Before the card has a real height (60 or less), 235 is used for placement.
        double cardH = TourCard.Bounds.Height > 60 ? TourCard.Bounds.Height : 235;
        double cardX, cardY;

        if (target == GalleryDockBorder)
        {
            // The gallery card is centred horizontally on the spot, kept 20 inside the edges, and
            // placed 16 above the spot but never above 48.
            cardX = Math.Clamp(spotX + (spotW - cardW) * 0.5, 20, width - cardW - 20);
            cardY = Math.Max(48, spotY - cardH - 16);
        }
        else
        {
            if (step.CardOnRight)
            {
                // On the right, the card sits 18 past the spot and is kept 20 inside the right
                // edge; on the left, it sits 18 before the spot and at least 20 from the left
                // edge.
                cardX = Math.Min(width - cardW - 20, spotX + spotW + 18);
            }
            else
            {
                cardX = Math.Max(20, spotX - cardW - 18);
            }
            // The upper bound never drops below 48, so a short window or a tall card cannot
            // invert the clamp.
            cardY = Math.Clamp(spotY + (spotH - cardH) * 0.5, 48, Math.Max(48, height - cardH - 20));
        }

        Canvas.SetLeft(TourCard, cardX);
        Canvas.SetTop(TourCard, cardY);
    }

    /// <summary>
    /// Writes two generated PDFs (4 and 2 pages) into a new unique temp folder and adds them to the
    /// core under _coreLock, passing max(2, pages per sheet). The queue is marked as demo only when
    /// the core accepts them. The folder is then deleted, with delete errors ignored.
    /// </summary>
    private async Task CaricaDocumentiDemoTourAsync()
    {
        string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WelnoZa_Demo_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            string pdf1 = System.IO.Path.Combine(tempDir, "Brochure_A5_Demo.pdf");
            string pdf2 = System.IO.Path.Combine(tempDir, "Listino_Prezzi_Demo.pdf");

            File.WriteAllBytes(pdf1, GeneraPdfDemoVettoriale("BROCHURE DEMO", 4, (0.04, 0.44, 0.86)));
            File.WriteAllBytes(pdf2, GeneraPdfDemoVettoriale("LISTINO DEMO", 2, (0.37, 0.24, 0.92)));

            await _coreLock.WaitAsync();
            StatoCodaDto s;
            try
            {
                s = await Task.Run(() => _core.AddFiles(new[] { pdf1, pdf2 }, Math.Max(2, _paginePerFoglio)));
            }
            finally
            {
                _coreLock.Release();
            }

            if (s.Ok)
            {
                // The demo flag is set only on success, so a failed add does not make the tour's
                // end empty the queue.
                _isTourDemoQueue = true;
                AggiornaStatoDaCore(s, false);
            }
        }
        finally
        {
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    /// <summary>
    /// Empties the core queue by syncing an empty list and purging the trash under _coreLock, then
    /// applies the returned state. The demo flag is cleared before the work, and the
    /// modified-since-print flag afterwards.
    /// </summary>
    private async Task RimuoviDocumentiDemoTourAsync()
    {
        _isTourDemoQueue = false;
        await _coreLock.WaitAsync();
        StatoCodaDto s;
        try
        {
            s = await Task.Run(() =>
            {
                var res = _core.SyncQueue(Array.Empty<CodaItemDto>(), _paginePerFoglio);
                _core.PurgeTrash(0, 0);
                return res;
            });
        }
        finally
        {
            _coreLock.Release();
        }

        _queueModifiedSinceLastPrint = false;
        AggiornaStatoDaCore(s, false);
    }

    /// <summary>
    /// Builds a minimal PDF 1.4 file in memory. Object 1 is the catalog, 2 the page tree and 3 a
    /// Helvetica-Bold font, followed by a page and a content stream for each page. Each object's
    /// byte offset is recorded as it is written, then the cross-reference table, trailer and
    /// startxref point at them.
    /// </summary>
    private static byte[] GeneraPdfDemoVettoriale(string titolo, int numPagine, (double R, double G, double B) rgb)
    {
        var objs = new List<string>();
        objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
        
        var kids = new List<string>();
        for (int i = 0; i < numPagine; i++)
        {
            // Page i is object 4 + 2i and its content is 5 + 2i: with 2 pages, pages are 4 and 6
            // and contents 5 and 7. Objects are appended in exactly that order, so list position +
            // 1 equals object number.
            int pageObjId = 4 + (i * 2);
            kids.Add($"{pageObjId} 0 R");
        }
        objs.Add($"<< /Type /Pages /Kids [ {string.Join(" ", kids)} ] /Count {numPagine} >>");
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");

        // Invariant culture keeps a dot as the decimal separator, e.g. "0.04" rather than "0,04",
        // as the PDF syntax requires.
        string rs = rgb.R.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        string gs = rgb.G.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        string bs = rgb.B.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        for (int i = 0; i < numPagine; i++)
        {
            int pageObjId = 4 + (i * 2);
            int contentObjId = pageObjId + 1;
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentObjId} 0 R >>");

            // Pages alternate labels: the first, third and further odd pages read FRONTE, the even
            // ones RETRO.
            string faceLabel = (i % 2 == 0) ? "FRONTE" : "RETRO";
            StringBuilder sb = new StringBuilder();
            // In the content stream, "rg" sets the fill colour, "re f" fills a rectangle, and
            // BT…ET draws text with font F1 at the given size and position.
            sb.Append("0.96 0.97 0.99 rg 36 36 523 770 re f\n");
            sb.Append($"{rs} {gs} {bs} rg 36 690 523 116 re f\n");
            sb.Append("1 1 1 rg BT /F1 26 Tf 64 748 Td (" + titolo + ") Tj ET\n");
            sb.Append("0.88 0.93 1 rg BT /F1 14 Tf 64 716 Td (PAGINA " + (i + 1).ToString() + " DI " + numPagine.ToString() + " - " + faceLabel + ") Tj ET\n");
            sb.Append("0.85 0.89 0.95 rg 64 560 467 84 re f\n");
            sb.Append("0.85 0.89 0.95 rg 64 440 467 84 re f\n");
            sb.Append("0.85 0.89 0.95 rg 64 320 467 84 re f\n");
            sb.Append($"{rs} {gs} {bs} rg 64 110 180 42 re f\n");
            sb.Append("1 1 1 rg BT /F1 15 Tf 92 126 Td (WelnoZa Demo) Tj ET\n");

            string contentStream = sb.ToString();
            // /Length must count the stream's bytes. With ASCII encoding, each character is one
            // byte.
            byte[] contentBytes = Encoding.ASCII.GetBytes(contentStream);
            objs.Add($"<< /Length {contentBytes.Length} >>\nstream\n{contentStream}endstream");
        }

        using var ms = new MemoryStream();
        void ScriviAscii(string s) { byte[] b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }

        ScriviAscii("%PDF-1.4\n");
        var offsets = new List<long>();
        // offsets gets a leading 0 so that offsets[i] belongs to object i; object 0 is the free
        // entry written separately in the table.
        offsets.Add(0);
        for (int i = 0; i < objs.Count; i++)
        {
            offsets.Add(ms.Position);
            ScriviAscii($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        long xrefStart = ms.Position;
        ScriviAscii($"xref\n0 {objs.Count + 1}\n");
        // Each cross-reference entry is 20 bytes: a 10-digit offset, a 5-digit generation, a type
        // letter, and a space plus newline.
        ScriviAscii("0000000000 65535 f \n");
        for (int i = 1; i <= objs.Count; i++)
        {
            ScriviAscii($"{offsets[i]:0000000000} 00000 n \n");
        }
        // /Size counts objects plus the free object 0. startxref gives the byte position of the
        // "xref" keyword.
        ScriviAscii($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefStart}\n%%EOF\n");

        return ms.ToArray();
    }

    private bool _tourAttivo;
    /// <summary>
    /// Raised only while the demo documents load for a starting tour.
    /// </summary>
    private bool _tourInAvvio;
    private int _tourStepIndex;
    private bool _isTourDemoQueue;
    /// <summary>
    /// Last drawn spotlight rectangle, compared against new geometry to skip redraws that change
    /// nothing visible.
    /// </summary>
    private Rect _lastTourSpotlightRect;
}

    public partial class MainWindow : Window
    {
        // ─── interruttore A Colori / Bianco e Nero ───
        // Riferimenti ai pezzi visivi dello switch: lo stato si applica in un
        // colpo solo (sfondo colorato, etichette, pomello, cursore e tooltip).
        private sealed class ColorSwitchVisual
        {
            public required Avalonia.Controls.Border ColorBgLayer { get; init; }
            public required Avalonia.Controls.TextBlock ColorText { get; init; }
            public required Avalonia.Controls.TextBlock BwText { get; init; }
            public required Avalonia.Media.TranslateTransform KnobTransform { get; init; }
            public required Avalonia.Controls.Border RootBorder { get; init; }

            /// Con `lockedBw` lo switch resta su Bianco e Nero, semitrasparente
            /// e non cliccabile (la stampante non stampa a colori).
            /// Con `animate` false le transizioni sono tolte per questo cambio e poi rimesse.
            public void SetState(bool aColori, bool lockedBw = false, bool animate = true)
            {
                // The current transitions are saved so they can be put back once the values below
                // have been set without animation.
                var bgTransitions = ColorBgLayer.Transitions;
                var colorTransitions = ColorText.Transitions;
                var bwTransitions = BwText.Transitions;
                var knobTransitions = KnobTransform.Transitions;
                if (!animate)
                {
                    ColorBgLayer.Transitions = null;
                    ColorText.Transitions = null;
                    BwText.Transitions = null;
                    KnobTransform.Transitions = null;
                }
                // lockedBw wins over aColori: a locked switch always shows B/W, whatever the
                // item's flag says.
                bool coloriAttivi = !lockedBw && aColori;
                ColorBgLayer.Opacity = coloriAttivi ? 1.0 : 0.0;
                ColorText.Opacity = coloriAttivi ? 1.0 : 0.0;
                BwText.Opacity = coloriAttivi ? 0.0 : 1.0;
                // 36 is the knob travel computed in CreaSwitcherColoreAnimato (64 − 22 − 2·3).
                KnobTransform.X = coloriAttivi ? 36.0 : 0.0;
                RootBorder.Opacity = lockedBw ? 0.45 : 1.0;
                RootBorder.Cursor = lockedBw ? Cursor.Default : new Cursor(StandardCursorType.Hand);
                ToolTip.SetTip(RootBorder, lockedBw
                    ? "Bloccato in Bianco e Nero (la stampante selezionata non stampa a colori)"
                    : coloriAttivi
                        ? "Modalità A Colori (clicca per Bianco e Nero)"
                        : "Modalità Bianco e Nero (clicca per A Colori)");
                if (!animate)
                {
                    ColorBgLayer.Transitions = bgTransitions;
                    ColorText.Transitions = colorTransitions;
                    BwText.Transitions = bwTransitions;
                    KnobTransform.Transitions = knobTransitions;
                }
            }
        }

        // ─── Galleria ───
        // Una miniatura della galleria con i suoi strati visivi (ombra normale,
        // bagliore e bordo dello stato attivo, etichetta) e le trasformazioni
        // di scala e di attrazione.
        private sealed class GalleryThumbEntry
        {
            public required int FaceIdx { get; init; }
            public required Avalonia.Controls.Control RootControl { get; init; }
            public required Avalonia.Media.ScaleTransform ScaleTx { get; init; }
            public required Avalonia.Media.TranslateTransform MagnetTx { get; init; }
            public required Avalonia.Controls.Border ThumbBorder { get; init; }
            public required Avalonia.Controls.Border NormalShadowBorder { get; init; }
            public required Avalonia.Controls.Border ActiveGlowBorder { get; init; }
            public required Avalonia.Controls.Border ActiveBorderOverlay { get; init; }
            public required Avalonia.Controls.Image ThumbImage { get; init; }
            public required Avalonia.Controls.Border LabelPill { get; init; }
            public required Avalonia.Controls.TextBlock LabelText { get; init; }
            public required bool IsRetro { get; init; }
            public bool HasRipetizioni { get; set; }
            public bool IsHovered { get; set; }
        }

        // Elemento diretto della galleria: una miniatura singola o un gruppo,
        // con le facce e i documenti che rappresenta.
        private sealed class GalleryDirectItem
        {
            public required Avalonia.Controls.Control Control { get; init; }
            public required System.Collections.Generic.List<int> FaceIndices { get; init; }
            public required System.Collections.Generic.HashSet<int> DocIndices { get; init; }
            public required bool IsGrouped { get; init; }
        }

        // ─── coda di stampa ───
        // Riflesso animato sulla card di un elemento della coda.
        private sealed class CardShimmerVisual
        {
            public required ulong ItemId { get; init; }
            public required Avalonia.Controls.Border RootHost { get; init; }
            public required Avalonia.Controls.Border SheenBar { get; init; }
            public required Avalonia.Controls.Border AmbientGlow { get; init; }
            public required Avalonia.Media.TranslateTransform SheenTx { get; init; }
            /// <summary>
            /// IsActive marks a card whose document is on the current face. BoostStartMs to
            /// BoostUntilMs is the sweep window on _shimmerClock, with 0 and 0 meaning no sweep was
            /// requested.
            /// </summary>
            public bool IsActive { get; set; }
            public double BoostUntilMs { get; set; }
            public double BoostStartMs { get; set; }
        }

        // Voce dello storico annulla della coda: istantanea degli elementi
        // più l'elemento (o l'indice di ripiego) da riselezionare.
        private sealed class QueueHistoryEntry
        {
            public required System.Collections.Generic.List<CodaItemDto> Snapshot { get; init; }
            public required string Descrizione { get; init; }
            public required DateTime TimestampUtc { get; init; }
            public required UndoCategory Category { get; init; }
            public ulong? TargetItemId { get; init; }
            public int? FallbackIndex { get; init; }
        }

        // ─── aggiornamenti ───
        internal sealed record WelnoZaUpdateInfo(
            string CurrentVersion,
            string LatestVersion,
            bool UpdateAvailable,
            string ReleaseDate,
            string Notes,
            string DownloadUrl);

        // ─── tour guidato ───
        // Un passo del tour: titolo, testo, controllo da evidenziare e lato
        // della card.
        private sealed record TourStepSpec(
            string Titolo,
            string Descrizione,
            Func<Avalonia.Controls.Control> TargetResolver,
            bool CardOnRight);
    }
