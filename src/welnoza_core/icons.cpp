// Icons (native core, part 3: PNG files under <WELNOZA_BASE_DIR>/assets/icons/). Until then no
// icon is found and the UI draws its fallback glyphs.
#include "core.h"

namespace wz {

uint8_t* carica_icona_rgba(const std::string&, const std::string&, uint32_t, uint32_t, uint8_t,
                           uint32_t* w, uint32_t* h, size_t* len) {
    *w = *h = 0;
    *len = 0;
    return nullptr;
}

}  // namespace wz
