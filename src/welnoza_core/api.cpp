// The rp_* exports declared by src/Interop/NativeCore.cs: engine lock, JSON in and out.
// Every state call returns the full StatoCodaDto, with ok=false and `errore` when something failed.
#include "core.h"

#include <cstdlib>
#include <cstring>

using namespace wz;

namespace {

char* stringa(const json& j) { return strdup(j.dump(-1, ' ', false, json::error_handler_t::replace).c_str()); }
std::string testo(const char* s) { return s ? s : ""; }
json nullabile(int v, bool presente) { return presente ? json(v) : json(nullptr); }

// Sanitises the config and rebuilds the snapshot that renders and the next state read.
void ricalcola(Engine& e) {
    sanitizza_config(e.cfg);
    auto s = std::make_shared<Snapshot>();
    s->cfg = e.cfg;
    s->coda = e.coda;
    s->layout = imponi(s->cfg, s->coda);
    e.snap = s;
}

Config config_da_json(const json& j) {
    Config c;
    c.ppf = j.value("paginePerFoglio", 2);
    c.fronteRetro = j.value("fronteRetro", true);
    c.formatoCarta = j.value("formatoCarta", std::string("A4"));
    c.crocini = j.value("stampaCrociniTaglio", false);
    c.opuscolo = j.value("modalitaOpuscolo", false);
    c.ordineSlot = j.value("ordineSlot", std::vector<int>{0, 2, 3, 1});
    c.scala = j.value("modalitaScala", std::string("fit"));
    c.margineMm = j.value("margineMm", 0.0);
    c.ribaltamentoVerticale = j.value("ribaltamentoVerticale", false);
    c.cassettoId = j.value("cassettoId", 0);
    c.tipoCartaId = j.value("tipoCartaId", 0u);
    return c;
}

json config_json(const Config& c) {
    return {{"paginePerFoglio", c.ppf},     {"fronteRetro", c.fronteRetro},
            {"formatoCarta", c.formatoCarta}, {"stampaCrociniTaglio", c.crocini},
            {"modalitaOpuscolo", c.opuscolo}, {"ordineSlot", c.ordineSlot},
            {"modalitaScala", c.scala},     {"margineMm", c.margineMm},
            {"ribaltamentoVerticale", c.ribaltamentoVerticale}, {"cassettoId", c.cassettoId},
            {"tipoCartaId", c.tipoCartaId}};
}

json stato_json(const Snapshot& s, bool ok, const std::string& errore) {
    const Layout& l = s.layout;
    json coda = json::array(), facce = json::array();
    for (auto& it : s.coda) coda.push_back(item_json(it));
    for (auto& f : l.facce) {
        json file = json::array(), bw = json::array();
        for (auto& c : f.celle) {
            file.push_back(nullabile(c.item, c.item >= 0));
            bw.push_back(c.item >= 0 && !s.coda[c.item].aColori);
        }
        facce.push_back({{"foglioInizio", f.foglioInizio},
                         {"foglioFine", f.foglioFine},
                         {"fogliNelBlocco", f.fogliNelBlocco},
                         {"totaleFogliFisici", l.totaleFogli},
                         {"isRetro", f.isRetro},
                         {"ripetizioniFoglio", nullabile(f.ripetizioni, f.ripetizioni > 0)},
                         {"bwSinistra", bw[0]},
                         {"bwDestra", bw.size() > 1 ? bw[1] : json(false)},
                         {"fileSinistra", file[0]},
                         {"fileDestra", file.size() > 1 ? file[1] : json(nullptr)},
                         {"bwCelle", bw},
                         {"fileCelle", file},
                         {"bloccatoLucchetto", f.bloccato},
                         {"gruppoRipetutoId", nullabile(f.gruppo, f.gruppo > 0)}});
    }
    return {{"ok", ok},
            {"errore", errore.empty() ? json(nullptr) : json(errore)},
            {"totalePagineLogiche", l.pagineLogiche},
            {"totaleFogliFisici", l.totaleFogli},
            {"mezziFogli", l.mezziFogli},
            {"fogliPieni", l.fogliPieni},
            {"slotVuotiTotali", l.slotVuoti},
            {"totaleFacciateAnteprima", (int)l.facce.size()},
            {"messaggio", std::to_string(s.coda.size()) + " file in coda"},
            {"coda", coda},
            {"infoFacciate", facce},
            {"config", config_json(s.cfg)}};
}

// Runs `f` (which returns an error text) under the engine lock, rebuilds the layout and returns
// the full state; a malformed request leaves the state as it was and is reported in `errore`.
template <class F>
char* con_stato(void* engine, F&& f, bool okConErrore = false) {
    auto& e = *static_cast<Engine*>(engine);
    std::lock_guard<std::mutex> lock(e.mtx);
    std::string errore;
    try {
        errore = f(e);
    } catch (const std::exception& ex) {
        errore = std::string("Richiesta non valida: ") + ex.what();
        okConErrore = false;
    }
    ricalcola(e);
    return stringa(stato_json(*e.snap, errore.empty() || okConErrore, errore));
}

SnapPtr snapshot(void* engine) {
    auto& e = *static_cast<Engine*>(engine);
    std::lock_guard<std::mutex> lock(e.mtx);
    return e.snap;
}

}  // namespace

WZ_EXPORT void* rp_engine_new(void) {
    try {
        auto* e = new Engine();
        e->baseDir = testo(getenv("WELNOZA_BASE_DIR"));
        ricalcola(*e);
        return e;
    } catch (...) {
        return nullptr;
    }
}

WZ_EXPORT void rp_engine_free(void* engine) { delete static_cast<Engine*>(engine); }
WZ_EXPORT void rp_free_string(char* s) { free(s); }
WZ_EXPORT void rp_free_bytes(uint8_t* p, size_t) { free(p); }
WZ_EXPORT void rp_cancel_print(void) { g_annulla = true; }
WZ_EXPORT char* rp_get_printers_json(void*) { return stringa(stampanti_json()); }

WZ_EXPORT char* rp_get_state_json(void* engine) {
    return con_stato(engine, [](Engine&) { return std::string(); });
}

WZ_EXPORT size_t rp_purge_trash(void* engine, uint64_t maxAgeSecs, size_t maxItems) {
    auto& e = *static_cast<Engine*>(engine);
    std::lock_guard<std::mutex> lock(e.mtx);
    return svuota_cestino(e, maxAgeSecs, maxItems);
}

WZ_EXPORT char* rp_set_layout_config_json(void* engine, const char* configJson) {
    return con_stato(engine, [&](Engine& e) {
        e.cfg = config_da_json(json::parse(testo(configJson)));
        return std::string();
    });
}

WZ_EXPORT char* rp_add_files_json(void* engine, const char* pathsJson, size_t ppf) {
    // Files are read and converted outside the lock: conversions can take a while.
    std::vector<DocPtr> docs;
    std::string errori;
    try {
        for (auto& p : json::parse(testo(pathsJson))) {
            std::string err;
            if (auto d = carica_documento(p.get<std::string>(), err)) docs.push_back(d);
            else errori += (errori.empty() ? "" : "\n") + err;
        }
    } catch (const std::exception& ex) {
        errori = std::string("Richiesta non valida: ") + ex.what();
    }
    return con_stato(
        engine,
        [&](Engine& e) {
            for (auto& d : docs) {
                Item it;
                it.id = e.prossimoId++;
                it.doc = d;
                e.coda.push_back(std::move(it));
            }
            e.cfg.ppf = (int)ppf;
            normalizza_coda(e.coda);
            return errori;
        },
        !docs.empty());
}

WZ_EXPORT char* rp_sync_queue_json(void* engine, const char* queueJson, size_t ppf) {
    return con_stato(engine, [&](Engine& e) {
        json lista = json::parse(testo(queueJson));
        e.cfg.ppf = (int)ppf;
        return sincronizza_coda(e, lista);
    });
}

WZ_EXPORT char* rp_update_colors_only_json(void* engine, const char* queueJson) {
    return con_stato(engine, [&](Engine& e) { return aggiorna_colori(e, json::parse(testo(queueJson))); });
}

WZ_EXPORT uint8_t* rp_render_sheet_rgba(void* engine, size_t faceIdx, int32_t targetWidth, uint32_t* w, uint32_t* h,
                                        size_t* len) {
    return render_facciata_rgba(*snapshot(engine), faceIdx, targetWidth, w, h, len);
}

WZ_EXPORT uint8_t* rp_render_sheet_tile_rgba(void* engine, size_t faceIdx, float x0, float y0, float x1, float y1,
                                             int32_t tileW, int32_t tileH, uint32_t* w, uint32_t* h, size_t* len) {
    return render_tile_rgba(*snapshot(engine), faceIdx, x0, y0, x1, y1, tileW, tileH, w, h, len);
}

WZ_EXPORT uint8_t* rp_render_page_thumb_rgba(void* engine, size_t queueIdx, size_t pageIdx, int32_t maxSide,
                                             uint32_t* w, uint32_t* h, size_t* len) {
    return render_miniatura_rgba(*snapshot(engine), queueIdx, pageIdx, maxSide, w, h, len);
}

WZ_EXPORT char* rp_print_or_export_json(void* engine, const char* printerName, size_t ppf, uint16_t qualitaDpi,
                                        const char* exportPdfPath, const char* sheetRange) {
    g_annulla = false;
    SnapPtr s;
    {
        auto& e = *static_cast<Engine*>(engine);
        std::lock_guard<std::mutex> lock(e.mtx);
        if ((int)ppf != e.cfg.ppf) {
            e.cfg.ppf = (int)ppf;
            ricalcola(e);
        }
        s = e.snap;
    }
    Esito r;
    std::vector<int> fogli = parse_intervallo_fogli(testo(sheetRange), s->layout.totaleFogli);
    if (s->coda.empty()) r.errore = "La coda è vuota";
    else if (fogli.empty()) r.errore = "Nessun foglio valido nell'intervallo \"" + testo(sheetRange) + "\"";
    else if (!testo(exportPdfPath).empty()) r = scrivi_pdf_imposto(*s, fogli, qualitaDpi, testo(exportPdfPath));
    else r = stampa_su_stampante(*s, testo(printerName), qualitaDpi, fogli);
    return stringa({{"ok", r.ok},
                    {"errore", r.errore.empty() ? json(nullptr) : json(r.errore)},
                    {"fileErroreId", r.fileErroreId ? json(r.fileErroreId) : json(nullptr)},
                    {"fileErroreNome", r.fileErroreNome.empty() ? json(nullptr) : json(r.fileErroreNome)},
                    {"messaggio", r.messaggio}});
}

WZ_EXPORT uint8_t* rp_load_icon_rgba(void* engine, const char* iconName, uint32_t targetW, uint32_t targetH,
                                     uint8_t contrastMode, uint32_t* w, uint32_t* h, size_t* len) {
    return carica_icona_rgba(static_cast<Engine*>(engine)->baseDir, testo(iconName), targetW, targetH, contrastMode,
                             w, h, len);
}
