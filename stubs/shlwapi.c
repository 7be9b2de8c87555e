/* Stand-in for Windows' shlwapi.dll on machines without Windows: no extension has a preview
   handler, and no stream is opened for one. */
#include <stdint.h>

#define E_FAIL ((int)0x80004005)
#define HRESULT_NO_ASSOCIATION ((int)0x80070483)

int AssocQueryStringW(int flags, int str, const uint16_t *assoc, const uint16_t *extra, uint16_t *out, unsigned *len)
{
    if (out && len && *len > 0) out[0] = 0;
    return HRESULT_NO_ASSOCIATION;
}

int SHCreateStreamOnFileEx(const uint16_t *file, unsigned mode, unsigned attrs, int create, void *tmpl, void **stream)
{
    if (stream) *stream = 0;
    return E_FAIL;
}
