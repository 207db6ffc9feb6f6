/*
 * Plain data classes mirror JSON objects through System.Text.Json, with each property bound to a
 * camelCase key by JsonPropertyName. StatoCodaDto is the largest shape: it nests a list of
 * CodaItemDto, a list of InfoFacciataDto and one LayoutConfigDto. StampantiDto nests
 * StampanteInfoDto, which holds lists of resolutions, trays and paper types. Property initializers
 * supply the value a property keeps when its key is missing from incoming JSON. They also keep
 * strings and collections non-null unless the JSON sends an explicit null. None of the classes
 * holds behavior.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace WelnoZa.UI.Interop
{
    /// <summary>
    /// Element type of StatoCodaDto.Coda.
    /// </summary>
    public sealed class CodaItemDto
    {
        [JsonPropertyName("id")]
        public ulong Id { get; set; }

        [JsonPropertyName("percorso")]
        public string Percorso { get; set; } = string.Empty;

        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonPropertyName("numPagine")]
        public int NumPagine { get; set; }

        /// <summary>
        /// A JSON object without this key reads as 1 copy, not 0.
        /// </summary>
        [JsonPropertyName("copie")]
        public int Copie { get; set; } = 1;

        /// <summary>
        /// Kept as a free-form string; no parsing or validation happens here, and the default
        /// applies only when the key is absent.
        /// </summary>
        [JsonPropertyName("intervalloPagine")]
        public string IntervalloPagine { get; set; } = "Tutte";

        [JsonPropertyName("pagineSelezionateCount")]
        public int PagineSelezionateCount { get; set; }

        /// <summary>
        /// These two flags default to true when their keys are missing, unlike BloccaFineFoglio
        /// below, which defaults to false.
        /// </summary>
        [JsonPropertyName("unisciAlPrecedente")]
        public bool UnisciAlPrecedente { get; set; } = true;

        [JsonPropertyName("aColori")]
        public bool AColori { get; set; } = true;

        [JsonPropertyName("bloccaFineFoglio")]
        public bool BloccaFineFoglio { get; set; }

        /// <summary>
        /// With int keys, System.Text.Json reads and writes this map as a JSON object whose
        /// property names are the numbers as strings. Values outside the ushort range, 0 to 65535,
        /// make deserialization throw JsonException.
        /// </summary>
        [JsonPropertyName("rotazioniPagine")]
        public Dictionary<int, ushort> RotazioniPagine { get; set; } = new();

        [JsonPropertyName("sequenzaPagineCustom")]
        public List<int> SequenzaPagineCustom { get; set; } = new();
    }

    public sealed class LayoutConfigDto
    {
        [JsonPropertyName("paginePerFoglio")]
        public int PaginePerFoglio { get; set; } = 2;

        [JsonPropertyName("fronteRetro")]
        public bool FronteRetro { get; set; } = true;

        [JsonPropertyName("formatoCarta")]
        public string FormatoCarta { get; set; } = "A4";

        [JsonPropertyName("stampaCrociniTaglio")]
        public bool StampaCrociniTaglio { get; set; }

        [JsonPropertyName("modalitaOpuscolo")]
        public bool ModalitaOpuscolo { get; set; }

        /// <summary>
        /// The four-entry default survives only when the key is absent. A JSON array replaces the
        /// whole list instead of merging with it, so an empty array yields an empty list.
        /// </summary>
        [JsonPropertyName("ordineSlot")]
        public List<int> OrdineSlot { get; set; } = new() { 0, 2, 3, 1 };

        /// <summary>
        /// Defaults to the string "fit" when the key is absent.
        /// </summary>
        [JsonPropertyName("modalitaScala")]
        public string ModalitaScala { get; set; } = "fit";

        [JsonPropertyName("margineMm")]
        public float MargineMm { get; set; }

        [JsonPropertyName("ribaltamentoVerticale")]
        public bool RibaltamentoVerticale { get; set; }

        /// <summary>
        /// CassettoId uses the same short type as CassettoStampanteDto.Id, and TipoCartaId below
        /// uses the same uint type as TipoCartaStampanteDto.Id, so a tray or paper type picked from
        /// StampanteInfoDto copies in directly.
        /// </summary>
        [JsonPropertyName("cassettoId")]
        public short CassettoId { get; set; }

        [JsonPropertyName("tipoCartaId")]
        public uint TipoCartaId { get; set; }
    }

    /// <summary>
    /// Element type of StatoCodaDto.InfoFacciate.
    /// </summary>
    public sealed class InfoFacciataDto
    {
        [JsonPropertyName("foglioInizio")]
        public int FoglioInizio { get; set; }

        [JsonPropertyName("foglioFine")]
        public int FoglioFine { get; set; }

        [JsonPropertyName("fogliNelBlocco")]
        public int FogliNelBlocco { get; set; } = 1;

        [JsonPropertyName("totaleFogliFisici")]
        public int TotaleFogliFisici { get; set; }

        [JsonPropertyName("isRetro")]
        public bool IsRetro { get; set; }

        /// <summary>
        /// Nullable, so a missing key or a JSON null stays distinguishable from an explicit 0.
        /// </summary>
        [JsonPropertyName("ripetizioniFoglio")]
        public int? RipetizioniFoglio { get; set; }

        [JsonPropertyName("bwSinistra")]
        public bool BwSinistra { get; set; }

        [JsonPropertyName("bwDestra")]
        public bool BwDestra { get; set; }

        [JsonPropertyName("fileSinistra")]
        public int? FileSinistra { get; set; }

        [JsonPropertyName("fileDestra")]
        public int? FileDestra { get; set; }

        [JsonPropertyName("bwCelle")]
        public List<bool> BwCelle { get; set; } = new();

        /// <summary>
        /// Individual entries may be null, unlike BwCelle, whose entries are plain bools.
        /// </summary>
        [JsonPropertyName("fileCelle")]
        public List<int?> FileCelle { get; set; } = new();

        [JsonPropertyName("bloccatoLucchetto")]
        public bool BloccatoLucchetto { get; set; }

        [JsonPropertyName("gruppoRipetutoId")]
        public int? GruppoRipetutoId { get; set; }
    }

    public sealed class StatoCodaDto
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        /// <summary>
        /// Null when the key is absent or null, which lets a reader tell "no error text" apart from
        /// an empty string.
        /// </summary>
        [JsonPropertyName("errore")]
        public string? Errore { get; set; }

        [JsonPropertyName("totalePagineLogiche")]
        public int TotalePagineLogiche { get; set; }

        [JsonPropertyName("totaleFogliFisici")]
        public int TotaleFogliFisici { get; set; }

        [JsonPropertyName("mezziFogli")]
        public int MezziFogli { get; set; }

        [JsonPropertyName("fogliPieni")]
        public int FogliPieni { get; set; }

        [JsonPropertyName("slotVuotiTotali")]
        public int SlotVuotiTotali { get; set; }

        [JsonPropertyName("totaleFacciateAnteprima")]
        public int TotaleFacciateAnteprima { get; set; }

        [JsonPropertyName("messaggio")]
        public string Messaggio { get; set; } = string.Empty;

        [JsonPropertyName("coda")]
        public List<CodaItemDto> Coda { get; set; } = new();

        [JsonPropertyName("infoFacciate")]
        public List<InfoFacciataDto> InfoFacciate { get; set; } = new();

        /// <summary>
        /// The default instance keeps Config non-null when the key is missing, but an explicit JSON
        /// null still sets it to null.
        /// </summary>
        [JsonPropertyName("config")]
        public LayoutConfigDto Config { get; set; } = new();
    }

    /// <summary>
    /// Element type of StampanteInfoDto.Risoluzioni. Dpi values must fit ushort, or deserialization
    /// throws.
    /// </summary>
    public sealed class RisoluzioneStampanteDto
    {
        [JsonPropertyName("dpiX")]
        public ushort DpiX { get; set; }

        [JsonPropertyName("dpiY")]
        public ushort DpiY { get; set; }

        [JsonPropertyName("etichetta")]
        public string Etichetta { get; set; } = string.Empty;
    }

    public sealed class CassettoStampanteDto
    {
        [JsonPropertyName("id")]
        public short Id { get; set; }

        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;
    }

    public sealed class TipoCartaStampanteDto
    {
        [JsonPropertyName("id")]
        public uint Id { get; set; }

        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;
    }

    public sealed class StampanteInfoDto
    {
        [JsonPropertyName("nome")]
        public string Nome { get; set; } = string.Empty;

        [JsonPropertyName("isVirtualPdf")]
        public bool IsVirtualPdf { get; set; }

        /// <summary>
        /// Both capability flags read as true when the JSON omits them.
        /// </summary>
        [JsonPropertyName("supportaColore")]
        public bool SupportaColore { get; set; } = true;

        [JsonPropertyName("supportaFronteRetro")]
        public bool SupportaFronteRetro { get; set; } = true;

        /// <summary>
        /// The four default names apply only when the key is absent; any JSON array replaces them
        /// entirely.
        /// </summary>
        [JsonPropertyName("formatiCarta")]
        public List<string> FormatiCarta { get; set; } = new() { "A3", "A4", "A5", "A6" };

        [JsonPropertyName("risoluzioni")]
        public List<RisoluzioneStampanteDto> Risoluzioni { get; set; } = new();

        [JsonPropertyName("cassetti")]
        public List<CassettoStampanteDto> Cassetti { get; set; } = new();

        [JsonPropertyName("tipiCarta")]
        public List<TipoCartaStampanteDto> TipiCarta { get; set; } = new();
    }

    /// <summary>
    /// Stampanti carries bare names, while Dettagli carries full StampanteInfoDto records. No code
    /// here ties the two lists or Predefinita to each other.
    /// </summary>
    public sealed class StampantiDto
    {
        [JsonPropertyName("stampanti")]
        public List<string> Stampanti { get; set; } = new();

        [JsonPropertyName("predefinita")]
        public string Predefinita { get; set; } = string.Empty;

        [JsonPropertyName("dettagli")]
        public List<StampanteInfoDto> Dettagli { get; set; } = new();
    }

    /// <summary>
    /// Generic result shape. When FileErroreId is set, it uses the same type as CodaItemDto.Id, and
    /// FileErroreNome can carry that entry's name.
    /// </summary>
    public sealed class EsitoOperazioneDto
    {
        [JsonPropertyName("ok")]
        public bool Ok { get; set; }

        [JsonPropertyName("errore")]
        public string? Errore { get; set; }

        [JsonPropertyName("fileErroreId")]
        public ulong? FileErroreId { get; set; }

        [JsonPropertyName("fileErroreNome")]
        public string? FileErroreNome { get; set; }

        [JsonPropertyName("messaggio")]
        public string Messaggio { get; set; } = string.Empty;
    }
}
