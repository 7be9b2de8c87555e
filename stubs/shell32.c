/* Stand-in for Windows' shell32.dll on machines without Windows: the shell has no item for any
   path, so no icon or thumbnail is ever made from one. */
#include <stdint.h>

#define E_FAIL ((int)0x80004005)

int SHCreateItemFromParsingName(const uint16_t *path, void *bc, const void *riid, void **ppv)
{
    if (ppv) *ppv = 0;
    return E_FAIL;
}
