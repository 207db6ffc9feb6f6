/*
 * Opens the page selector over a queue of one document and drives it with headless mouse, keyboard
 * and button events. It then checks what confirming or escaping writes back to the CodaItemDto:
 * SequenzaPagineCustom, IntervalloPagine and RotazioniPagine. Apri builds the core, the main
 * window and the selector, then waits for the grid to settle. Slot and Centro find page slots by
 * their index in the grid panel; Clicca sends input through the window and Premi raises a button's
 * Click event directly. IntervalloPagine uses 1-based page numbers, while sequences and rotations
 * use 0-based indexes with -1 for a blank page.
 */
using Avalonia;
using Avalonia.Controls;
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

public sealed class PageSelectorWindowTests
{
    /// <summary>The selector on the first document of a queue holding a PDF of the item's pages.</summary>
    private static PageSelectorWindow Apri(CodaItemDto item)
    {
        // Each call makes its own core, and the PDF gets as many pages as the item claims.
        var core = new NativeCore();
        core.AddFiles([TestPdf.Scrivi(Path.Combine(Directory.CreateTempSubdirectory("welnoza-pagine-").FullName, "doc.pdf"), item.NumPagine)], 2);
        var owner = new MainWindow(core);
        owner.Show();
        var w = new PageSelectorWindow(owner, 0, item);
        w.Show(owner);
        // The thumbnails load in the background and rebuild the grid: the pages are pointed at
        // once every thumbnail shows and the slots stand still.
        var griglia = w.FindControl<WrapPanel>("PageSelectorGridPanel")!;
        Point[] posizioni = [];
        // Positions are read again on every poll and compared with those of the previous poll, so
        // the wait ends only when two polls in a row agree; the first poll never agrees because
        // the array starts empty.
        Ciclo.Attendi(() =>
        {
            var prima = posizioni;
            posizioni = griglia.Children.Select((_, i) => Centro(w, i)).ToArray();
            return griglia.GetVisualDescendants().OfType<Image>().Count(i => i.Source != null) == item.NumPagine
                && Slot(w, 0).Bounds.Width > 0 && posizioni.SequenceEqual(prima);
        });
        return w;
    }

    private static Control Slot(PageSelectorWindow w, int i) => (Control)w.FindControl<WrapPanel>("PageSelectorGridPanel")!.Children[i];

    private static Point Centro(PageSelectorWindow w, int i)
    {
        var s = Slot(w, i);
        // The width serves for both coordinates, so the point is the middle of a square at the top
        // of the slot and not the middle of the whole slot.
        return s.TranslatePoint(new Point(s.Bounds.Width / 2, s.Bounds.Width / 2), w)!.Value;
    }

    private static void Clicca(PageSelectorWindow w, int i, RawInputModifiers mod = RawInputModifiers.None) =>
        Ciclo.Clic(w, Centro(w, i), mod);

    /// <summary>
    /// Raising Click directly bypasses pointer input and any hover or press state.
    /// </summary>
    private static void Premi(Button b) => b.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Conferma_DopoTrascinamentoRotazioneEPaginaBianca_ScriveSequenzaERotazioni()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 4 };
        var w = Apri(item);

        // A held press lifts the page into the drag overlay; after the release it lands there.
        var sopra = w.FindControl<Canvas>("PageSelectorDragOverlayCanvas")!;
        // Pressing on the third slot (page index 2) and dropping on slot 0 moves that page to the
        // front.
        w.MouseDown(Centro(w, 2), MouseButton.Left);
        Ciclo.Attendi(() => sopra.IsVisible);
        w.MouseMove(Centro(w, 0), RawInputModifiers.LeftMouseButton);
        w.MouseUp(Centro(w, 0), MouseButton.Left);
        Ciclo.Attendi(() => !sopra.IsVisible);
        // Slot 0 now holds page index 2, so its rotate button turns that page, and the rotation is
        // stored under key 2.
        Premi(Slot(w, 0).GetVisualDescendants().OfType<Button>().First(b => (string?)ToolTip.GetTip(b) == "Ruota di 90° in senso orario"));
        Premi(w.FindControl<Button>("BtnInserisciPaginaBianca")!);
        Premi(w.FindControl<Button>("BtnConfermaPagine")!);

        Assert.True(w.Confirmed);
        // The sequence is the moved page, then the rest in order, then the blank appended at the
        // end; the label counts the blank among the 5 pages and notes it as +1 B.
        Assert.Equal([2, 0, 1, 3, -1], item.SequenzaPagineCustom);
        Assert.Equal("Custom (5 pag., +1 B)", item.IntervalloPagine);
        Assert.Equal((ushort)90, item.RotazioniPagine[2]);
    }

    [AvaloniaFact]
    public void Conferma_ClickEShiftClick_ScriveIntervalliCompressi()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 6, IntervalloPagine = "1" };
        var w = Apri(item);

        // Starting from page 1, a click adds page 4 and a shift-click extends the selection to
        // page 6; the order is unchanged, so the result is an interval with no custom sequence.
        Clicca(w, 3);
        Clicca(w, 5, RawInputModifiers.Shift);
        Premi(w.FindControl<Button>("BtnConfermaPagine")!);

        Assert.Equal("1, 4-6", item.IntervalloPagine);
        Assert.Empty(item.SequenzaPagineCustom);
    }

    [AvaloniaFact]
    public void Riquadro_ConAlt_InverteLePagineToccate()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 4 };
        var w = Apri(item);
        // The X of slot 2 and the Y of slot 3 give a point in the grid with no slot under it, so
        // the press starts a selection rectangle.
        var vuoto = new Point(Centro(w, 2).X, Centro(w, 3).Y);

        w.MouseDown(vuoto, MouseButton.Left);
        w.MouseMove(Centro(w, 1), RawInputModifiers.LeftMouseButton | RawInputModifiers.Alt);
        w.MouseUp(Centro(w, 1), MouseButton.Left);
        Premi(w.FindControl<Button>("BtnConfermaPagine")!);

        // All four pages start selected; the rectangle touches slots 1 and 2 and Alt turns them
        // off, leaving pages 1 and 4.
        Assert.Equal("1, 4", item.IntervalloPagine);
    }

    [AvaloniaFact]
    public void Riquadro_ScorrendoVersoIlBassoTieneLePagineUsciteInAlto()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 40 };
        var w = Apri(item);
        var scorri = w.GetVisualDescendants().OfType<ScrollViewer>().Single(s => s.Name == "PageSelectorScrollViewer");
        var primo = Slot(w, 0);
        // Seven units to the left of the first slot, the press starts in the margin outside every
        // slot.
        var margine = primo.TranslatePoint(new Point(-7, primo.Bounds.Height / 2), w)!.Value;
        var fondo = scorri.TranslatePoint(new Point(scorri.Bounds.Width / 2, scorri.Bounds.Height - 10), w)!.Value;

        // Held near the bottom edge, each move scrolls the grid until the first row has left the view.
        w.MouseDown(margine, MouseButton.Left);
        // Stops once the first row plus 40 has scrolled away, or after 200 moves; i % 2 shifts
        // each move by one unit so that every move reaches a new position.
        for (int i = 0; scorri.Offset.Y < primo.Bounds.Height + 40 && i < 200; i++)
        {
            w.MouseMove(new Point(fondo.X + i % 2, fondo.Y), RawInputModifiers.LeftMouseButton);
            Ciclo.Attendi(() => w.IsArrangeValid);
        }
        w.MouseUp(new Point(fondo.X, fondo.Y), MouseButton.Left);
        Premi(w.FindControl<Button>("BtnConfermaPagine")!);

        // Page 1 stays selected after leaving the view, so the interval starts with "1-".
        Assert.StartsWith("1-", item.IntervalloPagine);
    }

    [AvaloniaFact]
    public void SoloPari_ContaLePosizioniNonIlNumeroDiPagina()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 4, SequenzaPagineCustom = [3, 2, 1, 0] };
        var w = Apri(item);

        Premi(w.FindControl<Button>("BtnSoloPariPagine")!);
        Premi(w.FindControl<Button>("BtnConfermaPagine")!);

        // Positions count, not page numbers: in [3,2,1,0] the second and fourth entries are 2 and
        // 0.
        Assert.Equal([2, 0], item.SequenzaPagineCustom);
    }

    [AvaloniaFact]
    public void Riapertura_SequenzaConPaginaBianca_AccodaLeMancantiDeselezionate()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 3, SequenzaPagineCustom = [2, -1], RotazioniPagine = { [1] = 180 } };
        var w = Apri(item);

        Clicca(w, 2);
        Premi(w.FindControl<Button>("BtnConfermaPagine")!);

        // On reopening, the pages missing from [2,-1] (0 and 1) follow it deselected. Clicking the
        // third slot selects page 0, which is appended after the blank. Page 1 stays out, but its
        // 180 rotation is kept.
        Assert.Equal([2, -1, 0], item.SequenzaPagineCustom);
        Assert.Equal("Custom (3 pag., +1 B)", item.IntervalloPagine);
        Assert.Equal((ushort)180, item.RotazioniPagine[1]);
    }

    [AvaloniaFact]
    public void Escape_ChiudeSenzaToccareElemento()
    {
        var item = new CodaItemDto { Nome = "doc.pdf", NumPagine = 3, IntervalloPagine = "2" };
        var w = Apri(item);

        Premi(w.FindControl<Button>("BtnToggleTuttePagine")!);
        // Escape throws away the toggle: Confirmed stays false and the interval is unchanged.
        w.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);

        Assert.False(w.Confirmed);
        Assert.Equal("2", item.IntervalloPagine);
    }
}
