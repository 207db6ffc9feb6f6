/*
 * UI tests of the queue cards in MainWindow: remove and undo, copies, links, locks, the trash,
 * dragging to reorder and duplicating. Apri fills a fresh NativeCore with PDFs and shows the
 * window. Card buttons are found by the start of their tooltip. Actions reach the core only after
 * the UI handles them, so each check waits with Ciclo.Attendi on core.GetState() before it
 * asserts.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Views;
using Xunit;

namespace WelnoZa.Tests;

/// <summary>The queue cards of the main window: remove and undo, copies, links, locks, trash.</summary>
public sealed class MainWindowCodaTests
{
    /// <summary>
    /// Writes one PDF per argument with that many pages. For example, Apri(1, 2) gives doc0.pdf
    /// with one page and doc1.pdf with two. It waits until the last card has height, so clicks land
    /// on cards that are laid out.
    /// </summary>
    private static (MainWindow mw, NativeCore core) Apri(params int[] pagine)
    {
        var dir = Directory.CreateTempSubdirectory("welnoza-coda-").FullName;
        var core = new NativeCore();
        core.AddFiles(pagine.Select((n, i) => TestPdf.Scrivi(Path.Combine(dir, $"doc{i}.pdf"), n)).ToList(), 2);
        var mw = new MainWindow(core);
        mw.Show();
        Ciclo.Attendi(() => Riga(mw, pagine.Length - 1).Bounds.Height > 0);
        return (mw, core);
    }

    /// <summary>
    /// Cards are the children of QueueCardsPanel in queue order.
    /// </summary>
    private static Control Riga(MainWindow mw, int i) => (Control)mw.FindControl<StackPanel>("QueueCardsPanel")!.Children[i];

    /// <summary>
    /// First throws if no button in the card has a tooltip that starts with the prefix, so a
    /// renamed tooltip fails the test here.
    /// </summary>
    private static void Clicca(Control riga, string inizioTooltip) =>
        riga.GetVisualDescendants().OfType<Button>().First(b => ToolTip.GetTip(b) is string t && t.StartsWith(inizioTooltip))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static TextBox Copie(MainWindow mw, int i) =>
        Riga(mw, i).GetVisualDescendants().OfType<TextBox>().Single(t => t.Classes.Contains("card-acrylic-copies"));

    [AvaloniaFact]
    public void Rimozione_ToastOffreAnnullaCheRiportaIlDocumento()
    {
        var (mw, core) = Apri(1, 2);
        // Held from before the removal, to show that a card built for the longer queue no longer
        // acts.
        var rigaVecchia = Riga(mw, 1);
        Clicca(Riga(mw, 0), "Rimuovi file dalla coda");
        Ciclo.Attendi(() => core.GetState().Coda.Count == 1);
        // The link button of a card built for the longer queue does nothing.
        Clicca(rigaVecchia, "Unisci al documento precedente");
        Dispatcher.UIThread.RunJobs();
        Assert.False(core.GetState().Coda[0].UnisciAlPrecedente);
        Assert.True(mw.FindControl<Popup>("UndoToastPopup")!.IsOpen);
        // The toast names the removed file, and its undo button at 401 must be visible.
        Assert.Equal("Rimosso \"doc0.pdf\"", mw.FindControl<TextBlock>("TxtUndoToastMessage")!.Text);

        var annulla = mw.FindControl<Button>("BtnUndoToastAction")!;
        Assert.True(annulla.IsVisible);
        annulla.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Undo puts doc0.pdf back in front of doc1.pdf, not at the end.
        Ciclo.Attendi(() => core.GetState().Coda.Count == 2);
        Assert.Equal(["doc0.pdf", "doc1.pdf"], core.GetState().Coda.Select(c => c.Nome));
        Assert.False(mw.FindControl<Popup>("UndoToastPopup")!.IsOpen);
    }

    [AvaloniaFact]
    public async Task LavoroDelCoreCheFallisce_NonBloccaLeRichiesteSuccessive()
    {
        var (mw, core) = Apri(1);
        // The private generic method is closed over EsitoOperazioneDto so it can be invoked with a
        // work delegate that returns that type.
        var esegui = typeof(MainWindow).GetMethod("EseguiConCaricamentoAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .MakeGenericMethod(typeof(EsitoOperazioneDto));
        Func<EsitoOperazioneDto> lavoro = () => throw new IOException("core");
        // The arguments go by position, as the reflected method takes them. The exception thrown
        // by the work comes out through the returned task.
        await Assert.ThrowsAsync<IOException>(() => (Task<EsitoOperazioneDto>)esegui.Invoke(mw, [false, "Invio alla stampante", "Invio...", lavoro, null])!);

        // A later removal still goes through, so the failed run has not left the window blocked.
        Clicca(Riga(mw, 0), "Rimuovi file dalla coda");
        Ciclo.Attendi(() => core.GetState().Coda.Count == 0);
        Assert.Empty(core.GetState().Coda);
    }

    [AvaloniaFact]
    public void Copie_InvioLeMandaAlCoreETestoNonValidoRipristina()
    {
        var (mw, core) = Apri(3);
        var box = Copie(mw, 0);
        box.Focus();
        // With Enter, 4 is sent to the core for the three-page document.
        box.Text = "4";
        mw.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Ciclo.Attendi(() => core.GetState().Coda[0].Copie == 4);
        Assert.Equal(4, core.GetState().Coda[0].Copie);
        // Enter hands the keyboard back to the window, so its shortcuts work again.
        Assert.False(box.IsFocused);

        // The box is fetched again after the core update instead of reusing the earlier reference.
        box = Copie(mw, 0);
        box.Focus();
        box.Text = "x";
        mw.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The text "x" is not a number, so the box goes back to the last committed value, 4.
        Assert.Equal("4", box.Text);
    }

    [AvaloniaFact]
    public void Copie_RotellinaEMenoDelCassetto()
    {
        var (mw, core) = Apri(3);
        var box = Copie(mw, 0);
        Point Centro() => box.TranslatePoint(new Point(box.Bounds.Width / 2, box.Bounds.Height / 2), mw)!.Value;
        // The card slides in as the window opens: the box is pointed at once it stands still.
        Point centro = default;
        // Polls until two readings of the centre in a row are equal, which means the card has
        // stopped moving.
        Ciclo.Attendi(() => { var prima = centro; centro = Centro(); return prima == centro; });
        mw.MouseMove(centro);
        // One wheel step up raises the copies from 1 to 2.
        mw.MouseWheel(centro, new Vector(0, 1));
        Ciclo.Attendi(() => core.GetState().Coda[0].Copie == 2);
        Assert.Equal(2, core.GetState().Coda[0].Copie);

        // The drawer buttons are matched by their content; the minus is the character U+2212, not
        // a hyphen.
        void Cassetto(string segno) => mw.FindControl<Canvas>("CopiesDrawerCanvas")!.Children.OfType<Button>()
            .Single(b => (string?)b.Content == segno).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Cassetto("−");
        Ciclo.Attendi(() => core.GetState().Coda[0].Copie == 1);
        Assert.Equal(1, core.GetState().Coda[0].Copie);
        // One copy is the least: minus stays there, so plus then gives two.
        Cassetto("−");
        Cassetto("+");
        Ciclo.Attendi(() => core.GetState().Coda[0].Copie == 2);
        Assert.Equal(2, core.GetState().Coda[0].Copie);
    }

    [AvaloniaFact]
    public void Collega_CtrlZAnnullaECtrlYRipete()
    {
        var (mw, core) = Apri(1, 1);
        // Linking the second card sets UnisciAlPrecedente on queue entry 1.
        Clicca(Riga(mw, 1), "Unisci al documento precedente");
        Ciclo.Attendi(() => core.GetState().Coda[1].UnisciAlPrecedente);

        mw.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Ciclo.Attendi(() => !core.GetState().Coda[1].UnisciAlPrecedente);
        Assert.False(core.GetState().Coda[1].UnisciAlPrecedente);
        mw.KeyPressQwerty(PhysicalKey.Y, RawInputModifiers.Control);
        Ciclo.Attendi(() => core.GetState().Coda[1].UnisciAlPrecedente);
        Assert.True(core.GetState().Coda[1].UnisciAlPrecedente);
    }

    [AvaloniaFact]
    public void Lucchetto_ChiudeIlFoglioEStaccaIlSuccessivo()
    {
        var (mw, core) = Apri(1, 1);
        Clicca(Riga(mw, 1), "Unisci al documento precedente");
        Ciclo.Attendi(() => core.GetState().Coda[1].UnisciAlPrecedente);

        // Locking the end of the first document's sheet also clears the link the second document
        // had to it (494).
        Clicca(Riga(mw, 0), "Lucchetto aperto");
        Ciclo.Attendi(() => core.GetState().Coda[0].BloccaFineFoglio);
        Assert.True(core.GetState().Coda[0].BloccaFineFoglio);
        Assert.False(core.GetState().Coda[1].UnisciAlPrecedente);
    }

    [AvaloniaFact]
    public void Cestino_SvuotaOraContaIDocumentiRimossi()
    {
        var (mw, core) = Apri(1, 1);
        Clicca(Riga(mw, 0), "Rimuovi file dalla coda");
        Ciclo.Attendi(() => core.GetState().Coda.Count == 1);
        // The first call counts the one removed document; the second returns 0, since the trash is
        // already empty.
        Assert.Equal(1, mw.ApplicaPuliziaRamCestino(true));
        Assert.Equal(0, mw.ApplicaPuliziaRamCestino(true));
    }

    // The card slides in as the window opens: its drag zone is pointed at once it stands still
    // under the pointer.
    private static Point ZonaTrascina(MainWindow mw, int i)
    {
        var zona = Riga(mw, i).GetVisualDescendants().OfType<Border>()
            .First(b => ToolTip.GetTip(b) is string t && t.StartsWith("Trascina per riordinare"));
        Point Centro() => zona.TranslatePoint(new Point(zona.Bounds.Width / 2, zona.Bounds.Height / 2), mw)!.Value;
        Point centro = default;
        // Besides a stable position, the hit test must return the zone itself, so that nothing
        // covers the point when it is pressed.
        Ciclo.Attendi(() => { var prima = centro; centro = Centro(); return prima == centro && mw.InputHitTest(centro) == zona; });
        return centro;
    }

    [AvaloniaFact]
    public void Trascina_RiordinaLaCodaEIFogliSeguono()
    {
        var (mw, core) = Apri(3, 1, 2);
        // Counted over all sheets, so any layout the saved settings bring (booklet, 4-up) counts alike.
        int PagineDelPrimo() => core.GetState().InfoFacciate.Sum(f => f.FileCelle.Count(c => c == 0));
        Assert.Equal(3, PagineDelPrimo());
        var da = ZonaTrascina(mw, 0);
        mw.MouseDown(da, MouseButton.Left);
        // Straight down: a sideways stroke would read as a fling that removes the card.
        mw.MouseMove(da + new Point(0, 10), RawInputModifiers.LeftMouseButton);
        // The overlay appears once the move has turned into a drag, so the long move is only sent
        // after that.
        Ciclo.Attendi(() => mw.FindControl<Canvas>("CardDragOverlayCanvas")!.IsVisible);
        // Rows are 105 apart: 130 further down is past the middle of the next card.
        mw.MouseMove(da + new Point(0, 130), RawInputModifiers.LeftMouseButton);
        // The release 130 px down drops doc0 after doc1: ["doc1.pdf", "doc0.pdf", "doc2.pdf"].
        mw.MouseUp(da + new Point(0, 130), MouseButton.Left);

        Ciclo.Attendi(() => core.GetState().Coda[0].Nome == "doc1.pdf");
        Assert.Equal(["doc1.pdf", "doc0.pdf", "doc2.pdf"], core.GetState().Coda.Select(c => c.Nome));
        // The sheets follow: the first document laid out is now the one-page one.
        Assert.Equal(1, PagineDelPrimo());
    }

    [AvaloniaFact]
    public void DuplicaInCoda_MenuDelTastoDestroMetteLaCopiaSottoLOriginale()
    {
        var (mw, core) = Apri(3, 1);
        var zona = ZonaTrascina(mw, 0);
        // A right click on the drag zone opens the card's menu; the entry is then searched for in
        // the whole window.
        mw.MouseDown(zona, MouseButton.Right);
        mw.MouseUp(zona, MouseButton.Right);
        Button? Voce() => mw.GetVisualDescendants().OfType<Button>()
            .SingleOrDefault(b => b.Content is TextBlock { Text: "⧉ Duplica in coda" });
        Ciclo.Attendi(() => Voce() is not null);
        Voce()!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        // The core appends the copy at the end; the sync after it moves it under the original.
        string[] attesi = ["doc0.pdf", "doc0.pdf", "doc1.pdf"];
        IEnumerable<string?> Carte() => mw.FindControl<StackPanel>("QueueCardsPanel")!.Children
            .Select(r => r.GetVisualDescendants().OfType<TextBlock>().FirstOrDefault(t => t.Text?.EndsWith(".pdf") == true)?.Text);
        // Waits for both the core order and the card titles, since the cards follow the core only
        // after the sync.
        Ciclo.Attendi(() => core.GetState().Coda.Select(c => c.Nome).SequenceEqual(attesi) && Carte().SequenceEqual(attesi));
        var coda = core.GetState().Coda;
        Assert.Equal(attesi, coda.Select(c => c.Nome));
        // The copy has the original's page count, 3, so it is a duplicate of doc0.pdf, not a new
        // entry.
        Assert.Equal([3, 3, 1], coda.Select(c => c.NumPagine));
        Assert.Equal(attesi, Carte());
    }
}
