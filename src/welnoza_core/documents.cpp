// Loading files into Documents. PDFs are read here; every other type goes through the
// converti_in_pdf hook (convert.cpp) and is then handled as the PDF it produced.
#include "core.h"

#include <algorithm>
#include <fstream>
#include <iterator>

namespace wz {

Document::~Document() {
    if (pdf) g_object_unref(pdf);
}

static std::string nome_file(const std::string& percorso) {
    auto pos = percorso.find_last_of("/\\");
    return pos == std::string::npos ? percorso : percorso.substr(pos + 1);
}

DocPtr documento_da_pdf(const std::string& percorso, std::vector<unsigned char> bytes, std::string& errore) {
    GBytes* gb = g_bytes_new(bytes.data(), bytes.size());
    GError* err = nullptr;
    PopplerDocument* pdf = poppler_document_new_from_bytes(gb, nullptr, &err);  // holds its own ref
    g_bytes_unref(gb);
    if (!pdf) {
        errore = "Impossibile aprire \"" + nome_file(percorso) + "\": " + (err ? err->message : "PDF non valido");
        if (err) g_error_free(err);
        return nullptr;
    }
    auto doc = std::make_shared<Document>();
    doc->percorso = percorso;
    doc->nome = nome_file(percorso);
    doc->pdf = pdf;
    doc->numPagine = poppler_document_get_n_pages(pdf);
    if (doc->numPagine <= 0) {
        errore = "\"" + doc->nome + "\" non contiene pagine";
        return nullptr;
    }
    return doc;
}

DocPtr carica_documento(const std::string& percorso, std::string& errore) {
    std::string ext = percorso.substr(std::min(percorso.size(), percorso.find_last_of('.')));
    std::transform(ext.begin(), ext.end(), ext.begin(), ::tolower);
    std::vector<unsigned char> bytes;
    if (ext == ".pdf") {
        std::ifstream f(percorso, std::ios::binary);
        if (!f) {
            errore = "Impossibile leggere \"" + nome_file(percorso) + "\"";
            return nullptr;
        }
        bytes.assign(std::istreambuf_iterator<char>(f), std::istreambuf_iterator<char>());
    } else if (!converti_in_pdf(percorso, bytes, errore)) {
        errore = "Impossibile caricare \"" + nome_file(percorso) + "\": " + errore;
        return nullptr;
    }
    return documento_da_pdf(percorso, std::move(bytes), errore);
}

}  // namespace wz
