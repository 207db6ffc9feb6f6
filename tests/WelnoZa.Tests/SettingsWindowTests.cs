/*
 * Opens SettingsWindow over a MainWindow on a chosen tab and checks that its buttons write to
 * mw.Settings, update their own labels and classes, and reach the main window and the core. Apri
 * runs the prepara callback before either window is shown, so the settings it prepares are in
 * place when the windows load. For feedback and updates, the tests run an HttpListener on a free
 * loopback port. ServerFeedback answers one POST and hands back its body; ServerManifest answers
 * every GET with fixed JSON until disposed. AttendiAsync and Ciclo.Attendi only wait: on timeout
 * they fall through, and the assertions that follow fail.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Input;
using Avalonia.Headless.XUnit;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Views;
using Xunit;

namespace WelnoZa.Tests;

public sealed class SettingsWindowTests
{
    private static (MainWindow mw, SettingsWindow sw) Apri(int tab, Action<MainWindow>? prepara = null, NativeCore? core = null)
    {
        var mw = new MainWindow(core ?? new NativeCore());
        prepara?.Invoke(mw);
        mw.Show();
        var sw = new SettingsWindow(mw, initialTab: tab);
        sw.Show(mw);
        return (mw, sw);
    }

    private static void Click(Window w, string nome) =>
        w.FindControl<Button>(nome)!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private static string Testo(Window w, string nome) => w.FindControl<TextBlock>(nome)!.Text ?? "";

    /// <summary>A server on 127.0.0.1 that answers one POST with the given status and returns its body.</summary>
    private static (string url, Task<string> corpo) ServerFeedback(HttpStatusCode stato)
    {
        var http = Ascolta(out string indirizzo);
        var corpo = Task.Run(async () =>
        {
            // Only the first request is served; the listener stops after answering it.
            var ctx = await http.GetContextAsync();
            string testo = await new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
            // The status is set before Close sends the response.
            ctx.Response.StatusCode = (int)stato;
            ctx.Response.Close();
            http.Stop();
            return testo;
        });
        // The listener is registered on the root prefix, which also matches this path below it.
        return (indirizzo + "api/feedback", corpo);
    }

    /// <summary>An HttpListener started on a free port of 127.0.0.1, and its address.</summary>
    private static HttpListener Ascolta(out string indirizzo)
    {
        // Port 0 lets the OS pick a free port; the TcpListener is stopped at once so the
        // HttpListener can take the same port.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        indirizzo = $"http://127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}/";
        l.Stop();
        var http = new HttpListener();
        http.Prefixes.Add(indirizzo);
        http.Start();
        return http;
    }

    private static async Task AttendiAsync(Func<bool> condizione)
    {
        // At most 200 waits of 25 ms, about 5 s; on timeout it returns quietly.
        for (int i = 0; i < 200 && !condizione(); i++)
            await Task.Delay(25);
    }

    [AvaloniaFact]
    public void Tema_ScuroSalvatoEEvidenziato()
    {
        var (mw, sw) = Apri(0);
        Click(sw, "BtnThemeDark");
        Assert.Equal("Dark", mw.Settings.ThemeMode);
        // The chosen button gets toggle-active and the other one does not.
        Assert.Contains("toggle-active", sw.FindControl<Button>("BtnThemeDark")!.Classes);
        Assert.DoesNotContain("toggle-active", sw.FindControl<Button>("BtnThemeLight")!.Classes);
    }

    [AvaloniaFact]
    public void Accento_SceltaDalSelettoreVaNelleImpostazioni()
    {
        var (mw, sw) = Apri(0);
        Click(sw, "BtnAccentColorPicker");
        var voci = sw.GetVisualDescendants().OfType<Button>().Where(b => b.Classes.Contains("fluent-menu-item")).ToList();
        // There is one menu item per palette entry, so the second item must store the second
        // entry's Spec.
        Assert.Equal(MainWindow.PaletteAccenti.Length, voci.Count);
        voci[1].RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal(MainWindow.PaletteAccenti[1].Spec, mw.Settings.AccentColor);
    }

    [AvaloniaFact]
    public void Reset_PrimoClickArmaAnnullaDisarmaETenereConfermatoSvuotaLaCoda()
    {
        var core = new NativeCore();
        core.AddFiles([TestPdf.Scrivi(Path.Combine(Directory.CreateTempSubdirectory("welnoza-reset-").FullName, "doc.pdf"), 2)], 2);
        var (mw, sw) = Apri(3, core: core);
        var tasto = sw.FindControl<Border>("ResetAppHoldButton")!;
        tasto.BringIntoView();
        sw.UpdateLayout();
        var centro = tasto.TranslatePoint(new Point(tasto.Bounds.Width / 2, tasto.Bounds.Height / 2), sw)!.Value;
        sw.MouseDown(centro, MouseButton.Left);
        sw.MouseUp(centro, MouseButton.Left);
        // A press and release arms the button: it widens from 174 to 236 and its label asks for a
        // hold.
        Assert.Equal(236, tasto.Width);
        Assert.StartsWith("⚠ Tieni premuto", Testo(sw, "TxtResetAppLabel"));

        Click(sw, "BtnAnnullaResetApp");
        // Cancel disarms it: the width goes back to 174 and the cancel button is hidden.
        Assert.Equal(174, tasto.Width);
        Assert.False(sw.FindControl<Button>("BtnAnnullaResetApp")!.IsVisible);

        // Armed again and held for 1.5 s, it asks; the confirmed reset empties the queue too.
        sw.MouseDown(centro, MouseButton.Left);
        sw.MouseUp(centro, MouseButton.Left);
        // This second press is held down until the confirm dialog appears.
        sw.MouseDown(centro, MouseButton.Left);
        // Opened here without the main window's modal path, the settings window leaves the main one as the dialog's owner.
        Ciclo.Attendi(() => mw.OwnedWindows.OfType<AcrylicConfirmDialog>().Any());
        sw.MouseUp(centro, MouseButton.Left);
        // Enter confirms the dialog; the settings window then closes, and both the core's queue
        // and the queue cards are emptied.
        mw.OwnedWindows.OfType<AcrylicConfirmDialog>().Single().KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Ciclo.Attendi(() => !sw.IsVisible);
        Assert.Empty(core.GetState().Coda);
        Assert.Empty(mw.FindControl<StackPanel>("QueueCardsPanel")!.Children);
    }

    [AvaloniaFact]
    public void Cestino_LimitiRestanoTraMinimoEMassimo()
    {
        var (mw, sw) = Apri(3, m => { m.Settings.TrashRetentionMinutes = 1; m.Settings.TrashMaxItems = 20; });
        // Minus on the minutes at 1 and plus on the count at 20 change nothing, and the labels
        // show those values.
        Click(sw, "BtnTrashMinMeno");
        Click(sw, "BtnTrashMaxPiu");
        Assert.Equal(1, mw.Settings.TrashRetentionMinutes);
        Assert.Equal(20, mw.Settings.TrashMaxItems);
        Assert.Equal("1 min", Testo(sw, "TxtTrashMinutes"));
        Assert.Equal("20 file", Testo(sw, "TxtTrashMaxItems"));
    }

    [AvaloniaFact]
    public void Preset_EliminaRimuovePresetEChiaveDiOrdine()
    {
        var (mw, sw) = Apri(2, m =>
        {
            m.Settings.CustomPresets.Add(new WelnoZaPreset { Nome = "Mio" });
            // Both the preset and its order key, "custom:" plus the name, are added, so the delete
            // has to remove both.
            m.Settings.PresetOrder.Add("custom:Mio");
        });
        // Single also checks that Mio's chip is the only delete chip in the panel.
        var elimina = sw.FindControl<WrapPanel>("AllPresetsPanel")!.GetLogicalDescendants()
            .OfType<Button>().Single(b => b.Classes.Contains("preset-chip-del"));
        elimina.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.DoesNotContain(mw.Settings.CustomPresets, p => p.Nome == "Mio");
        Assert.DoesNotContain("custom:Mio", mw.Settings.PresetOrder);
    }

    [AvaloniaFact]
    public async Task Feedback_InvioDirettoPostaJsonESvuotaMessaggio()
    {
        var (url, corpo) = ServerFeedback(HttpStatusCode.OK);
        // The endpoint is set before the windows are shown, so the window posts to the local
        // server.
        var (mw, sw) = Apri(0, m => m.Settings.FeedbackEndpointUrl = url);
        Click(sw, "BtnApriFeedback");
        // The Idea category is sent as "Suggerimento funzione".
        Click(sw, "BtnFbCatIdea");
        sw.FindControl<TextBox>("TxtFeedbackMessaggio")!.Text = "Più preset";
        Click(sw, "BtnFeedbackInviaDiretto");
        await AttendiAsync(() => Testo(sw, "TxtFeedbackEsito").StartsWith("✓"));

        using var json = JsonDocument.Parse(await corpo);
        Assert.Equal("Suggerimento funzione", json.RootElement.GetProperty("categoria").GetString());
        Assert.Equal("Più preset", json.RootElement.GetProperty("messaggio").GetString());
        Assert.StartsWith("✓ Feedback inviato", Testo(sw, "TxtFeedbackEsito"));
        // On success the message box is cleared.
        Assert.Equal("", sw.FindControl<TextBox>("TxtFeedbackMessaggio")!.Text);
    }

    [AvaloniaFact]
    public async Task Feedback_ServerInErroreCopiaIlReportNegliAppunti()
    {
        var (url, corpo) = ServerFeedback(HttpStatusCode.InternalServerError);
        var (mw, sw) = Apri(0, m => m.Settings.FeedbackEndpointUrl = url);
        Click(sw, "BtnApriFeedback");
        sw.FindControl<TextBox>("TxtFeedbackMessaggio")!.Text = "Si blocca";
        Click(sw, "BtnFeedbackInviaDiretto");
        // Awaiting the body first makes sure the request reached the server before the result is
        // checked.
        await corpo;
        await AttendiAsync(() => Testo(sw, "TxtFeedbackEsito").StartsWith("Il server"));

        Assert.StartsWith("Il server ha risposto 500", Testo(sw, "TxtFeedbackEsito"));
        // After a server error, the report, message included, is copied to the clipboard.
        string? appunti = await TopLevel.GetTopLevel(sw)!.Clipboard!.TryGetTextAsync();
        Assert.Contains("Si blocca", appunti);
    }

    /// <summary>A server on 127.0.0.1 that answers every GET with the given JSON until disposed.</summary>
    private static HttpListener ServerManifest(string json, out string url)
    {
        var http = Ascolta(out string indirizzo);
        // Every GET is answered: the window's own silent check may ask too.
        _ = Task.Run(async () =>
        {
            // Loops until the listener stops; every request gets the same body with the response's
            // default 200 status.
            while (http.IsListening)
            {
                var ctx = await http.GetContextAsync();
                await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(json));
                ctx.Response.Close();
            }
        });
        // The root prefix matches any path, so version.json is only the URL the window is given.
        url = indirizzo + "version.json";
        return http;
    }

    [AvaloniaFact]
    public void Aggiornamenti_ControlloManualeMostraLaVersioneNuovaAncheNelBadge()
    {
        // The using statement disposes the listener at the end of the test, which stops the answer
        // loop.
        using var server = ServerManifest("""{ "version": "v99.1.0", "releaseDate": "2031-01-15", "notes": "Nuovi preset" }""", out string url);
        var (mw, sw) = Apri(4, m => m.Settings.UpdateManifestUrl = url);
        var badge = mw.FindControl<Button>("BtnAggiornamentoDisponibile")!;
        // The badge is hidden right after opening, before the manual check.
        Assert.False(badge.IsVisible);
        Click(sw, "BtnControllaAggiornamenti");
        Ciclo.Attendi(() => Testo(sw, "TxtUpdateStato").StartsWith("Nuova"));

        // The status joins version and releaseDate, notes get their own text, and the main
        // window's badge shows the version after an arrow.
        Assert.Equal("Nuova versione disponibile: v99.1.0 (2031-01-15)", Testo(sw, "TxtUpdateStato"));
        Assert.Equal("Nuovi preset", Testo(sw, "TxtUpdateNote"));
        Assert.True(badge.IsVisible);
        Assert.Equal("↑ v99.1.0", mw.FindControl<TextBlock>("TxtBadgeAggiornamento")!.Text);
    }
}
