/*
 * Defines a named print preset as a mutable set of media, imposition and printer settings. Its
 * defaults are A4, two pages per sheet, duplex on and fit scaling.
 */
using System.Collections.Generic;

namespace WelnoZa.UI.Views;

/// <summary>Preset di stampa nominato.</summary>
internal sealed class WelnoZaPreset
{
    public string Nome                   { get; set; } = "";

    // Media
    public short  CassettoId             { get; set; }
    public uint   TipoCartaId            { get; set; }
    public ushort QualitaDpi             { get; set; }

    // Impaginazione
    public string FormatoCarta           { get; set; } = "A4";
    public int    PaginePerFoglio        { get; set; } = 2;
    public bool   FronteRetro            { get; set; } = true;
    /// <summary>
    /// Each preset gets its own new list, so editing one preset's slot order does not change
    /// another's.
    /// </summary>
    public List<int> OrdineSlot          { get; set; } = new() { 0, 2, 3, 1 };
    public string ModalitaScala          { get; set; } = "fit";
    public bool   RibaltamentoVerticale  { get; set; }
    public bool   StampaCrociniTaglio    { get; set; }

    // Built-ins: formati non disponibili come stampanti sul sistema.
    public bool   IsBuiltIn              { get; set; }
    public bool   ModalitaOpuscolo       { get; set; }
    public float  MargineMm              { get; set; }

    /// <summary>Stampante di sistema associata (opzionale). Vuoto = qualsiasi stampante.</summary>
    public string Stampante              { get; set; } = "";
}
