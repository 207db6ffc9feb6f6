/*
 * Headless Avalonia tests for the shared application: its theme resources, the danger button
 * style, the keyboard handling of the confirm dialog, the startup path that queues a PDF given on
 * the command line, and the slot numbering of LayoutOrderWindow. Every [AvaloniaFact] works on the
 * one Application.Current, so whatever a test sets on it is seen by the tests after it. The
 * startup test writes private fields by reflection, the way Program does before Avalonia runs. It
 * puts the lifetime back to null in finally.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Views;
using Xunit;

namespace WelnoZa.Tests;

public sealed class AppTests
{
    [AvaloniaFact]
    public void Avvio_RisorseTemaChiaroEScuroEGlassTile()
    {
        var app = Application.Current!;
        Assert.Equal(new CornerRadius(14), app.Resources["GlassTileCornerRadius"]);

        // With an explicit theme variant, TryFindResource reads that variant's theme dictionary,
        // so one key gives one brush per theme.
        Assert.True(app.TryFindResource("Win11TextPrimaryBrush", ThemeVariant.Light, out var testoChiaro));
        Assert.True(app.TryFindResource("Win11TextPrimaryBrush", ThemeVariant.Dark, out var testoScuro));
        Assert.Equal(Color.Parse("#FF111A26"), ((ISolidColorBrush)testoChiaro!).Color);
        Assert.Equal(Color.Parse("#FFF4F6FA"), ((ISolidColorBrush)testoScuro!).Color);

        // The Dark value stands in App.axaml, the Light one comes from the builders.
        app.TryFindResource("WinDangerGradient", ThemeVariant.Light, out var pericoloChiaro);
        app.TryFindResource("WinDangerGradient", ThemeVariant.Dark, out var pericoloScuro);
        // The two lookups at 80 and 81 are not asserted, so a missing brush fails here as a cast
        // error on null. Only the first gradient stop is compared.
        Assert.Equal(Color.Parse("#BDDC1824"), ((LinearGradientBrush)pericoloChiaro!).GradientStops[0].Color);
        Assert.Equal(Color.Parse("#D4DC1E2C"), ((LinearGradientBrush)pericoloScuro!).GradientStops[0].Color);
    }

    [AvaloniaFact]
    public void Pulsante_ClasseFluentDanger_UsaModelloEGradienteDelTema()
    {
        var btn = new Button { Content = "Elimina" };
        btn.Classes.Add("fluent-danger");
        // The Light window makes the template pick the Light gradient, which is the first colour
        // checked at 82.
        var w = new Window { RequestedThemeVariant = ThemeVariant.Light, Content = btn };
        w.Show();

        // OuterBorder is the named border in the button template. First throws if the template has
        // no such border.
        var bordo = btn.GetVisualDescendants().OfType<Border>().First(b => b.Name == "OuterBorder");
        Assert.Equal(Color.Parse("#BDDC1824"), ((LinearGradientBrush)bordo.Background!).GradientStops[0].Color);
        // The shadow string holds two comma-separated shadows; BoxShadows.Parse builds the value
        // the style must equal.
        Assert.Equal(BoxShadows.Parse("0 3 10 0 #48C81420, 0 1 3 0 #260F172A"), bordo.BoxShadow);
    }

    /// <summary>
    /// Opens the dialog modally over a fresh owner window. The task from ShowDialog completes when
    /// the dialog closes and goes out through chiusura. An out parameter rules out async, so the
    /// dialog is returned as an already completed task for the tests to await.
    /// </summary>
    private static Task<AcrylicConfirmDialog> ApriConferma(out Task chiusura)
    {
        var owner = new Window();
        owner.Show();
        // primaryDanger: true is the case the Enter test covers: the primary action stays the
        // default even when it is marked as dangerous.
        var dlg = new AcrylicConfirmDialog("Chiudere WelnoZa?", "Ci sono documenti in coda.", "Chiudi comunque", "Resta", primaryDanger: true);
        chiusura = dlg.ShowDialog(owner);
        return Task.FromResult(dlg);
    }

    [AvaloniaFact]
    public async Task Conferma_InvioSceglieLAzionePrimariaAncheSePericolosa()
    {
        var dlg = await ApriConferma(out var chiusura);
        dlg.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // No wait is needed: the key press has already closed the dialog, so the task is complete
        // on the next line.
        Assert.True(chiusura.IsCompleted);
        Assert.True(dlg.PrimaryChosen);
    }

    [AvaloniaFact]
    public async Task Conferma_EscRifiuta()
    {
        var dlg = await ApriConferma(out var chiusura);
        dlg.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.True(chiusura.IsCompleted);
        Assert.False(dlg.PrimaryChosen);
    }

    [AvaloniaFact]
    public void Avvio_ConPdfSullaRigaDiComando_MostraLaCardELAnteprima()
    {
        // A three-page PDF in its own temp folder, used as the startup argument.
        var pdf = TestPdf.Scrivi(Path.Combine(Directory.CreateTempSubdirectory("welnoza-avvio-").FullName, "avvio.pdf"), 3);
        // As Program.Main does with the command line, before Avalonia starts.
        var iniziali = (List<string>)typeof(WelnoZa.UI.Program)
            .GetField("InitialStartupPaths", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
        // The path has to be in the list before OnFrameworkInitializationCompleted runs at 142,
        // which is when the queue is filled from it.
        lock (iniziali) iniziali.Add(pdf);
        var app = Application.Current!;
        var desktop = new Avalonia.Controls.ApplicationLifetimes.ClassicDesktopStyleApplicationLifetime();
        // The test session has set the application up without a lifetime; Program's start gives it the classic desktop one.
        var campoDurata = typeof(Application).GetFields(System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Single(f => f.FieldType == typeof(Avalonia.Controls.ApplicationLifetimes.IApplicationLifetime));
        // Single throws unless Application has exactly one field of the lifetime type, so the
        // reflection fails loudly if the field cannot be found.
        campoDurata.SetValue(app, desktop);
        try
        {
            // Runs the app's own startup. With a classic desktop lifetime this sets
            // desktop.MainWindow, which is then cast.
            app.OnFrameworkInitializationCompleted();
            var mw = (MainWindow)desktop.MainWindow!;
            mw.Show();
            var coda = mw.FindControl<StackPanel>("QueueCardsPanel")!;
            var anteprima = mw.FindControl<Image>("ImgAnteprimaFoglio")!;
            // The card and the preview appear only after loading, so the test waits for both
            // before it asserts.
            Ciclo.Attendi(() => coda.Children.Count > 0 && anteprima.Source != null);
            Assert.Single(coda.Children);
            Assert.NotNull(anteprima.Source);
            mw.Close();
        }
        finally
        {
            // Puts the lifetime back to null, so later tests find the application without a
            // lifetime, as the session first set it up.
            campoDurata.SetValue(app, null);
        }
    }
}

/// <summary>
/// Drives LayoutOrderWindow over four slots, owned by a shown MainWindow on a fresh NativeCore. The
/// first test types a slot number that is already in use into a box. The second numbers the cells
/// by clicking them and reads the resulting order from ResultOrdineSlot.
/// </summary>
public sealed class LayoutOrderWindowTests
{
    private static LayoutOrderWindow Apri(List<int> ordine)
    {
        var mw = new MainWindow(new NativeCore());
        mw.Show();
        var lo = new LayoutOrderWindow(mw, 2, true, "A4", false, ordine, false);
        lo.Show(mw);
        return lo;
    }

    private static List<TextBox> Caselle(LayoutOrderWindow lo) =>
        lo.GetVisualDescendants().OfType<TextBox>().Where(t => t.Classes.Contains("layout-slot-input")).ToList();

    private static void Click(LayoutOrderWindow lo, string nome) =>
        lo.FindControl<Button>(nome)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void NumeroGiaUsato_ScambiaLePosizioniEApplicaLoRestituisce()
    {
        // Each box shows its slot plus one, so the order [0, 1, 2, 3] appears as 1, 2, 3, 4.
        var lo = Apri([0, 1, 2, 3]);
        var prima = Caselle(lo)[0];
        prima.Focus();
        prima.Text = "3";
        lo.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);

        // Typing 3 where 1 stood swaps the two boxes: "3", "2", "1", "4". Apply then gives each
        // number minus one, which is [2, 1, 0, 3].
        Assert.Equal(["3", "2", "1", "4"], Caselle(lo).Select(t => t.Text));
        Click(lo, "BtnApplicaDisposizione");
        Assert.True(lo.Confirmed);
        Assert.Equal([2, 1, 0, 3], lo.ResultOrdineSlot);
    }

    [AvaloniaFact]
    public void RinumeraAlClick_NumeraInOrdineEFinisceDaSola()
    {
        var lo = Apri([0, 1, 2, 3]);
        Click(lo, "BtnLayoutClickAssignMode");
        // Back cells first, then the front ones: the clicks number 1..4 in that order.
        foreach (int slot in new[] { 2, 3, 0, 1 })
        {
            // Each click rebuilds the sheets; the new cells are laid out before the next one.
            Dispatcher.UIThread.RunJobs();
            // The text "Zona 1" or "Zona 2" comes from slot % 2 + 1, and slot / 2 picks the match.
            // For example, slot 3 gives "Zona 2" and its second match.
            var cella = lo.GetVisualDescendants().OfType<Border>()
                .Where(b => b.Child is Grid g && g.Children.OfType<TextBlock>().Any(t => t.Text == $"Zona {slot % 2 + 1}"))
                .ElementAt(slot / 2);
            // The cell's centre in window coordinates, where the mouse press and release go.
            var centro = cella.TranslatePoint(new Point(cella.Bounds.Width / 2, cella.Bounds.Height / 2), lo)!.Value;
            lo.MouseDown(centro, MouseButton.Left);
            lo.MouseUp(centro, MouseButton.Left);
        }

        Assert.Equal([2, 3, 0, 1], lo.ResultOrdineSlot);
        // Once toggle-active is gone, the click mode has ended after the fourth cell without a
        // further button click.
        Assert.DoesNotContain("toggle-active", lo.FindControl<Button>("BtnLayoutClickAssignMode")!.Classes);
    }
}
