// Non-PDF files -> PDF bytes (native core, part 3: Office through LibreOffice, images as one page
// each). Until then every non-PDF file is refused, and the caller names it in `errore`.
#include "core.h"

namespace wz {

bool converti_in_pdf(const std::string&, std::vector<unsigned char>&, std::string& errore) {
    errore = "formato non supportato";
    return false;
}

}  // namespace wz
