using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Skia;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using WelnoZa.UI.Interop;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using SkiaSharp;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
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

    internal async Task AvviaTourInterattivoAsync()
    {
        // Re-entry guard: a running tour or an active load must not start a second tour.
        if (_caricamentoAttivo || _tourAttivo) return;
        
        SaltaBrandReveal();
        ChiudiDrawerCopie();
        
        // Demo files are loaded only into an empty queue, so the user's own documents are never
        // mixed with samples.
        if (_coda.Count == 0)
        {
            await CaricaDocumentiDemoTourAsync();
        }
        
        // Set after the demo load, so spotlight updates do not run against a queue still being
        // filled.
        _tourAttivo = true;
        _tourStepIndex = 0;
        
        WelcomeOverlay.IsVisible = false;
        AggiornaSfocaturaEBloccoSfondo();
        
        TourDemoNoteBadge.IsVisible = _isTourDemoQueue;
        TourOverlay.IsVisible = true;
        
        MostraTappaTour(0);
    }

    internal async Task TerminaTourInterattivoAsync()
    {
        if (!_tourAttivo) return;
        
        // Cleared first so any pending spotlight update posted to the dispatcher returns
        // immediately.
        _tourAttivo = false;
        TourOverlay.IsVisible = false;
        
        if (_isTourDemoQueue)
        {
            await RimuoviDocumentiDemoTourAsync();
        }
        AggiornaFinestraWelcome();
    }

    private void MostraTappaTour(int stepIdx)
    {
        var steps = OttieniTappeTour();
        // The index is clamped so Back and Next calls at the ends stay on the first or last step.
        _tourStepIndex = Math.Clamp(stepIdx, 0, steps.Count - 1);
        
        var step = steps[_tourStepIndex];
        
        TxtTourStepBadge.Text = $"Tappa {_tourStepIndex + 1} di {steps.Count}";
        TxtTourTitolo.Text = step.Titolo;
        TxtTourDescrizione.Text = step.Descrizione;
        
        BtnTourIndietro.IsEnabled = _tourStepIndex > 0;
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

        // Resetting the cached rect plus forza=true makes the next geometry pass always redraw for
        // the new step.
        _lastTourSpotlightRect = new Rect();
        // Posted at Render priority so the target's bounds reflect the current layout before they
        // are measured.
        Dispatcher.UIThread.Post(() => AggiornaGeometriaSpotlightTour(true), DispatcherPriority.Render);
    }

    private void AggiornaGeometriaSpotlightTour(bool forza = false)
    {
        if (!_tourAttivo) return;
        var steps = OttieniTappeTour();
        if (_tourStepIndex < 0 || _tourStepIndex >= steps.Count) return;

        double minimoLarghezza = 400;
        double minimoAltezza = 300;
        
        // Minimum sizes keep the clamps below with valid ranges while the window is not yet laid
        // out.
        double width = Math.Max(minimoLarghezza, RootGrid.Bounds.Width);
        double height = Math.Max(minimoAltezza, RootGrid.Bounds.Height);

        var step = steps[_tourStepIndex];
        var target = step.TargetResolver();

        // A fallback position is used when the target is not in RootGrid's visual tree.
        Point targetPos = target.TranslatePoint(new Point(0, 0), RootGrid) ?? new Point(20, 60);
        
        double padding = 6;
        double spotX = Math.Clamp(targetPos.X - padding, 0, width - 20);
        // A minimum Y of 32 keeps the spotlight below the top strip of the window.
        double spotY = Math.Clamp(targetPos.Y - padding, 32, height - 20);
        double spotW = Math.Clamp(target.Bounds.Width + padding * 2, 24, width - spotX);
        double spotH = Math.Clamp(target.Bounds.Height + padding * 2, 24, height - spotY);
        var newRect = new Rect(spotX, spotY, spotW, spotH);

        // Redraw is skipped when the rect and the canvas size each moved less than half a pixel,
        // to avoid rework on every layout pass.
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

        // Four dim panels surround the spotlight hole: top and bottom span the full width, and
        // left and right only the spotlight's height.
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
        // Until the card has been measured (height 60 or less), 235 is assumed as its height.
        double cardH = TourCard.Bounds.Height > 60 ? TourCard.Bounds.Height : 235;
        double cardX, cardY;

        // The gallery sits at the bottom, so its card goes centered above it instead of beside it.
        if (target == GalleryDockBorder)
        {
            cardX = Math.Clamp(spotX + (spotW - cardW) * 0.5, 20, width - cardW - 20);
            cardY = Math.Max(48, spotY - cardH - GalleryPanelSpacing);
        }
        else
        {
            if (step.CardOnRight)
            {
                cardX = Math.Min(width - cardW - 20, spotX + spotW + 18);
            }
            else
            {
                cardX = Math.Max(20, spotX - cardW - 18);
            }
            cardY = Math.Clamp(spotY + (spotH - cardH) * 0.5, 48, height - cardH - 20);
        }

        Canvas.SetLeft(TourCard, cardX);
        Canvas.SetTop(TourCard, cardY);
    }

    private async Task CaricaDocumentiDemoTourAsync()
    {
        // A unique folder per run, so two tours or instances never overwrite each other's sample
        // files.
        string tempDir = Path.Combine(Path.GetTempPath(), "WelnoZa_Demo_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(tempDir);
        try
        {
            string pdf1 = Path.Combine(tempDir, "Brochure_A5_Demo.pdf");
            string pdf2 = Path.Combine(tempDir, "Listino_Prezzi_Demo.pdf");

            File.WriteAllBytes(pdf1, GeneraPdfDemoVettoriale("BROCHURE DEMO", 4, (0.04, 0.44, 0.86)));
            File.WriteAllBytes(pdf2, GeneraPdfDemoVettoriale("LISTINO DEMO", 2, (0.37, 0.24, 0.92)));

            await _coreLock.WaitAsync();
            StatoCodaDto s;
            try
            {
                // At least two pages per sheet, so the samples show the layout filling a sheet
                // even when the current setting is 1.
                s = await Task.Run(() => _core.AddFiles(new[] { pdf1, pdf2 }, Math.Max(2, _paginePerFoglio)));
            }
            finally
            {
                _coreLock.Release();
            }

            // The demo flag is set only on success, so a failed load is never removed later as if
            // it were demo content.
            if (s.Ok)
            {
                _isTourDemoQueue = true;
                AggiornaStatoDaCore(s, false);
            }
        }
        finally
        {
            // The folder is deleted whether or not AddFiles succeeded. Delete errors are ignored
            // so cleanup never aborts the tour.
            try { if (Directory.Exists(tempDir)) Directory.Delete(tempDir, true); } catch { }
        }
    }

    private async Task RimuoviDocumentiDemoTourAsync()
    {
        // Cleared before the await so a second end request does not try to remove the demo files
        // again.
        _isTourDemoQueue = false;
        await _coreLock.WaitAsync();
        StatoCodaDto s;
        try
        {
            s = await Task.Run(() =>
            {
                // Syncing with an empty list empties the queue, and the purge then drops what that
                // moved to trash.
                var res = _core.SyncQueue(Array.Empty<CodaItemDto>(), _paginePerFoglio);
                _core.PurgeTrash(0, 0);
                return res;
            });
        }
        finally
        {
            _coreLock.Release();
        }

        // Clearing the demo files must not count as a user change that needs printing.
        _queueModifiedSinceLastPrint = false;
        AggiornaStatoDaCore(s, false);
    }

    /// <summary>
    /// Builds a minimal PDF 1.4 by hand, A4 portrait pages (595x842 pt), each with a colored
    /// header, title, page label and placeholder blocks. Object numbers are fixed: 1 catalog, 2
    /// page tree, 3 font, then each page at 4+2i with its content stream at 5+2i. For numPagine = 2
    /// this gives pages 4 and 6, contents 5 and 7, seven objects in all.
    /// </summary>
    private static byte[] GeneraPdfDemoVettoriale(string titolo, int numPagine, (double R, double G, double B) rgb)
    {
        var objs = new List<string>();
        objs.Add("<< /Type /Catalog /Pages 2 0 R >>");
        
        var kids = new List<string>();
        for (int i = 0; i < numPagine; i++)
        {
            // Must match the numbering used when the page objects are appended below, or the Kids
            // references point at the wrong objects.
            int pageObjId = 4 + (i * 2);
            kids.Add($"{pageObjId} 0 R");
        }
        objs.Add($"<< /Type /Pages /Kids [ {string.Join(" ", kids)} ] /Count {numPagine} >>");
        objs.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica-Bold >>");

        // InvariantCulture keeps the decimal separator a dot; under an Italian culture "0.04"
        // would become "0,04", which is not a valid PDF number.
        string rs = rgb.R.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        string gs = rgb.G.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        string bs = rgb.B.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

        for (int i = 0; i < numPagine; i++)
        {
            int pageObjId = 4 + (i * 2);
            int contentObjId = pageObjId + 1;
            objs.Add($"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Resources << /Font << /F1 3 0 R >> >> /Contents {contentObjId} 0 R >>");

            // Even indexes are labelled front and odd ones back, so page 1 is FRONTE, page 2
            // RETRO.
            string faceLabel = (i % 2 == 0) ? "FRONTE" : "RETRO";
            StringBuilder sb = new StringBuilder();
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
            // /Length must be the byte count of the stream. ASCII gives one byte per char, so this
            // equals the string length for ASCII content.
            byte[] contentBytes = Encoding.ASCII.GetBytes(contentStream);
            objs.Add($"<< /Length {contentBytes.Length} >>\nstream\n{contentStream}endstream");
        }

        using var ms = new MemoryStream();
        void qw(string s) { byte[] b = Encoding.ASCII.GetBytes(s); ms.Write(b, 0, b.Length); }

        qw("%PDF-1.4\n");
        var offsets = new List<long>();
        // Placeholder for object 0, so offsets[n] is the byte position of object n and the xref
        // loop can index from 1.
        offsets.Add(0);
        for (int i = 0; i < objs.Count; i++)
        {
            // Records the offset before writing, because the xref needs the position where "n 0
            // obj" begins.
            offsets.Add(ms.Position);
            qw($"{i + 1} 0 obj\n{objs[i]}\nendobj\n");
        }
        long xrefStart = ms.Position;
        // The xref covers objects 0..objs.Count, hence Count + 1 entries; with seven objects that
        // is "0 8".
        qw($"xref\n0 {objs.Count + 1}\n");
        // Each xref entry is exactly 20 bytes: 10-digit offset, space, 5-digit generation, space,
        // type, space, newline. The trailing space before \n keeps that length.
        qw("0000000000 65535 f \n");
        for (int i = 1; i <= objs.Count; i++)
        {
            qw($"{offsets[i]:0000000000} 00000 n \n");
        }
        qw($"trailer\n<< /Size {objs.Count + 1} /Root 1 0 R >>\nstartxref\n{xrefStart}\n%%EOF\n");

        return ms.ToArray();
    }

    private bool _tourAttivo;
    private int _tourStepIndex;
    private bool _isTourDemoQueue;
    private Rect _lastTourSpotlightRect;
}
