using System;
using System.IO.Pipes;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.Media.Imaging;
using Avalonia.Skia;
using Avalonia.Media.Immutable;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using SkiaSharp;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>Esito controllo aggiornamenti in sessione (null se mai eseguito o non disponibile).</summary>
    internal WelnoZaUpdateInfo? UltimoEsitoAggiornamenti { get; private set; }

    private void ApplicaStatoDistribuzioneCollassata()
    {
        DistribuzioneCardContainer.IsVisible = !_distribuzioneCollassata;
        TxtDistribChevron.Text = _distribuzioneCollassata ? "▸" : "▾";
    }

    private void ApplicaStatoOpzioniCollassate()
    {
        OpzioniContentPanel.IsVisible = !_opzioniCollassate;
        TxtOpzioniChevron.Text = _opzioniCollassate ? "▸" : "▾";
    }

    private void AggiornaBadgeEfficienzaSlot()
    {
        // The badge is hidden when the queue is empty, when no slots are empty, or when each sheet
        // holds a single page, since there is nothing to fill in that case.
        if (_coda.Count == 0 || _ultimoSlotVuotiTotali <= 0 || _paginePerFoglio <= 1)
        {
            BadgeEfficienzaSlot.IsVisible = false;
            return;
        }

        // This is true when any document after the first is not joined to its predecessor. Only
        // then does the tooltip suggest linking them all.
        var isMerged = _coda.Skip(1).Any(static x => !x.UnisciAlPrecedente);
        TxtEfficienzaSlot.Text = _ultimoSlotVuotiTotali == 1 ? "1 slot libero" : $"{_ultimoSlotVuotiTotali} slot liberi";
        BadgeEfficienzaSlot.IsVisible = true;
        ToolTip.SetTip(BadgeEfficienzaSlot,
            isMerged
                ? $"{_ultimoSlotVuotiTotali} slot vuoti rilevati: clicca per collegare tutti i documenti e risparmiare fogli"
                : $"{_ultimoSlotVuotiTotali} slot vuoti nell'ultimo foglio della coda");
    }

    /// <summary>Versione pacchetto in <c>x.y.z</c> usata nelle richieste di aggiornamento.</summary>
    internal static string OttieniVersioneCorrenteApp()
    {
        var v = typeof(MainWindow).Assembly.GetName().Version;
        if (v is null)
        {
            // This fallback is used only when the assembly carries no version.
            return "1.5.5";
        }

        // Build is -1 when the assembly version has only two parts. Clamping it gives "1.5.0"
        // rather than "1.5.-1". The revision part is never included.
        return $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    /// <summary>Attende il caricamento iniziale e poi verifica il manifest remoto (silenzioso se non configurato o senza rete).</summary>
    private async Task ControllaAggiornamentiSilenziosoAsync()
    {
        try
        {
            // The delay lets the initial load finish before any network call. The closing check
            // after it skips the work if the window is already going away.
            await Task.Delay(3600);

            if (_windowClosing)
            {
                return;
            }

            var url = (_settings.UpdateManifestUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }

            // This 5-second token races the client's own 6-second timeout, and whichever expires
            // first ends the request. Either way the exception lands in the silent catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            // Continuing on the captured context keeps the badge updates below on the UI thread.
            var info = await ControllaAggiornamentiDaUrlAsync(url, cts.Token).ConfigureAwait(true);

            if (info is { UpdateAvailable: true } && !_windowClosing)
            {
                TxtBadgeAggiornamento.Text = "↑ v" + info.LatestVersion;
                BtnAggiornamentoDisponibile.IsVisible = true;
            }
        }
        catch
        {
            // Nessuna rete, timeout o JSON non valido: nessun messaggio ("zero attrito").
        }
    }

    /// <summary>Scarica e interpreta il manifest (es. <c>latest.json</c>). L'HttpClient fornisce il timeout.</summary>
    internal async Task<WelnoZaUpdateInfo?> ControllaAggiornamentiDaUrlAsync(string manifestUrl, CancellationToken ct)
    {
        var url = manifestUrl.Trim();
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(6) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("WelnoZa/" + OttieniVersioneCorrenteApp());
        var json = await http.GetStringAsync(url, ct);

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("version", out var vEl))
        {
            return null;
        }

        // A leading "v" or "V" is removed so that a manifest value like "v1.6.0" compares as
        // 1.6.0.
        var remote = (vEl.GetString() ?? string.Empty).Trim().TrimStart('v', 'V');
        if (string.IsNullOrWhiteSpace(remote))
        {
            return null;
        }

        var notes = doc.RootElement.TryGetProperty("notes", out var n) ? (n.GetString() ?? string.Empty).Trim() : string.Empty;
        var downloadUrl = doc.RootElement.TryGetProperty("downloadUrl", out var du) ? (du.GetString() ?? string.Empty).Trim() : string.Empty;
        var updated = doc.RootElement.TryGetProperty("releaseDate", out var up) ? (up.GetString() ?? string.Empty).Trim() : string.Empty;

        var cur = OttieniVersioneCorrenteApp();
        var available = false;
        // Both versions are padded to three parts before comparing, so "2" becomes 2.0.0 and "1.6"
        // becomes 1.6.0, and anything past the third part is dropped. If either string does not
        // parse, no update is reported.
        if (Version.TryParse(NormalizzaSemVer(remote), out var vr) && Version.TryParse(NormalizzaSemVer(cur), out var vc))
        {
            available = vr > vc;
        }

        var info = new WelnoZaUpdateInfo(cur, remote, available, updated, notes, downloadUrl);
        // The outcome is stored even when no update is available, so the last result stays
        // readable for this session.
        UltimoEsitoAggiornamenti = info;
        if (available)
        {
            TxtBadgeAggiornamento.Text = "↑ v" + remote;
            BtnAggiornamentoDisponibile.IsVisible = true;
        }

        return info;
    }

    private static string NormalizzaSemVer(string v)
    {
        var p = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
        return p.Length switch
        {
            1 => p[0] + ".0.0",
            2 => p[0] + "." + p[1] + ".0",
            _ => $"{p[0]}.{p[1]}.{p[2]}",
        };
    }

    private void CollegaEventiTourEReveal()
    {
        BrandRevealOverlay.PointerPressed += (_, _) => SaltaBrandReveal();
        BtnGuidaTour.Click += async (_, _) => await AvviaTourInterattivoAsync();
        BtnWelcomeTour.Click += async (_, _) => await AvviaTourInterattivoAsync();
        BtnWelcomeImpostazioni.Click += (_, _) => ApriModaleImpostazioni(false, null);
        BtnTourChiudi.Click += async (_, _) => await TerminaTourInterattivoAsync();
        BtnTourIndietro.Click += (_, _) =>
        {
            // The back button does nothing on the first step.
            if (_tourStepIndex > 0)
            {
                MostraTappaTour(_tourStepIndex - 1);
            }
        };
        BtnTourAvanti.Click += async (_, _) =>
        {
            // On the last step, "next" ends the tour instead of advancing.
            var ultimoIndice = OttieniTappeTour().Count - 1;
            if (_tourStepIndex < ultimoIndice)
            {
                MostraTappaTour(_tourStepIndex + 1);
            }
            else
            {
                await TerminaTourInterattivoAsync();
            }
        };
        // A resize of the overlay forces the mask to be rebuilt. Ordinary layout passes below only
        // refresh the spotlight geometry without forcing it.
        TourOverlay.SizeChanged += (_, _) =>
        {
            if (_tourAttivo)
            {
                AggiornaGeometriaSpotlightTour(forza: true);
            }
        };
        RootGrid.LayoutUpdated += (_, _) =>
        {
            if (_tourAttivo)
            {
                AggiornaGeometriaSpotlightTour(forza: false);
            }
        };
    }
}
