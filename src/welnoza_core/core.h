// welnoza_core: internal types and the interfaces between the modules.
//   api.cpp         rp_* exports, engine lock, JSON in and out
//   documents.cpp   loading files into Documents (PDF here; other formats through converti_in_pdf)
//   convert.cpp     converti_in_pdf: non-PDF files (Office, images) -> PDF bytes
//   queue.cpp       page lists, sync/normalisation, trash
//   imposition.cpp  config sanitising, pages -> slots -> sheets -> preview faces, counters
//   render.cpp      cairo drawing of faces and pages, straight RGBA bitmaps
//   export.cpp      sheet ranges, imposed PDF, rp_print_or_export_json dispatch
//   printing.cpp    printer list and printing to a printer
//   icons.cpp       rp_load_icon_rgba
#pragma once

#include <poppler.h>
#include <cairo.h>
#include <gdk-pixbuf/gdk-pixbuf.h>
#include <nlohmann/json.hpp>

#include <atomic>
#include <chrono>
#include <cstdint>
#include <map>
#include <memory>
#include <mutex>
#include <string>
#include <vector>

#define WZ_EXPORT extern "C" __attribute__((visibility("default")))

namespace wz {

using json = nlohmann::json;

// ---- documents ----------------------------------------------------------------------------

// One loaded document. Its PDF bytes stay in RAM as long as a queue item or the trash holds it,
// because the source file may vanish right after AddFiles.
struct Document {
    std::string percorso, nome;
    PopplerDocument* pdf = nullptr;
    int numPagine = 0;
    std::mutex mtx;  // poppler must not work on one document from two threads at once
    ~Document();
};
using DocPtr = std::shared_ptr<Document>;

// Loads a file (any supported type); nullptr and an Italian message in errore on failure.
DocPtr carica_documento(const std::string& percorso, std::string& errore);
// Builds a Document from the bytes of a PDF.
DocPtr documento_da_pdf(const std::string& percorso, std::vector<unsigned char> bytes, std::string& errore);
// Hook for non-PDF files (convert.cpp): fills pdf with the bytes of an equivalent PDF
// (Office through LibreOffice, one page per image) or returns false with a message.
bool converti_in_pdf(const std::string& percorso, std::vector<unsigned char>& pdf, std::string& errore);
// A gdk-pixbuf image as a cairo image surface (also for icons); check its status.
cairo_surface_t* surface_da_pixbuf(GdkPixbuf* pb);

// ---- queue --------------------------------------------------------------------------------

struct Item {  // CodaItemDto
    uint64_t id = 0;
    int copie = 1;
    std::string intervalloPagine = "Tutte";
    bool unisciAlPrecedente = false, aColori = true, bloccaFineFoglio = false;
    std::map<int, int> rotazioniPagine;  // original page index -> degrees clockwise, as received
    std::vector<int> sequenzaPagineCustom;
    DocPtr doc;
    std::vector<int> pagine;  // one copy: original page indices, -1 = intentional blank page
};

std::string trim(const std::string& s);
bool parse_int(const std::string& s, int& out);  // like int.TryParse
std::vector<int> pagine_item(const Item& it);
void normalizza_coda(std::vector<Item>& coda);  // flags, copies, page lists
int rotazione_pagina(const Item& it, int pagina);  // 0/90/180/270
Item item_da_json(const json& j);                   // user fields only, no document
json item_json(const Item& it);

// ---- layout config ------------------------------------------------------------------------

struct Config {  // LayoutConfigDto
    int ppf = 2;
    bool fronteRetro = true;
    std::string formatoCarta = "A4";
    bool crocini = false, opuscolo = false;
    std::vector<int> ordineSlot{0, 2, 3, 1};
    std::string scala = "fit";
    double margineMm = 0;
    bool ribaltamentoVerticale = false;
    int cassettoId = 0;
    uint32_t tipoCartaId = 0;
};

struct Formato { const char* nome; double w, h; };  // portrait, mm
extern const Formato FORMATI[12];                   // the names the UI uses

void sanitizza_config(Config& c);
bool is_busta(const std::string& formato);
std::vector<int> ordine_predefinito(int ppf, bool fronteRetro, bool verticale);

// ---- imposition ---------------------------------------------------------------------------

struct Cell {
    int item = -1;  // queue index; -1 = empty slot
    int page = -1;  // original page index; -1 with item >= 0 = intentional blank page
    bool operator==(const Cell& o) const { return item == o.item && page == o.page; }
};
struct Sheet { std::vector<Cell> slot; };  // S slots: 0..ppf-1 front, ppf..2ppf-1 back (row-major)
struct Block {                            // sheets printed `ripetizioni` times in a row
    std::vector<Sheet> fogli;
    int ripetizioni = 1;
    bool bloccato = false;
};
struct Face {  // InfoFacciataDto
    int foglioInizio = 1, foglioFine = 1, fogliNelBlocco = 1;
    bool isRetro = false, bloccato = false;
    int ripetizioni = 0, gruppo = 0;  // 0 = null
    std::vector<Cell> celle;          // cols*rows cells of this face, row-major as displayed
};
struct Layout {
    double sheetW = 0, sheetH = 0;  // oriented sheet, points
    int cols = 1, rows = 1;
    std::vector<Block> blocchi;
    std::vector<Face> facce;  // preview faces (repeated cycles shown once)
    int totaleFogli = 0, slotVuoti = 0, fogliPieni = 0, mezziFogli = 0, pagineLogiche = 0;
};

Layout imponi(const Config& cfg, const std::vector<Item>& coda);
// Physical sheets in print order (repetitions expanded), sheet n at index n-1.
std::vector<const Sheet*> fogli_fisici(const Layout& l);

// What rendering and export work on: immutable, shared, taken under the engine lock.
struct Snapshot {
    Config cfg;
    std::vector<Item> coda;
    Layout layout;
};
using SnapPtr = std::shared_ptr<const Snapshot>;

// ---- engine ------------------------------------------------------------------------------

struct VoceCestino {
    Item item;
    std::chrono::steady_clock::time_point quando;
};
struct Engine {
    std::mutex mtx;  // guards everything below; long work runs on `snap` outside the lock
    std::string baseDir;  // WELNOZA_BASE_DIR
    Config cfg;
    std::vector<Item> coda;
    std::vector<VoceCestino> cestino;
    uint64_t prossimoId = 1;
    SnapPtr snap;  // last returned state
};
// queue.cpp, called under the engine lock. Both return an error text ("" = none).
std::string sincronizza_coda(Engine& e, const json& lista);
std::string aggiorna_colori(Engine& e, const json& lista);
size_t svuota_cestino(Engine& e, uint64_t maxAgeSecs, size_t maxItems);

// ---- rendering ----------------------------------------------------------------------------

// Draws one face (ppf cells) in sheet points on cr, white paper first. With `stampa` poppler
// renders for printing. Returns the queue index of a document whose page could not be drawn, or -1.
int disegna_facciata(cairo_t* cr, const Snapshot& s, const Cell* celle, bool stampa);
// Bitmap out: malloc'ed straight RGBA (freed by rp_free_bytes), NULL and zero sizes on failure.
uint8_t* rgba_da_surface(cairo_surface_t* surf, uint32_t* w, uint32_t* h, size_t* len);
uint8_t* render_facciata_rgba(const Snapshot& s, size_t faceIdx, int width, uint32_t* w, uint32_t* h, size_t* len);
uint8_t* render_tile_rgba(const Snapshot& s, size_t faceIdx, float x0, float y0, float x1, float y1,
                          int tw, int th, uint32_t* w, uint32_t* h, size_t* len);
uint8_t* render_miniatura_rgba(const Snapshot& s, size_t queueIdx, size_t pageIdx, int maxSide,
                               uint32_t* w, uint32_t* h, size_t* len);

// ---- export and printing ------------------------------------------------------------------

struct Esito {  // EsitoOperazioneDto
    bool ok = false;
    std::string errore, messaggio;
    uint64_t fileErroreId = 0;  // 0 = null
    std::string fileErroreNome;  // "" = null
};
extern std::atomic<bool> g_annulla;  // rp_cancel_print
extern const char* const MSG_ANNULLATA;

std::vector<int> parse_intervallo_fogli(const std::string& testo, int totale);  // ascending, 1-based
// Writes the selected physical sheets (all faces, backs included) as one PDF page per face.
// qualitaDpi 0 keeps vector content; > 0 rasterises each face at that resolution.
Esito scrivi_pdf_imposto(const Snapshot& s, const std::vector<int>& fogli, int qualitaDpi, const std::string& path);
// printing.cpp
json stampanti_json();
Esito stampa_su_stampante(const Snapshot& s, const std::string& stampante, int qualitaDpi, const std::vector<int>& fogli);
// icons.cpp
uint8_t* carica_icona_rgba(const std::string& baseDir, const std::string& nome, uint32_t tw, uint32_t th,
                           uint8_t contrasto, uint32_t* w, uint32_t* h, size_t* len);

}  // namespace wz
