using System;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using WelnoZa.Core.Services;

namespace WelnoZa.UI.Views;

public partial class SettingsWindow : AcrylicModalWindow
{
    private void AggiornaPosizioneDragPreset(Point pointerPos)
    {
        if (_presetFloatingChip is null || _presetRestOrigins.Count == 0)
            return;

        long nowMs = _presetDragSw.ElapsedMilliseconds;
        _presetVelSamples.Add((pointerPos, nowMs));
        // Tieni solo gli ultimi ~90ms: velocità recente, non media.
        while (_presetVelSamples.Count > 2 && nowMs - _presetVelSamples[0].TickMs > 90)
            _presetVelSamples.RemoveAt(0);

        Canvas.SetLeft(_presetFloatingChip, pointerPos.X - _presetGrabOffset.X);
        Canvas.SetTop(_presetFloatingChip, pointerPos.Y - _presetGrabOffset.Y);

        // Rotazione "lag": l'icona ruota nella direzione del movimento
        // in base alla velocità orizzontale.
        if (_presetFloatingTilt is not null && _presetVelSamples.Count >= 2)
        {
            var (pos, ms) = _presetVelSamples[0];
            // A floor of 16ms stops samples taken very close together from producing a huge
            // velocity.
            long dt = Math.Max(16, nowMs - ms);
            double velX = (pointerPos.X - pos.X) / (dt / 1000.0);
            // Example: a speed of 1000 px/s gives 5 degrees. Faster movement is capped at plus or
            // minus 7.5 degrees.
            double target = Math.Clamp(velX * 0.005, -7.5, 7.5);
            // Moves 35% of the way toward the target on each pointer move, so the tilt eases in
            // instead of snapping.
            _presetFloatingTilt.Angle += (target - _presetFloatingTilt.Angle) * 0.35;
        }

        // Rest origins are relative to AllPresetsPanel, while the pointer and the floating chip
        // are in SettingsRootGrid coordinates. This offset converts between them.
        Point? origin = AllPresetsPanel.TranslatePoint(new Point(0, 0), SettingsRootGrid);
        if (origin is null)
            return;

        Point localPointer = new(pointerPos.X - origin.Value.X, pointerPos.Y - origin.Value.Y);
        // Seeded with the current target so that, if no slot is closer, the target stays
        // unchanged. Once any slot exists, the loop always replaces it.
        int best = _presetDragTargetIdx;
        double bestDist = double.MaxValue;
        for (int i = 0; i < _presetRestOrigins.Count; i++)
        {
            double cx = _presetRestOrigins[i].X + _presetRestSizes[i].Width * 0.5;
            double cy = _presetRestOrigins[i].Y + _presetRestSizes[i].Height * 0.5;
            // Squared distance is enough to compare slots, since the square root would not change
            // which one is nearest.
            double d = Math.Pow(localPointer.X - cx, 2) + Math.Pow(localPointer.Y - cy, 2);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }

        if (_presetPlaceholder is not null && best >= 0 && best < _presetRestOrigins.Count)
        {
            _presetPlaceholder.Width = _presetRestSizes[best].Width;
            _presetPlaceholder.Height = _presetRestSizes[best].Height;
            Canvas.SetLeft(_presetPlaceholder, origin.Value.X + _presetRestOrigins[best].X);
            Canvas.SetTop(_presetPlaceholder, origin.Value.Y + _presetRestOrigins[best].Y);
        }

        if (best != _presetDragTargetIdx && best >= 0 && best < _presetChips.Count)
        {
            _presetDragTargetIdx = best;
            for (int i = 0; i < _presetChips.Count; i++)
            {
                if (i == _presetDragIdx)
                    continue;

                // Computes which rest slot chip i should visually occupy once the dragged chip is
                // moved to best. Chips between the source and target shift one slot toward the
                // source. Example: dragging 1 to 3 makes chips 2 and 3 take slots 1 and 2.
                int sourceIdxForRest = i;
                if (best > _presetDragIdx && i > _presetDragIdx && i <= best)
                    sourceIdxForRest = i - 1;
                else if (best < _presetDragIdx && i >= best && i < _presetDragIdx)
                    sourceIdxForRest = i + 1;

                // The origin list can be shorter than the chip list, so chips without a recorded
                // rest slot are left where they are.
                if (i >= _presetRestOrigins.Count)
                    continue;

                // ShiftTx holds an offset from the chip's own rest position, not an absolute
                // position. That is why the value is the difference between two rest origins.
                _presetChips[i].ShiftTx.X = _presetRestOrigins[sourceIdxForRest].X - _presetRestOrigins[i].X;
                _presetChips[i].ShiftTx.Y = _presetRestOrigins[sourceIdxForRest].Y - _presetRestOrigins[i].Y;
            }
        }
    }

    private void OnSettingsRootPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // Pointer releases are ignored while the landing animation runs, so a second drag end or a
        // click cannot start during it.
        if (_presetDragLanding)
            return;

        if (_presetDragIdx >= 0)
        {
            _ = TerminaDragPresetAsync(annulla: false);
            e.Handled = true;
        }
        else if (_presetDragCandidateIdx >= 0)
        {
            // The index is saved before AnnullaDragPreset, which resets the drag state.
            int clickedIdx = _presetDragCandidateIdx;
            AnnullaDragPreset();
            if (clickedIdx >= 0 && clickedIdx < _currentOrderedPresets.Count)
            {
                WelnoZaPreset presetDaApplicare = _currentOrderedPresets[clickedIdx];
                _ = _owner.ApplicaPresetAsync(presetDaApplicare);
            }
            e.Handled = true;
        }
    }

    private async Task TerminaDragPresetAsync(bool annulla)
    {
        if (_presetDragLanding)
            return;

        int fromIdx = _presetDragIdx;
        // A cancelled drag flies back to its own slot, so the landing animation is the same for
        // both outcomes.
        int targetIdx = annulla ? fromIdx : _presetDragTargetIdx;

        // Drag state is cleared before the await, so pointer events during the landing do not see
        // a drag in progress.
        _presetDragPointer?.Capture(null);
        _presetDragPointer = null;
        _presetDragCandidateIdx = -1;
        _presetDragIdx = -1;
        _presetDragTargetIdx = -1;
        Cursor = Cursor.Default;

        if (annulla)
            ResetSpostamentiPreset();

        // Volo verso lo slot DIRETTAMENTE dalla posizione corrente del puntatore
        // (senza teletrasportarsi prima al placeholder).
        if (_presetFloatingChip is not null && fromIdx >= 0 && targetIdx >= 0 && targetIdx < _presetRestOrigins.Count)
        {
            // Set before the first await and cleared in finally, so an exception in the animation
            // cannot leave the window refusing releases.
            _presetDragLanding = true;
            try
            {
                double startX = Canvas.GetLeft(_presetFloatingChip);
                double startY = Canvas.GetTop(_presetFloatingChip);
                double startAng = _presetFloatingTilt?.Angle ?? 0;
                Point? origin = AllPresetsPanel.TranslatePoint(new Point(0, 0), SettingsRootGrid);
                // If the panel cannot be mapped, the destination equals the start and the chip
                // simply stays where it is.
                double destX = origin.HasValue ? origin.Value.X + _presetRestOrigins[targetIdx].X : startX;
                double destY = origin.HasValue ? origin.Value.Y + _presetRestOrigins[targetIdx].Y : startY;

                if (_presetPlaceholder is not null)
                    _presetPlaceholder.Opacity = 0;
                if (_presetFloatingScale is not null)
                {
                    _presetFloatingScale.ScaleX = 1;
                    _presetFloatingScale.ScaleY = 1;
                }

                TopLevel? topLevel = TopLevel.GetTopLevel(this);
                if (topLevel is not null)
                {
                    // The task completes only when a frame reaches the full duration. Without a
                    // TopLevel there is no animation and the method continues straight away.
                    TaskCompletionSource<bool> tcs = new();
                    CubicEaseOut ease = new();
                    TimeSpan? firstTs = null;

                    void Step(TimeSpan ts)
                    {
                        // Time is measured from the first frame's timestamp rather than from the
                        // call, so the 850ms flight starts when rendering begins.
                        firstTs ??= ts;
                        double raw = (ts - firstTs.Value).TotalMilliseconds / 850.0;
                        // The tilt uses a slower progress value: with raw * 0.85, the angle
                        // reaches zero only once raw hits about 1.18, after the last frame. The
                        // final frame therefore still leaves roughly 15% of the starting angle.
                        double raw2 = Math.Clamp(raw * 0.85, 0, 1);

                        // Past 1.0, raw is not clamped and is passed straight to the easing.
                        Canvas.SetLeft(_presetFloatingChip!, startX + ((destX - startX) * ease.Ease(raw)));
                        Canvas.SetTop(_presetFloatingChip!, startY + ((destY - startY) * ease.Ease(raw)));
                        if (_presetFloatingTilt is not null)
                            _presetFloatingTilt.Angle = startAng * (1 - raw2);
                        if (_presetPlaceholder is not null)
                            _presetPlaceholder.Opacity = raw;

                        if (raw < 1.0)
                            topLevel.RequestAnimationFrame(Step);
                        else
                            tcs.TrySetResult(true);
                    }

                    topLevel.RequestAnimationFrame(Step);
                    await tcs.Task;
                }
            }
            finally
            {
                _presetDragLanding = false;
            }
        }

        // Cleanup runs after the landing has finished, so the floating chip is removed only once
        // it has reached the slot.
        AnnullaDragPreset();

        if (!annulla && fromIdx >= 0 && fromIdx < _currentOrderedPresets.Count &&
            targetIdx >= 0 && targetIdx < _currentOrderedPresets.Count && targetIdx != fromIdx)
        {
            WelnoZaPreset spostato = _currentOrderedPresets[fromIdx];
            // Remove-then-insert at targetIdx matches the slot order the chips were shifted into
            // during the drag.
            _currentOrderedPresets.RemoveAt(fromIdx);
            _currentOrderedPresets.Insert(targetIdx, spostato);
            // The order is saved as preset keys and written to disk before the list is rebuilt
            // from it.
            _owner.Settings.PresetOrder = [.._currentOrderedPresets.Select(MainWindow.ChiavePreset)];
            _owner.SalvaImpostazioniSuDisco();
            RicostruisciListaPresetModale();
        }
        else if (fromIdx >= 0 && fromIdx < _presetChips.Count)
        {
            // When there is no reorder, the hidden source chip is shown again instead of
            // rebuilding the list.
            _presetChips[fromIdx].RootChip.Opacity = 1;
        }
    }

    private void AggiornaSchedaAggiornamentiDaCache()
    {
        string versionePaticolare = MainWindow.OttieniVersioneCorrenteApp();
        TxtUpdateTitolo.Text = "Aggiornamenti software (v" + versionePaticolare + ")";

        MainWindow.WelnoZaUpdateInfo? info = _owner.UltimoEsitoAggiornamenti;
        if (info is null)
            return;

        if (info.UpdateAvailable)
        {
            string versioneTesto = string.IsNullOrWhiteSpace(info.ReleaseDate) ? "" : " (" + info.ReleaseDate + ")";
            TxtUpdateStato.Text = "Nuova versione disponibile: v" + info.LatestVersion + versioneTesto;
            TxtUpdateNote.Text = info.Notes;
            TxtUpdateNote.IsVisible = !string.IsNullOrWhiteSpace(info.Notes);
            _latestUpdateDownloadUrl = info.DownloadUrl;
            TxtBtnScaricaAggiornamento.Text = "⬇ Scarica v" + info.LatestVersion;
            BtnScaricaAggiornamento.IsVisible = !string.IsNullOrWhiteSpace(info.DownloadUrl);
        }
        else
        {
            TxtUpdateStato.Text = "WelnoZa v" + versionePaticolare + " è aggiornato all'ultima versione disponibile.";
            TxtUpdateNote.IsVisible = false;
            BtnScaricaAggiornamento.IsVisible = false;
        }
    }

    private async Task ControllaAggiornamentiManualeAsync()
    {
        string manifest = (_owner.Settings.UpdateManifestUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(manifest))
        {
            UpdateConfigPanel.IsVisible = true;
            TxtUpdateStato.Text = "Inserisci l'URL del file version.json qui sotto per abilitare la verifica automatica.";
            // Posted at Loaded priority so focus is set after the config panel just made visible
            // has been laid out.
            Dispatcher.UIThread.Post(() => TxtUpdateManifestUrl.Focus(), DispatcherPriority.Loaded);
            return;
        }

        BtnControllaAggiornamenti.IsEnabled = false;
        TxtBtnControllaAggiornamenti.Text = "Verifica...";
        TxtUpdateStato.Text = "Connessione al server aggiornamenti in corso...";

        try
        {
            // The cancellation token limits the whole check to 7 seconds. When it fires, the
            // message comes from the catch block below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            MainWindow.WelnoZaUpdateInfo? info = await _owner.ControllaAggiornamentiDaUrlAsync(manifest, cts.Token);
            // A null result means the manifest was read but gave no usable version. Network and
            // timeout failures throw instead.
            if (info is null)
            {
                TxtUpdateStato.Text = "Manifest non valido o versione non rilevata nel file version.json.";
                return;
            }

            // Shows the result through the cached-result path, which reads
            // _owner.UltimoEsitoAggiornamenti rather than the local info.
            AggiornaSchedaAggiornamentiDaCache();
        }
        catch (Exception ex)
        {
            TxtUpdateStato.Text = "Impossibile verificare gli aggiornamenti: " + ex.Message;
        }
        finally
        {
            BtnControllaAggiornamenti.IsEnabled = true;
            TxtBtnControllaAggiornamenti.Text = "↻ Controlla";
        }
    }

    private void ApriUrlDownloadAggiornamento()
    {
        if (string.IsNullOrWhiteSpace(_latestUpdateDownloadUrl))
            return;

        // Only absolute http or https addresses are passed to the shell. Anything else is shown as
        // text for the user to open.
        if (!Uri.TryCreate(_latestUpdateDownloadUrl, UriKind.Absolute, out Uri? downloadUri) ||
            (downloadUri.Scheme != Uri.UriSchemeHttp && downloadUri.Scheme != Uri.UriSchemeHttps))
        {
            TxtUpdateStato.Text = "Apri manualmente nel browser: " + _latestUpdateDownloadUrl;
            return;
        }

        try
        {
            Process.Start(new ProcessStartInfo { FileName = _latestUpdateDownloadUrl, UseShellExecute = true });
        }
        catch
        {
            TxtUpdateStato.Text = "Apri manualmente nel browser: " + _latestUpdateDownloadUrl;
        }
    }

    private void ApriOverlayFeedback()
    {
        ImpostaCategoriaFeedback("Segnalazione problema");
        TxtFeedbackReplyEmail.Text = string.Empty;
        TxtFeedbackMessaggio.Text = string.Empty;
        TxtFeedbackEndpointUrl.Text = _owner.Settings.FeedbackEndpointUrl;
        TxtFeedbackRecipientEmail.Text = string.IsNullOrWhiteSpace(_owner.Settings.FeedbackRecipientEmail) ? "support@product.example" : _owner.Settings.FeedbackRecipientEmail;
        FeedbackEndpointPanel.IsVisible = false;
        TxtFeedbackEsito.IsVisible = false;
        FeedbackOverlay.IsVisible = true;
        Dispatcher.UIThread.Post(() => TxtFeedbackMessaggio.Focus(), DispatcherPriority.Loaded);
    }

    private void ImpostaCategoriaFeedback(string categoria)
    {
        _feedbackCategoria = categoria;
        BtnFbCatBug.Classes.Set("toggle-active", categoria == "Segnalazione problema");
        BtnFbCatIdea.Classes.Set("toggle-active", categoria == "Suggerimento funzione");
        BtnFbCatAltro.Classes.Set("toggle-active", categoria == "Richiesta generale");
    }

    private string CostruisciDiagnosticaAnonima()
    {
        StringBuilder diagnostica = new();
        diagnostica.AppendLine($"App: WelnoZa v{MainWindow.OttieniVersioneCorrenteApp()}");
        diagnostica.AppendLine($"OS: {Environment.OSVersion}");
        diagnostica.AppendLine($"Architettura: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        diagnostica.AppendLine($"Tema: {_owner.Settings.ThemeMode}");
        return diagnostica.ToString().TrimEnd();
    }

    private string CostruisciTestoReportFeedback()
    {
        string messaggio = (TxtFeedbackMessaggio.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(messaggio))
            messaggio = "(Inserisci qui i dettagli della segnalazione o della proposta)";

        StringBuilder report = new();
        report.AppendLine($"Categoria: {_feedbackCategoria}");

        string contatto = (TxtFeedbackReplyEmail.Text ?? string.Empty).Trim();
        if (!string.IsNullOrWhiteSpace(contatto))
            report.AppendLine($"Contatto utente: {contatto}");

        report.AppendLine();
        report.AppendLine(messaggio);

        if (ChkFeedbackDiagnostica.IsChecked == true)
        {
            report.AppendLine();
            report.AppendLine("--- Diagnostica tecnica anonima ---");
            report.AppendLine(CostruisciDiagnosticaAnonima());
        }

        return report.ToString();
    }

    private async Task InviaFeedbackDirettoAsync()
    {
        string messaggio = (TxtFeedbackMessaggio.Text ?? string.Empty).Trim();
        // Direct sending needs a real message. The clipboard and e-mail paths instead insert
        // placeholder text into the report.
        if (string.IsNullOrWhiteSpace(messaggio))
        {
            TxtFeedbackEsito.Text = "Scrivi prima un breve messaggio per descrivere la segnalazione o l'idea.";
            TxtFeedbackEsito.IsVisible = true;
            TxtFeedbackMessaggio.Focus();
            return;
        }

        string endpoint = (_owner.Settings.FeedbackEndpointUrl ?? string.Empty).Trim();
        // When no endpoint is configured, the built-in default endpoint is used.
        if (string.IsNullOrWhiteSpace(endpoint))
            endpoint = "https://product.example/api/feedback";

        BtnFeedbackInviaDiretto.IsEnabled = false;
        TxtBtnFeedbackInvia.Text = "Invio...";
        TxtFeedbackEsito.Text = "Trasmissione feedback in corso...";
        TxtFeedbackEsito.IsVisible = true;

        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(10) };
            http.DefaultRequestHeaders.Accept.ParseAdd("application/json");

            string payload = JsonSerializer.Serialize(new
            {
                applicazione = "WelnoZa",
                versione = MainWindow.OttieniVersioneCorrenteApp(),
                categoria = _feedbackCategoria,
                contatto = (TxtFeedbackReplyEmail.Text ?? string.Empty).Trim(),
                messaggio = messaggio,
                diagnostica = ChkFeedbackDiagnostica.IsChecked == true ? CostruisciDiagnosticaAnonima() : string.Empty
            });

            using StringContent content = new(payload, Encoding.UTF8, "application/json");
            using HttpResponseMessage response = await http.PostAsync(endpoint, content);

            if (response.IsSuccessStatusCode)
            {
                TxtFeedbackMessaggio.Text = string.Empty;
                TxtFeedbackEsito.Text = "✓ Feedback inviato direttamente! Grazie per aver contribuito a migliorare WelnoZa.";
            }
            else
            {
                // On a non-success status the report goes to the clipboard as a fallback. The
                // clipboard result is not checked, so the message claims a copy even if it failed.
                ScriviTestoNegliAppuntiSistema(CostruisciTestoReportFeedback());
                TxtFeedbackEsito.Text = $"Il server ha risposto {(int)response.StatusCode}. Report copiato negli appunti come backup.";
            }
        }
        catch
        {
            // Any failure, including the 10-second client timeout, falls back to the clipboard in
            // the same way.
            ScriviTestoNegliAppuntiSistema(CostruisciTestoReportFeedback());
            TxtFeedbackEsito.Text = "Connessione non disponibile: il report è stato copiato negli appunti oppure puoi usare 'Client Email'.";
        }
        finally
        {
            BtnFeedbackInviaDiretto.IsEnabled = true;
            TxtBtnFeedbackInvia.Text = "Invia ora";
            TxtFeedbackEsito.IsVisible = true;
        }
    }

    private void CopiaFeedbackNegliAppunti()
    {
        string report = CostruisciTestoReportFeedback();
        if (ScriviTestoNegliAppuntiSistema(report))
        {
            TxtFeedbackEsito.Text = "✓ Report copiato negli appunti: puoi incollarlo in qualsiasi email o messaggio.";
            TxtFeedbackEsito.IsVisible = true;
        }
        else
        {
            TxtFeedbackEsito.Text = "Impossibile accedere agli appunti di sistema in questo momento.";
            TxtFeedbackEsito.IsVisible = true;
        }
    }

    private bool ScriviTestoNegliAppuntiSistema(string text)
    {
        // Usa P/Invoke User32/Kernel32 per scrivere negli appunti senza richiedere TopLevel/focus.
        if (!OpenClipboard(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero))
            return false;

        IntPtr hMem = IntPtr.Zero;
        try
        {
            EmptyClipboard();
            // Allocates UTF-16 storage: two bytes per char plus two for the terminating null.
            // Example: "abc" needs (3 + 1) * 2 = 8 bytes.
            int bytes = (text.Length + 1) * 2;
            hMem = GlobalAlloc(0x0002, (UIntPtr)bytes); // GMEM_MOVEABLE
            if (hMem == IntPtr.Zero)
                return false;

            IntPtr ptr = GlobalLock(hMem);
            if (ptr == IntPtr.Zero)
                return false;

            try
            {
                // Copies the chars only; the terminator is written separately at byte offset
                // Length * 2, inside the extra two bytes allocated above.
                System.Runtime.InteropServices.Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
                System.Runtime.InteropServices.Marshal.WriteInt16(ptr, text.Length * 2, 0); // null-terminate
            }
            finally
            {
                GlobalUnlock(hMem);
            }

            // Format 13 is the Unicode text format, so the buffer must hold UTF-16 with a trailing
            // null. When the call fails, hMem is still ours and the finally block frees it.
            if (SetClipboardData(13, hMem) == IntPtr.Zero)
                return false;

            hMem = IntPtr.Zero; // Clipboard now owns the memory
            return true;
        }
        finally
        {
            // Reached with a nonzero handle only when a step after allocation failed; once
            // SetClipboardData succeeds the handle is cleared, so memory the clipboard owns is
            // never freed here.
            if (hMem != IntPtr.Zero)
                GlobalFree(hMem);
            // The clipboard is closed on every path after a successful open, including early
            // returns, so it is never left locked for other processes.
            CloseClipboard();
        }
    }

    private void ApriClientEmailFeedback()
    {
        // Every part is percent-encoded so that newlines, ampersands and question marks in the
        // report cannot break the mailto query.
        string to = Uri.EscapeDataString((_owner.Settings.FeedbackRecipientEmail ?? "support@product.example").Trim());
        string subject = Uri.EscapeDataString("[WelnoZa v" + MainWindow.OttieniVersioneCorrenteApp() + "] " + _feedbackCategoria);
        string body = Uri.EscapeDataString(CostruisciTestoReportFeedback());

        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = $"mailto:{to}?subject={subject}&body={body}",
                UseShellExecute = true
            });
            TxtFeedbackEsito.Text = "✓ Bozza aperta nel tuo client email predefinito.";
            TxtFeedbackEsito.IsVisible = true;
        }
        catch
        {
            TxtFeedbackEsito.Text = "Impossibile aprire automaticamente il client email: usa 'Copia report' qui accanto.";
            TxtFeedbackEsito.IsVisible = true;
        }
    }

}
