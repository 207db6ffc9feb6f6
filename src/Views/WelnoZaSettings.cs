/*
 * Holds user preferences as a plain mutable object whose property initializers supply the defaults
 * for a new instance. It covers window placement and theme, last printer and page layout, booklet
 * and scaling mode, confirmation and undo switches, trash limits, custom presets and their order,
 * and the feedback and update endpoints. Nothing here checks ranges or ties properties together;
 * keeping them consistent is left to the code that reads and writes them.
 */
using System.Collections.Generic;

namespace WelnoZa.UI.Views;

// ── Modello delle impostazioni utente ──
internal sealed class WelnoZaSettings
{
    // Versione schema.
    public int SettingsVersion { get; set; } = 2;

    // ── Finestra e tema ──
    public string ThemeMode   { get; set; } = "Light";
    public string AccentColor { get; set; } = "#0067C0";

    public bool RememberWindow        { get; set; } = true;
    public bool RememberPrintSettings { get; set; } = true;
    public bool AutoHdrGammaFix       { get; set; } = true;

    /// <summary>
    /// Null coordinates mean no saved position. Width and height default to 1300 by 900, the same
    /// figures CenterOnOwner falls back to for an owner.
    /// </summary>
    public int?  WindowX      { get; set; }
    public int?  WindowY      { get; set; }
    public double WindowWidth  { get; set; } = 1300d;
    public double WindowHeight { get; set; } = 900d;
    public bool WindowMaximized { get; set; } = false;

    // ── Ultima stampante e stato pagina ──
    public string LastPrinter          { get; set; } = string.Empty;
    /// <summary>
    /// Both collapse flags start false, so the sections start expanded.
    /// </summary>
    public bool   DistribuzioneCollassata { get; set; } = false;
    public bool   OpzioniCollassate       { get; set; } = false;

    // ── Distribuzione ──
    public string FormatoCarta     { get; set; } = "A4";
    /// <summary>
    /// Tray, media type and quality have no initializer, so they start at 0.
    /// </summary>
    public short CassettoId        { get; set; }
    public uint TipoCartaId        { get; set; }
    public ushort QualitaDpi       { get; set; }
    public int   PaginePerFoglio   { get; set; } = 2;
    public bool  FronteRetro       { get; set; } = true;
    /// <summary>
    /// Created per instance, so two settings objects never share the same list.
    /// </summary>
    public List<int> OrdineSlot   { get; set; } = new() { 0, 2, 3, 1 };
    public bool RibaltamentoVerticale { get; set; }
    public bool StampaCrociniTaglio { get; set; }

    // ── Modalità Opuscolo ──
    public bool ModalitaOpuscolo { get; set; } = false;

    // Modalità scalatura pagina.
    public string ModalitaScala { get; set; } = "fit";
    public float MargineMm     { get; set; }

    // ── Preferenze UX ───────────────────────────────────────────────────────
    public bool ConfirmDuplicateFiles  { get; set; }
    /// <summary>
    /// No initializer, so both confirmations start switched off.
    /// </summary>
    public bool ConfirmCloseWithQueue  { get; set; }

    // ── Visibilità selettori UI ──
    public bool ShowQualitySelector    { get; set; } = true;
    public bool ShowMediaTypeSelector  { get; set; } = true;
    public bool ShowSheetRangeSelector { get; set; } = true;

    // ── Preset personalizzati utente ──
    public List<WelnoZaPreset> CustomPresets { get; set; } = new();

    // ID dei preset nell'ordine scelto dall'utente.
    public List<string> PresetOrder { get; set; } = new();

    // ── Cestino annulla eliminazione ──
    public int TrashRetentionMinutes { get; set; } = 3;
    /// <summary>
    /// Defaults are 3 and 5; nothing here bounds them, so zero or negative values pass through
    /// unchanged.
    /// </summary>
    public int TrashMaxItems         { get; set; } = 5;

    // ── Categorie undo ricordati ──
    public bool UndoTrackRemovals     { get; set; } = true;
    public bool UndoTrackReorder      { get; set; } = true;
    public bool UndoTrackCopies       { get; set; } = true;
    public bool UndoTrackColor        { get; set; } = true;
    public bool UndoTrackLinksAndLocks{ get; set; } = true;
    public bool UndoTrackPages        { get; set; } = true;

    // ── Endpoint feedback e aggiornamenti ──
    public string FeedbackEndpointUrl     { get; set; } = "https://app.example/api/feedback";
    /// <summary>
    /// These defaults are plain strings and are not checked here as addresses.
    /// </summary>
    public string FeedbackRecipientEmail  { get; set; } = "support@app.example";
    public string UpdateManifestUrl       { get; set; } = "https://app.example/version.json";
}
