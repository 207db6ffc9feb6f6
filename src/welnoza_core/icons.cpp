// Icons: PNG files under <WELNOZA_BASE_DIR>/assets/icons/, named after the icon (as given,
// lower-cased, spaces as _). No icon art ships, so usually none is found and the UI draws its
// fallback glyphs.
#include "core.h"

#include <algorithm>
#include <filesystem>

namespace wz {

uint8_t* carica_icona_rgba(const std::string& baseDir, const std::string& nome, uint32_t tw, uint32_t th,
                           uint8_t contrasto, uint32_t* w, uint32_t* h, size_t* len) {
    *w = *h = 0;
    *len = 0;
    std::string basso = nome;
    std::transform(basso.begin(), basso.end(), basso.begin(), ::tolower);
    GdkPixbuf* pb = nullptr;
    for (std::string n : {nome, basso}) {
        for (int sottolinea = 0; sottolinea < 2 && !pb; sottolinea++) {
            if (sottolinea) std::replace(n.begin(), n.end(), ' ', '_');
            auto file = std::filesystem::path(baseDir) / "assets" / "icons" / (n + ".png");
            pb = gdk_pixbuf_new_from_file(file.c_str(), nullptr);
        }
    }
    if (!pb || tw == 0 || th == 0) {
        if (pb) g_object_unref(pb);
        return nullptr;
    }
    cairo_surface_t* img = surface_da_pixbuf(pb);
    int iw = gdk_pixbuf_get_width(pb), ih = gdk_pixbuf_get_height(pb);
    g_object_unref(pb);
    cairo_surface_t* surf = cairo_image_surface_create(CAIRO_FORMAT_ARGB32, tw, th);  // transparent
    cairo_t* cr = cairo_create(surf);
    double k = std::min((double)tw / iw, (double)th / ih);  // fitted and centred
    cairo_translate(cr, (tw - iw * k) / 2, (th - ih * k) / 2);
    cairo_scale(cr, k, k);
    cairo_set_source_surface(cr, img, 0, 0);
    cairo_pattern_set_filter(cairo_get_source(cr), CAIRO_FILTER_GOOD);
    cairo_paint(cr);
    if (contrasto == 1 || contrasto == 2) {  // IconContrastMode Light: white; Dark: near-black; else as drawn
        cairo_identity_matrix(cr);
        cairo_set_operator(cr, CAIRO_OPERATOR_IN);  // keeps the alpha, replaces the colour
        if (contrasto == 1) cairo_set_source_rgb(cr, 1, 1, 1);
        else cairo_set_source_rgb(cr, 0x18 / 255.0, 0x1E / 255.0, 0x2A / 255.0);
        cairo_paint(cr);
    }
    cairo_destroy(cr);
    uint8_t* out = cairo_surface_status(img) == CAIRO_STATUS_SUCCESS ? rgba_da_surface(surf, w, h, len) : nullptr;
    cairo_surface_destroy(img);
    cairo_surface_destroy(surf);
    return out;
}

}  // namespace wz
