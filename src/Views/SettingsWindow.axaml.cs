using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using WelnoZa;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.Threading;
using WelnoZa.UI.Services;

namespace WelnoZa.UI.Views;

/// <summary>
/// Impostazioni e preset (vetro acrilico, header trascinabile).
/// </summary>
public partial class SettingsWindow : AcrylicModalWindow
{
    private readonly MainWindow _owner;
    private readonly bool _focusPresetsOnOpen;
    private bool _syncingControls;
    private bool _syncContextMenuCheckbox;
    /// <summary>0 Aspetto, 1 Impaginazione, 2 Preset, 3 Memoria, 4 Changelog.</summary>
    private int _activeTabIndex;
    private bool _draggingSettingsSlider;
    private bool _settingsSliderPendingDrag;
    private double _settingsSliderPressY;
    private int _settingsScrollAnimId;
    private TranslateTransform? _settingsKnobMagnetTx;
    private ScaleTransform? _settingsKnobScaleTx;

    private string _feedbackCategoria = "Segnalazione problema";
    private bool _presetDragLanding;

    #region Appunti Win32
    /// <summary>
    /// These clipboard imports come from user32 and kernel32, so they resolve only on Windows.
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
    private string _latestUpdateDownloadUrl = string.Empty;
    #endregion

    #region Riordino preset
    private readonly List<PresetChipVisual> _presetChips = new();
    private List<WelnoZaPreset> _currentOrderedPresets = new();
    /// <summary>
    /// The value -1 means no candidate, drag or target; the three indices are meaningful only while
    /// a drag is in progress.
    /// </summary>
    private int _presetDragCandidateIdx = -1;
    private int _presetDragIdx = -1;
    private int _presetDragTargetIdx = -1;
    private Point _presetPressPos = default;
    private Point _presetGrabOffset = default;
    private IPointer? _presetDragPointer;
    private Border? _presetFloatingChip;
    private Border? _presetPlaceholder;
    private ScaleTransform? _presetFloatingScale;
    private RotateTransform? _presetFloatingTilt;
    private readonly List<Point> _presetRestOrigins = new();
    private readonly List<Size> _presetRestSizes = new();
    private readonly List<(Point P, long Ms)> _presetVelSamples = new();
    private readonly Stopwatch _presetDragSw = new Stopwatch();
    #endregion

    #region Gesto "strappa app" sul Reset app
    private bool _resetAppArmed;
    private bool _resetAppHolding;
    private int _resetAppAnimId;
    private DispatcherTimer? _resetAppDisarmTimer;
    #endregion

    /// <summary>Solo per il designer Avalonia: non usare in produzione.</summary>
    public SettingsWindow()
    {
        InitializeComponent();
        // The designer constructor sets only the acrylic surface and wires no events, because
        // there is no owner.
        AcrylicSurfaceBorder = SurfaceBorder;
    }

    /// <param name="initialTab">Se impostato, scheda da aprire all'avvio.</param>
    internal SettingsWindow(MainWindow owner, bool focusPresets = false, int? initialTab = null)
    {
        // The owner is checked first because the sizing and save-on-close both use it.
        ArgumentNullException.ThrowIfNull(owner);
        _owner = owner;
        _focusPresetsOnOpen = focusPresets;

        InitializeComponent();
        AcrylicSurfaceBorder = SurfaceBorder;
        AttachHeaderDrag(SettingsHeaderArea); // Usa il metodo riutilizzabile

        SettingsSliderTrack.BoxShadow = VertTrackInsetShadow;
        (_settingsKnobMagnetTx, _settingsKnobScaleTx) = CreaTrasformazioniCalamitaPallino(SettingsSliderKnob);

        // Altezza: adattata alla finestra principale
        var altezzaDesiderata = _owner.Bounds.Height > 400 ? Math.Min(640, _owner.Bounds.Height - 48) : 640;
        // The height follows the main window but stays within 500–640. An owner 600 tall gives
        // min(640, 552) = 552, and one 500 tall gives 452, raised to 500. An owner 400 tall or
        // less falls back to 640.
        Height = Math.Max(500, Math.Round(altezzaDesiderata));
        TxtSettingsInfoPath.Text = "Preferenze salvate in: " + MainWindow.OttieniPercorsoSettings();

        CollegaEventi();
        ConfiguraTastoResetCreativo();
        // An explicit initialTab wins. Otherwise focusPresets opens tab 2 (Preset), else tab 0
        // (Aspetto).
        SelezionaScheda(initialTab ?? (_focusPresetsOnOpen ? 2 : 0));
        // This runs after the tab is chosen so the first refresh reflects the selected tab.
        AggiornaTutto();
        AggiornaSchedaAggiornamentiDaCache();

        Opened += (_, _) =>
        {
            // Each open starts scrolled to the top, even if the instance is reused.
            SettingsScrollViewer.Offset = new Vector(0, 0); // Reset scroll ogni apertura
            // This is posted at Loaded priority so the slider is positioned after layout has
            // measured the scroll viewer, not against zero sizes.
            Dispatcher.UIThread.Post(AggiornaSliderImpostazioni, DispatcherPriority.Loaded);
        };

        Closed += (_, _) =>
        {
            // Any preset drag and the armed reset gesture are torn down before saving, so no
            // floating chip or disarm timer outlives the window.
            AnnullaDragPreset();
            DisarmaTastoResetApp();
            // Preferences are written to disk only on close, not on each change made here.
            _owner.SalvaImpostazioniSuDisco();
        };

        // The theme can switch while the window is open, so the whole view is refreshed to pick up
        // new colours.
        ActualThemeVariantChanged += (_, _) => AggiornaTutto();
    }
}
