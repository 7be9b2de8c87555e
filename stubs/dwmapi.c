/* Stand-in for Windows' dwmapi.dll on machines without Windows: window attributes are accepted
   and change nothing, as there is no desktop window manager to draw title bars. */
#include <stdint.h>

int DwmSetWindowAttribute(intptr_t hwnd, int attr, const void *value, int size) { return 0; }
