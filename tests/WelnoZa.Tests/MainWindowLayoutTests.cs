/*
 * Tests the main window's layout controls: the envelope format, the booklet preset, the slot
 * presets of LayoutOrderWindow, the zoom pill, the gallery wheel, the welcome tour and the close
 * confirmation. Apri resets to factory settings first, so saved settings do not change the
 * results. It can add a PDF through the private loader, then presses Escape to remove the brand
 * reveal. It returns once the overlay is hidden and the layout has been arranged.
 */
using System.Reflection;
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

public sealed class MainWindowLayoutTests
{
    /// <summary>A main window on factory settings, with a PDF of the given pages in its queue.</summary>
    private static async Task<MainWindow> Apri(int pagine)
    {
        var mw = new MainWindow(new NativeCore());
        mw.Show();
        // The reset runs before any PDF is loaded, so it cannot clear the queue the test relies
        // on.
        await mw.EseguiResetDiFabbricaAsync();
        if (pagine > 0)
        {
            var pdf = TestPdf.Scrivi(Path.Combine(Path.GetTempPath(), $"wz-layout-{Guid.NewGuid():N}.pdf"), pagine);
            var carica = typeof(MainWindow).GetMethod("CaricaPercorsiSupportatiAsync", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // The loader is private and is invoked by reflection; awaiting the returned task makes
            // sure the PDF is queued before Apri goes on.
            await (Task)carica.Invoke(mw, [new List<string> { pdf }, false])!;
        }
        // The brand reveal covers an empty window shortly after it opens (a queue filled first
        // keeps it away); any key skips it.
        var velo = mw.FindControl<Control>("BrandRevealOverlay")!;
        // With an empty queue the overlay shows up a little after opening, so the test waits for
        // it before pressing Escape. With a queue it may never appear, so there is no wait.
        Ciclo.Attendi(() => pagine > 0 || velo.IsVisible);
        mw.KeyPress(Key.Escape, RawInputModifiers.None, PhysicalKey.Escape, null);
        Ciclo.Attendi(() => !velo.IsVisible && mw.IsArrangeValid);
        return mw;
    }

    private static Point Centro(MainWindow mw, Control c) =>
        c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), mw)!.Value;

    [AvaloniaFact]
    public async Task FormatoBusta_UnaPaginaSoloFronteEComandiBloccati()
    {
        var mw = await Apri(0);
        var formato = mw.FindControl<ComboBox>("ComboFormatoCarta")!;
        // Picks the first entry whose text starts with "Busta".
        formato.SelectedItem = formato.Items.OfType<string>().First(e => e.StartsWith("Busta"));

        Assert.StartsWith("Busta", mw.FormatoCarta);
        // FormatoCarta holds the name alone, while the list entry adds a part in brackets after
        // it.
        Assert.StartsWith(mw.FormatoCarta + " (", (string)formato.SelectedItem!);
        var ppf = mw.FindControl<ComboBox>("ComboPaginePerFoglio")!;
        // The pages-per-sheet combo is set back to its first entry and locked, and duplex is off
        // and disabled (617 to 621).
        Assert.Equal(0, ppf.SelectedIndex);
        Assert.False(ppf.IsEnabled);
        var fronteRetro = mw.FindControl<Button>("BtnFronteRetro")!;
        Assert.False(fronteRetro.IsEnabled);
        Assert.DoesNotContain("toggle-active", fronteRetro.Classes);
        Assert.False(mw.FindControl<ComboBox>("ComboRibaltamento")!.IsEnabled);
    }

    [AvaloniaFact]
    public async Task Disposizione_PresetDupliceESpecchiatoSuQuattroPagine()
    {
        var mw = await Apri(0);
        // Eight slots over four positions, starting from the plain order 0 to 7.
        var lo = new LayoutOrderWindow(mw, 4, true, "A4", false, [0, 1, 2, 3, 4, 5, 6, 7], false);
        lo.Show(mw);

        lo.FindControl<Button>("BtnPresetSpecchiato")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Specchiato leaves the first four slots alone and swaps the last four in pairs: 4, 5, 6,
        // 7 become 5, 4, 7, 6.
        Assert.Equal([0, 1, 2, 3, 5, 4, 7, 6], lo.ResultOrdineSlot);
        lo.FindControl<Button>("BtnPresetDuplice")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal([0, 2, 4, 6, 3, 1, 7, 5], lo.ResultOrdineSlot);
    }

    [AvaloniaFact]
    public async Task PillolaZoom_TrascinoImpostaLoZoomEClickLoRiporta()
    {
        var mw = await Apri(2);
        var pillola = mw.FindControl<Border>("PreviewZoomPillHost")!;
        var testo = mw.FindControl<TextBlock>("TxtPreviewZoomPercent")!;
        var centro = Centro(mw, pillola);

        mw.MouseDown(centro, MouseButton.Left);
        // A 10 px move to the left turns the press into a drag, which widens the pill to 164 and
        // adds zoom-expanded.
        mw.MouseMove(centro - new Point(10, 0), RawInputModifiers.LeftMouseButton);
        Ciclo.Attendi(() => pillola.Width == 164);
        Assert.Contains("zoom-expanded", pillola.Classes);
        Assert.Equal(164, pillola.Width);
        mw.MouseMove(centro - new Point(40, 0), RawInputModifiers.LeftMouseButton);
        // The percentage is read before release, to show that letting go keeps the value reached
        // while dragging.
        string zoom = testo.Text!;
        mw.MouseUp(centro - new Point(40, 0), MouseButton.Left);
        // On release the pill shrinks back to 52 and loses zoom-expanded.
        Ciclo.Attendi(() => pillola.Width == 52);

        Assert.DoesNotContain("zoom-expanded", pillola.Classes);
        Assert.Equal(52, pillola.Width);
        Assert.Equal(zoom, testo.Text);
        Assert.NotEqual("100%", zoom);

        // A plain click on the collapsed pill sets the zoom back to 100%.
        Ciclo.Clic(mw, centro);
        Ciclo.Attendi(() => testo.Text == "100%");
        Assert.Equal("100%", testo.Text);
    }

    [AvaloniaFact]
    public async Task Galleria_RotellinaScorreDiLato()
    {
        // Twenty-four pages give the gallery enough thumbnails to scroll sideways from offset 0.
        var mw = await Apri(24);
        var galleria = mw.FindControl<ScrollViewer>("GalleryScrollViewer")!;
        Assert.Equal(0, galleria.Offset.X);

        // A vertical wheel delta of -1 moves the gallery horizontally.
        mw.MouseWheel(Centro(mw, galleria), new Vector(0, -1));
        Ciclo.Attendi(() => galleria.Offset.X > 0);

        Assert.True(galleria.Offset.X > 0);
    }

    [AvaloniaFact]
    public async Task PresetOpuscolo_BloccaPaginePerFoglioEFronteRetro()
    {
        var mw = await Apri(0);
        // Takes the one built-in preset with booklet mode; Single throws if there is none or more
        // than one.
        await mw.ApplicaPresetAsync(mw.OttieniPresetOrdinati().Single(p => p.IsBuiltIn && p.ModalitaOpuscolo));

        Assert.True(mw.ModalitaOpuscolo);
        var ppf = mw.FindControl<ComboBox>("ComboPaginePerFoglio")!;
        // Booklet mode fixes the combo at index 1 and disables it, and disables duplex too.
        Assert.Equal(1, ppf.SelectedIndex);
        Assert.False(ppf.IsEnabled);
        Assert.False(mw.FindControl<Button>("BtnFronteRetro")!.IsEnabled);
    }

    [AvaloniaFact]
    public void Tour_DalBenvenutoAccodaLaDemoEChiudendoLaToglie()
    {
        var core = new NativeCore();
        var mw = new MainWindow(core);
        mw.Show();
        mw.FindControl<Button>("BtnWelcomeTour")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var tour = mw.FindControl<Grid>("TourOverlay")!;
        // Starting the tour queues the two demo files and hides the welcome panel.
        Ciclo.Attendi(() => core.GetState().Coda.Count == 2 && tour.IsVisible);
        Assert.Equal(["Brochure_A5_Demo.pdf", "Listino_Prezzi_Demo.pdf"], core.GetState().Coda.Select(c => c.Nome));
        Assert.False(mw.FindControl<Grid>("WelcomeOverlay")!.IsVisible);

        mw.FindControl<Button>("BtnTourChiudi")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Closing the tour empties the queue again and brings the welcome panel back.
        Ciclo.Attendi(() => core.GetState().Coda.Count == 0 && mw.FindControl<Grid>("WelcomeOverlay")!.IsVisible);
        Assert.Empty(core.GetState().Coda);
        Assert.False(tour.IsVisible);
        Assert.True(mw.FindControl<Grid>("WelcomeOverlay")!.IsVisible);
    }

    [AvaloniaFact]
    public async Task Chiusura_ConDocumentiNonStampatiChiedeERestaTieneAperto()
    {
        var mw = await Apri(1);
        // Turned on so that closing with a document still in the queue asks first.
        mw.Settings.ConfirmCloseWithQueue = true;
        bool chiusa = false;
        mw.Closed += (_, _) => chiusa = true;
        // The close is held back: a confirm dialog owned by the window opens instead of the window
        // closing.
        mw.Close();
        Ciclo.Attendi(() => mw.OwnedWindows.OfType<AcrylicConfirmDialog>().Any());
        var dlg = mw.OwnedWindows.OfType<AcrylicConfirmDialog>().Single();
        Assert.Equal("Chiudere WelnoZa?", dlg.Title);

        // "Resta" closes the dialog without closing the window; the dim overlay must go away too,
        // and Closed must not fire.
        dlg.GetVisualDescendants().OfType<Button>().Single(b => (string?)b.Content == "Resta")
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var oscurato = mw.FindControl<Border>("ModalDimOverlay")!;
        Ciclo.Attendi(() => !dlg.IsVisible && !oscurato.IsVisible);
        Assert.False(dlg.IsVisible);
        Assert.False(oscurato.IsVisible);
        Assert.False(chiusa);
        Assert.True(mw.IsVisible);
        // The window stays open for the rest of the run: a later save must not keep the setting on.
        mw.Settings.ConfirmCloseWithQueue = false;
    }
}
