// Printers and printing through CUPS. Paper sizes, resolutions, trays
// (InputSlot) and media types (MediaType) come from the queue's PPD and go back to CUPS as PPD
// options; tray and media type ids are made from the choice keyword, so a remembered choice keeps
// pointing at the same tray.
#include "core.h"

#include <cups/cups.h>
#include <cups/ppd.h>
#include <unistd.h>

#include <cmath>
#include <cstdio>
#include <cstdlib>

#pragma GCC diagnostic ignored "-Wdeprecated-declarations"  // the PPD API, still how CUPS 2 drives its queues

namespace wz {

namespace {

const double PT_MM = 72.0 / 25.4;

uint32_t hash_chiave(const std::string& s) {  // FNV-1a
    uint32_t h = 2166136261u;
    for (unsigned char c : s) h = (h ^ c) * 16777619u;
    return h;
}
int16_t id_cassetto(const std::string& k) { return (int16_t)(hash_chiave(k) % 32767 + 1); }
uint32_t id_tipo_carta(const std::string& k) { return hash_chiave(k) ? hash_chiave(k) : 1; }

struct Ppd {  // the queue's PPD as the scheduler has it; p is nullptr if it has none
    ppd_file_t* p = nullptr;
    explicit Ppd(const char* stampante) {
        if (const char* f = cupsGetPPD(stampante)) {
            p = ppdOpenFile(f);
            unlink(f);
        }
    }
    ~Ppd() {
        if (p) ppdClose(p);
    }
    std::vector<ppd_choice_t*> scelte(const char* opzione) const {
        std::vector<ppd_choice_t*> out;
        if (ppd_option_t* o = p ? ppdFindOption(p, opzione) : nullptr)
            for (int i = 0; i < o->num_choices; i++) out.push_back(&o->choices[i]);
        return out;
    }
    // The PageSize of w x h mm (either way round, 1 mm of slack), nullptr if there is none.
    const char* pagina(double w, double h) const {
        const double lato = std::min(w, h) * PT_MM, lungo = std::max(w, h) * PT_MM;
        for (int i = 0; p && i < p->num_sizes; i++)
            if (std::abs(p->sizes[i].width - lato) <= PT_MM && std::abs(p->sizes[i].length - lungo) <= PT_MM)
                return p->sizes[i].name;
        return nullptr;
    }
};

json stampante_json(const cups_dest_t& d) {
    const char* tipo = cupsGetOption("printer-type", d.num_options, d.options);
    const int flag = tipo ? atoi(tipo) : 0;
    std::string nome = d.name;
    for (char& c : nome) c = (char)toupper((unsigned char)c);
    // A virtual PDF printer is exported by the core: every face and format can be written, duplex included
    // (an empty formatiCarta means all formats to the UI).
    const bool virtuale = nome.find("PDF") != std::string::npos;
    json j = {{"nome", d.name},
              {"isVirtualPdf", virtuale},
              {"supportaColore", (flag & CUPS_PRINTER_COLOR) != 0},
              {"supportaFronteRetro", virtuale || (flag & CUPS_PRINTER_DUPLEX) != 0},
              {"formatiCarta", json::array()},
              {"risoluzioni", json::array()},
              {"cassetti", json::array()},
              {"tipiCarta", json::array()}};
    Ppd ppd(d.name);
    for (auto& f : FORMATI)
        if (!virtuale && ppd.pagina(f.w, f.h)) j["formatiCarta"].push_back(f.nome);
    for (ppd_choice_t* c : ppd.scelte("Resolution")) {  // "600dpi", "600x1200dpi"
        int x, y, n = sscanf(c->choice, "%dx%d", &x, &y);
        if (n >= 1) j["risoluzioni"].push_back({{"dpiX", x}, {"dpiY", n == 2 ? y : x}, {"etichetta", c->text}});
    }
    for (ppd_choice_t* c : ppd.scelte("InputSlot"))
        j["cassetti"].push_back({{"id", id_cassetto(c->choice)}, {"nome", c->text}});
    for (ppd_choice_t* c : ppd.scelte("MediaType"))
        j["tipiCarta"].push_back({{"id", id_tipo_carta(c->choice)}, {"nome", c->text}});
    return j;
}

}  // namespace

json stampanti_json() {
    json j = {{"stampanti", json::array()}, {"predefinita", ""}, {"dettagli", json::array()}};
    cups_dest_t* dests;
    int n = cupsGetDests2(CUPS_HTTP_DEFAULT, &dests);
    for (int i = 0; i < n; i++) {
        if (dests[i].instance) continue;  // lpoptions instances are option sets of a queue listed already
        j["stampanti"].push_back(dests[i].name);
        if (dests[i].is_default) j["predefinita"] = dests[i].name;
        j["dettagli"].push_back(stampante_json(dests[i]));
    }
    cupsFreeDests(n, dests);
    return j;
}

// One CUPS job, created first so that it shows up at once; the imposed PDF is written to a temp
// file (checking g_annulla between faces) and sent. On a cancel or an error the job is cancelled.
Esito stampa_su_stampante(const Snapshot& s, const std::string& stampante, int qualitaDpi, const std::vector<int>& fogli) {
    Esito e;
    const Config& c = s.cfg;
    const char* nome = stampante.c_str();
    cups_dest_t* d = cupsGetNamedDest(CUPS_HTTP_DEFAULT, nome, nullptr);
    if (!d) {
        e.errore = "Stampante \"" + stampante + "\" non trovata";
        return e;
    }
    cupsFreeDests(1, d);
    Ppd ppd(nome);
    int no = 0;
    cups_option_t* opz = nullptr;
    if (const char* pagina = ppd.pagina(s.layout.sheetW / PT_MM, s.layout.sheetH / PT_MM))
        no = cupsAddOption("PageSize", pagina, no, &opz);
    // The flip turns the sheet round the displayed vertical axis ("Libro") or the horizontal one:
    // the long edge of portrait faces and the short edge of landscape ones, or the other way round.
    const bool orizzontale = s.layout.sheetW > s.layout.sheetH;
    no = cupsAddOption(CUPS_SIDES, !c.fronteRetro ? CUPS_SIDES_ONE_SIDED
                                   : orizzontale == c.ribaltamentoVerticale ? CUPS_SIDES_TWO_SIDED_PORTRAIT
                                                                            : CUPS_SIDES_TWO_SIDED_LANDSCAPE,
                       no, &opz);
    auto fisici = fogli_fisici(s.layout);
    bool colore = false;
    for (int f : fogli)
        for (const Cell& cella : fisici[f - 1]->slot) colore |= cella.item >= 0 && s.coda[cella.item].aColori;
    if (!colore) no = cupsAddOption(CUPS_PRINT_COLOR_MODE, CUPS_PRINT_COLOR_MODE_MONOCHROME, no, &opz);
    for (ppd_choice_t* x : ppd.scelte("InputSlot"))
        if (c.cassettoId != 0 && id_cassetto(x->choice) == c.cassettoId) no = cupsAddOption("InputSlot", x->choice, no, &opz);
    for (ppd_choice_t* x : ppd.scelte("MediaType"))
        if (c.tipoCartaId != 0 && id_tipo_carta(x->choice) == c.tipoCartaId) no = cupsAddOption("MediaType", x->choice, no, &opz);
    for (ppd_choice_t* x : ppd.scelte("Resolution"))
        if (qualitaDpi != 0 && atoi(x->choice) == qualitaDpi) no = cupsAddOption("Resolution", x->choice, no, &opz);

    std::string titolo = "WelnoZa - " + s.coda[0].doc->nome;
    if (s.coda.size() > 1) titolo += " (+" + std::to_string(s.coda.size() - 1) + ")";
    int job = cupsCreateJob(CUPS_HTTP_DEFAULT, nome, titolo.c_str(), no, opz);
    cupsFreeOptions(no, opz);
    if (job == 0) {
        e.errore = "Stampa su \"" + stampante + "\" non riuscita: " + cupsLastErrorString();
        return e;
    }
    char tmp[] = "/tmp/welnoza-stampa-XXXXXX";
    close(mkstemp(tmp));
    e = scrivi_pdf_imposto(s, fogli, qualitaDpi, tmp);
    if (FILE* pdf = e.ok ? fopen(tmp, "rb") : nullptr) {
        if (cupsStartDocument(CUPS_HTTP_DEFAULT, nome, job, titolo.c_str(), CUPS_FORMAT_PDF, 1) == HTTP_STATUS_CONTINUE) {
            char buf[65536];
            size_t letti;
            while ((letti = fread(buf, 1, sizeof buf, pdf)) > 0 &&
                   cupsWriteRequestData(CUPS_HTTP_DEFAULT, buf, letti) == HTTP_STATUS_CONTINUE) {
            }
        }
        fclose(pdf);
        if (cupsFinishDocument(CUPS_HTTP_DEFAULT, nome) != IPP_STATUS_OK)
            e = Esito{false, "Stampa su \"" + stampante + "\" non riuscita: " + cupsLastErrorString()};
    }
    std::remove(tmp);
    if (!e.ok) cupsCancelJob2(CUPS_HTTP_DEFAULT, nome, job, 0);
    else e.messaggio = "Stampa inviata: " + std::to_string(fogli.size()) + " fogli";
    return e;
}

}  // namespace wz
