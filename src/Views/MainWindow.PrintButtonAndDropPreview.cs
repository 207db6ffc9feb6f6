/*
 * Keeps the main window's print/export button and the floating preview for files dragged in from
 * outside in step with the app's state. AggiornaStatoBottoneStampa rebuilds the button's icon,
 * texts, warning ring and progress bar from the selected printer, the last printer status, the
 * queue and the sheet settings. During a local operation, IniziaProgressoSuBottoneStampa turns
 * clicks off and AggiornaProgressoSuBottoneStampa draws the bar. RipristinaBottoneStampa then
 * hands control back to AggiornaStatoBottoneStampa. MostraAnteprimaDragEsterno builds a fanned
 * card of up to three file icons with a label, then a background thread swaps in real thumbnails,
 * posting each to the UI thread and dropping any whose drag generation has moved on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// Picks one of three looks: hardware printing (progress read from the spooler), empty queue
    /// (dimmed hint), or a ready summary of the job settings. It returns at once while a load or
    /// temporary feedback owns the button, so those displays are not overwritten.
    /// </summary>
    internal void AggiornaStatoBottoneStampa()
    {
        if (_caricamentoAttivo || _stampaFeedbackTemporaneo)
            return;

        // PDF mode is recognised only by the printer name containing "PDF" in any letter case; in
        // that mode the hardware printing state and status severity are ignored.
        var modalitaPdfAttiva = _stampanteSelezionata.Contains("PDF", StringComparison.OrdinalIgnoreCase);
        var stampaInCorso = !modalitaPdfAttiva && _lastPrinterStatusInfo.IsHardwarePrinting;
        var accentoScuro = OttieniColoreAccentoScuro();

        BtnStampaBaseBg.Background = CreaGradientePrimarioSecondario(false);

        var icoAttivo = modalitaPdfAttiva
            ? CreaIconaFileEsterna("documento.pdf", 17, 17)
            : CreaIconaAdattiva("stampante", 17, 17, accentoScuro, false, "🖨", []);
        IconBtnStampaHost.Content = icoAttivo;

        // The printing branch shows the cancel button and hides the warning ring, then returns
        // before the idle reset below, so progress set here survives.
        if (stampaInCorso)
        {
            BtnStampaEsporta.Opacity = 1.0;
            BtnStampaWarningRing.IsVisible = false;

            BtnAnnullaStampaAttiva.IsVisible = true;
            BtnStampaCancelSpacer.IsVisible = true;

            // Dati dalla criptica stampante fisica
            var pagsStampate = _lastPrinterStatusInfo.ActiveJobPagesPrinted;
            var pagsTotali = _lastPrinterStatusInfo.ActiveJobTotalPages;
            var jobAttivi = _lastPrinterStatusInfo.ActiveJobsCount;

            if (pagsTotali > 0 && pagsStampate > 0)
            {
                // The clamp keeps the shown page inside 1..total even if the spooler reports more
                // pages printed than the total: 7 printed of 5 shows 5/5.
                var paginaCorrenteVisibile = Math.Clamp(pagsStampate, 1u, pagsTotali);
                // In duplex mode pages become sheets by halving and rounding up: page 3 of 5 shows
                // sheet 2 of 3.
                var fogliCorrenti = (int)(_fronteRetro ? (paginaCorrenteVisibile + 1) / 2 : paginaCorrenteVisibile);
                var fogliTotali = (int)(_fronteRetro ? (pagsTotali + 1) / 2 : pagsTotali);
                // The ratio has a floor of 0.08 so the fill stays visible early on: page 1 of 20
                // gives 0.05, which is drawn as 0.08.
                var ratioDinamico = Math.Clamp((double)paginaCorrenteVisibile / pagsTotali, 0.08, 1.0);

                BtnStampaProgressTrack.IsVisible = true;
                BtnStampaProgressFill.IsVisible = true;
                BtnStampaProgressFill.Background = CreaGradientePrimarioSecondario(true);
                // A minimum of 200 is used as the width so the fill still has size when the button
                // has not been laid out yet and its bounds are 0.
                BtnStampaProgressFill.Width = Math.Max(200, BtnStampaEsporta.Bounds.Width) * ratioDinamico;

                TxtBtnStampaEsporta.Text = _fronteRetro ? $"IN STAMPA • FOGLIO {fogliCorrenti}/{fogliTotali}" : $"IN STAMPA • PAG. {paginaCorrenteVisibile}/{pagsTotali}";
                TxtBtnStampaSub.Text = $"{_stampanteSelezionata} • Spooler: pag. {paginaCorrenteVisibile} di {pagsTotali}";
            }
            else if (pagsTotali > 0)
            {
                // Hardware sta elaborando il file in spool ma non ha ancora sparato fisicamente il primo pixel
                BtnStampaProgressTrack.IsVisible = false;
                BtnStampaProgressFill.IsVisible = false;
                TxtBtnStampaEsporta.Text = "INVIO ALLO SPOOLER...";
                TxtBtnStampaSub.Text = $"{_stampanteSelezionata} • Trasmissione al driver...";
            }
            else
            {
                // Hardware è impegnato ma non ci sono job registrati nel check pagine (es: Spooler offline o vuoto)
                BtnStampaProgressTrack.IsVisible = false;
                BtnStampaProgressFill.IsVisible = false;
                // With more than one job the count is shown; otherwise the status short label is
                // shown in upper case.
                TxtBtnStampaEsporta.Text = jobAttivi > 1 ? $"STAMPA IN CORSO ({jobAttivi} lavori)" : _lastPrinterStatusInfo.ShortLabel.ToUpperInvariant();
                // A blank document name falls back to the printer name.
                var nomeDocumento = !string.IsNullOrWhiteSpace(_lastPrinterStatusInfo.ActiveJobDocument) ? _lastPrinterStatusInfo.ActiveJobDocument : _stampanteSelezionata;
                TxtBtnStampaSub.Text = $"{nomeDocumento} • Spooler attivo";
            }
            return;
        }

        // Every non-printing state starts from a hidden, zero-width bar and no cancel button.
        BtnStampaProgressTrack.IsVisible = false;
        BtnStampaProgressFill.IsVisible = false;
        BtnStampaProgressFill.Width = 0;
        BtnAnnullaStampaAttiva.IsVisible = false;
        BtnStampaCancelSpacer.IsVisible = false;

        // With nothing queued the button is dimmed to 0.65, shows no warning ring, and asks for a
        // drop instead of showing the job summary.
        if (_coda.Count == 0)
        {
            BtnStampaEsporta.Opacity = 0.65;
            BtnStampaWarningRing.IsVisible = false;
            TxtBtnStampaEsporta.Text = modalitaPdfAttiva ? "ESPORTA PDF" : "STAMPA ORA";
            TxtBtnStampaSub.Text = "Trascina file o cartelle per iniziare";
            return;
        }

        BtnStampaEsporta.Opacity = 1.0;

        // The ring appears only for a physical printer whose status is Error (red) or Warning
        // (amber); PDF export never shows it.
        var hasStatusProblem = !modalitaPdfAttiva &&
                               (_lastPrinterStatusInfo.Severity == PrinterStatusSeverity.Error ||
                                _lastPrinterStatusInfo.Severity == PrinterStatusSeverity.Warning);
        BtnStampaWarningRing.IsVisible = hasStatusProblem;
        if (hasStatusProblem)
        {
            BtnStampaWarningRing.BorderBrush = new SolidColorBrush(_lastPrinterStatusInfo.Severity == PrinterStatusSeverity.Error
                ? Color.FromRgb(255, 86, 102)
                : Color.FromRgb(245, 184, 52), 1.0);
        }

        TxtBtnStampaEsporta.Text = modalitaPdfAttiva ? "ESPORTA PDF" : "STAMPA ORA";

        string labelPagine;
        // "current" mode shows the current physical sheet, clamped to the total, only when the
        // total is positive. "custom" counts the valid sheets in the typed range, and a count of 0
        // shows "Intervallo non valido". Any other case shows the full total, with the singular
        // form for 1.
        if (_settings.ShowSheetRangeSelector && _sheetRangeMode == "current" && _totaleFogliFisiciCorrenti > 0)
        {
            var foglioCorrente = Math.Clamp(OttieniNumeroFoglioFisicoCorrente(), 1, _totaleFogliFisiciCorrenti);
            labelPagine = $"Foglio {foglioCorrente}/{_totaleFogliFisiciCorrenti}";
        }
        else if (_settings.ShowSheetRangeSelector && _sheetRangeMode == "custom")
        {
            var fogliIntervallo = ContaFogliValidiInIntervallo(TxtIntervalloFogli.Text ?? string.Empty, _totaleFogliFisiciCorrenti);
            labelPagine = fogliIntervallo > 0 ? fogliIntervallo == 1 ? "1 foglio" : $"{fogliIntervallo} fogli" : "Intervallo non valido";
        }
        else
        {
            labelPagine = _totaleFogliFisiciCorrenti == 1 ? "1 foglio" : $"{_totaleFogliFisiciCorrenti} fogli";
        }

        // Booklet mode takes precedence over duplex when both flags are set.
        var modoStampa = _modalitaOpuscolo ? "Opuscolo" : _fronteRetro ? "F/R" : "Solo Fronte";
        // A DPI of 0 means no resampling and is shown as "Originale".
        var qualitaTesto = _qualitaDpi == 0 ? "Originale" : $"{_qualitaDpi} DPI";
        var subTesto = $"{labelPagine} • {_formatoCarta} {modoStampa} • {qualitaTesto}";

        if (hasStatusProblem)
        {
            // On a printer problem the short status label is put in front of the summary so it is
            // seen first.
            subTesto = "⚠ " + _lastPrinterStatusInfo.ShortLabel + " • " + subTesto;
        }

        TxtBtnStampaSub.Text = subTesto;
    }

    /// <summary>
    /// Clicks stay disabled until RipristinaBottoneStampa turns hit testing back on. The cancel
    /// button appears only while a physical print is being sent.
    /// </summary>
    private void IniziaProgressoSuBottoneStampa(string stato, double initialRatio)
    {
        BtnStampaEsporta.IsHitTestVisible = false;
        BtnStampaProgressTrack.IsVisible = true;
        BtnStampaProgressFill.IsVisible = true;
        BtnStampaProgressFill.Background = CreaGradientePrimarioSecondario(true);

        BtnAnnullaStampaAttiva.IsVisible = _stampaFisicaInInvio;
        BtnStampaCancelSpacer.IsVisible = _stampaFisicaInInvio;

        AggiornaProgressoSuBottoneStampa(initialRatio, stato, false);
    }

    // Last label shown on the progress bar; a call without a label (the ticker) keeps it.
    private string _statoProgressoStampa = string.Empty;

    /// <summary>
    /// The ratio is clamped to 0..1 and scaled by the button width, with 200 as the minimum. While
    /// running, the label gets a rounded percentage: 0.456 shows "(46%)". When completato is true,
    /// the bare label and a completion note are shown and the cancel button is hidden. A null stato
    /// reuses the last stored label.
    /// </summary>
    private void AggiornaProgressoSuBottoneStampa(double ratio, string? stato = null, bool completato = false)
    {
        stato ??= _statoProgressoStampa;
        _statoProgressoStampa = stato;
        var clampedRatio = Math.Clamp(ratio, 0.0, 1.0);
        var btnWidth = Math.Max(200, BtnStampaEsporta.Bounds.Width);
        BtnStampaProgressFill.Width = btnWidth * clampedRatio;

        if (completato)
        {
            BtnStampaProgressFill.Background = CreaGradientePrimarioSecondario(true);
            BtnAnnullaStampaAttiva.IsVisible = false;
            BtnStampaCancelSpacer.IsVisible = false;
            TxtBtnStampaEsporta.Text = stato;
            TxtBtnStampaSub.Text = "Operazione completata";
        }
        else
        {
            TxtBtnStampaEsporta.Text = $"{stato} ({(int)Math.Round(clampedRatio * 100)}%)";
            TxtBtnStampaSub.Text = _stampaFisicaInInvio ? _stampanteSelezionata + " • Premi Annulla per interrompere" : "Elaborazione pagine e profili colore...";
        }
    }

    /// <summary>
    /// The idle look is recomputed through AggiornaStatoBottoneStampa. That method returns early
    /// while _caricamentoAttivo or _stampaFeedbackTemporaneo is set, so clear those flags before
    /// calling this, or the button keeps its old texts.
    /// </summary>
    private void RipristinaBottoneStampa()
    {
        BtnStampaProgressFill.IsVisible = false;
        BtnStampaProgressFill.Width = 0;
        BtnStampaProgressTrack.IsVisible = false;
        BtnStampaEsporta.IsHitTestVisible = true;

        AggiornaStatoBottoneStampa();
    }

    /// <summary>
    /// Gives an empty list when the drag carries no files. Items that do not expose a local path,
    /// or whose path is blank, are skipped.
    /// </summary>
    private static List<string> EstraiPercorsiFileDaDrag(DragEventArgs e)
    {
        var paths = new List<string>();
        if (!e.DataTransfer.Contains(DataFormat.File))
        {
            return paths;
        }

        foreach (var item in e.DataTransfer.Items)
        {
            if (item.TryGetRaw(DataFormat.File) is Avalonia.Platform.Storage.IStorageItem storageItem)
            {
                var path = storageItem.TryGetLocalPath();
                if (!string.IsNullOrWhiteSpace(path))
                {
                    paths.Add(path);
                }
            }
        }

        return paths;
    }

    /// <summary>
    /// The field is nulled after stopping so a second call does nothing.
    /// </summary>
    private void FermaTimerDragLeaveEsterno()
    {
        if (_externalDragLeaveTimer != null)
        {
            _externalDragLeaveTimer.Stop();
            _externalDragLeaveTimer = null;
        }
    }

    /// <summary>
    /// Puts the welcome drop card's scale, dashed border and shadow back to their resting values
    /// after a drag over it ends.
    /// </summary>
    private void ResettaStatoGravitaWelcome()
    {
        if (_welcomeDropScale != null)
        {
            _welcomeDropScale.ScaleX = 1.0;
            _welcomeDropScale.ScaleY = 1.0;
        }

        WelcomeDashedRect.StrokeThickness = 1.8;
        WelcomeDashedRect.Opacity = 0.85;
        WelcomeCardShell.BoxShadow = new BoxShadows(new BoxShadow
        {
            OffsetY = 18,
            Blur = 44,
            Color = Color.FromArgb(76, 0, 0, 0)
        });
    }

    /// <summary>
    /// Raising the generation first makes any thumbnail work still running for an earlier preview
    /// discard its results. The old preview is then cleared, and only the first three paths get a
    /// slot.
    /// </summary>
    private void MostraAnteprimaDragEsterno(List<string> paths, Point pos)
    {
        var gen = Interlocked.Increment(ref _externalDragGeneration);
        PulisciAnteprimaDragEsterno(false);
        var previewPaths = paths.Take(3).ToList();
        // n is at least 1, so a drag that carries no paths still shows one placeholder icon drawn
        // for "file.pdf".
        var n = Math.Max(1, previewPaths.Count);
        var thumbHosts = new List<Border>(n);

        var cluster = new Grid
        {
            Width = 160,
            Height = 96,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            ClipToBounds = false,
        };

        (double tx, double ty, double rot, int zIdx)[] clusterSlots = n switch
        {
            1 => [(0, 0, 0, 2)],
            2 =>
            [
                (-14, 2, -9, 1),
                (14, 0, 8, 2),
            ],
            _ =>
            [
                (-22, 4, -14, 1),
                (0, -2, 0, 2),
                (22, 4, 13, 3),
            ],
        };

        // Each slot from the table sets one icon's offset, rotation and stacking order. With three
        // icons the middle one is upright and the rightmost is on top. Rotation is applied before
        // translation, around a point at 65% of the height.
        for (var i = 0; i < n; i++)
        {
            var (tx, ty, rot, zIdx) = clusterSlots[i];
            var pth = i < previewPaths.Count ? previewPaths[i] : "file.pdf";
            var slotXform = new TransformGroup();
            slotXform.Children.Add(new RotateTransform(rot));
            slotXform.Children.Add(new TranslateTransform(tx, ty));
            var th = new Border
            {
                HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center,
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                CornerRadius = new CornerRadius(4),
                ClipToBounds = false,
                ZIndex = zIdx,
                RenderTransformOrigin = new RelativePoint(0.5, 0.65, RelativeUnit.Relative),
                RenderTransform = slotXform,
                Effect = new DropShadowEffect
                {
                    OffsetX = 0,
                    OffsetY = 6,
                    BlurRadius = 15,
                    Color = Color.FromRgb(15, 23, 42),
                    Opacity = 0.42,
                },
                Child = CreaIconaFileEsterna(pth, 54, 66)
            };
            cluster.Children.Add(th);
            thumbHosts.Add(th);
        }

        // For a single path, trailing separators are trimmed so a folder shows its own name:
        // "C:\Docs\" gives "Docs". For several paths, "Elementi" is used if any of them is a
        // directory, else "File".
        var anyDir = paths.Any(Directory.Exists);
        var label = paths.Count switch
        {
            0 => "Rilascia qui",
            1 => Path.GetFileName(paths[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            _ => anyDir ? $"{paths.Count} Elementi" : $"{paths.Count} File"
        };

        // The card starts at 0.86 scale and is set to 1.05 once positioned. The 160 ms transitions
        // then animate this into a pop-in.
        _extDragScale = new ScaleTransform(0.86, 0.86);
        _extDragScale.Transitions =
        [
            new DoubleTransition { Property = ScaleTransform.ScaleXProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseOut() },
            new DoubleTransition { Property = ScaleTransform.ScaleYProperty, Duration = TimeSpan.FromMilliseconds(160), Easing = new CubicEaseOut() }
        ];
        _extDragTilt = new RotateTransform(0);

        var wrapGroup = new TransformGroup();
        wrapGroup.Children.Add(_extDragScale);
        wrapGroup.Children.Add(_extDragTilt);

        var stack = new StackPanel
        {
            Width = ThumbCardAnteprimaDragW,
            Spacing = 4,
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = Brushes.Transparent,
            ClipToBounds = false,
            RenderTransformOrigin = new RelativePoint(0.5, 0.16, RelativeUnit.Relative),
            RenderTransform = wrapGroup
        };

        stack.Children.Add(cluster);

        var accent = OttieniColoreAccentoBase();

        _extDragLabelTilt = new RotateTransform(0);
        stack.Children.Add(new Border
        {
            Padding = new Thickness(12, 3),
            CornerRadius = new CornerRadius(11),
            HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(242, accent.R, accent.G, accent.B), 1.0),
            BoxShadow = new BoxShadows(new BoxShadow
            {
                OffsetY = 3,
                Blur = 10,
                Color = Color.FromArgb(90, 0, 0, 0)
            }),
            RenderTransformOrigin = new RelativePoint(0.5, 0.0, RelativeUnit.Relative),
            RenderTransform = _extDragLabelTilt,
            Child = new TextBlock
            {
                Text = label,
                FontSize = 11.5,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.White,
                MaxWidth = 166,
                TextTrimming = TextTrimming.CharacterEllipsis
            }
        });

        // Velocity tracking restarts from this position at time 0, so movement from an earlier
        // drag does not affect the tilt.
        _extDragVelSamples.Clear();
        _extDragSw.Restart();
        _extDragVelSamples.Add((pos, 0));
        _extDragLastVisualCenter = pos;

        _externalDragPreviewCard = stack;
        // The canvas is cleared so only one preview card is ever shown.
        ExternalDragPreviewCanvas.Children.Clear();
        ExternalDragPreviewCanvas.Children.Add(_externalDragPreviewCard);
        ExternalDragPreviewCanvas.IsVisible = true;

        AggiornaPosizioneAnteprimaDragEsterno(pos);
        _extDragScale.ScaleX = 1.05;
        _extDragScale.ScaleY = 1.05;

        // With no paths there is nothing to thumbnail, so no thread is started.
        if (previewPaths.Count == 0)
            return;

        // Thumbnails load on a background thread, made STA on Windows for the shell thumbnail
        // call. Marking it as background keeps it from holding the process open.
        var shellThread = new Thread(() =>
        {
            for (var i = 0; i < previewPaths.Count; i++)
            {
                // The generation is checked before each file, so a newer drag or a cleared preview
                // stops the loop between files.
                if (gen != _externalDragGeneration)
                    return;

                var capturedPath = previewPaths[i];
                var slotIdx = i;

                (int Width, int Height, byte[]? Bgra)? shell =
                    OperatingSystem.IsWindows()
                        ? WindowsShellThumbnail.TryGetThumbnailRaw(capturedPath, 160)
                        : null;

                // A shell thumbnail with pixel data takes priority. Its raw BGRA bytes are turned
                // into a bitmap only on the UI thread, and the image decoding below is skipped for
                // that file.
                if (shell is { Bgra: not null } okShell)
                {
                    var w = okShell.Width;
                    var h = okShell.Height;
                    var bgra = okShell.Bgra;
                    Dispatcher.UIThread.Post(() =>
                    {
                        // This check runs again on the UI thread because the preview may have been
                        // replaced or cleared between posting and running. slotIdx is also checked
                        // against the host list.
                        if (gen != _externalDragGeneration || _externalDragPreviewCard == null || slotIdx >= thumbHosts.Count)
                            return;
                        var bmp = WindowsShellThumbnail.CreateBitmapOnUiThread(w, h, bgra);
                        // Bitmaps shown in the preview are kept in this list together with the
                        // preview.
                        _externalDragThumbBitmaps.Add(bmp);
                        var th = thumbHosts[slotIdx];
                        th.Child = new Border
                        {
                            CornerRadius = new CornerRadius(4),
                            ClipToBounds = true,
                            Background = Brushes.Transparent,
                            Child = new Avalonia.Controls.Image
                            {
                                Source = bmp,
                                MaxWidth = 66,
                                MaxHeight = 82,
                                Stretch = Avalonia.Media.Stretch.Uniform
                            }
                        };
                    });
                    continue;
                }

                var ext = (Path.GetExtension(capturedPath) ?? string.Empty).ToLowerInvariant();
                // Without a shell thumbnail, only these image extensions are decoded directly, at
                // 160 px wide; other files keep their icon.
                if (ext is ".jpg" or ".jpeg" or ".png" or ".bmp" or ".webp")
                {
                    // A file that cannot be opened or decoded keeps its icon, and the loop moves
                    // on to the next path.
                    try
                    {
                        using var fs = File.OpenRead(capturedPath);
                        var imgBmp = Bitmap.DecodeToWidth(fs, 160, BitmapInterpolationMode.HighQuality);
                        Dispatcher.UIThread.Post(() =>
                        {
                            if (gen != _externalDragGeneration || _externalDragPreviewCard == null || slotIdx >= thumbHosts.Count)
                            {
                                // A decoded bitmap arriving after the preview changed is disposed
                                // here, since nothing else holds it.
                                imgBmp.Dispose();
                                return;
                            }

                            _externalDragThumbBitmaps.Add(imgBmp);
                            var th = thumbHosts[slotIdx];
                            th.Child = new Border
                            {
                                CornerRadius = new CornerRadius(4),
                                ClipToBounds = true,
                                Background = Brushes.Transparent,
                                Child = new Avalonia.Controls.Image
                                {
                                    Source = imgBmp,
                                    MaxWidth = 66,
                                    MaxHeight = 82,
                                    Stretch = Avalonia.Media.Stretch.Uniform
                                }
                            };
                        });
                    }
                    catch
                    {
                    }
                }
            }
        })
        {
            IsBackground = true,
            Name = "WelnoZa-ShellThumbnailSTA"
        };
        if (OperatingSystem.IsWindows())
            shellThread.SetApartmentState(ApartmentState.STA);
        shellThread.Start();
    }

    /// <summary>
    /// Gives the centre of the welcome card in RootGrid coordinates. It falls back to the grid
    /// centre when the card cannot be translated or is 50 px or less in either dimension, for
    /// example before layout.
    /// </summary>
    private Point OttieniCentroDropZoneWelcome()
    {
        var translated = WelcomeCardShell.TranslatePoint(new Point(0, 0), RootGrid);
        if (translated.HasValue &&
            WelcomeCardShell.Bounds.Width > 50.0 &&
            WelcomeCardShell.Bounds.Height > 50.0)
        {
            var tp = translated.Value;
            return new Point(
                tp.X + (WelcomeCardShell.Bounds.Width * 0.5),
                tp.Y + (WelcomeCardShell.Bounds.Height * 0.5));
        }

        return new Point(
            RootGrid.Bounds.Width * 0.5,
            RootGrid.Bounds.Height * 0.5);
    }

    /// <summary>
    /// _caricamentoAttivo and _stampaFeedbackTemporaneo make AggiornaStatoBottoneStampa leave the
    /// button alone. _stampaFisicaInInvio decides whether the progress view offers a cancel button
    /// and which subtitle it shows.
    /// </summary>
    private bool _caricamentoAttivo;
    private bool _stampaFisicaInInvio;
    private bool _stampaFeedbackTemporaneo;
}
