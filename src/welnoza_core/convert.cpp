// Non-PDF files -> PDF bytes. Word, PowerPoint and ODF go through LibreOffice headless into a
// temporary folder; images are read by gdk-pixbuf and become one page, sized from their DPI (96
// when they have none). On failure the caller names the file in `errore`.
#include "core.h"

#include <cairo-pdf.h>

#include <algorithm>
#include <filesystem>
#include <fstream>
#include <iterator>

namespace wz {

cairo_surface_t* surface_da_pixbuf(GdkPixbuf* pb) {
    int W = gdk_pixbuf_get_width(pb), H = gdk_pixbuf_get_height(pb);
    int n = gdk_pixbuf_get_n_channels(pb), rs = gdk_pixbuf_get_rowstride(pb);
    bool alfa = gdk_pixbuf_get_has_alpha(pb);
    cairo_surface_t* surf = cairo_image_surface_create(alfa ? CAIRO_FORMAT_ARGB32 : CAIRO_FORMAT_RGB24, W, H);
    if (cairo_surface_status(surf) != CAIRO_STATUS_SUCCESS) return surf;
    const guchar* src = gdk_pixbuf_read_pixels(pb);
    unsigned char* dst = cairo_image_surface_get_data(surf);
    int ds = cairo_image_surface_get_stride(surf);
    for (int y = 0; y < H; y++) {
        auto* row = reinterpret_cast<uint32_t*>(dst + (size_t)y * ds);
        for (int x = 0; x < W; x++) {  // straight RGB(A) -> premultiplied native-endian ARGB
            const guchar* p = src + (size_t)y * rs + (size_t)x * n;
            uint32_t a = alfa ? p[3] : 255;
            auto pm = [&](uint32_t c) { return (c * a + 127) / 255; };
            row[x] = a << 24 | pm(p[0]) << 16 | pm(p[1]) << 8 | pm(p[2]);
        }
    }
    cairo_surface_mark_dirty(surf);
    return surf;
}

static cairo_status_t scrivi_in_vettore(void* v, const unsigned char* data, unsigned int n) {
    auto* pdf = static_cast<std::vector<unsigned char>*>(v);
    pdf->insert(pdf->end(), data, data + n);
    return CAIRO_STATUS_SUCCESS;
}

static bool converti_immagine(const std::string& percorso, std::vector<unsigned char>& pdf, std::string& errore) {
    GError* err = nullptr;
    GdkPixbuf* letto = gdk_pixbuf_new_from_file(percorso.c_str(), &err);
    if (!letto) {
        errore = err ? err->message : "immagine non leggibile";
        if (err) g_error_free(err);
        return false;
    }
    auto dpi = [&](const char* chiave) {
        const char* v = gdk_pixbuf_get_option(letto, chiave);
        int d = v ? atoi(v) : 0;
        return d > 0 ? d : 96;
    };
    double dpiX = dpi("x-dpi"), dpiY = dpi("y-dpi");
    GdkPixbuf* pb = gdk_pixbuf_apply_embedded_orientation(letto);  // EXIF rotation of photos
    g_object_unref(letto);
    int W = gdk_pixbuf_get_width(pb), H = gdk_pixbuf_get_height(pb);
    cairo_surface_t* img = surface_da_pixbuf(pb);
    g_object_unref(pb);
    cairo_surface_t* surf = cairo_pdf_surface_create_for_stream(scrivi_in_vettore, &pdf, W * 72.0 / dpiX, H * 72.0 / dpiY);
    cairo_t* cr = cairo_create(surf);
    cairo_scale(cr, 72.0 / dpiX, 72.0 / dpiY);
    cairo_set_source_surface(cr, img, 0, 0);
    cairo_paint(cr);
    cairo_destroy(cr);
    cairo_surface_finish(surf);
    bool ok = cairo_surface_status(img) == CAIRO_STATUS_SUCCESS && cairo_surface_status(surf) == CAIRO_STATUS_SUCCESS;
    cairo_surface_destroy(surf);
    cairo_surface_destroy(img);
    if (!ok) errore = "immagine troppo grande";
    return ok;
}

static bool converti_office(const std::string& percorso, std::vector<unsigned char>& pdf, std::string& errore) {
    gchar* dir = g_dir_make_tmp("welnoza-XXXXXX", nullptr);
    if (!dir) {
        errore = "impossibile creare una cartella temporanea";
        return false;
    }
    std::filesystem::path cartella(dir);
    g_free(dir);
    // A profile of its own, so that a LibreOffice already open does not take over the conversion.
    gchar* uri = g_filename_to_uri((cartella / "profilo").c_str(), nullptr, nullptr);
    std::string profilo = std::string("-env:UserInstallation=") + uri;
    g_free(uri);
    std::string uscita = (cartella / "pdf").string();
    const char* argv[] = {"soffice", profilo.c_str(), "--headless", "--convert-to", "pdf", "--outdir",
                          uscita.c_str(), percorso.c_str(), nullptr};
    GError* err = nullptr;
    bool avviato = g_spawn_sync(nullptr, const_cast<gchar**>(argv), nullptr,
                                GSpawnFlags(G_SPAWN_SEARCH_PATH | G_SPAWN_STDOUT_TO_DEV_NULL | G_SPAWN_STDERR_TO_DEV_NULL),
                                nullptr, nullptr, nullptr, nullptr, nullptr, &err);
    std::ifstream f(cartella / "pdf" / std::filesystem::path(percorso).filename().replace_extension(".pdf"),
                    std::ios::binary);
    if (f) pdf.assign(std::istreambuf_iterator<char>(f), std::istreambuf_iterator<char>());
    f.close();
    std::error_code ec;
    std::filesystem::remove_all(cartella, ec);
    if (!avviato) {
        errore = std::string("LibreOffice non disponibile (") + (err ? err->message : "soffice") + ")";
        if (err) g_error_free(err);
        return false;
    }
    if (pdf.empty()) errore = "conversione con LibreOffice non riuscita";
    return !pdf.empty();
}

bool converti_in_pdf(const std::string& percorso, std::vector<unsigned char>& pdf, std::string& errore) {
    std::string ext = std::filesystem::path(percorso).extension().string();
    std::transform(ext.begin(), ext.end(), ext.begin(), ::tolower);
    static const char* const office[] = {".doc", ".docx", ".ppt", ".pptx", ".odt", ".odp"};
    if (std::find(std::begin(office), std::end(office), ext) != std::end(office))
        return converti_office(percorso, pdf, errore);
    return converti_immagine(percorso, pdf, errore);
}

}  // namespace wz
