// Printers (native core, part 2: CUPS). Until then there are no printers and printing reports an
// error; a print job can be made by writing the imposed PDF with scrivi_pdf_imposto to a temp
// file and sending it, checking g_annulla.
#include "core.h"

namespace wz {

json stampanti_json() {
    return {{"stampanti", json::array()}, {"predefinita", ""}, {"dettagli", json::array()}};
}

Esito stampa_su_stampante(const Snapshot&, const std::string& stampante, int, const std::vector<int>&) {
    Esito e;
    e.errore = "Stampa su \"" + stampante + "\" non disponibile";
    return e;
}

}  // namespace wz
