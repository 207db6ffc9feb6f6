// Drawing faces with cairo + poppler and handing bitmaps out as straight RGBA.
#include "core.h"

#include <algorithm>
#include <cmath>
#include <cstdlib>

namespace wz {

static const double PT_MM = 72.0 / 25.4;

int disegna_facciata(cairo_t* cr, const Snapshot& s, const Cell* celle, bool stampa) {
    const Layout& l = s.layout;
    const double cw = l.sheetW / l.cols, ch = l.sheetH / l.rows, m = s.cfg.margineMm * PT_MM;
    int fallito = -1;
    cairo_save(cr);
    cairo_rectangle(cr, 0, 0, l.sheetW, l.sheetH);
    cairo_set_source_rgb(cr, 1, 1, 1);
    cairo_fill(cr);
    for (int p = 0; p < s.cfg.ppf; p++) {
        const Cell& c = celle[p];
        double x = (p % l.cols) * cw + m, y = (p / l.cols) * ch + m, w = cw - 2 * m, h = ch - 2 * m;
        if (c.item < 0 || c.page < 0 || w <= 0 || h <= 0) continue;  // empty slot or blank page
        const Item& it = s.coda[c.item];
        std::lock_guard<std::mutex> lock(it.doc->mtx);
        PopplerPage* pg = poppler_document_get_page(it.doc->pdf, c.page);
        if (!pg) {
            fallito = c.item;
            continue;
        }
        double pw, ph;
        poppler_page_get_size(pg, &pw, &ph);
        int rot = rotazione_pagina(it, c.page);
        double rw = rot % 180 ? ph : pw, rh = rot % 180 ? pw : ph;
        double k = s.cfg.scala == "actual" ? 1.0
                 : s.cfg.scala == "fill"   ? std::max(w / rw, h / rh)
                                           : std::min(w / rw, h / rh);
        cairo_save(cr);
        if (!it.aColori) {  // B/W: drawn on opaque white in a group, then its saturation set to 0
            cairo_push_group(cr);
            cairo_set_source_rgb(cr, 1, 1, 1);
            cairo_paint(cr);
        }
        cairo_save(cr);
        cairo_rectangle(cr, x, y, w, h);
        cairo_clip(cr);
        cairo_translate(cr, x + w / 2, y + h / 2);
        cairo_rotate(cr, rot * M_PI / 180);  // y points down: positive angles turn clockwise
        cairo_scale(cr, k, k);
        cairo_translate(cr, -pw / 2, -ph / 2);
        if (stampa) poppler_page_render_for_printing(pg, cr);
        else poppler_page_render(pg, cr);
        cairo_restore(cr);
        if (!it.aColori) {
            cairo_set_operator(cr, CAIRO_OPERATOR_HSL_SATURATION);
            cairo_set_source_rgb(cr, 0.5, 0.5, 0.5);
            cairo_paint(cr);
            cairo_pop_group_to_source(cr);
            cairo_rectangle(cr, x, y, w, h);
            cairo_clip(cr);
            cairo_paint(cr);
        }
        cairo_restore(cr);
        g_object_unref(pg);
    }
    if (s.cfg.crocini) {  // crop marks: outward from each corner of every cell's content area
        double off = std::min(PT_MM, m / 2), len = m > off ? std::min(m - off, 5 * PT_MM) : 3 * PT_MM;
        cairo_set_source_rgb(cr, 0, 0, 0);
        cairo_set_line_width(cr, 0.3);
        for (int p = 0; p < s.cfg.ppf; p++) {
            double x = (p % l.cols) * cw + m, y = (p / l.cols) * ch + m, w = cw - 2 * m, h = ch - 2 * m;
            for (double cx : {x, x + w})
                for (double cy : {y, y + h}) {
                    double dx = cx == x ? -1 : 1, dy = cy == y ? -1 : 1;
                    cairo_move_to(cr, cx + dx * off, cy);
                    cairo_line_to(cr, cx + dx * (off + len), cy);
                    cairo_move_to(cr, cx, cy + dy * off);
                    cairo_line_to(cr, cx, cy + dy * (off + len));
                }
        }
        cairo_stroke(cr);
    }
    cairo_restore(cr);
    return fallito;
}

uint8_t* rgba_da_surface(cairo_surface_t* surf, uint32_t* w, uint32_t* h, size_t* len) {
    *w = *h = 0;
    *len = 0;
    if (cairo_surface_status(surf) != CAIRO_STATUS_SUCCESS) return nullptr;
    cairo_surface_flush(surf);
    int W = cairo_image_surface_get_width(surf), H = cairo_image_surface_get_height(surf);
    int stride = cairo_image_surface_get_stride(surf);
    const unsigned char* src = cairo_image_surface_get_data(surf);
    auto* out = static_cast<uint8_t*>(malloc((size_t)W * H * 4));
    if (!src || !out || W <= 0 || H <= 0) {
        free(out);
        return nullptr;
    }
    for (int y = 0; y < H; y++) {
        auto* row = reinterpret_cast<const uint32_t*>(src + (size_t)y * stride);
        uint8_t* d = out + (size_t)y * W * 4;
        for (int x = 0; x < W; x++, d += 4) {  // premultiplied native-endian ARGB -> straight RGBA
            uint32_t px = row[x], a = px >> 24;
            auto un = [&](uint32_t c) { return (uint8_t)(a ? (c * 255 + a / 2) / a : 0); };
            d[0] = un((px >> 16) & 255);
            d[1] = un((px >> 8) & 255);
            d[2] = un(px & 255);
            d[3] = (uint8_t)a;
        }
    }
    *w = W;
    *h = H;
    *len = (size_t)W * H * 4;
    return out;
}

// Draws the face into a tw x th bitmap where the whole face measures fullW x fullH pixels and the
// bitmap starts at (ox, oy) of it.
static uint8_t* render_regione(const Snapshot& s, size_t faceIdx, int tw, int th, double fullW, double fullH,
                               double ox, double oy, uint32_t* w, uint32_t* h, size_t* len) {
    *w = *h = 0;
    *len = 0;
    if (faceIdx >= s.layout.facce.size() || tw <= 0 || th <= 0) return nullptr;
    cairo_surface_t* surf = cairo_image_surface_create(CAIRO_FORMAT_ARGB32, tw, th);
    cairo_t* cr = cairo_create(surf);
    cairo_translate(cr, -ox, -oy);
    cairo_scale(cr, fullW / s.layout.sheetW, fullH / s.layout.sheetH);
    disegna_facciata(cr, s, s.layout.facce[faceIdx].celle.data(), false);
    cairo_destroy(cr);
    uint8_t* out = rgba_da_surface(surf, w, h, len);
    cairo_surface_destroy(surf);
    return out;
}

uint8_t* render_facciata_rgba(const Snapshot& s, size_t faceIdx, int width, uint32_t* w, uint32_t* h, size_t* len) {
    int H = (int)std::lround(width * s.layout.sheetH / s.layout.sheetW);
    return render_regione(s, faceIdx, width, H, width, H, 0, 0, w, h, len);
}

uint8_t* render_tile_rgba(const Snapshot& s, size_t faceIdx, float x0, float y0, float x1, float y1,
                          int tw, int th, uint32_t* w, uint32_t* h, size_t* len) {
    double fullW = tw / std::max(1e-3, (double)x1 - x0), fullH = th / std::max(1e-3, (double)y1 - y0);
    return render_regione(s, faceIdx, tw, th, fullW, fullH, x0 * fullW, y0 * fullH, w, h, len);
}

// A page as it is in its file (its own /Rotate, no user rotation), in colour, longer side maxSide.
// A page that cannot be read still gets a grey A4-shaped placeholder, so the list keeps its indices.
uint8_t* render_miniatura_rgba(const Snapshot& s, size_t queueIdx, size_t pageIdx, int maxSide,
                               uint32_t* w, uint32_t* h, size_t* len) {
    *w = *h = 0;
    *len = 0;
    if (queueIdx >= s.coda.size() || maxSide <= 0) return nullptr;
    Document& d = *s.coda[queueIdx].doc;
    if ((int)pageIdx >= d.numPagine) return nullptr;
    std::lock_guard<std::mutex> lock(d.mtx);
    PopplerPage* pg = poppler_document_get_page(d.pdf, (int)pageIdx);
    double pw = 210, ph = 297;
    if (pg) poppler_page_get_size(pg, &pw, &ph);
    double k = maxSide / std::max(pw, ph);
    int W = std::max(1, (int)std::lround(pw * k)), H = std::max(1, (int)std::lround(ph * k));
    cairo_surface_t* surf = cairo_image_surface_create(CAIRO_FORMAT_ARGB32, W, H);
    cairo_t* cr = cairo_create(surf);
    if (pg) cairo_set_source_rgb(cr, 1, 1, 1);
    else cairo_set_source_rgb(cr, 0.82, 0.82, 0.82);
    cairo_paint(cr);
    if (pg) {
        cairo_scale(cr, W / pw, H / ph);
        poppler_page_render(pg, cr);
        g_object_unref(pg);
    }
    cairo_destroy(cr);
    uint8_t* out = rgba_da_surface(surf, w, h, len);
    cairo_surface_destroy(surf);
    return out;
}

}  // namespace wz
