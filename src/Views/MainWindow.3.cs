using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia.Input;

using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class MainWindow  
{
    private async Task SincronizzaCodaAsync(bool mantieniDrawerCopie = false, bool animaAggiunta = true)
    {
        // Concurrency guard
        var gen = System.Threading.Interlocked.Increment(ref _syncGeneration);

        // Capture a snapshot of the current queue so the background task has its own
        // independent copy and cannot be affected by concurrent mutations of _coda.
        var snapshot = _coda.Select(x => new CodaItemDto
        {
            Id = x.Id,
            Percorso = x.Percorso,
            Nome = x.Nome,
            NumPagine = x.NumPagine,
            Copie = x.Copie,
            IntervalloPagine = x.IntervalloPagine,
            PagineSelezionateCount = x.PagineSelezionateCount,
            UnisciAlPrecedente = x.UnisciAlPrecedente,
            AColori = x.AColori,
            BloccaFineFoglio = x.BloccaFineFoglio,
            RotazioniPagine = new Dictionary<int, ushort>(x.RotazioniPagine),
            SequenzaPagineCustom = new List<int>(x.SequenzaPagineCustom)
        }).ToList();

        int ppf = _paginePerFoglio;

        // The core is used by one caller at a time; syncs, layout changes and thumbnail renders
        // all go through this lock.
        await _coreLock.WaitAsync();
        StatoCodaDto c;
        try
        {
            // The snapshot and ppf are locals, so the background call never reads _coda or
            // _paginePerFoglio while the UI thread changes them.
            c = await Task.Run(() => _core.SyncQueue(snapshot, ppf));
        }
        finally
        {
            _coreLock.Release();
        }

        // If another sync started while we were awaiting the core, discard this result.
        if (gen != _syncGeneration) return;

        // Without animaAggiunta the cards count as already animated, so none slides in.
        if (!animaAggiunta)
            foreach (var it in c.Coda) _cardGiaAnimate.Add(it.Id);

        AggiornaStatoDaCore(c, mantieniDrawerCopie: mantieniDrawerCopie);
    }

    private async Task ApplicaConfigImpaginazioneAsync()
    {
        // Shares _syncGeneration with SincronizzaCodaAsync, so a layout change cancels the result
        // of any queue sync still in flight and vice versa.
        var gen = System.Threading.Interlocked.Increment(ref _syncGeneration);
        var cfg = CostruisciLayoutConfigDto();

        await _coreLock.WaitAsync();
        StatoCodaDto c2;
        try
        {
            c2 = await Task.Run(() => _core.SetLayoutConfig(cfg));
        }
        finally
        {
            _coreLock.Release();
        }

        if (gen != _syncGeneration) return;

        // Clearing the signature forces a full carousel rebuild, because thumbnails must be
        // re-rendered under the new layout even if the face structure is identical.
        _lastGallerySignature = string.Empty;
        AggiornaStatoDaCore(c2, mantieniDrawerCopie: false);
    }

    private void AggiornaSoloColoriIstantaneo()
    {
        // Runs synchronously on the UI thread without _coreLock; only face info and totals are
        // refreshed, the queue itself is not reloaded.
        var c = _core.UpdateColorsOnly(_coda);
        _infoFacciate = c.InfoFacciate;
        _totaleFacciate = c.TotaleFacciateAnteprima;

        AggiornaIconeToolbarDinamiche();
        AggiornaMiniatureCaroselloInPlace();

        AggiornaAnteprimaCorrente(mantieniZoomECentro: false);
    }

    /// <summary>
    /// Only labels and repeat flags change here; entries whose index is beyond the current face
    /// list keep their old label.
    /// </summary>
    private void AggiornaMiniatureCaroselloInPlace()
    {
        foreach (var kvp in _galleryEntries)
        {
            int idx = kvp.Key;
            var entry = kvp.Value;
            if (idx < _infoFacciate.Count)
            {
                var info = _infoFacciate[idx];
                entry.LabelText.Text = FormattaEtichettaCarosello(idx, info);
                entry.HasRipetizioni = info.RipetizioniFoglio.HasValue;
            }
        }
        // Keep existing bitmaps as a visible placeholder until the new render lands.
        int gen = System.Threading.Interlocked.Increment(ref _galleryThumbGeneration);
        _ = CaricaMiniatureGalleriaAsync(gen, sostituisciEsistenti: true);
    }

    private async Task CaricaMiniatureGalleriaAsync(int gen, bool sostituisciEsistenti)
    {
        if (_totaleFacciate <= 0 || _galleryEntries.Count == 0) return;

        // Rendering starts at the current face and spreads outward, ties going to the lower index,
        // so visible thumbnails appear first: center 3 gives order 3,2,4,1,5…
        int center = Math.Clamp(_paginaCorrenteIdx, 0, Math.Max(0, _totaleFacciate - 1));
        var sortedIndices = _galleryEntries.Keys
            .OrderBy(i => Math.Abs(i - center))
            .ThenBy(i => i)
            .ToList();

        // Keep old bitmaps until new ones are fully assigned to entry.ThumbImage.
        var oldToDispose = sostituisciEsistenti ? new List<WriteableBitmap>(_anteprimeCarosello) : null;

        // The list is cleared now, but the old bitmaps stay referenced by oldToDispose and remain
        // on screen until the loop ends.
        if (sostituisciEsistenti)
            _anteprimeCarosello.Clear();

        foreach (int idx in sortedIndices)
        {
            // Abort early if a newer generation started or the window is closing.
            if (gen != _galleryThumbGeneration || _windowClosing) break;

            if (!_galleryEntries.TryGetValue(idx, out var entry)) continue;
            // In fill mode only entries without an image are rendered.
            if (!sostituisciEsistenti && entry.ThumbImage.Source != null) continue;

            WriteableBitmap? bmp = null;
            await _coreLock.WaitAsync();
            try
            {
                // Re-check after the lock wait.
                if (gen != _galleryThumbGeneration || _windowClosing) break;
                bmp = await Task.Run(() => RenderizzaFoglioConHdr(idx, targetWidth: 320));
            }
            finally
            {
                _coreLock.Release();
            }

            if (bmp == null) continue;

            // The entry may have been removed or superseded during rendering; the orphan bitmap is
            // disposed here since nothing else holds it.
            if (gen != _galleryThumbGeneration || _windowClosing
                || !_galleryEntries.TryGetValue(idx, out var entry2))
            {
                bmp.Dispose();
                continue;
            }

            _anteprimeCarosello.Add(bmp);
            entry2.ThumbImage.Source = bmp;

            // With an automatic single-page format the thumbnail width follows the page ratio,
            // clamped to 54..158; changes under 1.5 are ignored to avoid layout churn.
            if (IsFormatoSingoloAuto(_formatoCarta) && bmp.PixelSize.Height > 0)
            {
                double ratio = (double)bmp.PixelSize.Width / bmp.PixelSize.Height;
                double targetW = Math.Round(Math.Clamp(GalleryThumbH * ratio, 54d, 158d));
                if (Math.Abs(entry2.ThumbBorder.Width - targetW) > 1.5)
                {
                    double delta = targetW - entry2.ThumbBorder.Width;
                    entry2.ThumbBorder.Width = targetW;
                    entry2.NormalShadowBorder.Width = targetW;
                    entry2.ActiveGlowBorder.Width  = targetW;
                    entry2.ActiveBorderOverlay.Width = targetW;

                    if (entry2.ThumbImage.Parent is Grid thumbGrid)
                        thumbGrid.Width = targetW;

                    if (entry2.ThumbBorder.Parent is Grid parentGrid)
                    {
                        // The parent grows by the same delta but never shrinks below the new
                        // thumbnail width.
                        parentGrid.Width = Math.Max(targetW, parentGrid.Width + delta);
                        foreach (var child in parentGrid.Children)
                            if (child is Grid childGrid)
                                childGrid.Width = targetW;
                    }
                }
            }
        }

        // Now all new bitmaps are assigned; safe to dispose the old ones.
        if (oldToDispose != null)
            foreach (var old in oldToDispose)
                old.Dispose();
    }

    /// <summary>
    /// Any difference in this string forces a carousel rebuild; fields left out, such as sheet
    /// labels, are refreshed in place instead.
    /// </summary>
    private static string CalcolaFirmaStrutturaGalleria(int ppf, string formatoCarta, int totaleFacciate, List<InfoFacciataDto> infos)
    {
        var sb = new StringBuilder(128);
        sb.Append(ppf).Append('|').Append(formatoCarta).Append('|').Append(totaleFacciate).Append('|');
        foreach (var info in infos)
        {
            sb.Append(info.IsRetro ? 'R' : 'F')
              .Append(info.BloccatoLucchetto ? 'L' : 'U')
              .Append(info.RipetizioniFoglio ?? 0)
              .Append(':').Append(info.FogliNelBlocco)
              .Append('#').Append(info.GruppoRipetutoId ?? 0)
              .Append(',');
        }
        return sb.ToString();
    }

    /// <summary>
    /// Copy counts are deliberately absent, so changing copies alone keeps the cards and only
    /// updates their text boxes; rotations and custom sequences count only by size.
    /// </summary>
    private static string CalcolaFirmaStrutturaCard(List<CodaItemDto> coda)
    {
        var sb = new StringBuilder(128);
        sb.Append(coda.Count).Append('|');
        foreach (var item in coda)
        {
            sb.Append(item.Id)
              .Append(':').Append(item.UnisciAlPrecedente ? 'U' : 'S')
              .Append(item.AColori ? 'C' : 'B')
              .Append(item.BloccaFineFoglio ? 'L' : 'O')
              .Append(':').Append(item.PagineSelezionateCount)
              .Append(':').Append(item.IntervalloPagine ?? string.Empty)
              .Append(':').Append(item.RotazioniPagine.Count)
              .Append(':').Append(item.SequenzaPagineCustom.Count)
              .Append(';');
        }
        return sb.ToString();
    }

    private static string FormattaEtichettaCarosello(int idx, InfoFacciataDto? infoOpt)
    {
        if (infoOpt != null)
        {
            if (infoOpt.FoglioInizio != infoOpt.FoglioFine)
                return $"Fogli {infoOpt.FoglioInizio}-{infoOpt.FoglioFine}/{infoOpt.TotaleFogliFisici}";
            return $"Foglio {infoOpt.FoglioInizio}/{infoOpt.TotaleFogliFisici}";
        }
        // Without core info the label assumes two faces per sheet.
        return $"Foglio {idx / 2 + 1}";
    }

    private void AggiornaStatoDaCore(StatoCodaDto stato, bool mantieniDrawerCopie = false)
    {
        // The drawer index is captured before the queue is replaced so it can be re-anchored on
        // the new text box afterwards.
        var drawerIdx = mantieniDrawerCopie ? _drawerCopieIdx : -1;
        if (!mantieniDrawerCopie) ChiudiDrawerCopie();

        _coda.Clear();
        _coda.AddRange(stato.Coda);

        // A highlighted item that no longer exists in the queue drops its highlight.
        if (_errorHighlightedItemId.HasValue && !_coda.Any(x => x.Id == _errorHighlightedItemId.Value))
            _errorHighlightedItemId = null;

        _infoFacciate = stato.InfoFacciate;
        _totaleFacciate = stato.TotaleFacciateAnteprima;

        // Keeps the current face inside the new total; an empty queue gives index 0.
        if (_paginaCorrenteIdx >= _totaleFacciate)
            _paginaCorrenteIdx = Math.Max(0, _totaleFacciate - 1);

        AggiornaFinestraWelcome();
        AggiornaLineeTaglioAnteprima();

        _ultimoSlotVuotiTotali = stato.SlotVuotiTotali;
        _totaleFogliFisiciCorrenti = stato.TotaleFogliFisici;
        // An empty queue resets any sheet range to all, since no sheet number can be valid.
        if (_coda.Count == 0 && _sheetRangeMode != "all") { _sheetRangeMode = "all"; TxtIntervalloFogli.Text = string.Empty; }
        TxtStatisticheCoda.Text = $"{_coda.Count} file • {stato.TotalePagineLogiche} Pag. Totali • {stato.TotaleFogliFisici} Fogli";
        AggiornaBadgeIntervalloFogli();
        AggiornaStatoBottoneStampa();
        AggiornaIconeToolbarDinamiche();
        AggiornaDistribuzioneVisuale(stato.FogliPieni, stato.MezziFogli);
        AggiornaBadgeEfficienzaSlot();

        // Card: in-place update when structure is unchanged, rebuild otherwise.
        var newCardSig = CalcolaFirmaStrutturaCard(_coda);
        // In-place card update needs an unchanged signature and one text box per item; otherwise
        // the text box map could miss new items.
        if (mantieniDrawerCopie && newCardSig == _lastQueueCardStructureSignature
            && _copiesTextBoxes.Count == _coda.Count)
        {
            foreach (var item in _coda)
            {
                if (_copiesTextBoxes.TryGetValue(item.Id, out var tb))
                {
                    var txt = $"{item.Copie}";
                    // The text is written only when different, to avoid disturbing a box the user
                    // may be editing.
                    if (tb.Text != txt) tb.Text = txt;
                }
            }
        }
        else
        {
            _lastQueueCardStructureSignature = newCardSig;
            RicostruisciCardCoda();
        }

        var newGallerySig = CalcolaFirmaStrutturaGalleria(_paginePerFoglio, _formatoCarta, _totaleFacciate, _infoFacciate);
        // The count check catches a rebuilt face list whose signature happens to match.
        if (newGallerySig == _lastGallerySignature && _galleryEntries.Count == _totaleFacciate)
        {
            AggiornaMiniatureCaroselloInPlace();
        }
        else
        {
            _lastGallerySignature = newGallerySig;
            RicostruisciCarosello();
        }

        AggiornaAnteprimaCorrente(false);
        // Sliders are updated after layout so they measure the rebuilt cards and thumbnails.
        Dispatcher.UIThread.Post(() => { AggiornaSliderCoda(); AggiornaSliderGalleria(); }, DispatcherPriority.Loaded);

        // The drawer reattaches only if its index still exists; the old text box was replaced by
        // the rebuild.
        if (mantieniDrawerCopie && drawerIdx >= 0 && drawerIdx < _coda.Count)
        {
            if (_copiesTextBoxes.TryGetValue(_coda[drawerIdx].Id, out var tb))
            {
                _drawerCopiesTextBox = tb;
                _drawerAnchorHost = tb.Parent as Control ?? tb;
            }
            AggiornaTestoDrawerCopieSeAperto(drawerIdx);
        }
    }

    private void AggiornaDistribuzioneVisuale(int fogliPieni, int mezziFogli)
    {
        DistribuzioneVisualPanel.Children.Clear();

        // Dati assenti: il badge rimane del tutto invisibile.
        if (fogliPieni <= 0 && mezziFogli <= 0) return;

        var (cols, rows, isLandscape) = OttieniGrigliaPpf(_paginePerFoglio);
        int totCelle = cols * rows;

        // Fogli interi: icona + contatore ×N, tutto su una sola riga compatta.
        if (_paginePerFoglio == 1)
        {
            // With one page per sheet, full and half sheets are the same thing, so they are shown
            // as a single total.
            int totaleInteri = fogliPieni + mezziFogli;
            bool isBusta = IsFormatoBusta(_formatoCarta);
            var rowPanel = new StackPanel
            {
                Orientation = Avalonia.Layout.Orientation.Horizontal,
                Spacing = 8,
                VerticalAlignment = VerticalAlignment.Center
            };
            var iconBorder = new Border
            {
                Width  = isBusta ? 46 : 28,
                Height = isBusta ? 28 : 38,
                CornerRadius = new CornerRadius(3),
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromArgb(45, 0, 0, 0)),
                BorderThickness = new Thickness(1),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 2, Color = Color.FromArgb(25, 0, 0, 0) }),
                Child = BuildMiniGrid(1, 1),
            };
            ToolTip.SetTip(iconBorder, $"Fogli singoli ({_formatoCarta} • 1 pag./foglio)");
            rowPanel.Children.Add(iconBorder);
            var countText = new TextBlock
            {
                Text = $"×{totaleInteri}",
                FontSize = StackSidePad, FontWeight = FontWeight.Medium,
                VerticalAlignment = VerticalAlignment.Center,
            };
            countText.Classes.Add("text-primary");
            rowPanel.Children.Add(countText);
            DistribuzioneVisualPanel.Children.Add(rowPanel);
            return;
        }

        double sheetW = isLandscape ? 54d : 30d;
        double sheetH = 38d;
        double innerW = sheetW - 2;
        double innerH = sheetH - 2;
        // Half a sheet is counted as half the grid cells, at least one: 4 pages per sheet gives 2
        // cells.
        int celleMezzoFoglio = Math.Max(1, totCelle / 2);

        Border BuildBusta(bool piena)
        {
            const double bustaW = 34d, bustaH = 25d, pad = 2d;
            // In the half variant the envelope is narrowed by a share of the cell width
            // proportional to the half-sheet cells, never below 1.5.
            double prefW = bustaW - (piena ? 0d : (1d - 0.55) * celleMezzoFoglio / (double)cols * (innerW - (cols - 1) * 3) / cols);
            double busW  = piena ? bustaW : Math.Max(1.5, prefW);
            var brd = piena ? new SolidColorBrush(Color.FromArgb(255, 245, 158, 11))
                            : new SolidColorBrush(Color.FromArgb(180, 180, 138, 8));
            var sealH = Math.Min(5d, bustaH * 0.21d);
            var bodyNearH = Math.Min(5d, bustaH * 0.21d);
            var busta = new Border
            {
                Width = busW, Height = bustaH,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, pad, 0, pad),
                CornerRadius = new CornerRadius(Math.Max(1d, 1.4d * busW / bustaW)),
                Background = new LinearGradientBrush
                {
                    StartPoint = new Avalonia.RelativePoint(0.5, 0, Avalonia.RelativeUnit.Relative),
                    EndPoint = new Avalonia.RelativePoint(0.5, 1, Avalonia.RelativeUnit.Relative),
                    GradientStops =
                    {
                        new GradientStop(Color.FromArgb(245, 255, 245, 190), 0),
                        new GradientStop(piena ? Color.FromArgb(225, 245, 158, 11) : Color.FromArgb(150, 180, 138, 8), Math.Max(0.18d, sealH / bustaH)),
                        new GradientStop(piena ? Color.FromArgb(235, 245, 158, 11) : Color.FromArgb(170, 180, 138, 8), Math.Min(0.92d, 1d - (bodyNearH / bustaH))),
                        new GradientStop(Color.FromArgb(245, 255, 245, 190), 1)
                    }
                },
                BorderBrush = brd,
                BorderThickness = new Thickness(Math.Max(0.5d, busW / bustaW)),
                BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 0.5, Blur = 1.5, Color = Color.FromArgb(30, 0, 0, 0) })
            };
            var midGuide = new Border
            {
                Width = Math.Max(0.6d, busW * 0.18d),
                Height = Math.Max(6d, bustaH - sealH - bodyNearH - 3d),
                Background = new SolidColorBrush(Color.FromArgb(piena ? (byte)200 : (byte)125, 255, 255, 255)),
                CornerRadius = new CornerRadius(0),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, sealH + 1.5d, 0, 0)
            };
            busta.Child = midGuide;
            return new Border
            {
                Width = innerW, Height = innerH,
                Background = Brushes.White, CornerRadius = new CornerRadius(2),
                ClipToBounds = true, Child = busta,
            };
        }

        Border Mezzo(bool piena, int totale) => new()
        {
            Width = sheetW, Height = sheetH,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromArgb(60, 0, 0, 0)),
            BorderThickness = new Thickness(1),
            BoxShadow = new BoxShadows(new BoxShadow { OffsetY = 1, Blur = 3, Color = Color.FromArgb(30, 0, 0, 0) }),
            CornerRadius = new CornerRadius(3),
            Child = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    MiniGridFattoPieno(innerW, innerH, cols, rows, new SolidColorBrush(Color.FromArgb(45, 0, 0, 0))),
                    MiniGridFattoPieno(innerW, innerH, cols, rows, new SolidColorBrush(Color.FromArgb(piena ? (byte)200 : (byte)125, 245, 158, 11))),
                    BuildBusta(piena),
                    new TextBlock { Text=$"×{totale}", FontSize=10.5, FontWeight=FontWeight.Medium, HorizontalAlignment=HorizontalAlignment.Center, VerticalAlignment=VerticalAlignment.Center, Foreground=new SolidColorBrush(Color.FromArgb(190,255,255,255)), Effect=new Avalonia.Media.DropShadowEffect{OffsetX=0,OffsetY=0.5,BlurRadius=2,Color=Color.FromArgb(80,0,0,0)} },
                }
            }
        };

        if (fogliPieni > 0)
            DistribuzioneVisualPanel.Children.Add(Mezzo(true,  fogliPieni));
        if (mezziFogli > 0)
            DistribuzioneVisualPanel.Children.Add(Mezzo(false, mezziFogli));
    }

    private async void OnMainWindowKeyDown(object? sender, KeyEventArgs e)
    {
        try
        {
            bool textBoxFocused = FocusManager?.GetFocusedElement() is TextBox;
            bool dropdownAperto = ComboStampante.IsDropDownOpen
                                 || ComboFormatoCarta.IsDropDownOpen
                                 || ComboCassettoCarta.IsDropDownOpen
                                 || ComboTipoCarta.IsDropDownOpen
                                 || ComboQualita.IsDropDownOpen
                                 || ComboRibaltamento.IsDropDownOpen
                                 || ComboPaginePerFoglio.IsDropDownOpen;

            // Any key during the brand reveal only skips it and is consumed.
            if (_brandRevealAttivo)
            {
                SaltaBrandReveal();
                e.Handled = true;
                return;
            }

            // Escape: chiude fasi interattive (tour / drawer) indipendentemente dallo stato di caricamento
            if (e.Key == Key.Escape)
            {
                if (_tourAttivo)
                {
                    _ = TerminaTourInterattivoAsync();
                    e.Handled = true;
                    return;
                }

                if (CopiesDrawerCanvas.IsVisible)
                {
                    ChiudiDrawerCopie();
                    e.Handled = true;
                    return;
                }
            }

            // Nessun'altra scorciatoia durante il caricamento o l'animazione lucchetto
            if (_caricamentoAttivo || _animazioneLucchettoInCorso)
                return;

            // Ctrl+,: apri/chiudi impostazioni — funziona anche con modale aperta (usa _activeSettingsWindow)
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.OemComma)
            {
                if (_activeSettingsWindow != null) _activeSettingsWindow.Close();
                else if (!_modalDialogOpen) ApriModaleImpostazioni();
                e.Handled = true;
                return;
            }

            // Scorciatoie bloccate con modal aperta
            if (_modalDialogOpen || textBoxFocused || dropdownAperto)
                return;

            // Anteprima pagine
            if ((e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.Z) || (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Y)) { await EseguiRedoAsync(); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.Z)            { await EseguiUndoEliminazioneAsync(); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.Control && (e.Key == Key.D0 || e.Key == Key.NumPad0))  { AvviaZoomAnteprimaMorbido(1.0, 220); e.Handled = true; return; }
            // Zoom steps by 0.25 within 1.0..3.5; Ctrl+0 returns to 1.0.
            if (e.KeyModifiers == KeyModifiers.Control && (e.Key == Key.OemPlus || e.Key == Key.Add)) { AvviaZoomAnteprimaMorbido(Math.Clamp(_previewZoom + 0.25, 1.0, 3.50), 200); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.Control && (e.Key == Key.OemMinus || e.Key == Key.Subtract)) { AvviaZoomAnteprimaMorbido(Math.Clamp(_previewZoom - 0.25, 1.0, 3.50), 200); e.Handled = true; return; }

            // Apri file/cartella
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.O) { await ApriDialogoAggiungiFileAsync(_coda.Count == 0); e.Handled = true; return; }
            if (e.KeyModifiers == (KeyModifiers.Control | KeyModifiers.Shift) && e.Key == Key.O) { await ApriDialogoAggiungiCartellaAsync(_coda.Count == 0); e.Handled = true; return; }

            // Stampa o esporta
            if (e.KeyModifiers == KeyModifiers.Control && e.Key == Key.P) { await EseguiStampaOEsportaAsync(); e.Handled = true; return; }

            // Navigazione anteprima
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Left  && _paginaCorrenteIdx > 0)
            {
                _paginaCorrenteIdx--;
                AggiornaAnteprimaCorrente(mantieniZoomECentro: true);
                e.Handled = true;
                return;
            }
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Right && _paginaCorrenteIdx + 1 < _totaleFacciate)
            {
                _paginaCorrenteIdx++;
                AggiornaAnteprimaCorrente(mantieniZoomECentro: true);
                e.Handled = true;
                return;
            }
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.Home && _totaleFacciate > 0 && _paginaCorrenteIdx != 0) { _paginaCorrenteIdx = 0; AggiornaAnteprimaCorrente(mantieniZoomECentro: true); e.Handled = true; return; }
            if (e.KeyModifiers == KeyModifiers.None && e.Key == Key.End  && _totaleFacciate > 0 && _paginaCorrenteIdx != _totaleFacciate - 1) { _paginaCorrenteIdx = _totaleFacciate - 1; AggiornaAnteprimaCorrente(mantieniZoomECentro: true); e.Handled = true; }
        }
        catch (Exception ex)
        {
            // async void handler: exceptions are caught here, since none may escape to the
            // dispatcher.
            GestisciEccezioneOperazioneAsync("Errore scorciatoia tastiera", ex);
        }
    }
    internal void ApplicaVisibilitaControlliOpzioni() {
        bool showQuality   = _settings.ShowQualitySelector;
        bool showMediaType = _settings.ShowMediaTypeSelector;
        bool showSheetRange = _settings.ShowSheetRangeSelector;

        HostComboQualita.IsVisible = showQuality;
        if (showQuality) {
            // With the quality selector shown the row becomes two columns with a 6 px gap;
            // otherwise flip takes the whole row.
            RowQualitaRibaltamento.ColumnDefinitions = new ColumnDefinitions("0.82*,6,1.18*");
            Grid.SetColumn(HostComboQualita, 0);
            Grid.SetColumn(HostComboRibaltamento, 2);
        } else {
            RowQualitaRibaltamento.ColumnDefinitions = new ColumnDefinitions("*");
            Grid.SetColumn(HostComboRibaltamento, 0);
        }
        RowTipoCarta.IsVisible = showMediaType;
        RowSheetRange.IsVisible = showSheetRange;
        // Hiding the range selector also resets to all sheets, so a hidden custom range never
        // restricts printing.
        if (!showSheetRange && _sheetRangeMode != "all")
        {
            _sheetRangeMode = "all";
            TxtIntervalloFogli.Text = string.Empty;
        }
        AggiornaBadgeIntervalloFogli();
        AggiornaStatoBottoneStampa();
    }

    private void ImpostaModalitaIntervalloFogli(string mode)
    {
        // Any unknown mode falls back to "all".
        _sheetRangeMode = mode == "current" || mode == "custom" ? mode : "all";
        BtnFogliTutti.Classes.Set("toggle-active", _sheetRangeMode == "all");
        BtnFogliCorrente.Classes.Set("toggle-active", _sheetRangeMode == "current");
        BtnFogliIntervallo.Classes.Set("toggle-active", _sheetRangeMode == "custom");
        TxtIntervalloFogli.IsVisible = _sheetRangeMode == "custom";
        AggiornaBadgeIntervalloFogli();
        AggiornaStatoBottoneStampa();
    }

    /// <summary>
    /// Prefers the sheet number reported by the core for the current face; the fallback assumes two
    /// faces per sheet in duplex and one otherwise, e.g. face index 5 in duplex is sheet 3.
    /// </summary>
    private int OttieniNumeroFoglioFisicoCorrente()
    {
        if (_paginaCorrenteIdx >= 0 && _paginaCorrenteIdx < _infoFacciate.Count)
            return Math.Max(1, _infoFacciate[_paginaCorrenteIdx].FoglioInizio);

        return _fronteRetro ? (_paginaCorrenteIdx / 2) + 1 : (_paginaCorrenteIdx + 1);
    }

    /// <summary>
    /// Counts distinct sheets named by a comma list such as "1-3,5,-2,7-": an open start means 1,
    /// an open end means totaleFogli, reversed bounds are swapped, and everything is clamped to
    /// 1..totaleFogli. With totaleFogli = 10, "3-1,2,9-" gives {1,2,3,9,10} = 5; duplicates count
    /// once through the set.
    /// </summary>
    private static int ContaFogliValidiInIntervallo(string? testo, int totaleFogli)
    {
        if (totaleFogli <= 0) return 0;
        var raw = (testo ?? string.Empty).Trim();
        if (string.IsNullOrEmpty(raw)) return 0;
        var settled = new System.Collections.Generic.HashSet<int>();
        foreach (var partRaw in raw.Split(','))
        {
            var part = partRaw.Trim();
            if (string.IsNullOrEmpty(part)) continue;
            int dashIdx = part.IndexOf('-');
            if (dashIdx >= 0)
            {
                var start = part[..dashIdx].Trim(); var end = part[(dashIdx + 1)..].Trim();
                var validStart = string.IsNullOrEmpty(start) || int.TryParse(start, out _);
                var validEnd = string.IsNullOrEmpty(end) || int.TryParse(end, out _);
                // A part whose bounds are not integers is skipped rather than failing the whole
                // text; other parts still count.
                if (!validStart || !validEnd) continue;
                var rawStart = string.IsNullOrEmpty(start) ? 1 : int.Parse(start);
                var rawEnd = string.IsNullOrEmpty(end) ? totaleFogli : int.Parse(end);
                var a = Math.Max(1, Math.Min(rawStart, rawEnd));
                var b = Math.Min(totaleFogli, Math.Max(rawStart, rawEnd));
                // A fully out-of-range part such as "12-15" with 10 sheets gives a > b and adds
                // nothing.
                for (int value = a; value <= b; value++) settled.Add(value);
                continue;
            }
            // A single number outside 1..totaleFogli is ignored, so "0" or "99" alone yields a
            // count of 0 and the range is treated as invalid by the caller.
            if (int.TryParse(part, out var singleValue) && singleValue >= 1 && singleValue <= totaleFogli) settled.Add(singleValue);
        }
        return settled.Count;
    }

    /// <summary>
    /// Returns the range text to print, or empty for all sheets; isValid is false only in custom
    /// mode when the text names no existing sheet, and an empty string is returned then too.
    /// </summary>
    private string CalcolaStringaIntervalloFogliPerStampa(out bool isValid)
    {
        isValid = true;
        if (!_settings.ShowSheetRangeSelector || _sheetRangeMode == "all" || _totaleFogliFisiciCorrenti <= 0) return string.Empty;
        // The current sheet is clamped to 1..total so a stale preview index never produces a sheet
        // number outside the queue.
        if (_sheetRangeMode == "current") return Math.Clamp(OttieniNumeroFoglioFisicoCorrente(), 1, Math.Max(1, _totaleFogliFisiciCorrenti)).ToString();
        var raw = (TxtIntervalloFogli.Text ?? string.Empty).Trim();
        if (ContaFogliValidiInIntervallo(raw, _totaleFogliFisiciCorrenti) <= 0) { isValid = false; return string.Empty; }
        // The raw text is passed on as typed, not the normalized set; only its validity was
        // checked.
        return raw;
    }
}
