using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Animation.Easings;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using WelnoZa.UI.Interop;

namespace WelnoZa.UI.Views;

public partial class PageSelectorWindow : AcrylicModalWindow
{
    private void OnPageSelectorModalPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!PageSelectorModal.IsVisible) return;
        // While the landing animation is running, the drag state has already been reset, so a
        // release here would be read as a plain click on a stale slot.
        if (_psDragLanding) return; // Animazione di atterraggio in corso — ignora il rilascio

        // Chiude sempre una sessione di selezione marquee (attesa o attiva).
        if (_psMarqueePending || _psMarqueeActive)
        {
            TerminaMarqueeSelezionePagine();
            e.Handled = true;
            return;
        }

        // Stopping the hold timer before the checks below keeps it from promoting the gesture to a
        // drag after the pointer has been released.
        _psHoldTimer?.Stop();
        _psHoldTimer = null;

        if (_psDragSlotIdx >= 0)
        {
            _ = TerminaDragPaginaSelettoreAsync(annulla: false);
            e.Handled = true;
            return;
        }

        if (_psHoldSlotIdx >= 0)
        {
            // Click semplice sulla miniatura (release prima del timeout di hold) = seleziona/deseleziona.
            var slotHeld = _psHoldSlotIdx;
            AnnullaHoldEDragPaginaSelettore();
            if (slotHeld >= 0 && slotHeld < _vociSelettore.Count)
            {
                if ((e.KeyModifiers & KeyModifiers.Shift) != 0 && _lastClickedSlotIdx >= 0 && _lastClickedSlotIdx < _vociSelettore.Count)
                {
                    // SHIFT+Click = range-select: applica lo stato dell'ultimo slot cliccato a tutti gli slot compresi tra i due (inclusi).
                    var stateTarget = _vociSelettore[_lastClickedSlotIdx].Selected;
                    int rangeStart = Math.Min(_lastClickedSlotIdx, slotHeld);
                    int rangeEnd = Math.Max(_lastClickedSlotIdx, slotHeld);
                    for (int j = rangeStart; j <= rangeEnd; j++)
                    {
                        _vociSelettore[j].Selected = stateTarget;
                        if (j < _pageSelectorCards.Count) _pageSelectorCards[j].RefreshAppearance();
                    }
                }
                else
                {
                    _vociSelettore[slotHeld].Selected = !_vociSelettore[slotHeld].Selected;
                    if (slotHeld < _pageSelectorCards.Count) _pageSelectorCards[slotHeld].RefreshAppearance();
                }
                // Plain clicks and shift-clicks both move the anchor, so consecutive shift-clicks
                // chain from the last click.
                _lastClickedSlotIdx = slotHeld;
                AggiornaIconeModalePagine();
            }
            e.Handled = true;
        }
    }
    /// <summary>Chiude una sessione di drag/hold: ferma il timer, rilascia il pointer capture, anima l'atterraggio e applica un eventuale riordino (se targetIdx è diverso da fromIdx).</summary>
    private async Task TerminaDragPaginaSelettoreAsync(bool annulla)
    {
        if (_psDragLanding) return; // Animazione di atterraggio già in corso — ignora rientri concorrenti
        var fromIdx = _psDragSlotIdx;
        // Cancelling lands the page back on its own slot, so the later fromIdx != targetIdx check
        // prevents any reorder.
        var targetIdx = annulla ? fromIdx : _psDragTargetIdx;

        _psHoldTimer?.Stop();
        _psHoldTimer = null;
        _psDragPointer?.Capture(null);
        _psDragPointer = null;
        _psHoldSlotIdx = -1;
        _psDragSlotIdx = -1;
        _psDragTargetIdx = -1;
        Cursor = Cursor.Default;

        if (annulla) ResetSpostamentiPagineSelettore();

        // Animazione di atterraggio — la pagina flottante scivola dalla posizione di rilascio al suo slot prima del riordino.
        if (_psFloatingPage != null && fromIdx >= 0 && targetIdx >= 0 && targetIdx < _psRestShellOrigins.Count)
        {
            _psDragLanding = true;
            try
            {
                var startX = Canvas.GetLeft(_psFloatingPage);
                var startY = Canvas.GetTop(_psFloatingPage);
                var startAngle = _psFloatingTilt?.Angle ?? 0;
                // Rest origins are relative to the grid panel, so they are shifted into the
                // modal's coordinates. If the translation fails, the destination equals the start
                // and the page stays where it was released.
                var originInModal = PageSelectorGridPanel.TranslatePoint(new Point(0, 0), PageSelectorModal);
                var destX = originInModal.HasValue ? originInModal.Value.X + _psRestShellOrigins[targetIdx].X : startX;
                var destY = originInModal.HasValue ? originInModal.Value.Y + _psRestShellOrigins[targetIdx].Y : startY;

                // Nasconde il segnaposto e riporta la scala della pagina flottante a 1 prima dell'atterraggio.
                if (_psSlotPlaceholder != null) _psSlotPlaceholder.Opacity = 0;
                if (_psFloatingScale != null) { _psFloatingScale.ScaleX = 1; _psFloatingScale.ScaleY = 1; }

                var topLevel = TopLevel.GetTopLevel(this);
                if (topLevel != null)
                {
                    TaskCompletionSource<bool> tcs = new();
                    var ease = new CubicEaseOut();
                    TimeSpan? firstTs = null;
                    topLevel.RequestAnimationFrame(function);
                    // The reorder below only runs after the last frame completes, so the grid is
                    // rebuilt under a page that has already landed; _psDragLanding stays true
                    // until then and blocks further releases and re-entries.
                    await tcs.Task;
                    void function(TimeSpan ts)
                    {
                        firstTs ??= ts;
                        // Normalised progress over a fixed 0.28 s landing: at 0.14 s p is 0.5. The
                        // first frame's timestamp is the zero point, so the slide always starts
                        // exactly at the release position.
                        var p = Math.Clamp((ts - firstTs.Value).TotalSeconds / 0.28, 0d, 1d);
                        var k = ease.Ease(p);
                        Canvas.SetLeft(_psFloatingPage, startX + (destX - startX) * k);
                        Canvas.SetTop(_psFloatingPage, startY + (destY - startY) * k);
                        if (_psFloatingTilt != null) _psFloatingTilt.Angle = startAngle * (1d - k);
                        if (p >= 1d) tcs.TrySetResult(true);
                        else topLevel.RequestAnimationFrame(function);
                    }
                }
            }
            finally
            {
                _psDragLanding = false;
            }
        }

        AnnullaHoldEDragPaginaSelettore();
        // Remove-then-insert at targetIdx: moving slot 1 to 4 in [A,B,C,D,E] gives [A,C,D,E,B].
        if (!annulla && fromIdx >= 0 && fromIdx < _vociSelettore.Count && targetIdx >= 0 && targetIdx < _vociSelettore.Count && targetIdx != fromIdx)
        {
            var voceItem = _vociSelettore[fromIdx];
            _vociSelettore.RemoveAt(fromIdx);
            _vociSelettore.Insert(targetIdx, voceItem);
            RicostruisciGrigliaSelettore();
            AggiornaIconeModalePagine();
        }
        else if (fromIdx >= 0 && fromIdx < _pageSelectorCards.Count)
        {
            // La pagina resta al suo posto: ripristina l'opacità della miniatura.
            _pageSelectorCards[fromIdx].ItemPanel.Opacity = 1;
        }
    }

    /// <summary>
    /// Returns zero-based indices from one-based text. Empty or "tutte" means every page. Tokens
    /// that fail to parse, lie out of range, or form reversed ranges ("5-3") are skipped, and
    /// duplicates collapse in the set.
    /// </summary>
    private static HashSet<int> ParseIntervallo(string testo, int totale)
    {
        var indici = new HashSet<int>();
        var norm = testo.Trim();
        if (string.IsNullOrEmpty(norm) || norm.Equals("tutte", StringComparison.OrdinalIgnoreCase))
        {
            for (var i = 0; i < totale; i++) indici.Add(i);
            return indici;
        }
        foreach (var tok in norm.Split(','))
        {
            var t = tok.Trim();
            // Only the first dash splits the token, so a negative number such as "-2" gives an
            // empty left side and is ignored.
            var dash = t.IndexOf('-');
            if (dash >= 0)
            {
                if (int.TryParse(t[..dash].Trim(), out var a) && int.TryParse(t[(dash + 1)..].Trim(), out var b))
                    for (var i = a; i <= b; i++) { if (i >= 1 && i <= totale) indici.Add(i - 1); }
            }
            else
            {
                if (int.TryParse(t, out var page) && page >= 1 && page <= totale) indici.Add(page - 1);
            }
        }
        return indici;
    }
    private void ApplicaModificheSelettoreAElemento(CodaItemDto item)
    {
        // Rotations are kept even for pages that are not selected, and keyed by original index, so
        // they survive reordering.
        item.RotazioniPagine.Clear();
        foreach (var entry in _vociSelettore)
            if (entry.OrigPageIdx >= 0 && entry.RotationDeg != 0) item.RotazioniPagine[entry.OrigPageIdx] = entry.RotationDeg;

        // L'ordine è quello visualizzato: niente ordinamento qui.
        var order = _vociSelettore.Where(v => v.Selected).ToList();
        if (order.Count == 0)
        {
            item.SequenzaPagineCustom.Clear();
            item.IntervalloPagine = string.Empty;
            return;
        }

        // Blank pages carry a negative OrigPageIdx and can only be saved as a custom sequence.
        var hasBlanksNow = order.Any(v => v.OrigPageIdx < 0);

        // Anche il riordino va salvato; se l'ordine coincide con quello originale non si salva una sequenza identità.
        var isIdentityOrder = !hasBlanksNow;
        if (isIdentityOrder)
        {
            // A strictly increasing order counts as the original order, even with gaps, and is
            // stored as a readable range instead of a sequence.
            for (int k = 1; k < order.Count; k++)
                if (order[k].OrigPageIdx <= order[k - 1].OrigPageIdx) { isIdentityOrder = false; break; }
        }

        if (hasBlanksNow || !isIdentityOrder)
        {
            item.SequenzaPagineCustom = order.Select(v => v.OrigPageIdx).ToList();
            var bCount = order.Count(v => v.OrigPageIdx < 0);
            // Blank pages are counted, so 5 entries with 2 blanks read "Custom (5 pag., +2 B)".
            item.IntervalloPagine = bCount > 0 ? $"Custom ({order.Count} pag., +{bCount} B)" : $"Ordine custom ({order.Count} pag.)";
            return;
        }

        item.SequenzaPagineCustom.Clear();
        // Strictly increasing with no blanks and a count equal to NumPagine means every page in
        // order.
        if (order.Count == item.NumPagine)
        {
            item.IntervalloPagine = "Tutte";
            return;
        }

        // Selezione non contigua: mostra l'elenco reale (es. "1, 4-6").
        var tokens = new List<string>();
        // Runs of consecutive pages collapse into ranges: original indices 0,3,4,5 give "1, 4-6".
        var runStart = order[0].OrigPageIdx + 1;
        var runEnd = runStart;
        for (int i = 1; i < order.Count; i++)
        {
            var curr = order[i].OrigPageIdx + 1;
            if (curr == runEnd + 1) { runEnd = curr; continue; }

            tokens.Add(runStart == runEnd ? $"{runStart}" : $"{runStart}-{runEnd}");
            runStart = curr;
            runEnd = curr;
        }
        tokens.Add(runStart == runEnd ? $"{runStart}" : $"{runStart}-{runEnd}");
        item.IntervalloPagine = string.Join(", ", tokens);
    }

    internal static Button FabbricaIconPulsanteMini(string glyph, string tip, bool danger, Action onClick)
    {
        var btn = new Button { Content = new TextBlock { Text = glyph, FontSize = 12, FontWeight = FontWeight.Bold, Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center } };
        btn.Classes.Add(danger ? "page-mini-action-danger" : "page-mini-action");
        ToolTip.SetTip(btn, tip);
        // Marking the press as handled stops it from reaching the thumbnail underneath, which
        // would otherwise start a hold or drag.
        btn.PointerPressed += (_, pe) => { pe.Handled = true; };
        btn.Click += (_, ce) => { ce.Handled = true; onClick(); };
        return btn;
    }
}
