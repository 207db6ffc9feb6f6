// Imposition: config sanitising, page stream -> slots -> sheets -> preview faces.
#include "core.h"

#include <algorithm>
#include <numeric>

namespace wz {

const Formato FORMATI[12] = {
    {"A3", 297, 420},        {"A4", 210, 297},           {"A5", 148, 210},         {"A6", 105, 148},
    {"Legale", 215.9, 355.6}, {"Cartolina", 100, 148},   {"Busta DL", 110, 220},   {"Busta C5", 162, 229},
    {"Busta C6", 114, 162},  {"Busta B5", 176, 250},     {"Busta #10", 104.8, 241.3}, {"Busta Monarch", 98.4, 190.5},
};

namespace {

const double PT_MM = 72.0 / 25.4;

}  // namespace

bool is_busta(const std::string& formato) { return formato.rfind("Busta", 0) == 0; }

// "Predefinito": each cut piece is a leaf of two consecutive pages; front cell i gets 2i and the
// back cell behind it 2i+1 (horizontal flip: same row, mirrored column; vertical: mirrored row).
std::vector<int> ordine_predefinito(int ppf, bool fronteRetro, bool verticale) {
    std::vector<int> ord(ppf * (fronteRetro ? 2 : 1));
    if (!fronteRetro) {
        std::iota(ord.begin(), ord.end(), 0);
        return ord;
    }
    int cols = ppf == 1 ? 1 : 2, rows = ppf / cols;
    for (int i = 0; i < ppf; i++) {
        int r = i / cols, c = i % cols;
        int dietro = verticale ? (rows - 1 - r) * cols + c : r * cols + (cols - 1 - c);
        ord[i] = 2 * i;
        ord[ppf + dietro] = 2 * i + 1;
    }
    return ord;
}

void sanitizza_config(Config& c) {
    if (c.ppf != 1 && c.ppf != 2 && c.ppf != 4) c.ppf = 2;
    if (is_busta(c.formatoCarta)) {
        c.ppf = 1;
        c.fronteRetro = false;
        c.opuscolo = false;
    }
    if (c.opuscolo) {
        c.ppf = 2;
        c.fronteRetro = true;
        c.ribaltamentoVerticale = false;
    }
    std::vector<int> perm = c.ordineSlot;
    std::sort(perm.begin(), perm.end());
    std::vector<int> id(c.ppf * (c.fronteRetro ? 2 : 1));
    std::iota(id.begin(), id.end(), 0);
    if (perm != id) c.ordineSlot = ordine_predefinito(c.ppf, c.fronteRetro, c.ribaltamentoVerticale);
    c.margineMm = std::clamp(c.margineMm, 0.0, 20.0);
    if (c.scala != "fit" && c.scala != "fill" && c.scala != "actual") c.scala = "fit";
}

Layout imponi(const Config& cfg, const std::vector<Item>& coda) {
    Layout l;
    const int ppf = cfg.ppf, S = ppf * (cfg.fronteRetro ? 2 : 1);
    l.cols = ppf == 1 ? 1 : 2;
    l.rows = ppf / l.cols;

    // ppf 2 and envelopes lie landscape; unknown formats are A4.
    const Formato* f = &FORMATI[1];
    for (auto& x : FORMATI)
        if (cfg.formatoCarta == x.nome) f = &x;
    l.sheetW = f->w * PT_MM;
    l.sheetH = f->h * PT_MM;
    if (ppf == 2 || is_busta(f->nome)) std::swap(l.sheetW, l.sheetH);

    // One group of S pages in sheet order -> a sheet through ordineSlot.
    auto foglio = [&](const std::vector<Cell>& gruppo) {
        Sheet s;
        for (int k : cfg.ordineSlot) s.slot.push_back(k < (int)gruppo.size() ? gruppo[k] : Cell{});
        return s;
    };
    // A page stream -> sheets: S consecutive pages per sheet, or a saddle-stitch booklet.
    auto impagina = [&](const std::vector<Cell>& flusso) {
        std::vector<Sheet> fogli;
        if (cfg.opuscolo) {
            int n = flusso.size(), N = (n + 3) / 4 * 4;
            auto pag = [&](int i) { return i < n ? flusso[i] : Cell{}; };
            for (int k = 0; k < N / 4; k++)
                fogli.push_back(foglio({pag(N - 1 - 2 * k), pag(2 * k), pag(2 * k + 1), pag(N - 2 - 2 * k)}));
        } else {
            for (size_t i = 0; i < flusso.size(); i += S)
                fogli.push_back(foglio(std::vector<Cell>(flusso.begin() + i, flusso.begin() + std::min(flusso.size(), i + S))));
        }
        return fogli;
    };

    // Segments of linked documents flow on shared sheets; a locked document (and, in booklet
    // mode, any document with copies) is imposed alone and its block repeats once per copy.
    std::vector<Cell> flusso;
    auto chiudi = [&] {
        if (!flusso.empty()) l.blocchi.push_back({impagina(flusso), 1, false});
        flusso.clear();
    };
    bool precIsolato = false;
    for (size_t i = 0; i < coda.size(); i++) {
        const Item& it = coda[i];
        bool isolato = it.bloccaFineFoglio || (cfg.opuscolo && it.copie > 1);
        if (i == 0 || !it.unisciAlPrecedente || isolato || precIsolato) chiudi();
        precIsolato = isolato;
        std::vector<Cell> copia;
        for (int p : it.pagine) copia.push_back({(int)i, p});
        int n = copia.size();
        if (n == 0) continue;
        if (isolato) {
            l.blocchi.push_back({impagina(copia), it.copie, it.bloccaFineFoglio});
            continue;
        }
        // Unlocked copies flow collated. Starting on a fresh sheet, every k copies fill whole
        // sheets, so identical cycles of k copies are one repeated block.
        int resto = it.copie;
        if (!cfg.opuscolo && flusso.size() % S == 0) {
            int k = S / std::gcd(n, S), r = it.copie / k;
            if (r >= 2) {
                chiudi();
                std::vector<Cell> ciclo;
                for (int c = 0; c < k; c++) ciclo.insert(ciclo.end(), copia.begin(), copia.end());
                l.blocchi.push_back({impagina(ciclo), r, false});
                resto -= r * k;
            }
        }
        for (int c = 0; c < resto; c++) flusso.insert(flusso.end(), copia.begin(), copia.end());
    }
    chiudi();

    // Preview faces (each repeated cycle once) and counters over physical sheets.
    int G = 1, gruppo = 0;
    for (auto& b : l.blocchi) {
        int B = b.fogli.size(), R = b.ripetizioni;
        if (R >= 2) gruppo++;
        for (int j = 0; j < B; j++) {
            for (int lato = 0; lato < S / ppf; lato++) {
                Face fc;
                fc.foglioInizio = G + j;
                fc.foglioFine = G + j + B * (R - 1);
                fc.fogliNelBlocco = R >= 2 ? B : 1;
                fc.isRetro = lato == 1;
                fc.bloccato = b.bloccato;
                fc.ripetizioni = R >= 2 ? R : 0;
                fc.gruppo = R >= 2 ? gruppo : 0;
                fc.celle.assign(b.fogli[j].slot.begin() + lato * ppf, b.fogli[j].slot.begin() + (lato + 1) * ppf);
                l.facce.push_back(fc);
            }
            int vuoti = std::count(b.fogli[j].slot.begin(), b.fogli[j].slot.end(), Cell{});
            l.slotVuoti += vuoti * R;
            (vuoti ? l.mezziFogli : l.fogliPieni) += R;
        }
        G += B * R;
    }
    l.totaleFogli = G - 1;
    for (auto& it : coda) l.pagineLogiche += it.pagine.size() * it.copie;
    return l;
}

std::vector<const Sheet*> fogli_fisici(const Layout& l) {
    std::vector<const Sheet*> out;
    for (auto& b : l.blocchi)
        for (int r = 0; r < b.ripetizioni; r++)
            for (auto& s : b.fogli) out.push_back(&s);
    return out;
}

}  // namespace wz
