/* Stand-in for Windows' user32.dll on machines without Windows: the functions TellaRex imports,
   answering as a desktop with no other window would. No window is in front and none has a class
   name; a hot key is registered unless the same key is already held by another registration. */
#include <stdint.h>

typedef uint16_t wchar16;
typedef intptr_t hwnd_t;

int AllowSetForegroundWindow(int pid) { return 1; }
int SetForegroundWindow(hwnd_t h) { return 0; }
int IsWindow(hwnd_t h) { return 0; }
int IsIconic(hwnd_t h) { return 0; }
int ShowWindow(hwnd_t h, int cmd) { return 0; }
hwnd_t GetForegroundWindow(void) { return 0; }
hwnd_t FindWindowW(const wchar16 *cls, const wchar16 *title) { return 0; }

int GetClassNameW(hwnd_t h, wchar16 *buf, int n)
{
    if (buf && n > 0) buf[0] = 0;
    return 0;
}

unsigned GetWindowThreadProcessId(hwnd_t h, unsigned *pid)
{
    if (pid) *pid = 0;
    return 0;
}

/* The foreground hook is accepted, and never called: nothing else ever comes to the front. */
hwnd_t SetWinEventHook(unsigned min, unsigned max, hwnd_t mod, void *proc, unsigned pid, unsigned tid, unsigned flags) { return 1; }
int UnhookWinEvent(hwnd_t hook) { return 1; }

/* No input is seen, so the user counts as present. */
typedef struct { unsigned cbSize, dwTime; } LASTINPUTINFO;
int GetLastInputInfo(LASTINPUTINFO *li) { return 0; }

/* Hot keys: one table for this process. */
#define MOD_NOREPEAT 0x4000
static struct { hwnd_t hwnd; int id; unsigned mods, vk; int used; } keys[64];

int RegisterHotKey(hwnd_t hwnd, int id, unsigned mods, unsigned vk)
{
    mods &= ~MOD_NOREPEAT;
    int free = -1;
    for (int i = 0; i < 64; i++)
    {
        if (!keys[i].used) { if (free < 0) free = i; continue; }
        if (keys[i].mods == mods && keys[i].vk == vk) return 0;          /* the key is held */
        if (keys[i].hwnd == hwnd && keys[i].id == id) return 0;          /* the id is taken */
    }
    if (free < 0) return 0;
    keys[free].hwnd = hwnd; keys[free].id = id; keys[free].mods = mods; keys[free].vk = vk; keys[free].used = 1;
    return 1;
}

int UnregisterHotKey(hwnd_t hwnd, int id)
{
    for (int i = 0; i < 64; i++)
        if (keys[i].used && keys[i].hwnd == hwnd && keys[i].id == id) { keys[i].used = 0; return 1; }
    return 0;
}
