/*
 * Covers two jobs of the main window: the surfaces of its popups and adding files to the queue.
 * Tooltips, flyouts and combo box drop-downs get a transparent top level, asking for acrylic blur
 * on Windows 11 builds and plain transparency elsewhere; their colours are then picked from the
 * transparency level the platform actually granted. Files come in from the file and folder pickers
 * and from drops, and paths from a second instance are posted to AccodaPercorsiEsterni on the UI
 * thread. Picker and drop paths are expanded on a worker thread into existing supported files,
 * searching folders recursively and dropping repeats. The loader then deals with files already in
 * the queue through a dialog or a toast, loads the rest through the core and forces black and
 * white on a mono-only printer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;

namespace WelnoZa.UI.Views;

public partial class MainWindow : Window
{
    /// <summary>Extensions the program loads, with the dot; the same list as the file picker.</summary>
    internal static readonly HashSet<string> EstensioniSupportate = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".doc", ".docx", ".ppt", ".pptx", ".odt", ".odp",
        ".jpg", ".jpeg", ".png", ".bmp", ".webp", ".tif", ".tiff",
    };

    // Drag of files from the system: the floating preview card and its transforms, the delayed
    // DragLeave, the generation stamp of the thumbnail loads and the drop absorb animation.
    private bool _dragFileEsternoInCorso;
    /// <summary>
    /// True while the absorb animation runs; the drag handlers and the position updater skip their
    /// work meanwhile.
    /// </summary>
    private bool _extDragAbsorbing;
    private Control? _externalDragPreviewCard;
    private ScaleTransform? _extDragScale;
    private RotateTransform? _extDragTilt;
    private RotateTransform? _extDragLabelTilt;
    private Point _extDragLastVisualCenter;
    /// <summary>
    /// Incremented by each cleanup that asks for it, through Interlocked.
    /// </summary>
    private int _externalDragGeneration;
    private DispatcherTimer? _externalDragLeaveTimer;
    // Batches paths that arrive from a second instance or at start-up.
    private DispatcherTimer? _externalPathsBatchTimer;

    /// <summary>
    /// The static flag makes registration happen once per process; every ToolTip and
    /// FlyoutPresenter loaded after that gets the popup surface.
    /// </summary>
    private static void RegistraAcrylicGlobalePerToolTipEFlyout()
    {
        if (_tooltipAndFlyoutAcrylicRegistered)
        {
            return;
        }

        _tooltipAndFlyoutAcrylicRegistered = true;
        ToolTip.LoadedEvent.AddClassHandler<ToolTip>((tt, _) => ApplicaAcrylicSuPopupControllo(tt, isToolTip: true));
        FlyoutPresenter.LoadedEvent.AddClassHandler<FlyoutPresenter>((fp, _) => ApplicaAcrylicSuPopupControllo(fp, isToolTip: false));
    }

    /// <summary>
    /// Acts only on a popup's own top level: it does nothing when the visual sits in a Window or in
    /// the excluded window. The callback receives whether blur was granted and whether the theme is
    /// dark.
    /// </summary>
    private static void ApplicaTransientAcrylicSuTopLevel(Visual visual, Window? excludeWindow, Action<bool, bool> applicaSuperficie)
    {
        var popupTop = TopLevel.GetTopLevel(visual);
        if (popupTop is null || popupTop == excludeWindow || popupTop is Window)
        {
            return;
        }

        var app = Application.Current;
        var isDark = (app?.ActualThemeVariant ?? ThemeVariant.Light) == ThemeVariant.Dark;
        // Acrylic is requested only on Windows 10.0.22000 or later; otherwise only transparency is
        // asked for.
        var win11 = OperatingSystem.IsWindowsVersionAtLeast(10, 0, 22000);
        popupTop.Background = Brushes.Transparent;
        // The hint is an ordered preference list, and the platform picks the first level it
        // supports.
        popupTop.TransparencyLevelHint = win11
            ? [WindowTransparencyLevel.AcrylicBlur, WindowTransparencyLevel.Blur, WindowTransparencyLevel.Transparent]
            : [WindowTransparencyLevel.Transparent];

        void Applica()
        {
            var acrylicAttivo = popupTop.ActualTransparencyLevel == WindowTransparencyLevel.AcrylicBlur ||
                popupTop.ActualTransparencyLevel == WindowTransparencyLevel.Blur;
            applicaSuperficie(acrylicAttivo, isDark);
        }

        // The surface is applied at once and again from a Render-priority post, so the colours
        // follow the transparency level as read at that later moment.
        Applica();
        Dispatcher.UIThread.Post(Applica, DispatcherPriority.Render);
    }

    /// <summary>
    /// Without blur the alpha is higher (0xF6), so the surface stays nearly opaque. Every colour
    /// goes through CompensaColoreHdrStatic.
    /// </summary>
    internal static IBrush CreaBrushSuperficiePopupUnificata(bool acrylicAttivo, bool isDark) =>
        new SolidColorBrush(CompensaColoreHdrStatic(acrylicAttivo
            ? isDark
                ? Color.FromArgb(0xDA, 0x18, 0x1D, 0x28)
                : Color.FromArgb(0xDC, 0xF4, 0xF7, 0xFC)
            : isDark
                ? Color.FromArgb(0xF6, 0x1A, 0x1F, 0x2A)
                : Color.FromArgb(0xF6, 0xF6, 0xF9, 0xFD)));

    /// <summary>
    /// Tooltips are tinted toward the current accent colour, with a matching border, while flyouts
    /// use the shared popup surface.
    /// </summary>
    private static void ApplicaAcrylicSuPopupControllo(Control ctrl, bool isToolTip)
    {
        ApplicaTransientAcrylicSuTopLevel(ctrl, null, (acrylicAttivo, isDark) =>
        {
            // Only templated controls expose Background and BorderBrush, so other controls are
            // left unchanged.
            if (ctrl is not TemplatedControl tc)
            {
                return;
            }

            if (isToolTip)
            {
                var accent = _activeAccentForPopups;
                // The accent is mixed in at 24% on dark and 14% on light; without blur the
                // background alpha rises from 0xD6 to 0xF4.
                var bgBase = isDark
                    ? LerpColor(Color.FromRgb(0x12, 0x16, 0x20), accent, 0.24)
                    : LerpColor(Color.FromRgb(0xf6, 0xf9, 0xfe), accent, 0.14);
                var border = isDark
                    ? LerpColor(accent, Colors.White, 0.34)
                    : accent;
                var bgAlpha = acrylicAttivo ? (byte)0xD6 : (byte)0xF4;
                tc.Background = new SolidColorBrush(CompensaColoreHdrStatic(
                    Color.FromArgb(bgAlpha, bgBase.R, bgBase.G, bgBase.B)));
                tc.Foreground = new SolidColorBrush(CompensaColoreHdrStatic(isDark
                    ? Color.FromRgb(0xF5, 0xF8, 0xFC)
                    : Color.FromRgb(0x11, 0x1A, 0x26)));
                tc.BorderBrush = new SolidColorBrush(CompensaColoreHdrStatic(
                    Color.FromArgb(isDark ? (byte)0x87 : (byte)0x60, border.R, border.G, border.B)));
            }
            else
            {
                tc.Background = CreaBrushSuperficiePopupUnificata(acrylicAttivo, isDark);
            }
        });
    }

    private void ApplicaAcrylicSuBorderPopup(Border border)
    {
        // Returns early when the border is null.
        if (border is null)
        {
            return;
        }

        // The main window is passed as the excluded top level, so the border gets the surface only
        // when it sits in a separate popup root.
        ApplicaTransientAcrylicSuTopLevel(border, this, (acrylicAttivo, isDark) =>
        {
            border.Background = CreaBrushSuperficiePopupUnificata(acrylicAttivo, isDark);
        });
    }

    /// <summary>
    /// Attaches to the combo's template to find the drop-down's border named PopupBorder and caches
    /// it; each time the drop-down opens, the popup surface is applied to the cached border.
    /// </summary>
    private void AbilitaAcrylicSuComboBox(ComboBox combo)
    {
        Popup? hookedPopup = null;
        Border? cachedPopupBorder = null;

        Border? RicercaBorderPopupDalTemplate()
        {
            if (hookedPopup is null)
            {
                return null;
            }

            // The popup's content is its logical child; it sits in the popup's own visual root.
            return hookedPopup.GetLogicalDescendants().OfType<Border>()
                .Where(b => string.Equals(b.Name, "PopupBorder", StringComparison.Ordinal))
                .FirstOrDefault(visualEl => !IsInsideRootChrome(visualEl));
        }

        // If the cached border throws ObjectDisposedException, it is looked up again from the
        // hooked popup and tried once more; a second failure clears the cache until the next
        // template is applied.
        void ApplicaAcrylicDaCache()
        {
            if (cachedPopupBorder is null)
            {
                return;
            }

            try
            {
                ApplicaAcrylicSuBorderPopup(cachedPopupBorder);
                return;
            }
            catch (ObjectDisposedException)
            {
                cachedPopupBorder = null;
                if (hookedPopup is not null)
                {
                    cachedPopupBorder = RicercaBorderPopupDalTemplate();
                }
            }

            if (cachedPopupBorder is not null)
            {
                try
                {
                    ApplicaAcrylicSuBorderPopup(cachedPopupBorder);
                }
                catch (ObjectDisposedException)
                {
                    cachedPopupBorder = null;
                }
            }
        }

        // The template's name scope is used because its parts are not yet in the visual tree when
        // this event fires.
        combo.TemplateApplied += (_, e) =>
        {
            // The template's parts are looked up in its name scope: they are not yet in the
            // visual tree when this event is raised.
            var popupEntry = IsInsideRootChrome(combo) ? null : e.NameScope.Find<Popup>("PART_Popup");

            // A different popup invalidates the cached border; the border is then searched for
            // again in either case.
            if (!ReferenceEquals(popupEntry, hookedPopup))
            {
                hookedPopup = popupEntry;
                cachedPopupBorder = null;
            }

            cachedPopupBorder = RicercaBorderPopupDalTemplate();
        };

        combo.DropDownOpened += (_, _) => ApplicaAcrylicDaCache();
    }

    internal async Task ApriDialogoAggiungiFileAsync(bool daWelcome)
    {
        if (_caricamentoAttivo)
        {
            return;
        }

        ChiudiDrawerCopie();

        var picked = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Seleziona file da aggiungere a WelnoZa",
            AllowMultiple = true,
            FileTypeFilter =
            [
                new FilePickerFileType("Tutti i file supportati")
                {
                    // These patterns repeat EstensioniSupportate and must be kept in step with it.
                    Patterns = ["*.pdf", "*.doc", "*.docx", "*.ppt", "*.pptx", "*.odt", "*.odp",
                                "*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp", "*.tif", "*.tiff"],
                },
                new FilePickerFileType("Documenti (PDF, Word, PowerPoint)")
                {
                    Patterns = ["*.pdf", "*.doc", "*.docx", "*.ppt", "*.pptx", "*.odt", "*.odp"],
                },
                new FilePickerFileType("Immagini")
                {
                    Patterns = ["*.jpg", "*.jpeg", "*.png", "*.bmp", "*.webp", "*.tif", "*.tiff"],
                },
            ],
        });

        if (picked.Count == 0)
        {
            return;
        }

        // Items without a local path are dropped, because TryGetLocalPath returns null for them.
        var rawPaths = picked
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Cast<string>()
            .ToList();

        // Expansion touches the disk, so it runs on the thread pool.
        var paths = await Task.Run(() => EspandiPercorsiSupportati(rawPaths));

        // The drop-style progress is used when the request comes from the welcome screen or the
        // queue is empty.
        var usaDropProgress = daWelcome || _coda.Count == 0;
        await CaricaPercorsiSupportatiAsync(paths, usaDropProgress);
    }

    /// <summary>
    /// Same flow as the file picker, except that each chosen folder is searched recursively by the
    /// expansion step.
    /// </summary>
    internal async Task ApriDialogoAggiungiCartellaAsync(bool daWelcome)
    {
        if (_caricamentoAttivo)
        {
            return;
        }

        ChiudiDrawerCopie();

        var picked = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Seleziona una o più cartelle da caricare",
            AllowMultiple = true,
        });

        if (picked.Count == 0)
        {
            return;
        }

        var rawPaths = picked
            .Select(f => f.TryGetLocalPath())
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Cast<string>()
            .ToList();

        var paths = await Task.Run(() => EspandiPercorsiSupportati(rawPaths));

        var usaDropProgress = daWelcome || _coda.Count == 0;
        await CaricaPercorsiSupportatiAsync(paths, usaDropProgress);
    }

    /// <summary>
    /// Accepts only an existing file whose name does not start with "~$" and whose extension is in
    /// the supported set, compared ignoring case. Example: "~$report.docx" is rejected and
    /// "scan.TIFF" is accepted.
    /// </summary>
    private static bool FileSupportato(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        var name = System.IO.Path.GetFileName(path);
        if (name.StartsWith("~$", StringComparison.Ordinal))
        {
            return false; // lock file aperti da Office, non documenti validi
        }

        var ext = System.IO.Path.GetExtension(path);
        return !string.IsNullOrEmpty(ext) && EstensioniSupportate.Contains(ext);
    }

    /// <summary>
    /// Keeps input order, expanding folders where they appear. One case-insensitive set, shared
    /// with the folder expansion, drops repeats, but it compares paths exactly as given.
    /// </summary>
    private static List<string> EspandiPercorsiSupportati(IEnumerable<string> rawPaths)
    {
        var risultato = new List<string>();
        var visti = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var percorso in rawPaths)
        {
            if (string.IsNullOrWhiteSpace(percorso))
            {
                continue;
            }

            if (Directory.Exists(percorso))
            {
                EspandiCartella(percorso, risultato, visti);
                continue;
            }

            if (!FileSupportato(percorso))
            {
                continue;
            }

            if (!visti.Add(percorso))
            {
                continue;
            }

            risultato.Add(percorso);
        }

        return risultato;
    }

    private async Task CaricaPercorsiSupportatiAsync(List<string> paths, bool usaDropProgress)
    {
        // When nothing is supported, the welcome window is only refreshed.
        if (paths.Count == 0)
        {
            AggiornaFinestraWelcome();
            return;
        }

        // Verifica duplicati: chiedi conferma oppure aggiungi come copia
        var existingPaths = new HashSet<string>(
            _coda.Select(x => x.Percorso),
            StringComparer.OrdinalIgnoreCase);
        // A duplicate is a path already in the queue, compared ignoring case; repeats within the
        // batch were already removed.
        var duplicates = paths.Where(p => existingPaths.Contains(p)).ToList();

        if (duplicates.Count > 0)
        {
            // A dialog is shown only when the setting asks for it and no modal is open; otherwise
            // duplicates are added as copies with a toast.
            if (_settings.ConfirmDuplicateFiles && !_modalDialogOpen)
            {
                var names = duplicates.Select(p => System.IO.Path.GetFileName(p)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                // At most four names are listed. Example: six duplicate names show four plus "...e
                // altri 2".
                var nameList = string.Join("\n• ", names.Take(4));
                if (names.Count > 4)
                {
                    nameList += $"\n• ...e altri {names.Count - 4}";
                }

                var msg = duplicates.Count == 1
                    ? $"Il seguente documento è già presente nella coda di stampa:\n\n• {nameList}\n\nVuoi aggiungerlo comunque come nuovo elemento?"
                    : $"{duplicates.Count} documenti sono già presenti nella coda di stampa:\n\n• {nameList}\n\nVuoi aggiungerli comunque o ignorare i duplicati?";
                var titolo = duplicates.Count == 1 ? "File già presente in coda" : "File già presenti in coda";
                var labelAggiungi = "Aggiungi comunque";
                var labelIgnora = "Ignora duplicati";

                bool proceed;
                // The modal flag is set around the dialog, so drag handlers refuse drops while it
                // is up; the finally block always clears it.
                _modalDialogOpen = true;
                AggiornaFinestraWelcome();
                try
                {
                    var dlg = new AcrylicConfirmDialog(titolo, msg, labelAggiungi, labelIgnora);
                    await dlg.ShowDialog(this);
                    proceed = dlg.PrimaryChosen;
                }
                finally
                {
                    _modalDialogOpen = false;
                    AggiornaFinestraWelcome();
                }

                // Ignoring drops the duplicates; if nothing is left, only a toast is shown and
                // nothing is loaded.
                if (!proceed)
                {
                    paths = paths.Where(p => !existingPaths.Contains(p)).ToList();
                    if (paths.Count == 0)
                    {
                        var toastMsg = duplicates.Count == 1 ? "File duplicato ignorato" : $"{duplicates.Count} file duplicati ignorati";
                        MostraUndoToast(toastMsg);
                        return;
                    }
                }
            }
            else
            {
                var nome = System.IO.Path.GetFileName(duplicates[0]);
                var toastStr = duplicates.Count == 1
                    ? $"\"{nome}\" già in coda: aggiunto come copia"
                    : $"{duplicates.Count} file già in coda aggiunti come copie";
                MostraUndoToast(toastStr);
            }
        }

        // The count before loading tells afterwards whether anything was actually added.
        var prevCount = _coda.Count;
        var risultato = await EseguiConCaricamentoAsync(
            usaDropProgress,
            paths.Count == 1 ? "Caricamento: 1 file" : $"Caricamento: {paths.Count} file",
            "Conversione e preparazione anteprime...",
            () => _core.AddFiles(paths, _paginePerFoglio),
            "File caricati!");

        AggiornaStatoDaCore(risultato);
        if (!string.IsNullOrWhiteSpace(risultato.Errore))
        {
            MostraErroreConEvidenziazione("Errore caricamento file", risultato.Errore);
        }

        // On a black-and-white-only printer every queue item, including older ones, is set to no
        // colour and its switch is locked.
        if (_stampanteSoloBw)
        {
            var abbiaColori = _coda.Any(x => x.AColori);
            if (abbiaColori)
            {
                foreach (var item in _coda)
                {
                    item.AColori = false;
                    if (_colorSwitches.TryGetValue(item.Id, out var swRef))
                    {
                        swRef.SetState(false, lockedBw: true, animate: false);
                    }
                }

                AggiornaSoloColoriIstantaneo();
            }
        }

        if (_coda.Count > prevCount)
        {
            _queueModifiedSinceLastPrint = true;
            ScorriCodaAlFondoMorbido();
        }
    }

    /// <summary>
    /// The results are 122 for double-sided grids and 61 otherwise.
    /// </summary>
    private double CalcolaThumbW() =>
        OttieniGrigliaPpf(_paginePerFoglio).isBiFronte
            ? Math.Round(121.62770460959548)
            : Math.Round(60.80851417643635);

    /// <summary>
    /// As an async void handler it has no task to observe failures, so every exception is routed to
    /// GestisciEccezioneOperazione.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {
            if (_caricamentoAttivo || _extDragAbsorbing)
            {
                return;
            }

            FermaTimerDragLeaveEsterno();
            _dragFileEsternoInCorso = false;
            WelcomeSecondaryActions.IsVisible = true;
            TxtWelcomeTitolo.Text = "Benvenuto in WelnoZa";
            var rawPaths = EstraiPercorsiFileDaDrag(e);
            e.Handled = true;

            // Expansion starts on a worker thread and runs while the absorb animation plays; it is
            // awaited only afterwards.
            var expandTask = Task.Run(() => EspandiPercorsiSupportati(rawPaths));

            await AnimaRisucchioDragEsternoAsync();

            var paths = await expandTask;

            await CaricaPercorsiSupportatiAsync(paths, usaDropProgress: true);
        }
        catch (Exception ex)
        {
            GestisciEccezioneOperazione("Errore rilascio file", ex);
        }
    }

    /// <summary>
    /// Handler of Program.ExternalPathsReceived, raised on the pipe thread when a second instance
    /// passes its paths (an empty list only asks for the window).
    /// </summary>
    private void OnExternalPathsReceived(IReadOnlyList<string> paths)
    {
        // The handler runs on the pipe thread, so the work is posted to the UI thread.
        Dispatcher.UIThread.Post(() => AccodaPercorsiEsterni(paths, portaInPrimoPiano: true));
    }

    /// <summary>
    /// Every supported file under the folder and its subfolders, in path order. Hidden and system
    /// items and folders that cannot be read are skipped.
    /// </summary>
    private static void EspandiCartella(string dir, List<string> risultato, HashSet<string> visti)
    {
        // Files are sorted by ordinal comparison ignoring case. If enumeration throws an I/O or
        // access error, the whole folder is skipped, because the list is built before anything is
        // added.
        List<string> files;
        try
        {
            files = Directory.EnumerateFiles(dir, "*", new EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    AttributesToSkip = FileAttributes.Hidden | FileAttributes.System,
                })
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        foreach (var file in files)
        {
            // The shared set keeps a file already seen elsewhere in the batch from being added
            // twice.
            if (FileSupportato(file) && visti.Add(file))
            {
                risultato.Add(file);
            }
        }
    }
}
