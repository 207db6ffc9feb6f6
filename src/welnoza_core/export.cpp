// Sheet ranges and the imposed PDF: one page per face, backs included.
#include "core.h"

#include <cairo-pdf.h>
#include <cstdio>
#include <set>

namespace wz {

std::atomic<bool> g_annulla{false};
const char* const MSG_ANNULLATA = "Stampa annullata dall'utente";

// As ContaFogliValidiInIntervallo: "" = all; "a-b" with open ends (1 / totale), reversed bounds
// swapped, clamped to 1..totale; a single number counts only inside 1..totale.
std::vector<int> parse_intervallo_fogli(const std::string& testo, int totale) {
    std::set<int> sel;
    std::string raw = trim(testo);
    if (raw.empty()) {
        for (int i = 1; i <= totale; i++) sel.insert(i);
    }
    size_t start = 0;
    while (!raw.empty()) {
        size_t comma = raw.find(',', start);
        std::string part = trim(raw.substr(start, comma == std::string::npos ? std::string::npos : comma - start));
        size_t dash = part.find('-');
        int a = 1, b = totale, v;
        if (part.empty()) {
        } else if (dash != std::string::npos) {
            std::string s0 = trim(part.substr(0, dash)), s1 = trim(part.substr(dash + 1));
            if ((s0.empty() || parse_int(s0, a)) && (s1.empty() || parse_int(s1, b)))
                for (int i = std::max(1, std::min(a, b)); i <= std::min(totale, std::max(a, b)); i++) sel.insert(i);
        } else if (parse_int(part, v) && v >= 1 && v <= totale) {
            sel.insert(v);
        }
        if (comma == std::string::npos) break;
        start = comma + 1;
    }
    return std::vector<int>(sel.begin(), sel.end());
}

Esito scrivi_pdf_imposto(const Snapshot& s, const std::vector<int>& fogli, int qualitaDpi, const std::string& path) {
    Esito e;
    const Layout& l = s.layout;
    auto fisici = fogli_fisici(l);
    const int lati = s.cfg.fronteRetro ? 2 : 1;
    cairo_surface_t* pdf = cairo_pdf_surface_create(path.c_str(), l.sheetW, l.sheetH);
    cairo_pdf_surface_set_metadata(pdf, CAIRO_PDF_METADATA_CREATOR, "WelnoZa");
    cairo_t* cr = cairo_create(pdf);
    for (int n : fogli) {
        for (int lato = 0; lato < lati && e.errore.empty(); lato++) {
            if (g_annulla) {
                e.errore = MSG_ANNULLATA;
                break;
            }
            const Cell* celle = &fisici[n - 1]->slot[lato * s.cfg.ppf];
            int fallito;
            if (qualitaDpi == 0) {  // vector: poppler draws the pages' own content into the PDF
                fallito = disegna_facciata(cr, s, celle, true);
            } else {
                double k = qualitaDpi / 72.0;
                cairo_surface_t* img = cairo_image_surface_create(CAIRO_FORMAT_RGB24, (int)std::lround(l.sheetW * k),
                                                                  (int)std::lround(l.sheetH * k));
                cairo_t* ci = cairo_create(img);
                cairo_scale(ci, k, k);
                fallito = disegna_facciata(ci, s, celle, true);
                cairo_destroy(ci);
                cairo_save(cr);
                cairo_scale(cr, 1 / k, 1 / k);
                cairo_set_source_surface(cr, img, 0, 0);
                cairo_paint(cr);
                cairo_restore(cr);
                cairo_surface_destroy(img);
            }
            if (fallito >= 0) {
                const Item& it = s.coda[fallito];
                e.fileErroreId = it.id;
                e.fileErroreNome = it.doc->nome;
                e.errore = "Impossibile leggere le pagine di \"" + it.doc->nome + "\"";
            }
            cairo_show_page(cr);
        }
        if (!e.errore.empty()) break;
    }
    cairo_destroy(cr);
    cairo_surface_finish(pdf);
    if (e.errore.empty() && cairo_surface_status(pdf) != CAIRO_STATUS_SUCCESS)
        e.errore = std::string("Impossibile scrivere il PDF: ") + cairo_status_to_string(cairo_surface_status(pdf));
    cairo_surface_destroy(pdf);
    if (!e.errore.empty()) {
        std::remove(path.c_str());
        return e;
    }
    e.ok = true;
    e.messaggio = "PDF salvato: " + std::to_string(fogli.size()) + " fogli";
    return e;
}

}  // namespace wz
