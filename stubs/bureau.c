/* Stand-in for user32.dll and dwmapi.dll, the Windows desktop, which this machine lacks.
   Built as libuser32.so and libdwmapi.so beside the program, where Mono finds them for
   DllImport("user32.dll") and DllImport("dwmapi.dll"). It holds only the functions that the
   program declares, and shows a plain desktop of the new layout: Progman with the icons'
   window (SHELLDLL_DefView) and a WorkerW under it. Nothing is placed or drawn; no window is
   ever in the foreground. Strings arrive as UTF-16 (CharSet.Unicode). */
#include <stdint.h>
#include <stddef.h>

typedef intptr_t HWND;
typedef struct { int gauche, haut, droite, bas; } RECT;
typedef int (*EnumProc)(HWND h, intptr_t l);

enum { PROGMAN = 0x10010, DEFVIEW = 0x10020, WORKERW = 0x10030 };

/* Compare une chaîne UTF-16 à une chaîne ASCII. */
static int egal(const uint16_t *s, const char *a)
{
    if (s == NULL) return 0;
    while (*s && *a && *s == (uint16_t)*a) { s++; a++; }
    return *s == 0 && *a == 0;
}

HWND FindWindow(const uint16_t *classe, const uint16_t *nom)
{
    return egal(classe, "Progman") ? PROGMAN : 0;
}

HWND FindWindowEx(HWND parent, HWND apres, const uint16_t *classe, const uint16_t *nom)
{
    if (parent != PROGMAN || apres != 0) return 0;
    if (egal(classe, "SHELLDLL_DefView")) return DEFVIEW;
    if (egal(classe, "WorkerW")) return WORKERW;
    return 0;
}

intptr_t SendMessageTimeout(HWND h, uint32_t msg, intptr_t w, intptr_t l, uint32_t flags,
    uint32_t delai, intptr_t *res)
{
    *res = 0;
    return 1;
}

/* Progman est la seule fenêtre de haut niveau. */
int EnumWindows(EnumProc f, intptr_t l)
{
    f(PROGMAN, l);
    return 1;
}

HWND SetParent(HWND enfant, HWND parent) { return 0; }

int SetWindowPos(HWND h, HWND apres, int x, int y, int cx, int cy, uint32_t flags) { return 1; }

intptr_t GetWindowLongPtrW(HWND h, int i) { return 0; }

intptr_t SetWindowLongPtrW(HWND h, int i, intptr_t v) { return 0; }

int SetLayeredWindowAttributes(HWND h, uint32_t cle, uint8_t alpha, uint32_t flags) { return 1; }

int MapWindowPoints(HWND de, HWND vers, RECT *pts, int n) { return 0; }

int SystemParametersInfo(uint32_t action, uint32_t p, const uint16_t *v, uint32_t flags) { return 1; }

int IsWindow(HWND h) { return h != 0; }

HWND GetForegroundWindow(void) { return 0; }

int GetWindowRect(HWND h, RECT *r) { r->gauche = r->haut = r->droite = r->bas = 0; return 0; }

int IsZoomed(HWND h) { return 0; }

int IsIconic(HWND h) { return 0; }

int GetClassName(HWND h, uint16_t *s, int n) { if (n > 0) s[0] = 0; return 0; }

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid) { *pid = 0; return 0; }

/* Les identifiants enregistrés vont de 0xC000 à 0xFFFF. */
uint32_t RegisterWindowMessage(const uint16_t *nom) { return 0xC0F0; }

int DwmSetWindowAttribute(HWND h, int attr, const int *val, int taille) { return 0; }
