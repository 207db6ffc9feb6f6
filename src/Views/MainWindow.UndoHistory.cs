/*
 * Keeps the queue's undo and redo history, and adds the card context menu, duplication and the
 * periodic trash purge. Each edit pushes a deep copy of _coda onto _undoQueueStack, which holds at
 * most 30 steps, and empties the redo stack. Undo and redo take the newest entry whose category is
 * enabled in settings. They push a copy of the current queue onto the opposite stack, put the
 * snapshot in place as _coda, sync, and highlight the target card. Entries of disabled categories
 * stay on the stacks, but the toolbar and both commands skip them. Dispatcher timers close the
 * toast, clear the highlight pulse and run the purge.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using WelnoZa.UI.Interop;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Net.Http;

namespace WelnoZa.UI.Views;

public partial class MainWindow
{
    /// <summary>
    /// The page rotations and custom page order get new collections, so later edits to live items
    /// cannot change a stored snapshot. The other properties are assigned directly.
    /// </summary>
    private static List<CodaItemDto> ClonaSnapshotCoda(List<CodaItemDto> src) =>
        src.Select(x => new CodaItemDto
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
            SequenzaPagineCustom = new List<int>(x.SequenzaPagineCustom),
        }).ToList();

    /// <summary>
    /// Once a push makes the undo stack longer than this, the oldest entries are dropped from the
    /// front.
    /// </summary>
    private const int MaxUndoQueueSteps = 30;

    private bool CategoriaUndoAbilitata(UndoCategory cat)
    {
        // A category with no setting falls to the default arm and is always tracked.
        return cat switch
        {
            UndoCategory.Removals => _settings.UndoTrackRemovals,
            UndoCategory.Reorder => _settings.UndoTrackReorder,
            UndoCategory.Copies => _settings.UndoTrackCopies,
            UndoCategory.Color => _settings.UndoTrackColor,
            UndoCategory.LinksAndLocks => _settings.UndoTrackLinksAndLocks,
            UndoCategory.Pages => _settings.UndoTrackPages,
            _ => true,
        };
    }

    private void AggiornaBottoniUndoRedoToolbar()
    {
        // Uses the same rule as the undo and redo commands, so the tooltip names the entry that
        // the button would apply.
        var lastUndo = _undoQueueStack.LastOrDefault(e => CategoriaUndoAbilitata(e.Category));
        var lastRedo = _redoQueueStack.LastOrDefault(e => CategoriaUndoAbilitata(e.Category));
        BtnUndoQueue.IsEnabled = lastUndo is not null;
        BtnRedoQueue.IsEnabled = lastRedo is not null;
        ToolTip.SetTip(BtnUndoQueue, lastUndo is not null
            ? $"Annulla: {lastUndo.Descrizione} (Ctrl+Z)"
            : "Annulla ultima modifica (Ctrl+Z)");
        ToolTip.SetTip(BtnRedoQueue, lastRedo is not null
            ? $"Ripristina: {lastRedo.Descrizione} (Ctrl+Maiusc+Z / Ctrl+Y)"
            : "Ripristina modifica annullata (Ctrl+Maiusc+Z / Ctrl+Y)");
    }

    private void MostraMenuContestoCard(Control anchor, int idx)
    {
        // The item's id and path are captured now, so each menu action refers to that document
        // even if the queue changes before the click.
        if (idx < 0 || idx >= _coda.Count) return;
        ChiudiDrawerCopie();
        var item = _coda[idx];
        ulong itemId = item.Id;
        string filePath = item.Percorso;
        var flyout = new Flyout
        {
            Placement = PlacementMode.Pointer,
            ShowMode = FlyoutShowMode.Transient,
        };
        flyout.FlyoutPresenterClasses.Add("fluent-preset-flyout");

        // Each button hides the flyout before running its action.
        Button MkFlyoutMenuBtn(string text, Action action)
        {
            var btn = new Button
            {
                Content = new TextBlock { Text = text, FontSize = 12, TextTrimming = TextTrimming.None, VerticalAlignment = VerticalAlignment.Center },
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                MinWidth = 0,
                MinHeight = 28,
                Padding = new Thickness(10, 0, 26, 0),
                Classes = { "ghost", "preset-menu-item" },
            };
            btn.Click += (_, _) =>
            {
                flyout.Hide();
                action();
            };
            return btn;
        }

        var panel = new StackPanel { Spacing = 2, MinWidth = 210 };

        // Nome del documento come titolo del flyout
        var title = new TextBlock
        {
            Text = item.Nome,
            FontSize = 11,
            FontWeight = FontWeight.Bold,
            MaxWidth = 220,
            TextTrimming = TextTrimming.CharacterEllipsis,
            Margin = new Thickness(10, 4, 10, 4),
        };
        title.Classes.Add("text-secondary");
        panel.Children.Add(title);

        panel.Children.Add(MkFlyoutMenuBtn("↗ Apri file originale", () =>
        {
            // The launch is fire and forget. A missing file or a missing TopLevel simply does
            // nothing.
            if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            {
                _ = TopLevel.GetTopLevel(this)?.Launcher.LaunchFileInfoAsync(new FileInfo(filePath));
            }
        }));
        panel.Children.Add(MkFlyoutMenuBtn("📂 Apri percorso file", () =>
        {
            // Opens the folder that holds the file. An empty path gives null and nothing is
            // launched.
            string? cartella = string.IsNullOrWhiteSpace(filePath) ? null : Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(cartella) && Directory.Exists(cartella))
            {
                _ = TopLevel.GetTopLevel(this)?.Launcher.LaunchDirectoryInfoAsync(new DirectoryInfo(cartella));
            }
        }));

        panel.Children.Add(new Border
        {
            Height = 1,
            Margin = new Thickness(6, 3),
            Background = new SolidColorBrush(Color.FromArgb(30, 128, 128, 128), 1.0),
        });

        panel.Children.Add(MkFlyoutMenuBtn("⧉ Duplica in coda", () =>
        {
            // The index is looked up again by id, because the item may have moved or been removed
            // since the menu opened.
            int currentIdx = _coda.FindIndex(x => x.Id == itemId);
            if (currentIdx >= 0)
            {
                _ = DuplicaDocumentoInCodaAsync(currentIdx);
            }
        }));

        flyout.Content = panel;
        flyout.ShowAt(anchor);
    }

    private async Task DuplicaDocumentoInCodaAsync(int idx)
    {
        // Refused while a load or the lock animation runs, or when the index is out of range.
        if (_caricamentoAttivo || _animazioneLucchettoInCorso || idx < 0 || idx >= _coda.Count)
        {
            return;
        }

        var src = _coda[idx];
        // A file that has left the disk is reported with its card highlighted.
        if (string.IsNullOrWhiteSpace(src.Percorso) || !File.Exists(src.Percorso))
        {
            MostraErroreConEvidenziazione("Impossibile duplicare", $"Il file \"{src.Nome}\" non è più presente sul disco.", src.Id, src.Nome);
            return;
        }

        // The snapshot is taken before the core call, so undo returns to the queue without the
        // copy. The step is filed under UndoCategory.Removals, so it follows that category's
        // setting.
        var preSnap = ClonaSnapshotCoda(_coda);
        int oldCount = _coda.Count;
        var stato = await EseguiConCaricamentoAsync<StatoCodaDto>(
            false,
            "Duplicazione file",
            $"Duplicazione di {src.Nome}...",
            () => _core.AddFiles(new[] { src.Percorso }, _paginePerFoglio),
            "File duplicato!");
        if (!string.IsNullOrWhiteSpace(stato.Errore))
        {
            MostraErroreConEvidenziazione("Errore duplicazione", stato.Errore, src.Id, src.Nome);
            return;
        }

        AggiornaStatoDaCore(stato, false);
        // The item at the end of the refreshed queue is taken as the new copy. It gets the
        // source's copies, page range, rotations and custom order. Colour is kept only when the
        // printer is not black-and-white only. The copy is also marked as joined to the previous
        // item and has BloccaFineFoglio cleared.
        if (_coda.Count > oldCount)
        {
            var added = _coda[_coda.Count - 1];
            added.Copie = src.Copie;
            added.AColori = !_stampanteSoloBw && src.AColori;
            added.IntervalloPagine = src.IntervalloPagine;
            added.RotazioniPagine = new Dictionary<int, ushort>(src.RotazioniPagine);
            added.SequenzaPagineCustom = new List<int>(src.SequenzaPagineCustom);
            added.UnisciAlPrecedente = true;
            added.BloccaFineFoglio = false;
            _coda.RemoveAt(_coda.Count - 1);
            // Example: a source at 1 in a four-item queue gets a copy at 4, which is removed and
            // reinserted at 2, right after the source.
            int insertPos = Math.Clamp(idx + 1, 0, _coda.Count);
            _coda.Insert(insertPos, added);
            RegistraSnapshotUndoEsplicito(preSnap, UndoCategory.Removals, $"Duplicato \"{src.Nome}\"", false, added.Id, insertPos);
            await SincronizzaCodaAsync(false);
            // Highlighting runs after the sync, so the card it looks for exists in the rebuilt
            // list.
            EvidenziaCardDaUndoRedo(added.Id, insertPos);
        }
    }

    /// <summary>
    /// When the target id is found, that card is marked for the pulse, the cards are rebuilt, and
    /// scrolling is posted at Loaded priority. A 1350 ms timer then clears the pulse and rebuilds
    /// again. When the id is not found, the view centres on the clamped fallback index instead.
    /// </summary>
    private void EvidenziaCardDaUndoRedo(ulong? targetItemId, int? fallbackIndex)
    {
        int foundIdx = -1;
        if (targetItemId is ulong tid)
        {
            foundIdx = _coda.FindIndex(x => x.Id == tid);
        }

        if (foundIdx >= 0 && foundIdx < _coda.Count)
        {
            _undoPulseItemId = _coda[foundIdx].Id;
            // Emptied before each RicostruisciCardCoda call in this method, both when the pulse
            // starts and when it ends.
            _lastQueueCardStructureSignature = string.Empty;
            RicostruisciCardCoda();
            Dispatcher.UIThread.Post(() => ScorriEEvidenziaCardInCoda(foundIdx), DispatcherPriority.Loaded);

            // The earlier clear timer is stopped, so it cannot end a newer pulse early.
            _undoPulseClearTimer?.Stop();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1350) };
            _undoPulseClearTimer = timer;
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                // Skips the rebuild if something else already cleared the pulse.
                if (_undoPulseItemId.HasValue)
                {
                    _undoPulseItemId = null;
                    _lastQueueCardStructureSignature = string.Empty;
                    RicostruisciCardCoda();
                }
            };
            timer.Start();
            return;
        }

        if (fallbackIndex is int fallback && _coda.Count > 0)
        {
            // Example: a fallback of 5 in a three-item queue centres item 2.
            int clamped = Math.Clamp(fallback, 0, _coda.Count - 1);
            Dispatcher.UIThread.Post(() => CentraCardNellaCoda(clamped), DispatcherPriority.Loaded);
        }
    }

    private void RegistraSnapshotUndoEsplicito(
        List<CodaItemDto> snapshot,
        UndoCategory cat,
        string descrizione,
        bool mostraToast = false,
        ulong? targetItemId = null,
        int? fallbackIndex = null)
    {
        // Set even when the category is not tracked, so the close confirmation still sees the
        // change.
        _queueModifiedSinceLastPrint = true;
        if (!CategoriaUndoAbilitata(cat))
        {
            return;
        }

        _undoQueueStack.Add(new QueueHistoryEntry
        {
            Snapshot            = snapshot,
            Descrizione         = descrizione,
            TimestampUtc        = DateTime.UtcNow,
            Category            = cat,
            TargetItemId        = targetItemId,
            FallbackIndex       = fallbackIndex
        });
        // Example: the 31st push removes entry 0, keeping the newest 30.
        while (_undoQueueStack.Count > MaxUndoQueueSteps)
        {
            _undoQueueStack.RemoveAt(0);
        }

        // A new edit drops the redo history, since redo entries describe queues that branch off
        // from the old state.
        _redoQueueStack.Clear();
        AggiornaBottoniUndoRedoToolbar();
        if (mostraToast)
        {
            MostraUndoToast(descrizione, true);
        }
    }

    private void RegistraStatoUndo(
        UndoCategory cat,
        string descrizione,
        bool mostraToast = false,
        ulong? targetItemId = null,
        int? fallbackIndex = null)
    {
        // An empty queue records no step. It also skips the modified flag, which only
        // RegistraSnapshotUndoEsplicito sets.
        if (_coda.Count == 0)
        {
            return;
        }
        RegistraSnapshotUndoEsplicito(ClonaSnapshotCoda(_coda), cat, descrizione, mostraToast, targetItemId, fallbackIndex);
    }

    private void RegistraUndoEliminazione(string messaggioToast, ulong? targetItemId = null, int? fallbackIndex = null)
    {
        // Removals always show the toast with its undo action.
        RegistraStatoUndo(UndoCategory.Removals, messaggioToast, true, targetItemId, fallbackIndex);
    }

    /// <summary>
    /// Purges once immediately and then every 30 s. Ticks are skipped while the window is closing
    /// or a load runs, and a restart stops the previous timer.
    /// </summary>
    private void AvviaPuliziaRamPeriodica()
    {
        _trashPurgeTimer?.Stop();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _trashPurgeTimer = timer;
        timer.Tick += (_, _) =>
        {
            if (!_windowClosing && !_caricamentoAttivo)
            {
                ApplicaPuliziaRamCestino(false);
            }
        };
        timer.Start();
        ApplicaPuliziaRamCestino(false);
    }

    /// <summary>
    /// Drops removed documents from the core's trash: with resetStato all of them, otherwise
    /// those older than the retention time and the oldest beyond the item limit. Returns how
    /// many went. The engine locks itself, so this runs on the UI thread without _coreLock.
    /// </summary>
    internal int ApplicaPuliziaRamCestino(bool resetStato)
    {
        // The retention time is passed in seconds; for example 15 minutes gives 900. resetStato
        // passes 0 and 0 instead.
        return resetStato
            ? _core.PurgeTrash(0, 0)
            : _core.PurgeTrash(_settings.TrashRetentionMinutes * 60, _settings.TrashMaxItems);
    }

    private async Task EseguiUndoEliminazioneAsync()
    {
        if (_caricamentoAttivo || _animazioneLucchettoInCorso)
        {
            return;
        }

        // Entries of categories turned off stay on the stack and are skipped, as the toolbar does.
        int i = _undoQueueStack.FindLastIndex(e => CategoriaUndoAbilitata(e.Category));
        if (i < 0)
        {
            return;
        }

        // The entry is taken from wherever it sits, so disabled entries above it remain in place.
        var entry = _undoQueueStack[i];
        _undoQueueStack.RemoveAt(i);
        // The queue as it is now goes to redo under the same description and target.
        _redoQueueStack.Add(CreaVoceStoricoDaCodaAttuale(entry));
        await RipristinaVoceStoricoAsync(entry);
    }

    private async Task EseguiRedoAsync()
    {
        if (_caricamentoAttivo || _animazioneLucchettoInCorso)
        {
            return;
        }

        int i = _redoQueueStack.FindLastIndex(e => CategoriaUndoAbilitata(e.Category));
        if (i < 0)
        {
            return;
        }

        var entry = _redoQueueStack[i];
        _redoQueueStack.RemoveAt(i);
        // Unlike a new edit, a redo keeps the rest of the redo history.
        _undoQueueStack.Add(CreaVoceStoricoDaCodaAttuale(entry));
        // Redo can grow the undo stack too, so the same 30-step cap is applied here.
        while (_undoQueueStack.Count > MaxUndoQueueSteps)
        {
            _undoQueueStack.RemoveAt(0);
        }
        await RipristinaVoceStoricoAsync(entry);
    }

    /// <summary>
    /// The description, category and target are copied from the entry being applied, so undoing and
    /// then redoing highlights the same card.
    /// </summary>
    private QueueHistoryEntry CreaVoceStoricoDaCodaAttuale(QueueHistoryEntry voce) => new()
    {
        Snapshot = ClonaSnapshotCoda(_coda),
        Descrizione = voce.Descrizione,
        TimestampUtc = DateTime.UtcNow,
        Category = voce.Category,
        TargetItemId = voce.TargetItemId,
        FallbackIndex = voce.FallbackIndex
    };

    /// <summary>
    /// Puts the snapshot back as the queue; the sync brings removed items back from the core's
    /// trash by id. The restored card then pulses.
    /// </summary>
    private async Task RipristinaVoceStoricoAsync(QueueHistoryEntry voce)
    {
        // Any open toast closes first.
        ChiudiUndoToast();
        // The snapshot's items become the live queue items. The callers have already removed this
        // entry from its stack.
        _coda.Clear();
        _coda.AddRange(voce.Snapshot);
        _queueModifiedSinceLastPrint = true;
        // The buttons are refreshed after the caller has moved the entry, so they reflect both
        // stacks.
        AggiornaBottoniUndoRedoToolbar();
        await SincronizzaCodaAsync(false);
        EvidenziaCardDaUndoRedo(voce.TargetItemId, voce.FallbackIndex);
    }

    /// <summary>
    /// Shows a notice in the undo toast; the "Annulla" action is offered only for a recorded
    /// undo step, the other notices (duplicates, cancelled print, demo queue) are information.
    /// </summary>
    private void MostraUndoToast(string messaggio, bool mostraAzioneAnnulla = false)
    {
        TxtUndoToastMessage.Text = messaggio;
        BtnUndoToastAction.IsVisible = mostraAzioneAnnulla;
        // An open popup does not raise Opened again, so its surface is restyled by hand.
        if (!UndoToastPopup.IsOpen)
        {
            UndoToastPopup.IsOpen = true;
        }
        else
        {
            ApplicaAcrylicSuBorderPopup(UndoToastCard);
        }

        // The toast closes by itself after 6 s; a new message restarts the count.
        _undoToastTimer?.Stop();
        // A new timer is created for each message, and the previous one was stopped just above.
        _undoToastTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(6) };
        _undoToastTimer.Tick += (_, _) => ChiudiUndoToast();
        _undoToastTimer.Start();
    }

    private void ChiudiUndoToast()
    {
        _undoToastTimer?.Stop();
        // Also used by the toast's own timer, so closing twice is harmless.
        UndoToastPopup.IsOpen = false;
    }

    /// <summary>
    /// The queue changed since the last successful print or export (close confirmation).
    /// </summary>
    private bool _queueModifiedSinceLastPrint;
    /// <summary>
    /// Only the newest toast's timer is kept here.
    /// </summary>
    private DispatcherTimer? _undoToastTimer;
    /// <summary>
    /// Owned by AvviaPuliziaRamPeriodica, which stops it before starting a new one.
    /// </summary>
    private DispatcherTimer? _trashPurgeTimer;
    /// <summary>
    /// The card brought back by undo or redo, drawn with the accent halo until
    /// _undoPulseClearTimer clears it.
    /// </summary>
    private ulong? _undoPulseItemId;
    /// <summary>
    /// Only the newest pulse's clear timer is kept, so it can be stopped when a new pulse starts.
    /// </summary>
    private DispatcherTimer? _undoPulseClearTimer;
}
