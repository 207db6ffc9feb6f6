/*
 * Drives NativeCore through its public calls and checks the state each call returns: totals,
 * per-face cell maps and flags, renders, exports and printing. Each test gets a fresh core and a
 * temp folder from the fields, and Dispose releases both. Carica writes test PDFs into that folder
 * and queues them, always with the value 2. Most tests edit the items of a returned state and pass
 * them back through SyncQueue, so the core keeps the queue between calls. SetLayoutConfig,
 * UpdateColorsOnly and the render calls act on that kept state without being handed the queue.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media.Imaging;
using WelnoZa.UI.Interop;
using Xunit;

namespace WelnoZa.Tests;

// Worked examples A-F (ppf 2, duplex, order [0,2,3,1]); in F pages 7 and 8 of the booklet are
// padding.
public sealed class NativeCoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test has its own folder and
    /// its own core.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("welnoza-core-").FullName;
    private readonly NativeCore _core = new();

    public void Dispose()
    {
        _core.Dispose();
        // Recursive, because the tests leave PDFs and exports behind in the folder.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Each count becomes one PDF named doc0.pdf, doc1.pdf and so on, in argument order, so queue
    /// item i comes from doc{i}.pdf; the trash test relies on that name in its error check.
    /// </summary>
    private StatoCodaDto Carica(params int[] pagine) =>
        _core.AddFiles(pagine.Select((n, i) => TestPdf.Scrivi(Path.Combine(_dir, $"doc{i}.pdf"), n)).ToList(), 2);

    /// <summary>
    /// Writes a face as the file index in each of its cells, with "-" for an empty cell; for
    /// example "0,-" is a face whose first cell holds a page of the first queued file and whose
    /// second cell is empty.
    /// </summary>
    private static string Celle(InfoFacciataDto f) => string.Join(",", f.FileCelle.Select(c => c?.ToString() ?? "-"));

    internal static byte[] Pixel(WriteableBitmap bmp, int x, int y)
    {
        using var fb = bmp.Lock();
        var px = new byte[4];
        // The byte offset is y times RowBytes, which may include row padding, plus four bytes per
        // pixel; the four bytes come back in the bitmap's own channel order.
        Marshal.Copy(fb.Address + y * fb.RowBytes + x * 4, px, 0, 4);
        return px;
    }

    [Fact]
    public void AddFiles_CaricaIPdfNominaIFalliti_EsempioA()
    {
        var rotto = Path.Combine(_dir, "rotto.pdf");
        File.WriteAllText(rotto, "non un pdf");
        var word = Path.Combine(_dir, "lettera.docx");
        File.WriteAllText(word, "PK\u0003\u0004 rotto");
        var pdf = TestPdf.Scrivi(Path.Combine(_dir, "sei.pdf"), 6);

        // Unreadable files don't fail the call: Ok stays true, only the real PDF is queued and
        // Errore names each rejected file.
        var s = _core.AddFiles([rotto, pdf, word], 2);

        Assert.True(s.Ok);
        Assert.Contains("rotto.pdf", s.Errore);
        Assert.Contains("lettera.docx", s.Errore);
        var item = Assert.Single(s.Coda);
        Assert.Equal((1ul, pdf, "sei.pdf", 6, 6, false), (item.Id, item.Percorso, item.Nome, item.NumPagine, item.PagineSelezionateCount, item.UnisciAlPrecedente));
        // Six pages at two per face fill three faces; two duplex sheets give four faces and eight
        // slots, so two slots stay empty, one sheet is full and one is half used.
        Assert.Equal((2, 4, 6, 2, 1, 1), (s.TotaleFogliFisici, s.TotaleFacciateAnteprima, s.TotalePagineLogiche, s.SlotVuotiTotali, s.FogliPieni, s.MezziFogli));
        Assert.Equal(["0,0", "0,0", "0,-", "-,0"], s.InfoFacciate.Select(Celle));
        var f = s.InfoFacciate[2];
        // The half-filled face lies on sheet 2 only, is a front, takes file 0 in its left cell and
        // nothing in its right, and carries no repetition.
        Assert.Equal((2, 2, false, 0, null, null, 1), (f.FoglioInizio, f.FoglioFine, f.IsRetro, f.FileSinistra, f.FileDestra, f.RipetizioniFoglio, f.FogliNelBlocco));
        Assert.Equal([false, false], f.BwCelle);
    }

    [Fact]
    public void DocumentoBloccato_BloccoRipetutoPerCopia_EsempioB()
    {
        var s = Carica(6);
        s.Coda[0].BloccaFineFoglio = true;
        s.Coda[0].Copie = 3;

        s = _core.SyncQueue(s.Coda, 2);

        // Locking repeats the whole two-sheet block once per copy: 3 × 2 = 6 sheets, 3 × 6 = 18
        // pages and 3 × 2 = 6 empty slots, while the preview keeps only the block's four faces.
        Assert.Equal((6, 4, 18, 6, 3, 3), (s.TotaleFogliFisici, s.TotaleFacciateAnteprima, s.TotalePagineLogiche, s.SlotVuotiTotali, s.FogliPieni, s.MezziFogli));
        Assert.All(s.InfoFacciate, f => Assert.Equal((3, 2, true, 1), (f.RipetizioniFoglio, f.FogliNelBlocco, f.BloccatoLucchetto, f.GruppoRipetutoId)));
        // Each sheet of the block comes back every two sheets, so the copies of sheet 1 run from
        // sheet 1 to sheet 5 and those of sheet 2 from 2 to 6.
        Assert.Equal([(1, 5), (1, 5), (2, 6), (2, 6)], s.InfoFacciate.Select(f => (f.FoglioInizio, f.FoglioFine)));
    }

    [Fact]
    public void CopieNonBloccate_CicliIdenticiUnaVolta_EsempiCeD()
    {
        var s = Carica(4, 6);
        s.Coda[0].Copie = 3;
        s.Coda[1].Copie = 2;

        s = _core.SyncQueue(s.Coda, 2);

        // Totals: 3 sheets for the repeated four-page file plus 3 sheets for 2 × 6 = 12 pages,
        // giving 12 + 12 = 24 logical pages and no empty slot.
        Assert.Equal((6, 8, 24, 0), (s.TotaleFogliFisici, s.TotaleFacciateAnteprima, s.TotalePagineLogiche, s.SlotVuotiTotali));
        var c = s.InfoFacciate[0];
        // Four pages fill one sheet exactly, so the three copies collapse into one preview sheet
        // with three repetitions, covering sheets 1 to 3.
        Assert.Equal((1, 3, 3, 1, false, 1), (c.FoglioInizio, c.FoglioFine, c.RipetizioniFoglio, c.FogliNelBlocco, c.BloccatoLucchetto, c.GruppoRipetutoId));
        Assert.All(s.InfoFacciate.Skip(2), f => Assert.Null(f.RipetizioniFoglio ?? f.GruppoRipetutoId));
        // The six-page file's unlocked copies run on slot by slot, so their faces are listed
        // plainly, two per sheet, on sheets 4 to 6.
        Assert.Equal([4, 4, 5, 5, 6, 6], s.InfoFacciate.Skip(2).Select(f => f.FoglioInizio));
    }

    [Fact]
    public void DocumentoCollegato_RiempieGliSlotDelPrecedente_EsempioE()
    {
        var s = Carica(3, 2);
        // Unlinked, the second file starts a sheet of its own: the third face opens with file 1
        // although the first sheet still had a free slot.
        Assert.Equal("1,-", Celle(s.InfoFacciate[2]));
        s.Coda[1].UnisciAlPrecedente = true;

        s = _core.SyncQueue(s.Coda, 2);

        Assert.Equal(["0,0", "1,0", "1,-", "-,-"], s.InfoFacciate.Select(Celle));
        // Linked, the five pages share one run of slots: two sheets and eight slots, so three
        // slots stay empty.
        Assert.Equal((2, 3), (s.TotaleFogliFisici, s.SlotVuotiTotali));
    }

    [Fact]
    public void Opuscolo_PagineAPiegaEPadding_EsempioF()
    {
        Carica(6);

        // Only the layout is passed; the queue loaded by Carica is still held by the core.
        var s = _core.SetLayoutConfig(new LayoutConfigDto { ModalitaOpuscolo = true, OrdineSlot = [0, 1, 2, 3] });

        // Six booklet pages take two sheets, and both blank slots land on the first two faces,
        // which belong to the first sheet.
        Assert.Equal(["-,0", "0,-", "0,0", "0,0"], s.InfoFacciate.Select(Celle));
        Assert.Equal((2, 2, true), (s.TotaleFogliFisici, s.SlotVuotiTotali, s.Config.ModalitaOpuscolo));
    }

    [Fact]
    public void IntervalliESequenze_PagineSceltePagineBianche()
    {
        var s = Carica(6, 3);
        s.Coda[0].IntervalloPagine = "1, 4-6, 9, x";
        s.Coda[1].SequenzaPagineCustom = [2, -1, 7, 0];
        s.Coda[1].UnisciAlPrecedente = true;

        s = _core.SyncQueue(s.Coda, 2);

        // "1, 4-6, 9, x" on six pages keeps 1, 4, 5 and 6, because 9 is past the end and x is not
        // a number. The sequence keeps 2, the blank -1 and 0 and drops 7. The blank counts as a
        // page, giving 3.
        Assert.Equal([4, 3], s.Coda.Select(c => c.PagineSelezionateCount));
        // The typed interval is kept as written; only the count shows what was dropped.
        Assert.Equal("1, 4-6, 9, x", s.Coda[0].IntervalloPagine);
        // Linked, 4 + 3 = 7 pages fill two sheets of eight slots, leaving one slot empty.
        Assert.Equal((7, 2, 1), (s.TotalePagineLogiche, s.TotaleFogliFisici, s.SlotVuotiTotali));
    }

    [Fact]
    public void Sync_TogliInCestino_RipristinaPerId_Purge()
    {
        var s = Carica(2, 3);
        var (primo, secondo) = (s.Coda[0], s.Coda[1]);

        // An item left out of the list is removed; the item that is now first carries no link.
        var tolto = _core.SyncQueue([secondo], 2);
        Assert.Equal(secondo.Id, Assert.Single(tolto.Coda).Id);
        Assert.False(tolto.Coda[0].UnisciAlPrecedente);

        File.Delete(primo.Percorso);  // back from the trash, not from disk
        var ripristinato = _core.SyncQueue([primo, secondo], 2);
        // Items sent back by Id come back in the order of the list, each keeping its Id.
        Assert.Equal([primo.Id, secondo.Id], ripristinato.Coda.Select(c => c.Id));
        Assert.Equal(2, ripristinato.Coda[0].NumPagine);

        // An empty list removes both items, so the purges below have two entries to act on.
        _core.SyncQueue([], 2);
        // By their results, the first purge drops nothing, the same call with 1 instead of 5 drops
        // one of the two entries, and (0, 0) drops the other.
        Assert.Equal(0, _core.PurgeTrash(3600, 5));
        Assert.Equal(1, _core.PurgeTrash(3600, 1));
        Assert.Equal(1, _core.PurgeTrash(0, 0));
        var perso = _core.SyncQueue([primo, secondo], 2);
        Assert.Equal(secondo.Id, Assert.Single(perso.Coda).Id);  // purged and gone from disk
        Assert.Contains("doc0.pdf", perso.Errore);
    }

    [AvaloniaFact]
    public void Render_FacciataMiniatureEBiancoNero()
    {
        var s = Carica(2);

        // At 842 the sheet comes out 842 × 595, a landscape A4 ratio holding two portrait pages
        // side by side; (210, 297) and (631, 297) sit near the middles of its left and right
        // halves.
        using var foglio = _core.RenderSheetBitmap(0, 842)!;
        Assert.Equal(new PixelSize(842, 595), foglio.PixelSize);
        Assert.Equal([255, 0, 0, 255], Pixel(foglio, 210, 297));       // the page in the left cell
        Assert.Equal([255, 255, 255, 255], Pixel(foglio, 631, 297));   // empty right cell: paper
        // The last argument bounds the longer side: 420 high gives 297 wide, the A4 portrait
        // ratio. Index 2 is past the last page of a two-page file and gives null.
        Assert.All(new[] { 0, 1 }, p => Assert.Equal(new PixelSize(297, 420), _core.RenderPageThumbBitmap(0, p, 420)!.PixelSize));
        Assert.Null(_core.RenderPageThumbBitmap(0, 2, 420));

        s.Coda[0].AColori = false;
        // Only the colour flag changes, so the face list keeps its length and the first cell is
        // now marked as black and white.
        var bw = _core.UpdateColorsOnly(s.Coda);
        Assert.Equal(s.InfoFacciate.Count, bw.InfoFacciate.Count);
        Assert.True(bw.InfoFacciate[0].BwCelle[0]);
        using var grigio = _core.RenderSheetBitmap(0, 842)!;
        var px = Pixel(grigio, 210, 297);
        // Three equal channels mean grey, and a value below 200 rules out white paper, so the red
        // box was drawn in grey.
        Assert.True(px[0] == px[1] && px[1] == px[2] && px[0] < 200, string.Join(",", px));
    }

    [AvaloniaFact]
    public void Esporta_UnaPaginaPerFacciataNelFormatoDelFoglio()
    {
        Carica(6);
        var tutto = Path.Combine(_dir, "tutto.pdf");
        var secondo = Path.Combine(_dir, "secondo.pdf");

        // By the page counts below, the range "2" yields two pages, the two faces of one sheet.
        Assert.True(_core.PrintOrExport("PDF", 2, 0, tutto).Ok);
        Assert.True(_core.PrintOrExport("PDF", 2, 0, secondo, "2").Ok);
        // An unknown printer name comes back as an error in the result and not as an exception.
        Assert.Contains("Nessuna", _core.PrintOrExport("Nessuna", 2, 0).Errore);

        var letti = _core.AddFiles([tutto, secondo], 2);
        // AddFiles returns the whole queue: the original six-page file, then the full export at
        // one page per face (4) and the partial export (2).
        Assert.Equal([6, 4, 2], letti.Coda.Select(c => c.NumPagine));
        // Exported pages take the sheet's landscape size, so a page of the full export renders 842
        // × 595.
        Assert.Equal(new PixelSize(842, 595), _core.RenderPageThumbBitmap(1, 3, 842)!.PixelSize);
    }

    // The printer tests need the CUPS queues of stubs/start_printers.sh.
    [Fact]
    public void Stampanti_CodeCupsConPredefinitaPdfVirtualeEFronteRetro()
    {
        var p = _core.GetPrinters();

        var office = p.Dettagli.Single(d => d.Nome == "Office_Printer");
        // The virtual PDF queue is flagged as one, the office queue is not, and Office_Printer is
        // the default.
        Assert.Equal((true, false, "Office_Printer"), (p.Dettagli.Single(d => d.Nome == "PDF").IsVirtualPdf, office.IsVirtualPdf, p.Predefinita));
        // Stampanti lists the same names as Dettagli, in the same order.
        Assert.Equal(p.Dettagli.Select(d => d.Nome), p.Stampanti);
        Assert.Contains("A4", office.FormatiCarta);
        Assert.Contains(office.Risoluzioni, r => r.DpiX == 300);
        var duplex = p.Dettagli.Single(d => d.Nome == "Office_Duplex");
        Assert.Equal((false, true), (office.SupportaFronteRetro, duplex.SupportaFronteRetro));
        Assert.Equal(["Automatic", "Tray 1", "Tray 2"], duplex.Cassetti.Select(c => c.Nome));
        Assert.Equal(["Automatic", "Plain Paper", "Heavy Paper"], duplex.TipiCarta.Select(t => t.Nome));
    }

    [Fact]
    public void Stampa_ArrivaACupsUnaPaginaPerFacciata()
    {
        var cartella = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PDF");  // cups-pdf's Out
        // Files already present are set aside so that only the job's new output counts.
        var prima = Directory.Exists(cartella) ? Directory.GetFiles(cartella) : [];
        var s = Carica(3, 2);

        var esito = _core.PrintOrExport("Office_Printer", 2, 0);

        Assert.True(esito.Ok, esito.Errore);
        string? nuovo = null;
        long dim = 0;
        for (int i = 0; i < 60; i++)  // until cups-pdf has written its file (at most 30 s)
        {
            Thread.Sleep(500);
            nuovo = Directory.Exists(cartella) ? Directory.GetFiles(cartella).Except(prima).FirstOrDefault() : null;
            long ora = nuovo == null ? 0 : new FileInfo(nuovo).Length;
            // Stops once the file exists and its size has held between two polls, 500 ms apart.
            if (ora > 0 && ora == dim) break;
            dim = ora;
        }
        Assert.NotNull(nuovo);
        // Every physical sheet prints as two pages, front and back. Three pages and two pages,
        // unlinked, take one sheet each, so the output has 2 × 2 = 4 pages.
        Assert.Equal(2 * s.TotaleFogliFisici, _core.AddFiles([nuovo], 2).Coda.Single(c => c.Percorso == nuovo).NumPagine);
    }

    [Fact]
    public async Task AnnullaStampa_InterrompeIlLavoro()
    {
        // 200 pages, with 600 in place of the 0 used elsewhere, keep the job running long enough
        // to be cancelled.
        Carica(200);

        var stampa = Task.Run(() => _core.PrintOrExport("Office_Printer", 2, 600));
        // Cancel is repeated until the job returns, so it takes effect whether or not the job had
        // already started.
        while (!stampa.IsCompleted)
        {
            _core.CancelPrint();
            await Task.Delay(5, TestContext.Current.CancellationToken);
        }

        Assert.Contains("annullata", (await stampa).Errore);
    }
}
