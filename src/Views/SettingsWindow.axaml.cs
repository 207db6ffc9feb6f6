/*
 * Code-behind for a modal settings window that reads and writes the owning MainWindow's settings
 * and state, which it receives in its constructor and saves to disk when it closes. Five tabs are
 * switched by SelezionaScheda, and a custom vertical slider mirrors the scroll position in both
 * directions through the same track geometry, inset 5 px at each end. A list of preset chips can
 * be reordered by dragging: pointer moves update shift transforms, and a release flies the chip to
 * its slot before the new order is persisted. A two-step press-and-hold gesture guards the factory
 * reset. The changelog and feedback sections check for updates and post feedback over HTTP,
 * falling back to the clipboard or a mailto draft. The scroll and reset-hold animations work the
 * same way: each start increments an id, and older frame callbacks compare against it and stop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Threading;
using System.Threading.Tasks;
using System.Threading;
using Avalonia.Animation.Easings;
using Avalonia.Styling;
using System.Text;
using WelnoZa.UI.Interop;
using WelnoZa.UI.Menu.Shell;

namespace WelnoZa.UI.Views;

/// <summary>
/// Impostazioni e preset (vetro acrilico, header trascinabile).
/// </summary>
public partial class SettingsWindow : AcrylicModalWindow
{
    /// <summary>
    /// Window that supplies Settings and state and receives every change. It is null only when the
    /// parameterless designer constructor was used.
    /// </summary>
    private readonly MainWindow _owner;
    /// <summary>
    /// When true and no explicit tab is passed, the constructor opens the presets tab (index 2).
    /// </summary>
    private readonly bool _focusPresetsOnOpen;
    /// <summary>
    /// Raised for the whole of AggiornaControlli while it writes control values, and cleared again
    /// in its finally block.
    /// </summary>
    private bool _syncingControls;
    /// <summary>
    /// Raised just before and lowered just after each programmatic write to ChkContextMenu in
    /// AggiornaBadgeStatoContextMenuModale.
    /// </summary>
    private bool _syncContextMenuCheckbox;
    /// <summary>0 Aspetto, 1 Impaginazione, 2 Preset, 3 Memoria, 4 Changelog.</summary>
    private int _activeTabIndex;
    private bool _draggingSettingsSlider;
    private bool _settingsSliderPendingDrag;
    private double _settingsSliderPressY;
    /// <summary>
    /// Generation counter for the smooth scroll. AvviaScrollImpostazioniMorbido captures a new
    /// value, and its frame callback stops once the counter has moved on, which
    /// FermaAnimazioneImpostazioni forces.
    /// </summary>
    private int _settingsScrollAnimId;
    /// <summary>
    /// Both knob transforms are created once in the constructor from SettingsSliderKnob through
    /// CreaTrasformazioniCalamitaPallino.
    /// </summary>
    private TranslateTransform? _settingsKnobMagnetTx;
    private ScaleTransform? _settingsKnobScaleTx;

    /// <summary>
    /// Current feedback category. It lights a button only when it matches one of the three strings
    /// tested in ImpostaCategoriaFeedback. It is written into the text report, the JSON payload and
    /// the mail subject.
    /// </summary>
    private string _feedbackCategoria = "Segnalazione problema";
    /// <summary>
    /// True while TerminaDragPresetAsync animates the landing. Both the root release handler and
    /// TerminaDragPresetAsync itself return at once while it is set.
    /// </summary>
    private bool _presetDragLanding;

    #region Appunti Win32
    /// <summary>
    /// Win32 clipboard and global-memory entry points, used only by ScriviTestoNegliAppuntiSistema
    /// on Windows.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool CloseClipboard();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint GlobalFree(nint hMem);
    #endregion

    #region Logica aggiornamenti in-app (schermata Changelog)
    /// <summary>
    /// Set from the cached update result when a newer version is available.
    /// ApriUrlDownloadAggiornamento does nothing while it is empty.
    /// </summary>
    private string _latestUpdateDownloadUrl = string.Empty;
    #endregion

    #region Riordino preset
    /// <summary>
    /// One entry per rendered chip, indexed in parallel with _currentOrderedPresets,
    /// _presetRestOrigins and _presetRestSizes.
    /// </summary>
    private readonly List<PresetChipVisual> _presetChips = new();
    /// <summary>
    /// Presets in displayed order. A finished drag removes one element here and reinserts it, then
    /// saves the keys as PresetOrder.
    /// </summary>
    private List<WelnoZaPreset> _currentOrderedPresets = new();
    /// <summary>
    /// Index of a chip that was pressed but not yet dragged; a release while it is set counts as a
    /// click that applies the preset. -1 means none.
    /// </summary>
    private int _presetDragCandidateIdx = -1;
    /// <summary>
    /// Index of the chip being dragged, or -1 when no drag is active.
    /// </summary>
    private int _presetDragIdx = -1;
    /// <summary>
    /// Slot the dragged chip would land in. AggiornaPosizioneDragPreset sets it to the rest slot
    /// nearest the pointer.
    /// </summary>
    private int _presetDragTargetIdx = -1;
    private Point _presetPressPos = default;
    /// <summary>
    /// Pointer position inside the grabbed chip. It is subtracted when placing the floating copy,
    /// so the grabbed point stays under the pointer.
    /// </summary>
    private Point _presetGrabOffset = default;
    private IPointer? _presetDragPointer;
    /// <summary>
    /// Floating copy of the dragged chip, positioned with Canvas coordinates in SettingsRootGrid
    /// space. The placeholder marks the target slot in the same space.
    /// </summary>
    private Border? _presetFloatingChip;
    private Border? _presetPlaceholder;
    private ScaleTransform? _presetFloatingScale;
    private RotateTransform? _presetFloatingTilt;
    /// <summary>
    /// Rest top-left corner of each chip relative to AllPresetsPanel. Adding the panel's origin in
    /// SettingsRootGrid converts these into floating-chip coordinates.
    /// </summary>
    private readonly List<Point> _presetRestOrigins = new();
    private readonly List<Size> _presetRestSizes = new();
    /// <summary>
    /// Recent pointer positions with _presetDragSw timestamps, used only to estimate horizontal
    /// speed for the tilt.
    /// </summary>
    private readonly List<(Point P, long Ms)> _presetVelSamples = new();
    private readonly Stopwatch _presetDragSw = new Stopwatch();
    #endregion

    #region Gesto "strappa app" sul Reset app
    /// <summary>
    /// Set by the first press: the button widens, and a second press held for 1.5 s is needed to
    /// reach the confirmation.
    /// </summary>
    private bool _resetAppArmed;
    private bool _resetAppHolding;
    /// <summary>
    /// Generation counter for the hold animation. Release, capture loss and DisarmaTastoResetApp
    /// each increment it to stop the running frame loop.
    /// </summary>
    private int _resetAppAnimId;
    /// <summary>
    /// Disarms the gesture after 6 s unless a hold is in progress. It is stopped while holding and
    /// restarted when a hold is abandoned.
    /// </summary>
    private DispatcherTimer? _resetAppDisarmTimer;
    #endregion

    /// <summary>Solo per il designer Avalonia: non usare in produzione.</summary>
    public SettingsWindow()
    {
        // Leaves _owner null, a case in which AggiornaControlli and
        // RicostruisciSwatchAccentoModale return early.
        InitializeComponent();
        AcrylicSurfaceBorder = SurfaceBorder;
    }

    /// <param name="initialTab">Se impostato, scheda da aprire all'avvio.</param>
    internal SettingsWindow(MainWindow owner, bool focusPresets = false, int? initialTab = null)
    {
        // Validated first, because every later step reads the owner.
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _focusPresetsOnOpen = focusPresets;

        // Named controls exist only after InitializeComponent, so it must run before any access to
        // SurfaceBorder, the header area or the slider parts below.
        InitializeComponent();
        AcrylicSurfaceBorder = SurfaceBorder;
        AttachHeaderDrag(SettingsHeaderArea);

        SettingsSliderTrack.BoxShadow = VertTrackInsetShadow;
        (_settingsKnobMagnetTx, _settingsKnobScaleTx) = CreaTrasformazioniCalamitaPallino(SettingsSliderKnob);

        // Altezza: adattata alla finestra principale
        var altezzaDesiderata = _owner.Bounds.Height > 400 ? Math.Min(640, _owner.Bounds.Height - 48) : 640;
        // Height follows the owner: above 400 px it is the owner's height minus 48, capped at 640,
        // then floored at 500. Owner 600 gives 552; owner 500 gives 452, raised to 500; owner 300
        // gives 640.
        Height = Math.Max(500, Math.Round(altezzaDesiderata));
        TxtSettingsInfoPath.Text = "Preferenze salvate in: " + MainWindow.OttieniPercorsoSettings();

        // Event wiring, reset-gesture setup, tab selection, the full refresh and the update tab
        // all run in this order before the window is shown.
        CollegaEventi();
        ConfiguraTastoResetApp();
        // An explicit initialTab wins. Otherwise focusPresets selects tab 2, and the default is
        // tab 0; SelezionaScheda clamps out-of-range values.
        SelezionaScheda(initialTab ?? (_focusPresetsOnOpen ? 2 : 0));
        AggiornaTutto();
        AggiornaSchedaAggiornamentiDaCache();

        Opened += (_, _) =>
        {
            SettingsScrollViewer.Offset = new Vector(0, 0); // Reset scroll ogni apertura
            // Posted at Loaded priority so the slider reads Extent and Viewport after layout has
            // measured the content.
            Dispatcher.UIThread.Post(AggiornaSliderImpostazioni, DispatcherPriority.Loaded);
        };

        Closed += (_, _) =>
        {
            // On close, any active preset drag and the armed reset gesture are torn down before
            // the owner persists settings.
            AnnullaDragPreset();
            DisarmaTastoResetApp();
            _owner.SalvaImpostazioniSuDisco();
        };

        // Re-runs the full refresh whenever the effective theme variant changes, since several
        // brushes here are picked from ActualThemeVariant when they are built.
        ActualThemeVariantChanged += (_, _) => AggiornaTutto();
    }

    /// <summary>
    /// Per-chip record for drag reordering. Index and Preset identify the chip, RootChip is its
    /// visual, and ShiftTx slides it toward a neighbouring slot while another chip is dragged.
    /// </summary>
    private sealed class PresetChipVisual
    {
        public required int Index { get; init; }
        public required WelnoZaPreset Preset { get; init; }
        public required Border RootChip { get; init; }
        public required TranslateTransform ShiftTx { get; init; }
    }

    /// <summary>
    /// Seleziona la scheda attiva e aggiorna pannelli, navigazione e indicatori visivi.
    /// </summary>
    private void SelezionaScheda(int tabIdx)
    {
        // The index is clamped, so 7 selects the changelog tab and -1 the appearance tab. Any
        // preset drag is cancelled before the panels switch.
        _activeTabIndex = Math.Clamp(tabIdx, 0, 4);
        AnnullaDragPreset();

        // For the chosen index, exactly one panel is made visible, one nav button gets the active
        // class and one indicator becomes opaque.
        TabPanelAspetto.IsVisible     = _activeTabIndex == 0;
        TabPanelImpaginazione.IsVisible = _activeTabIndex == 1;
        TabPanelPreset.IsVisible      = _activeTabIndex == 2;
        TabPanelMemoria.IsVisible     = _activeTabIndex == 3;
        TabPanelChangelog.IsVisible   = _activeTabIndex == 4;

        BtnNavAspetto.Classes.Set("nav-active", _activeTabIndex == 0);
        BtnNavImpaginazione.Classes.Set("nav-active", _activeTabIndex == 1);
        BtnNavPreset.Classes.Set("nav-active", _activeTabIndex == 2);
        BtnNavMemoria.Classes.Set("nav-active", _activeTabIndex == 3);
        BtnNavChangelog.Classes.Set("nav-active", _activeTabIndex == 4);

        IndNavAspetto.Opacity      = _activeTabIndex == 0 ? 1d : 0d;
        IndNavImpaginazione.Opacity = _activeTabIndex == 1 ? 1d : 0d;
        IndNavPreset.Opacity       = _activeTabIndex == 2 ? 1d : 0d;
        IndNavMemoria.Opacity      = _activeTabIndex == 3 ? 1d : 0d;
        IndNavChangelog.Opacity    = _activeTabIndex == 4 ? 1d : 0d;

        // Each switch starts the new tab at the top. The slider update waits until layout has
        // measured the newly visible panel.
        SettingsScrollViewer.Offset = new Avalonia.Vector(0, 0);
        Dispatcher.UIThread.Post(AggiornaSliderImpostazioni, DispatcherPriority.Loaded);
    }

    private async System.Threading.Tasks.Task EseguiResetEChiudiAsync()
    {
        // The owner's reset completes first, then a 260 ms pause runs before the gesture is
        // disarmed and the window closed.
        await _owner.EseguiResetDiFabbricaAsync();

        await Task.Delay(260);

        DisarmaTastoResetApp();
        Close();
    }

    public void AggiornaControlli()
    {
        // Designer instances have no owner and skip the refresh entirely.
        if (_owner == null) return;
        // The flag stays raised across every control write below, and finally clears it even if a
        // setter throws.
        _syncingControls = true;
        try
        {
            // Each theme button is active only on an exact, case-sensitive match of ThemeMode, so
            // an unknown value leaves all three inactive.
            BtnThemeLight.Classes.Set("toggle-active", _owner.Settings.ThemeMode == "Light");
            BtnThemeDark.Classes.Set("toggle-active", _owner.Settings.ThemeMode == "Dark");
            BtnThemeSystem.Classes.Set("toggle-active", _owner.Settings.ThemeMode == "System");

            ChkRememberWindow.IsChecked = _owner.Settings.RememberWindow;
            ChkRememberPrintSettings.IsChecked = _owner.Settings.RememberPrintSettings;

            ChkHdrGammaFix.IsChecked = _owner.Settings.AutoHdrGammaFix;
            AggiornaBadgeStatoHdrModale();
            AggiornaBadgeStatoContextMenuModale();

            ChkConfirmDuplicateFiles.IsChecked = _owner.Settings.ConfirmDuplicateFiles;
            ChkConfirmCloseWithQueue.IsChecked = _owner.Settings.ConfirmCloseWithQueue;

            SwShowSheetRange.IsChecked = _owner.Settings.ShowSheetRangeSelector;
            SwShowQuality.IsChecked = _owner.Settings.ShowQualitySelector;
            SwShowMediaType.IsChecked = _owner.Settings.ShowMediaTypeSelector;

            // Verifica abilitazione dinamica Fronte-Retro
            bool singolaUniversaleAttiva = MainWindow.IsFormatoSingoloAuto(_owner.FormatoCarta);
            // Booklet mode is enabled only when the paper format is not the single automatic one
            // and the printer reports duplex support. Its checked state still shows the owner's
            // value while disabled.
            bool frontRetroSupportato = _owner.StampanteSupportaDuplex;
            bool abilitaFrontRetroCompletamente = !singolaUniversaleAttiva && frontRetroSupportato;

            SwOpuscolo.IsEnabled = abilitaFrontRetroCompletamente;
            SwOpuscolo.IsChecked = _owner.ModalitaOpuscolo;
            SwCrociniTaglio.IsChecked = _owner.StampaCrociniTaglio;

            BtnScalaFit.Classes.Set("toggle-active", _owner.ModalitaScala == "fit");
            BtnScalaActual.Classes.Set("toggle-active", _owner.ModalitaScala == "actual");
            BtnScalaFill.Classes.Set("toggle-active", _owner.ModalitaScala == "fill");

            // Margine e feedback
            TxtMargineMm.Text = $"{Math.Round(_owner.MargineMm)} mm";
            // The text shows the rounded value, while the preset buttons use a 0.1 mm tolerance.
            // 5.04 mm shows "5 mm" and lights the 5 button; 5.3 mm also shows "5 mm" but lights
            // none.
            BtnMargineZero.Classes.Set("toggle-active", Math.Abs(_owner.MargineMm - 0f) < 0.1f);
            BtnMargine5.Classes.Set("toggle-active", Math.Abs(_owner.MargineMm - 5f) < 0.1f);
            BtnMargine10.Classes.Set("toggle-active", Math.Abs(_owner.MargineMm - 10f) < 0.1f);

            // Cluster Sicurezza & Annulla
            int minuti = Math.Clamp(_owner.Settings.TrashRetentionMinutes, 1, 30);
            // Stored values are clamped for display only (minutes 1 to 30, items 1 to 20). A
            // stored 0 minutes shows "1 min", 45 shows "30 min", and exactly one item takes the
            // singular label.
            int items = Math.Clamp(_owner.Settings.TrashMaxItems, 1, 20);
            TxtTrashMinutes.Text = $"{minuti} min";
            TxtTrashMaxItems.Text = items == 1 ? "1 file" : $"{items} file";

            SwUndoRemovals.IsChecked = _owner.Settings.UndoTrackRemovals;
            SwUndoReorder.IsChecked = _owner.Settings.UndoTrackReorder;
            SwUndoCopies.IsChecked = _owner.Settings.UndoTrackCopies;
            SwUndoColor.IsChecked = _owner.Settings.UndoTrackColor;
            SwUndoLinks.IsChecked = _owner.Settings.UndoTrackLinksAndLocks;
            SwUndoPages.IsChecked = _owner.Settings.UndoTrackPages;
        }
        finally
        {
            _syncingControls = false;
        }
    }

    /// <summary>
    /// Refreshes only the HDR badge, without touching the sync flag or any other control.
    /// </summary>
    public void AggiornaSoloBadgeHdr()
    {
        AggiornaBadgeStatoHdrModale();
    }

    /// <summary>
    /// Rebuilds the two accent preview dots and the label from Settings.AccentColor. A null spec
    /// falls back to the built-in hex default, and the second dot shows the harmonic companion
    /// computed from the primary colour.
    /// </summary>
    private void RicostruisciSwatchAccentoModale()
    {
        if (_owner == null) return;
        string spec = _owner.Settings.AccentColor?.Trim() ?? "#0067C0";
        Color colore = MainWindow.RisolviColoreAccento(spec);
        Color comp = MainWindow.CalcolaColoreSecondarioArmonico(colore);

        // Stroke dinamico in base al tema visivo attuale (Chiaro / Scuro)
        Color themeActiveBase = Colors.White;
        // Dot borders are white in the light theme and a dark fill in the dark theme, so the ring
        // contrasts with the surface.
        if (ActualThemeVariant == ThemeVariant.Dark)
        {
            themeActiveBase = Color.FromRgb(30, 35, 46);
        }

        DotAccentPrimaryPreview.Background = new SolidColorBrush(colore, 1.0);
        DotAccentPrimaryPreview.BorderBrush = new SolidColorBrush(themeActiveBase, 1.0);

        DotAccentSecondaryPreview.Background = new SolidColorBrush(comp, 1.0);
        DotAccentSecondaryPreview.BorderBrush = new SolidColorBrush(themeActiveBase, 1.0);

        // The special spec "Windows", in any letter case, labels the colour by its readable name.
        if (spec.Equals("Windows", StringComparison.OrdinalIgnoreCase))
        {
            string colorName = MainWindow.NomeColoreLeggibile(colore);
            TxtAccentPickerLabel.Text = $"Windows ({colorName})";
        }
        else
        {
            // Palette lookup matches Spec case-insensitively. With no match, the default entry has
            // an empty name, so the label becomes the readable name plus uppercase hex: colour
            // (26, 43, 60) ends in "(#1A2B3C)".
            var entry = Array.Find(MainWindow.PaletteAccenti, p => p.Spec.Equals(spec, StringComparison.OrdinalIgnoreCase));
            string hexSpec = $"#{colore.R:X2}{colore.G:X2}{colore.B:X2}";
            TxtAccentPickerLabel.Text = !string.IsNullOrEmpty(entry.Nome) ? entry.Nome : $"{MainWindow.NomeColoreLeggibile(colore)} ({hexSpec})";
        }
    }

    /// <summary>
    /// Paints the HDR badge from four cases: HDR monitor with the fix on (green, worded by GPU
    /// path), HDR with the fix off (amber), SDR with the fix on (grey standby) and SDR with it off
    /// (dimmer grey). Every colour has a dark-theme and a light-theme variant.
    /// </summary>
    private void AggiornaBadgeStatoHdrModale()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;
        bool attiva = _owner.Settings.AutoHdrGammaFix;
        bool suMonitorHdr = _owner.HdrDetectedOnMonitor;
        bool nativoGpu = _owner.NativeHdrGpuForkAvailable;
        // The SDR white level is rounded to whole nits for both the badge text and the tooltip.
        int bianco = (int)Math.Round(_owner.HdrSdrWhiteNits);

        Color cDot, cBg, cBorder, cText;

        if (suMonitorHdr && attiva)
        {
            if (nativoGpu)
            {
                TxtStatoHdr.Text = $"HDR GPU scRGB ({bianco} nit) • Attivo";
                ToolTip.SetTip(BadgeStatoHdr, $"Windows HDR attivo sul monitor corrente (bianco SDR: {bianco} nit).\nModalità nativa GPU Direct3D 11 fp16 scRGB attiva con decodifica Gamma 2.2 pura (zero banding, compensazione software 8-bit disattivata).");
            }
            else
            {
                TxtStatoHdr.Text = $"HDR Software 8-bit ({bianco} nit) • Attiva";
                ToolTip.SetTip(BadgeStatoHdr, $"Windows HDR attivo sul monitor corrente (bianco SDR: {bianco} nit).\nPre-compensazione Gamma 2.2 software attiva su interfaccia e anteprime a schermo (i PDF esportati/stampati restano inalterati).");
            }
            cDot = Color.FromRgb(34, 197, 94);
            cBg = dark ? Color.FromArgb(46, 34, 197, 94) : Color.FromArgb(24, 22, 163, 74);
            cBorder = dark ? Color.FromArgb(120, 74, 222, 128) : Color.FromArgb(78, 22, 163, 74);
            cText = dark ? Color.FromRgb(187, 247, 208) : Color.FromRgb(21, 128, 61);
        }
        else if (suMonitorHdr && !attiva)
        {
            TxtStatoHdr.Text = nativoGpu ? $"HDR GPU ({bianco} nit) • Disattivo" : $"HDR attivo ({bianco} nit) • Disattiva";
            ToolTip.SetTip(BadgeStatoHdr, $"Windows HDR attivo sul monitor corrente (bianco SDR: {bianco} nit).\nSupporto HDR disattivato manualmente: spunta la casella per ripristinare la resa Gamma 2.2.");
            cDot = Color.FromRgb(245, 158, 11);
            cBg = dark ? Color.FromArgb(56, 255, 184, 77) : Color.FromArgb(28, 217, 119, 6);
            cBorder = dark ? Color.FromArgb(136, 255, 201, 102) : Color.FromArgb(90, 217, 119, 6);
            cText = dark ? Color.FromRgb(255, 228, 158) : Color.FromRgb(146, 64, 14);
        }
        else if (attiva)
        {
            TxtStatoHdr.Text = nativoGpu ? "Monitor SDR • Nativo (GPU HDR pronto)" : "Monitor SDR • In standby";
            ToolTip.SetTip(BadgeStatoHdr, nativoGpu
                ? "HDR di Windows attualmente spento: WelnoZa sta usando il percorso nativo SDR a zero overhead.\nLa pipeline GPU scRGB si attiverà automaticamente appena accendi l'HDR o sposti la finestra su un monitor HDR."
                : "HDR di Windows attualmente spento su questo schermo.\nLa compensazione si attiverà automaticamente appena abiliti l'HDR o sposti la finestra su un monitor HDR.");
            cDot = Color.FromRgb(148, 163, 184);
            cBg = dark ? Color.FromArgb(34, 148, 163, 184) : Color.FromArgb(24, 100, 116, 139);
            cBorder = dark ? Color.FromArgb(80, 148, 163, 184) : Color.FromArgb(65, 100, 116, 139);
            cText = dark ? Color.FromRgb(203, 213, 225) : Color.FromRgb(71, 85, 105);
        }
        else
        {
            TxtStatoHdr.Text = "Monitor SDR • Disattivo";
            ToolTip.SetTip(BadgeStatoHdr, "Monitor in modalità SDR e supporto HDR disattivato.");
            cDot = Color.FromRgb(148, 163, 184);
            cBg = dark ? Color.FromArgb(30, 148, 163, 184) : Color.FromArgb(20, 100, 116, 139);
            cBorder = dark ? Color.FromArgb(70, 148, 163, 184) : Color.FromArgb(55, 100, 116, 139);
            cText = dark ? Color.FromRgb(176, 186, 202) : Color.FromRgb(82, 94, 112);
        }

        // Fresh brushes are assigned on every call, so each call fully replaces the previous look.
        DotStatoHdr.Fill = new SolidColorBrush(cDot);
        BadgeStatoHdr.Background = new SolidColorBrush(cBg);
        BadgeStatoHdr.BorderBrush = new SolidColorBrush(cBorder);
        TxtStatoHdr.Foreground = new SolidColorBrush(cText);
    }

    /// <summary>
    /// Mirrors the Explorer context-menu registration into the checkbox and badge. Outside Windows
    /// the checkbox is forced off and disabled, and a neutral badge is shown.
    /// </summary>
    private void AggiornaBadgeStatoContextMenuModale()
    {
        bool dark = ActualThemeVariant == ThemeVariant.Dark;

        if (!OperatingSystem.IsWindows())
        {
            // Both checkbox writes happen while _syncContextMenuCheckbox is raised, and it is
            // lowered right after them.
            _syncContextMenuCheckbox = true;
            ChkContextMenu.IsChecked = false;
            ChkContextMenu.IsEnabled = false;
            _syncContextMenuCheckbox = false;
            TxtStatoContextMenu.Text = "Solo Windows";
            DotStatoContextMenu.Fill = new SolidColorBrush(Color.FromRgb(148, 163, 184));
            BadgeStatoContextMenu.Background = new SolidColorBrush(dark ? Color.FromArgb(30, 148, 163, 184) : Color.FromArgb(20, 100, 116, 139));
            BadgeStatoContextMenu.BorderBrush = new SolidColorBrush(dark ? Color.FromArgb(70, 148, 163, 184) : Color.FromArgb(55, 100, 116, 139));
            TxtStatoContextMenu.Foreground = new SolidColorBrush(dark ? Color.FromRgb(176, 186, 202) : Color.FromRgb(82, 94, 112));
            return;
        }

        // Registration is queried live on every call. cmd receives the registered command, which
        // appears in the active tooltip.
        bool attiva = WindowsContextMenuRegistrar.IsRegistrato(out string cmd);
        _syncContextMenuCheckbox = true;
        ChkContextMenu.IsEnabled = true;
        ChkContextMenu.IsChecked = attiva;
        _syncContextMenuCheckbox = false;

        Color cDot, cBg, cBorder, cText;

        if (attiva)
        {
            TxtStatoContextMenu.Text = "Attivo (Tasto destro + Invia a)";
            ToolTip.SetTip(BadgeStatoContextMenu, "Voce 'Stampa con WelnoZa' in cima al menu tasto destro e in 'Invia a → WelnoZa' (supporta selezioni multiple e cartelle).\nComando: " + cmd);
            cDot = Color.FromRgb(34, 197, 94);
            cBg = dark ? Color.FromArgb(46, 34, 197, 94) : Color.FromArgb(24, 22, 163, 74);
            cBorder = dark ? Color.FromArgb(120, 74, 222, 128) : Color.FromArgb(78, 22, 163, 74);
            cText = dark ? Color.FromRgb(187, 247, 208) : Color.FromRgb(21, 128, 61);
        }
        else
        {
            TxtStatoContextMenu.Text = "Non attivo";
            ToolTip.SetTip(BadgeStatoContextMenu, "Integrazione nel menu tasto destro di Esplora File attualmente non attiva.\nSpunta la casella per attivarla senza privilegi di amministratore.");
            cDot = Color.FromRgb(148, 163, 184);
            cBg = dark ? Color.FromArgb(34, 148, 163, 184) : Color.FromArgb(24, 100, 116, 139);
            cBorder = dark ? Color.FromArgb(80, 148, 163, 184) : Color.FromArgb(65, 100, 116, 139);
            cText = dark ? Color.FromRgb(203, 213, 225) : Color.FromRgb(71, 85, 105);
        }

        DotStatoContextMenu.Fill = new SolidColorBrush(cDot);
        BadgeStatoContextMenu.Background = new SolidColorBrush(cBg);
        BadgeStatoContextMenu.BorderBrush = new SolidColorBrush(cBorder);
        TxtStatoContextMenu.Foreground = new SolidColorBrush(cText);
    }

    /// <summary>
    /// Maps the scroll offset to the knob centre on the track; the centre travels from 5 px to 5 +
    /// (track height - 10). With a 200 px track, 1000 px scrollable and offset 500, the ratio is
    /// 0.5 and the centre is 5 + 190 × 0.5 = 100.
    /// </summary>
    private double OttieniCentroIndicatoreImpostazioni()
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        // A track shorter than 24 px is treated as 24, so travel stays positive before layout.
        double trackH = Math.Max(24, SettingsSliderHost.Bounds.Height);

        // Content that scrolls by 1 px or less pins the knob at the top.
        if (scrollable <= 1)
        {
            return 5;
        }

        double travel = Math.Max(1, trackH - 10);
        double ratio = Math.Clamp(SettingsScrollViewer.Offset.Y / scrollable, 0, 1);
        return 5 + travel * ratio;
    }

    /// <summary>
    /// Inverse of OttieniCentroIndicatoreImpostazioni. With a 200 px track and 1000 px scrollable,
    /// pointer Y 100 gives (100 - 5) / 190 = 0.5 and offset 500. Pointers beyond either end clamp
    /// to 0 or the full scroll.
    /// </summary>
    private double CalcolaScrollImpostazioniDaPosizione(double pointerY)
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        if (scrollable <= 1)
        {
            return 0;
        }

        double trackH = Math.Max(24, SettingsSliderHost.Bounds.Height);
        double travel = Math.Max(1, trackH - 10);
        double ratio = Math.Clamp((pointerY - 5) / travel, 0, 1);
        return ratio * scrollable;
    }

    /// <summary>
    /// Hides the slider and both edge shadows when there is nothing to scroll. Otherwise each
    /// shadow shows only when more than 1.5 px remain on its side, and the fill and knob are placed
    /// from the computed centre.
    /// </summary>
    private void AggiornaSliderImpostazioni()
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        double trackH = Math.Max(24, SettingsSliderHost.Bounds.Height);

        if (scrollable <= 1)
        {
            SettingsSliderHost.IsVisible = false;
            SettingsTopShadow.Opacity = 0;
            SettingsBottomShadow.Opacity = 0;
            return;
        }

        SettingsSliderHost.IsVisible = true;
        SettingsSliderHost.Opacity = 1;
        SettingsSliderHost.Cursor = new Cursor(StandardCursorType.Hand);

        double currentOffset = SettingsScrollViewer.Offset.Y;
        SettingsTopShadow.Opacity = currentOffset > 1.5 ? 1 : 0;
        SettingsBottomShadow.Opacity = (scrollable - currentOffset) > 1.5 ? 1 : 0;

        double center = OttieniCentroIndicatoreImpostazioni();
        // The fill ends 5 px past the centre, kept between 10 px and the track height, and the
        // knob sits half its height above the centre. Centre 100 with a 10 px knob gives fill 105
        // and top margin 95.
        SettingsSliderFill.Height = Math.Clamp(center + 5, 10, trackH);
        SettingsSliderKnob.Margin = new Thickness(0, Math.Max(0, center - (SettingsSliderKnob.Height * 0.5)), 0, 0);
    }

    private void ImpostaScrollImpostazioniDaPosizione(double pointerY)
    {
        double scrollable = SettingsScrollViewer.Extent.Height - SettingsScrollViewer.Viewport.Height;
        if (scrollable <= 1)
        {
            return;
        }

        // Jumps straight to the offset for the pointer position and keeps the horizontal offset.
        SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, CalcolaScrollImpostazioniDaPosizione(pointerY));
    }

    private void FermaAnimazioneImpostazioni()
    {
        // Bumping the counter makes any running smooth-scroll frame see a stale id and stop.
        Interlocked.Increment(ref _settingsScrollAnimId);
    }

    /// <summary>
    /// Eases the scroll offset to targetY with a cubic in-out curve lasting at least 160 ms. A new
    /// call, or FermaAnimazioneImpostazioni, supersedes it through the shared counter.
    /// </summary>
    private void AvviaScrollImpostazioniMorbido(double targetY, double durationMs)
    {
        int animId = Interlocked.Increment(ref _settingsScrollAnimId);
        double startY = SettingsScrollViewer.Offset.Y;
        double dist = targetY - startY;

        // A distance under 0.8 px, or a missing top level, sets the offset at once without
        // animating.
        if (Math.Abs(dist) < 0.8)
        {
            SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, targetY);
            return;
        }

        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, targetY);
            return;
        }
        double dur = Math.Max(160, durationMs);
        var ease = new CubicEaseInOut();
        TimeSpan? firstFrameTs = null;
        Action<TimeSpan>? frame = null;
        // Time is measured from the first frame's timestamp, not from the call, so t is 0 on the
        // first rendered frame. With dur 300, a frame 150 ms later gives t = 0.5 before easing.
        frame = (ts) =>
        {
            if (animId != _settingsScrollAnimId)
            {
                return;
            }

            firstFrameTs ??= ts;
            double t = Math.Clamp((ts - firstFrameTs.Value).TotalMilliseconds / dur, 0, 1);
            double eased = ease.Ease(t);
            SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, startY + (dist * eased));

            // The last frame writes targetY exactly and requests no further frame.
            if (t >= 1)
            {
                SettingsScrollViewer.Offset = new Avalonia.Vector(SettingsScrollViewer.Offset.X, targetY);
                return;
            }

            topLevel.RequestAnimationFrame(frame!);
        };
        topLevel.RequestAnimationFrame(frame);
    }

    /// <summary>
    /// Wires the two-step reset: a first left press arms, a second press starts a 1.5 s hold,
    /// release or lost capture aborts the hold, and the cancel button disarms.
    /// </summary>
    private void ConfiguraTastoResetApp()
    {
        BtnAnnullaResetApp.Click += (_, _) =>
        {
            DisarmaTastoResetApp();
        };

        ResetAppHoldButton.PointerPressed += (s, e) =>
        {
            // Only left-button presses count; other buttons leave the event unhandled.
            if (!e.GetCurrentPoint(ResetAppHoldButton).Properties.IsLeftButtonPressed)
            {
                return;
            }

            e.Handled = true;

            // The first press only arms: it widens the button, shows cancel and starts a fresh 6 s
            // timer. That timer disarms unless a hold is running when it ticks.
            if (!_resetAppArmed)
            {
                _resetAppArmed = true;
                ResetAppHoldButton.Width = 236;
                TxtResetAppLabel.Text = "⚠ Tieni premuto 1,5s per resettare";

                BtnAnnullaResetApp.IsVisible = true;

                // Any previous timer is stopped before being replaced, so an old timer cannot fire
                // later.
                _resetAppDisarmTimer?.Stop();
                _resetAppDisarmTimer = new Avalonia.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromSeconds(6)
                };
                _resetAppDisarmTimer.Tick += (_, _) =>
                {
                    if (!_resetAppHolding)
                    {
                        DisarmaTastoResetApp();
                    }
                };
                _resetAppDisarmTimer.Start();
                return;
            }

            // On the second press the disarm timer pauses and the pointer is captured, so the
            // release reaches this button even if the pointer has left it.
            _resetAppDisarmTimer?.Stop();
            _resetAppHolding = true;
            e.Pointer.Capture(ResetAppHoldButton);

            AvviaAnimazioneHoldResetApp();
        };

        ResetAppHoldButton.PointerReleased += (_, e) =>
        {
            if (!_resetAppHolding)
            {
                return;
            }

            // The holding flag is cleared before Capture(null). If dropping capture raises
            // capture-lost, that handler finds the flag already false and returns.
            _resetAppHolding = false;
            // Incrementing the id stops the hold animation. The fill is then emptied, and while
            // still armed the 6 s disarm countdown restarts.
            Interlocked.Increment(ref _resetAppAnimId);
            e.Pointer.Capture(null);
            ResetAppProgressFill.Width = 0;

            if (_resetAppArmed)
            {
                TxtResetAppLabel.Text = "⚠ Tieni premuto 1,5s per resettare";
                _resetAppDisarmTimer?.Start();
            }

            e.Handled = true;
        };

        // Handles losing capture without a release, using the same abort as the release handler.
        ResetAppHoldButton.PointerCaptureLost += (_, _) =>
        {
            if (!_resetAppHolding)
            {
                return;
            }

            _resetAppHolding = false;
            Interlocked.Increment(ref _resetAppAnimId);
            ResetAppProgressFill.Width = 0;

            if (_resetAppArmed)
            {
                TxtResetAppLabel.Text = "⚠ Tieni premuto 1,5s per resettare";
                _resetAppDisarmTimer?.Start();
            }
        };
    }

    /// <summary>
    /// Returns the gesture to its idle look and state from any point. The timer is dropped, and the
    /// id bump halts any running hold animation.
    /// </summary>
    private void DisarmaTastoResetApp()
    {
        _resetAppDisarmTimer?.Stop();
        _resetAppDisarmTimer = null;
        _resetAppArmed = false;
        _resetAppHolding = false;
        Interlocked.Increment(ref _resetAppAnimId);
        ResetAppProgressFill.Width = 0;
        ResetAppHoldButton.Width = 174;
        TxtResetAppLabel.Text = "↺ Ripristina predefiniti";

        BtnAnnullaResetApp.IsVisible = false;
    }

    /// <summary>
    /// Fills the progress bar over 1500 ms of frames, reaching 200 px at the end; at 750 ms it is
    /// 100 px wide. Without a top level no animation runs.
    /// </summary>
    private void AvviaAnimazioneHoldResetApp()
    {
        int animId = Interlocked.Increment(ref _resetAppAnimId);
        TopLevel? topLevel = TopLevel.GetTopLevel(this);
        if (topLevel == null)
        {
            return;
        }

        TimeSpan? firstTs = null;
        Action<TimeSpan>? frame = null;

        frame = (ts) =>
        {
            if (animId != _resetAppAnimId)
            {
                return;
            }

            firstTs ??= ts;
            double elapsed = (ts - firstTs.Value).TotalMilliseconds;
            double progress = Math.Clamp(elapsed / 1500, 0, 1);

            ResetAppProgressFill.Width = 200 * progress;

            if (progress >= 1)
            {
                // On completion the gesture is disarmed before the confirmation opens, so the
                // button is back to idle whatever the answer.
                Interlocked.Increment(ref _resetAppAnimId);
                _resetAppHolding = false;
                DisarmaTastoResetApp();

                // Apri Alert di conferma prima di resettare la sessione (preventivo vs distruttivo)
                _owner.MostraConfermaResetApp().ContinueWith(t =>
                {
                    // The continuation runs on the thread pool, so the reset is posted back to the
                    // UI thread. It runs only when the alert task ran to completion and returned
                    // Danger.
                    if (t.IsCompletedSuccessfully && t.Result == AlertResult.Danger)
                    {
                        Dispatcher.UIThread.Post(async () =>
                        {
                            await EseguiResetEChiudiAsync().ConfigureAwait(false);
                        });
                    }
                }, TaskScheduler.Default);
                return;
            }

            topLevel.RequestAnimationFrame(frame!);
        };
        topLevel.RequestAnimationFrame(frame);
    }

    /// <summary>
    /// Runs on each pointer move during a drag. It moves the floating chip, updates the tilt, picks
    /// the nearest slot and shifts the other chips to preview the new order.
    /// </summary>
    private void AggiornaPosizioneDragPreset(Point pointerPos)
    {
        if (_presetFloatingChip is null || _presetRestOrigins.Count == 0)
            return;

        // Timestamps come from _presetDragSw. At least two samples are always kept, so a speed can
        // still be computed after a pause.
        long nowMs = _presetDragSw.ElapsedMilliseconds;
        _presetVelSamples.Add((pointerPos, nowMs));
        // Tieni solo gli ultimi ~90ms: velocità recente, non media.
        while (_presetVelSamples.Count > 2 && nowMs - _presetVelSamples[0].Ms > 90)
            _presetVelSamples.RemoveAt(0);

        Canvas.SetLeft(_presetFloatingChip, pointerPos.X - _presetGrabOffset.X);
        Canvas.SetTop(_presetFloatingChip, pointerPos.Y - _presetGrabOffset.Y);

        // Rotazione "lag": l'icona ruota nella direzione del movimento
        // in base alla velocità orizzontale.
        if (_presetFloatingTilt is not null && _presetVelSamples.Count >= 2)
        {
            // Speed is taken against the oldest kept sample, with a 16 ms floor on elapsed time.
            // Moving 30 px in 60 ms gives 500 px/s and a 2.5° target; the 7.5° limit is reached at
            // 1500 px/s. Each move closes 35% of the gap to the target.
            var (pos, ms) = _presetVelSamples[0];
            long dt = Math.Max(16, nowMs - ms);
            double velX = (pointerPos.X - pos.X) / (dt / 1000.0);
            double target = Math.Clamp(velX * 0.005, -7.5, 7.5);
            _presetFloatingTilt.Angle += (target - _presetFloatingTilt.Angle) * 0.35;
        }

        // Rest origins are relative to AllPresetsPanel, so the pointer is shifted into that space.
        // If the point cannot be translated, nothing else is updated.
        Point? origin = AllPresetsPanel.TranslatePoint(new Point(0, 0), SettingsRootGrid);
        if (origin is null)
            return;

        Point localPointer = new(pointerPos.X - origin.Value.X, pointerPos.Y - origin.Value.Y);
        // Picks the rest slot whose centre is nearest the pointer by squared distance; on ties the
        // first slot wins.
        int best = _presetDragTargetIdx;
        double bestDist = double.MaxValue;
        for (int i = 0; i < _presetRestOrigins.Count; i++)
        {
            double cx = _presetRestOrigins[i].X + _presetRestSizes[i].Width * 0.5;
            double cy = _presetRestOrigins[i].Y + _presetRestSizes[i].Height * 0.5;
            double d = Math.Pow(localPointer.X - cx, 2) + Math.Pow(localPointer.Y - cy, 2);
            if (d < bestDist)
            {
                bestDist = d;
                best = i;
            }
        }

        // The placeholder takes the size of the chosen slot and is placed in SettingsRootGrid
        // space by adding the panel origin back.
        if (_presetPlaceholder is not null && best >= 0 && best < _presetRestOrigins.Count)
        {
            _presetPlaceholder.Width = _presetRestSizes[best].Width;
            _presetPlaceholder.Height = _presetRestSizes[best].Height;
            Canvas.SetLeft(_presetPlaceholder, origin.Value.X + _presetRestOrigins[best].X);
            Canvas.SetTop(_presetPlaceholder, origin.Value.Y + _presetRestOrigins[best].Y);
        }

        // Shifts are recomputed only when the target changes. Dragging chip 1 to 3 moves chips 2
        // and 3 into rest slots 1 and 2; dragging 3 to 1 moves chips 1 and 2 into slots 2 and 3.
        // All other chips get a zero shift.
        if (best != _presetDragTargetIdx && best >= 0 && best < _presetChips.Count)
        {
            _presetDragTargetIdx = best;
            for (int i = 0; i < _presetChips.Count; i++)
            {
                if (i == _presetDragIdx)
                    continue;

                int sourceIdxForRest = i;
                if (best > _presetDragIdx && i > _presetDragIdx && i <= best)
                    sourceIdxForRest = i - 1;
                else if (best < _presetDragIdx && i >= best && i < _presetDragIdx)
                    sourceIdxForRest = i + 1;

                if (i >= _presetRestOrigins.Count)
                    continue;

                _presetChips[i].ShiftTx.X = _presetRestOrigins[sourceIdxForRest].X - _presetRestOrigins[i].X;
                _presetChips[i].ShiftTx.Y = _presetRestOrigins[sourceIdxForRest].Y - _presetRestOrigins[i].Y;
            }
        }
    }

    /// <summary>
    /// Ignored while a landing animation runs. A release during a drag finishes it without
    /// awaiting; a release on a pressed but undragged chip is a click that applies that preset.
    /// </summary>
    private void OnSettingsRootPointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_presetDragLanding)
            return;

        if (_presetDragIdx >= 0)
        {
            _ = TerminaDragPresetAsync(annulla: false);
            e.Handled = true;
        }
        else if (_presetDragCandidateIdx >= 0)
        {
            // The index is read before AnnullaDragPreset, so the click still knows which chip was
            // pressed.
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

    /// <summary>
    /// Ends a drag. With annulla the chip flies back to its own slot, otherwise to the target slot;
    /// the reorder is saved only when the two slots differ.
    /// </summary>
    private async Task TerminaDragPresetAsync(bool annulla)
    {
        if (_presetDragLanding)
            return;

        // Indices are copied and the drag state cleared before the landing is animated, so later
        // pointer events see no active drag.
        int fromIdx = _presetDragIdx;
        int targetIdx = annulla ? fromIdx : _presetDragTargetIdx;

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
            // The landing flag covers the whole flight and is cleared in finally even if the
            // animation throws.
            _presetDragLanding = true;
            try
            {
                double startX = Canvas.GetLeft(_presetFloatingChip);
                double startY = Canvas.GetTop(_presetFloatingChip);
                double startAng = _presetFloatingTilt?.Angle ?? 0;
                Point? origin = AllPresetsPanel.TranslatePoint(new Point(0, 0), SettingsRootGrid);
                // Without a translated origin, the destination equals the start and the chip stays
                // where it is.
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
                    TaskCompletionSource<bool> tcs = new();
                    CubicEaseOut ease = new();
                    TimeSpan? firstTs = null;

                    // Runs for 850 ms with a cubic ease-out. The tilt unwinds over raw × 0.85, so
                    // on the final frame the angle is still 15% of its start. Placeholder opacity
                    // rises with raw from the 0 set above.
                    void Step(TimeSpan ts)
                    {
                        firstTs ??= ts;
                        double raw = (ts - firstTs.Value).TotalMilliseconds / 850.0;
                        double tiltProgress = Math.Clamp(raw * 0.85, 0, 1);

                        Canvas.SetLeft(_presetFloatingChip!, startX + ((destX - startX) * ease.Ease(raw)));
                        Canvas.SetTop(_presetFloatingChip!, startY + ((destY - startY) * ease.Ease(raw)));
                        if (_presetFloatingTilt is not null)
                            _presetFloatingTilt.Angle = startAng * (1 - tiltProgress);
                        if (_presetPlaceholder is not null)
                            _presetPlaceholder.Opacity = raw;

                        if (raw < 1.0)
                            topLevel.RequestAnimationFrame(Step);
                        else
                            tcs.TrySetResult(true);
                    }

                    topLevel.RequestAnimationFrame(Step);
                    // Awaiting the completion source holds back the cleanup and reorder below
                    // until the last frame has run.
                    await tcs.Task;
                }
            }
            finally
            {
                _presetDragLanding = false;
            }
        }

        AnnullaDragPreset();

        // The move is a remove followed by an insert: [A, B, C, D] with from 1 and target 3
        // becomes [A, C, D], then [A, C, D, B]. This matches the shifts shown during the drag.
        if (!annulla && fromIdx >= 0 && fromIdx < _currentOrderedPresets.Count &&
            targetIdx >= 0 && targetIdx < _currentOrderedPresets.Count && targetIdx != fromIdx)
        {
            WelnoZaPreset spostato = _currentOrderedPresets[fromIdx];
            _currentOrderedPresets.RemoveAt(fromIdx);
            _currentOrderedPresets.Insert(targetIdx, spostato);
            // The new order is stored as preset keys, saved at once, and the chip list is rebuilt.
            _owner.Settings.PresetOrder = [.._currentOrderedPresets.Select(MainWindow.ChiavePreset)];
            _owner.SalvaImpostazioniSuDisco();
            RicostruisciListaPresetModale();
        }
        else if (fromIdx >= 0 && fromIdx < _presetChips.Count)
        {
            // When nothing moved, the original chip's opacity is restored to 1.
            _presetChips[fromIdx].RootChip.Opacity = 1;
        }
    }

    /// <summary>
    /// Fills the changelog tab from the owner's last update result. With no result, only the title
    /// with the current version is written.
    /// </summary>
    private void AggiornaSchedaAggiornamentiDaCache()
    {
        string versioneCorrente = MainWindow.OttieniVersioneCorrenteApp();
        TxtUpdateTitolo.Text = "Aggiornamenti software (v" + versioneCorrente + ")";

        MainWindow.WelnoZaUpdateInfo? info = _owner.UltimoEsitoAggiornamenti;
        if (info is null)
            return;

        if (info.UpdateAvailable)
        {
            // The release date is appended in parentheses only when present. The notes and the
            // download button are hidden when their text is blank.
            string dataRilascioTesto = string.IsNullOrWhiteSpace(info.ReleaseDate) ? "" : " (" + info.ReleaseDate + ")";
            TxtUpdateStato.Text = "Nuova versione disponibile: v" + info.LatestVersion + dataRilascioTesto;
            TxtUpdateNote.Text = info.Notes;
            TxtUpdateNote.IsVisible = !string.IsNullOrWhiteSpace(info.Notes);
            _latestUpdateDownloadUrl = info.DownloadUrl;
            TxtBtnScaricaAggiornamento.Text = "⬇ Scarica v" + info.LatestVersion;
            BtnScaricaAggiornamento.IsVisible = !string.IsNullOrWhiteSpace(info.DownloadUrl);
        }
        else
        {
            TxtUpdateStato.Text = "WelnoZa v" + versioneCorrente + " è aggiornato all'ultima versione disponibile.";
            TxtUpdateNote.IsVisible = false;
            BtnScaricaAggiornamento.IsVisible = false;
        }
    }

    /// <summary>
    /// With no manifest URL, the configuration panel opens and its text box is focused after
    /// layout. Otherwise the check button is disabled while the owner queries the manifest under a
    /// 7 s cancellation, and the tab is then redrawn from the owner's cached result.
    /// </summary>
    private async Task ControllaAggiornamentiManualeAsync()
    {
        string manifest = (_owner.Settings.UpdateManifestUrl ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(manifest))
        {
            UpdateConfigPanel.IsVisible = true;
            TxtUpdateStato.Text = "Inserisci l'URL del file version.json qui sotto per abilitare la verifica automatica.";
            Dispatcher.UIThread.Post(() => TxtUpdateManifestUrl.Focus(), DispatcherPriority.Loaded);
            return;
        }

        BtnControllaAggiornamenti.IsEnabled = false;
        TxtBtnControllaAggiornamenti.Text = "Verifica...";
        TxtUpdateStato.Text = "Connessione al server aggiornamenti in corso...";

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(7));
            // A null result leaves the tab showing the invalid-manifest text instead of a refresh.
            MainWindow.WelnoZaUpdateInfo? info = await _owner.ControllaAggiornamentiDaUrlAsync(manifest, cts.Token);
            if (info is null)
            {
                TxtUpdateStato.Text = "Manifest non valido o versione non rilevata nel file version.json.";
                return;
            }

            AggiornaSchedaAggiornamentiDaCache();
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation after 7 s, becomes a status message. Finally
            // restores the button in every case.
            TxtUpdateStato.Text = "Impossibile verificare gli aggiornamenti: " + ex.Message;
        }
        finally
        {
            BtnControllaAggiornamenti.IsEnabled = true;
            TxtBtnControllaAggiornamenti.Text = "↻ Controlla";
        }
    }

    /// <summary>
    /// Opens the download link in the default handler only when it parses as an absolute http or
    /// https URI. Anything else, or a launch that throws, shows the raw link so it can be opened by
    /// hand.
    /// </summary>
    private void ApriUrlDownloadAggiornamento()
    {
        if (string.IsNullOrWhiteSpace(_latestUpdateDownloadUrl))
            return;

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

    /// <summary>
    /// Resets the feedback overlay on every opening. The category returns to problem report,
    /// contact and message are emptied, the recipient field falls back to a built-in address when
    /// unset, and focus goes to the message after layout.
    /// </summary>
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

    /// <summary>
    /// A string other than the three known categories is stored but lights no button.
    /// </summary>
    private void ImpostaCategoriaFeedback(string categoria)
    {
        _feedbackCategoria = categoria;
        BtnFbCatBug.Classes.Set("toggle-active", categoria == "Segnalazione problema");
        BtnFbCatIdea.Classes.Set("toggle-active", categoria == "Suggerimento funzione");
        BtnFbCatAltro.Classes.Set("toggle-active", categoria == "Richiesta generale");
    }

    /// <summary>
    /// Builds four lines (app version, OS version, OS architecture and theme mode) and trims the
    /// trailing newline.
    /// </summary>
    private string CostruisciDiagnosticaAnonima()
    {
        StringBuilder diagnostica = new();
        diagnostica.AppendLine($"App: WelnoZa v{MainWindow.OttieniVersioneCorrenteApp()}");
        diagnostica.AppendLine($"OS: {Environment.OSVersion}");
        diagnostica.AppendLine($"Architettura: {System.Runtime.InteropServices.RuntimeInformation.OSArchitecture}");
        diagnostica.AppendLine($"Tema: {_owner.Settings.ThemeMode}");
        return diagnostica.ToString().TrimEnd();
    }

    /// <summary>
    /// An empty message becomes placeholder text in the report. The contact line appears only when
    /// filled in, and the diagnostics only when the checkbox is exactly true.
    /// </summary>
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

    /// <summary>
    /// An empty message stops with a prompt and focuses the input. Otherwise the report is posted
    /// as JSON to the configured endpoint, or a built-in one when unset, with a 10 s timeout; the
    /// button stays disabled until finally.
    /// </summary>
    private async Task InviaFeedbackDirettoAsync()
    {
        string messaggio = (TxtFeedbackMessaggio.Text ?? string.Empty).Trim();
        if (string.IsNullOrWhiteSpace(messaggio))
        {
            TxtFeedbackEsito.Text = "Scrivi prima un breve messaggio per descrivere la segnalazione o l'idea.";
            TxtFeedbackEsito.IsVisible = true;
            TxtFeedbackMessaggio.Focus();
            return;
        }

        string endpoint = (_owner.Settings.FeedbackEndpointUrl ?? string.Empty).Trim();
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

            // The diagnostics field is an empty string unless the checkbox is checked, and the
            // message is the trimmed text validated above.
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
                // Only a success clears the message; failures keep it for another attempt.
                TxtFeedbackMessaggio.Text = string.Empty;
                TxtFeedbackEsito.Text = "✓ Feedback inviato direttamente! Grazie per aver contribuito a migliorare WelnoZa.";
            }
            else
            {
                // On a non-success status the report goes to the clipboard as a fallback; the
                // message says a copy was made only when the clipboard took it.
                TxtFeedbackEsito.Text = ScriviTestoNegliAppuntiSistema(CostruisciTestoReportFeedback())
                    ? $"Il server ha risposto {(int)response.StatusCode}. Report copiato negli appunti come backup."
                    : $"Il server ha risposto {(int)response.StatusCode}. Usa 'Client Email' per inviare il report.";
            }
        }
        catch
        {
            // Any exception, including network failures and the 10 s timeout, uses the same
            // clipboard fallback as a failed status.
            TxtFeedbackEsito.Text = ScriviTestoNegliAppuntiSistema(CostruisciTestoReportFeedback())
                ? "Connessione non disponibile: il report è stato copiato negli appunti oppure puoi usare 'Client Email'."
                : "Connessione non disponibile: usa 'Client Email' per inviare il report.";
        }
        finally
        {
            BtnFeedbackInviaDiretto.IsEnabled = true;
            TxtBtnFeedbackInvia.Text = "Invia ora";
            TxtFeedbackEsito.IsVisible = true;
        }
    }

    /// <summary>
    /// Copies the same report text used by the mail and fallback paths. The status line reports
    /// whether the clipboard write succeeded.
    /// </summary>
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

    /// <summary>
    /// Returns whether the text reached the clipboard. On Windows the text is written as UTF-16
    /// through Win32 calls, with the window handle as owner, or zero when there is none.
    /// </summary>
    private bool ScriviTestoNegliAppuntiSistema(string text)
    {
        // Fuori da Windows gli appunti passano da Avalonia (TopLevel); la scrittura non è attesa.
        if (!OperatingSystem.IsWindows())
        {
            IClipboard? appunti = TopLevel.GetTopLevel(this)?.Clipboard;
            if (appunti is null)
                return false;
            _ = appunti.SetTextAsync(text);
            return true;
        }

        // Usa P/Invoke User32/Kernel32 per scrivere negli appunti senza richiedere TopLevel/focus.
        if (!OpenClipboard(TryGetPlatformHandle()?.Handle ?? IntPtr.Zero))
            return false;

        // Global memory handle, freed in finally unless the clipboard has taken it over.
        IntPtr hMem = IntPtr.Zero;
        try
        {
            EmptyClipboard();
            // The size counts UTF-16 code units plus the terminator: "abc" needs (3 + 1) × 2 = 8
            // bytes, with the characters at offsets 0 to 5 and the zero at offset 6.
            int bytes = (text.Length + 1) * 2;
            hMem = GlobalAlloc(0x0002, (UIntPtr)bytes); // GMEM_MOVEABLE
            if (hMem == IntPtr.Zero)
                return false;

            IntPtr ptr = GlobalLock(hMem);
            if (ptr == IntPtr.Zero)
                return false;

            try
            {
                System.Runtime.InteropServices.Marshal.Copy(text.ToCharArray(), 0, ptr, text.Length);
                System.Runtime.InteropServices.Marshal.WriteInt16(ptr, text.Length * 2, 0); // null-terminate
            }
            finally
            {
                // Unlocked before the handover, whether or not the copy throws.
                GlobalUnlock(hMem);
            }

            // A zero return leaves hMem set, so finally frees it.
            if (SetClipboardData(13, hMem) == IntPtr.Zero)
                return false;

            hMem = IntPtr.Zero; // Clipboard now owns the memory
            return true;
        }
        finally
        {
            if (hMem != IntPtr.Zero)
                GlobalFree(hMem);
            // Every path after a successful OpenClipboard reaches CloseClipboard exactly once.
            CloseClipboard();
        }
    }

    /// <summary>
    /// Builds a mailto draft with the recipient, a subject of version and category, and the report
    /// as body. Each part is escaped with EscapeDataString so spaces, ampersands and line breaks
    /// survive in the URI; if the launch fails, the status points to copying the report instead.
    /// </summary>
    private void ApriClientEmailFeedback()
    {
        string? destinatario = _owner.Settings.FeedbackRecipientEmail;
        string to = Uri.EscapeDataString(string.IsNullOrWhiteSpace(destinatario) ? "support@product.example" : destinatario.Trim());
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
