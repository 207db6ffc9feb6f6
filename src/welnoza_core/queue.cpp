// The queue: page lists of one copy, normalisation, sync with the UI's list, trash.
#include "core.h"

#include <algorithm>
#include <cctype>
#include <set>

namespace wz {

std::string trim(const std::string& s) {
    size_t a = s.find_first_not_of(" \t\r\n"), b = s.find_last_not_of(" \t\r\n");
    return a == std::string::npos ? "" : s.substr(a, b - a + 1);
}

// int.TryParse: optional sign, digits, surrounding blanks.
bool parse_int(const std::string& s, int& out) {
    std::string t = trim(s);
    size_t i = (!t.empty() && (t[0] == '-' || t[0] == '+')) ? 1 : 0;
    if (i == t.size() || t.size() > 11 || !std::all_of(t.begin() + i, t.end(), ::isdigit)) return false;
    long long v = std::stoll(t);
    if (v < INT32_MIN || v > INT32_MAX) return false;
    out = (int)v;
    return true;
}

// The custom sequence wins (negative = blank page); else the range text, as the page selector
// reads it ("" or "Tutte" = all pages; "1, 4-6"; bad tokens skipped), in ascending order.
std::vector<int> pagine_item(const Item& it) {
    int n = it.doc ? it.doc->numPagine : 0;
    std::vector<int> out;
    if (!it.sequenzaPagineCustom.empty()) {
        for (int p : it.sequenzaPagineCustom)
            if (p < 0) out.push_back(-1);
            else if (p < n) out.push_back(p);
        return out;
    }
    std::string testo = trim(it.intervalloPagine), low = testo;
    std::transform(low.begin(), low.end(), low.begin(), ::tolower);
    std::set<int> sel;
    if (testo.empty() || low == "tutte") {
        for (int i = 0; i < n; i++) sel.insert(i);
    } else {
        size_t start = 0;
        while (start <= testo.size()) {
            size_t comma = testo.find(',', start);
            std::string tok = trim(testo.substr(start, comma == std::string::npos ? std::string::npos : comma - start));
            size_t dash = tok.find('-');
            int a, b;
            if (dash != std::string::npos) {
                if (parse_int(tok.substr(0, dash), a) && parse_int(tok.substr(dash + 1), b))
                    for (int i = std::max(a, 1); i <= std::min(b, n); i++) sel.insert(i - 1);
            } else if (parse_int(tok, a) && a >= 1 && a <= n) {
                sel.insert(a - 1);
            }
            if (comma == std::string::npos) break;
            start = comma + 1;
        }
    }
    return std::vector<int>(sel.begin(), sel.end());
}

int rotazione_pagina(const Item& it, int pagina) {
    auto r = it.rotazioniPagine.find(pagina);
    if (r == it.rotazioniPagine.end()) return 0;
    int v = ((r->second % 360) + 360) % 360;
    return (v + 45) / 90 * 90 % 360;
}

void normalizza_coda(std::vector<Item>& coda) {
    for (size_t i = 0; i < coda.size(); i++) {
        auto& it = coda[i];
        it.copie = std::clamp(it.copie, 1, 999);
        if (it.bloccaFineFoglio) {
            it.unisciAlPrecedente = false;
            if (i + 1 < coda.size()) coda[i + 1].unisciAlPrecedente = false;
        }
        it.pagine = pagine_item(it);
    }
    if (!coda.empty()) coda[0].unisciAlPrecedente = false;
}

template <class T>
static T campo(const json& j, const char* k, T def) {
    auto f = j.find(k);
    return f == j.end() || f->is_null() ? def : f->get<T>();
}

Item item_da_json(const json& j) {
    Item it;
    it.id = campo<uint64_t>(j, "id", 0);
    it.copie = campo<int>(j, "copie", 1);
    it.intervalloPagine = campo<std::string>(j, "intervalloPagine", "Tutte");
    it.unisciAlPrecedente = campo<bool>(j, "unisciAlPrecedente", true);
    it.aColori = campo<bool>(j, "aColori", true);
    it.bloccaFineFoglio = campo<bool>(j, "bloccaFineFoglio", false);
    if (auto r = j.find("rotazioniPagine"); r != j.end() && r->is_object())
        for (auto& [k, v] : r->items()) it.rotazioniPagine[std::stoi(k)] = v.get<int>();
    it.sequenzaPagineCustom = campo<std::vector<int>>(j, "sequenzaPagineCustom", {});
    return it;
}

json item_json(const Item& it) {
    json rot = json::object();
    for (auto& [k, v] : it.rotazioniPagine) rot[std::to_string(k)] = v;
    return {{"id", it.id},
            {"percorso", it.doc->percorso},
            {"nome", it.doc->nome},
            {"numPagine", it.doc->numPagine},
            {"copie", it.copie},
            {"intervalloPagine", it.intervalloPagine},
            {"pagineSelezionateCount", (int)it.pagine.size()},
            {"unisciAlPrecedente", it.unisciAlPrecedente},
            {"aColori", it.aColori},
            {"bloccaFineFoglio", it.bloccaFineFoglio},
            {"rotazioniPagine", rot},
            {"sequenzaPagineCustom", it.sequenzaPagineCustom}};
}

// The queue becomes the given list. Documents come from the queue, else from the trash by id,
// else are reloaded from `percorso` (purged items keep their id); items left out go to the trash.
std::string sincronizza_coda(Engine& e, const json& lista) {
    std::vector<Item> nuova;
    std::set<uint64_t> visti;
    std::string errore;
    for (auto& j : lista) {
        Item it = item_da_json(j);
        if (it.id != 0 && !visti.insert(it.id).second) continue;
        auto inCoda = std::find_if(e.coda.begin(), e.coda.end(), [&](const Item& x) { return x.id == it.id; });
        auto inCestino = std::find_if(e.cestino.begin(), e.cestino.end(), [&](const VoceCestino& x) { return x.item.id == it.id; });
        if (it.id != 0 && inCoda != e.coda.end()) {
            it.doc = inCoda->doc;
        } else if (it.id != 0 && inCestino != e.cestino.end()) {
            it.doc = inCestino->item.doc;
            e.cestino.erase(inCestino);
        } else {
            std::string percorso = campo<std::string>(j, "percorso", "");
            if (percorso.empty()) continue;
            std::string err;
            it.doc = carica_documento(percorso, err);
            if (!it.doc) {
                errore += (errore.empty() ? "" : "\n") + err;
                continue;
            }
            if (it.id == 0) it.id = e.prossimoId;
        }
        e.prossimoId = std::max(e.prossimoId, it.id + 1);
        nuova.push_back(std::move(it));
    }
    auto ora = std::chrono::steady_clock::now();
    for (auto& vecchio : e.coda)
        if (!visti.count(vecchio.id)) e.cestino.push_back({std::move(vecchio), ora});
    e.coda = std::move(nuova);
    normalizza_coda(e.coda);
    return errore;
}

// Only aColori changes, so the face structure stays as it is.
std::string aggiorna_colori(Engine& e, const json& lista) {
    for (auto& j : lista)
        for (auto& it : e.coda)
            if (it.id == campo<uint64_t>(j, "id", 0)) it.aColori = campo<bool>(j, "aColori", true);
    return "";
}

// Entries at least maxAgeSecs old go, then the oldest until at most maxItems remain.
size_t svuota_cestino(Engine& e, uint64_t maxAgeSecs, size_t maxItems) {
    size_t prima = e.cestino.size();
    auto ora = std::chrono::steady_clock::now();
    e.cestino.erase(std::remove_if(e.cestino.begin(), e.cestino.end(), [&](const VoceCestino& v) {
                        return ora - v.quando >= std::chrono::seconds(maxAgeSecs);
                    }),
                    e.cestino.end());
    if (e.cestino.size() > maxItems) e.cestino.erase(e.cestino.begin(), e.cestino.end() - maxItems);
    return prima - e.cestino.size();
}

}  // namespace wz
