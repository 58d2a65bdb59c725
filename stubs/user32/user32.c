/* Stand-in for Windows' user32.dll on Linux, built by gcc into libuser32.dll.so. .NET binds the exact
   export names below (no A/W suffix) and passes text as UTF-16.
   - MessageBox, which TALLENO.exe (Launcher/src/Launcher.cs) calls: prints caption and text to stderr and
     answers OK (1), since there is no desktop to show a box on.
   - The window calls of the game client's WindowShell and Notifier (TalleNoApp/src): there is no real
     window, only a plain window state that the calls read and change consistently. One main window (class
     UnityWndClass, this process's) with its rect, visible/minimised flags and styles; windows the program
     creates over its own registered classes (the toast card), whose window procedure is called for
     UpdateWindow (WM_PAINT) and clicks; which window is in the foreground; a 1920x1080 desktop with a
     40-pixel taskbar. DrawText prints what is drawn to stderr as "[<class>] line | line".
   - The stand-in's own exports, not user32, through which the player and tests act as the desktop's user:
     standin_click_toast() clicks the shown card, standin_set_foreground(on) brings the main window to the
     front (restoring it, as the taskbar button does) or puts another program in front, standin_print_window()
     prints the main window's state to stderr as "[window] …". */
#include <stdio.h>
#include <stdint.h>
#include <string.h>
#include <unistd.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef intptr_t (*WNDPROC)(void *h, uint32_t msg, uintptr_t w, intptr_t l);
typedef struct {
    uint32_t cbSize, style; WNDPROC proc; int32_t clsExtra, wndExtra;
    void *instance, *icon, *cursor, *background; const uint16_t *menuName, *className; void *iconSm;
} WNDCLASSEX;
typedef struct { void *hdc; int32_t erase; RECT paint; int32_t restore, incUpdate; uint8_t reserved[32]; } PAINTSTRUCT;

enum { WS_VISIBLE = 0x10000000, WS_MINIMIZE = 0x20000000, WS_POPUP = (int32_t)0x80000000, WS_EX_TOPMOST = 0x8 };
enum { WM_PAINT = 0xF, WM_NCLBUTTONDOWN = 0xA1, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, HTCAPTION = 2 };
enum { SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_NOZORDER = 0x4, SWP_NOACTIVATE = 0x10, SWP_SHOWWINDOW = 0x40, SWP_HIDEWINDOW = 0x80 };

#define MAXWIN 4
#define MAXCLS 4
#define MAXICON 16
#define NAMELEN 128

static struct win { uint16_t cls[NAMELEN], title[NAMELEN]; RECT rc; int alive, visible, iconic; uint32_t style, ex; WNDPROC proc; } wins[MAXWIN] = {
    /* the game's own window: a 380x640 borderless popup centred on the screen, in front */
    { u"UnityWndClass", u"TalleNo", { 770, 220, 1150, 860 }, 1, 1, 0, WS_POPUP, 0, 0 },
};
static struct { uint16_t name[NAMELEN]; WNDPROC proc; int used; } classes[MAXCLS];
static struct { int32_t w, h; int used; } icons[MAXICON];
static void *foreground = (void *)0x10010;
static const RECT workArea = { 0, 0, 1920, 1040 };

static void *hwnd_of(int i) { return (void *)(uintptr_t)(0x10010 + 16 * i); }
static void *hdc_of(int i) { return (void *)(uintptr_t)(0x30010 + 16 * i); }
static void *hicon_of(int i) { return (void *)(uintptr_t)(0x20010 + 16 * i); }
static struct win *win_of(void *h)
{
    uintptr_t v = (uintptr_t)h - 0x10010;
    return v % 16 == 0 && v / 16 < MAXWIN && wins[v / 16].alive ? &wins[v / 16] : NULL;
}
static struct win *win_of_dc(void *dc)
{
    uintptr_t v = (uintptr_t)dc - 0x30010;
    return v % 16 == 0 && v / 16 < MAXWIN && wins[v / 16].alive ? &wins[v / 16] : NULL;
}
static int icon_of(void *icon)
{
    uintptr_t v = (uintptr_t)icon - 0x20010;
    return v % 16 == 0 && v / 16 < MAXICON && icons[v / 16].used ? (int)(v / 16) : -1;
}
static int eq16(const uint16_t *a, const uint16_t *b)
{
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}
static void copy16(uint16_t *dst, const uint16_t *src)
{
    int i = 0;
    for (; src && src[i] && i < NAMELEN - 1; i++) dst[i] = src[i];
    dst[i] = 0;
}

/* UTF-16 to stderr as UTF-8; n < 0 runs to the terminating zero. Line breaks print as " | ". */
static void put_utf16(const uint16_t *s, int n)
{
    for (; s && (n < 0 ? *s : n-- > 0); s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00), n--;
        if (c == '\r') continue;
        if (c == '\n') fputs(" | ", stderr);
        else if (c < 0x80) fputc((int)c, stderr);
        else if (c < 0x800) fprintf(stderr, "%c%c", 0xC0 | (c >> 6), 0x80 | (c & 0x3F));
        else if (c < 0x10000) fprintf(stderr, "%c%c%c", 0xE0 | (c >> 12), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
        else fprintf(stderr, "%c%c%c%c", 0xF0 | (c >> 18), 0x80 | ((c >> 12) & 0x3F), 0x80 | ((c >> 6) & 0x3F), 0x80 | (c & 0x3F));
    }
}

int MessageBox(void *owner, const uint16_t *text, const uint16_t *caption, unsigned type)
{
    (void)owner; (void)type;
    fputc('[', stderr); put_utf16(caption, -1); fputs("] ", stderr);
    put_utf16(text, -1); fputc('\n', stderr);
    fflush(stderr);
    return 1; /* IDOK */
}

/* ---- finding windows -------------------------------------------------------------------------------- */

void *FindWindowEx(void *parent, void *after, const uint16_t *cls, const uint16_t *title)
{
    int i = 0;
    if (parent) return NULL; /* top-level windows only: none has children here */
    if (after) { for (; i < MAXWIN && hwnd_of(i) != after; i++) ; i++; }
    for (; i < MAXWIN; i++)
        if (wins[i].alive && (!cls || eq16(cls, wins[i].cls)) && (!title || eq16(title, wins[i].title))) return hwnd_of(i);
    return NULL;
}

/* Every window belongs to this process; its main thread has the process's id on Linux. */
uint32_t GetWindowThreadProcessId(void *h, uint32_t *pid)
{
    if (!win_of(h)) return 0;
    if (pid) *pid = (uint32_t)getpid();
    return (uint32_t)getpid();
}

/* ---- showing, minimising, moving -------------------------------------------------------------------- */

int ShowWindow(void *h, int cmd)
{
    struct win *w = win_of(h);
    int was;
    if (!w) return 0;
    was = w->visible;
    switch (cmd) {
    case 0: w->visible = 0; if (foreground == h) foreground = NULL; break;     /* SW_HIDE */
    case 1: case 9: w->visible = 1; w->iconic = 0; foreground = h; break;      /* SW_SHOWNORMAL, SW_RESTORE */
    case 4: w->visible = 1; w->iconic = 0; break;                              /* SW_SHOWNOACTIVATE */
    case 5: w->visible = 1; foreground = h; break;                             /* SW_SHOW */
    case 6: w->visible = 1; w->iconic = 1; if (foreground == h) foreground = NULL; break; /* SW_MINIMIZE: the next window comes to the front */
    case 8: w->visible = 1; break;                                             /* SW_SHOWNA */
    default: break;
    }
    return was;
}

int IsIconic(void *h) { struct win *w = win_of(h); return w && w->iconic; }
int IsWindowVisible(void *h) { struct win *w = win_of(h); return w && w->visible; }

int SetWindowPos(void *h, void *after, int x, int y, int cx, int cy, uint32_t flags)
{
    struct win *w = win_of(h);
    if (!w) return 0;
    if (!(flags & SWP_NOZORDER)) {
        if (after == (void *)(intptr_t)-1) w->ex |= WS_EX_TOPMOST;        /* HWND_TOPMOST */
        else if (after == (void *)(intptr_t)-2) w->ex &= ~WS_EX_TOPMOST;  /* HWND_NOTOPMOST */
    }
    if (!(flags & SWP_NOSIZE)) { w->rc.right = w->rc.left + cx; w->rc.bottom = w->rc.top + cy; }
    if (!(flags & SWP_NOMOVE)) {
        w->rc.right += x - w->rc.left; w->rc.bottom += y - w->rc.top;
        w->rc.left = x; w->rc.top = y;
    }
    if (flags & SWP_SHOWWINDOW) w->visible = 1;
    if (flags & SWP_HIDEWINDOW) { w->visible = 0; if (foreground == h) foreground = NULL; }
    if (!(flags & SWP_NOACTIVATE) && w->visible) foreground = h;
    return 1;
}

/* A minimised window reports the small rect Windows parks it at. */
int GetWindowRect(void *h, RECT *r)
{
    struct win *w = win_of(h);
    if (!w || !r) return 0;
    if (w->iconic) { RECT m = { -32000, -32000, -32000 + 160, -32000 + 28 }; *r = m; }
    else *r = w->rc;
    return 1;
}

int32_t GetWindowLong(void *h, int index)
{
    struct win *w = win_of(h);
    if (!w) return 0;
    if (index == -20) return (int32_t)w->ex;                                                    /* GWL_EXSTYLE */
    if (index == -16) return (int32_t)(w->style | (w->visible ? WS_VISIBLE : 0) | (w->iconic ? WS_MINIMIZE : 0)); /* GWL_STYLE */
    return 0;
}

int ReleaseCapture(void) { return 1; } /* nothing here ever holds the mouse */

/* WM_NCLBUTTONDOWN on the caption starts Windows' move loop, which activates the window; with no mouse
   to follow, the loop ends at once where it began. Other messages go to the window's procedure. */
intptr_t SendMessage(void *h, uint32_t msg, uintptr_t wp, intptr_t lp)
{
    struct win *w = win_of(h);
    if (!w) return 0;
    if (msg == WM_NCLBUTTONDOWN) { if (wp == HTCAPTION && w->visible) foreground = h; return 0; }
    return w->proc ? w->proc(h, msg, wp, lp) : 0;
}

void *GetForegroundWindow(void) { return win_of(foreground) ? foreground : NULL; }

int SetForegroundWindow(void *h)
{
    if (!win_of(h)) return 0;
    foreground = h;
    return 1;
}

int SystemParametersInfo(uint32_t action, uint32_t param, void *out, uint32_t winIni)
{
    (void)param; (void)winIni;
    if (action != 0x30 || !out) return 0; /* SPI_GETWORKAREA only */
    *(RECT *)out = workArea;
    return 1;
}

/* ---- the program's own windows: class, window, painting, icons ---------------------------------------- */

uint16_t RegisterClassEx(const WNDCLASSEX *wc)
{
    int i, free = -1;
    if (!wc || !wc->className || !wc->proc) return 0;
    for (i = 0; i < MAXCLS; i++) {
        if (classes[i].used && eq16(classes[i].name, wc->className)) return 0; /* ERROR_CLASS_ALREADY_EXISTS */
        if (!classes[i].used && free < 0) free = i;
    }
    if (free < 0) return 0;
    copy16(classes[free].name, wc->className);
    classes[free].proc = wc->proc;
    classes[free].used = 1;
    return (uint16_t)(0xC000 + free);
}

void *CreateWindowEx(uint32_t ex, const uint16_t *cls, const uint16_t *title, uint32_t style, int x, int y, int cx, int cy,
                     void *parent, void *menu, void *instance, void *param)
{
    int c, i;
    (void)parent; (void)menu; (void)instance; (void)param;
    for (c = 0; c < MAXCLS && !(classes[c].used && cls && eq16(classes[c].name, cls)); c++) ;
    if (c == MAXCLS) return NULL; /* ERROR_CANNOT_FIND_WND_CLASS */
    for (i = 1; i < MAXWIN && wins[i].alive; i++) ;
    if (i == MAXWIN) return NULL;
    memset(&wins[i], 0, sizeof wins[i]);
    copy16(wins[i].cls, cls);
    copy16(wins[i].title, title);
    wins[i].rc.left = x; wins[i].rc.top = y; wins[i].rc.right = x + cx; wins[i].rc.bottom = y + cy;
    wins[i].style = style & ~(uint32_t)WS_VISIBLE;
    wins[i].ex = ex;
    wins[i].visible = (style & WS_VISIBLE) != 0;
    wins[i].proc = classes[c].proc;
    wins[i].alive = 1;
    return hwnd_of(i);
}

intptr_t DefWindowProc(void *h, uint32_t msg, uintptr_t wp, intptr_t lp) { (void)h; (void)msg; (void)wp; (void)lp; return 0; }

int DestroyWindow(void *h)
{
    struct win *w = win_of(h);
    if (!w || w == &wins[0]) return 0; /* the player owns the main window */
    w->alive = w->visible = 0;
    if (foreground == h) foreground = NULL;
    return 1;
}

/* A shown window with a procedure gets its WM_PAINT at once, as the real UpdateWindow sends it. */
int UpdateWindow(void *h)
{
    struct win *w = win_of(h);
    if (!w) return 0;
    if (w->visible && w->proc) w->proc(h, WM_PAINT, 0, 0);
    return 1;
}

void *BeginPaint(void *h, PAINTSTRUCT *ps)
{
    struct win *w = win_of(h);
    if (!w || !ps) return NULL;
    memset(ps, 0, sizeof *ps);
    ps->hdc = hdc_of((int)(w - wins));
    ps->paint.right = w->rc.right - w->rc.left;
    ps->paint.bottom = w->rc.bottom - w->rc.top;
    return ps->hdc;
}

int EndPaint(void *h, const PAINTSTRUCT *ps) { return win_of(h) && ps; }

/* Prints the text with its window's class; returns the height drawn, 16 pixels a line. */
int DrawText(void *dc, const uint16_t *text, int n, RECT *r, uint32_t format)
{
    struct win *w = win_of_dc(dc);
    int lines = 1, i;
    (void)format;
    if (!w || !text || !r) return 0;
    for (i = 0; n < 0 ? text[i] : i < n; i++) lines += text[i] == '\n';
    fputc('[', stderr); put_utf16(w->cls, -1); fputs("] ", stderr);
    put_utf16(text, n); fputc('\n', stderr);
    fflush(stderr);
    return 16 * lines;
}

int DrawIconEx(void *dc, int x, int y, void *icon, int cx, int cy, uint32_t step, void *brush, uint32_t flags)
{
    (void)x; (void)y; (void)cx; (void)cy; (void)step; (void)brush; (void)flags;
    return win_of_dc(dc) && icon_of(icon) >= 0;
}

void *CreateIcon(void *instance, int w, int h, uint8_t planes, uint8_t bits, const uint8_t *andBits, const uint8_t *xorBits)
{
    int i;
    (void)instance;
    if (w <= 0 || h <= 0 || planes != 1 || !bits || bits > 32 || !andBits || !xorBits) return NULL;
    for (i = 0; i < MAXICON && icons[i].used; i++) ;
    if (i == MAXICON) return NULL;
    icons[i].w = w; icons[i].h = h; icons[i].used = 1;
    return hicon_of(i);
}

int DestroyIcon(void *icon)
{
    int i = icon_of(icon);
    if (i < 0) return 0;
    icons[i].used = 0;
    return 1;
}

/* ---- the stand-in's own: the desktop's user ---------------------------------------------------------- */

/* Clicks the first shown card (a window of the program's own classes): button down and up, as a real click
   sends them to its procedure. Returns 1 if there was a card to click. */
int standin_click_toast(void)
{
    for (int i = 1; i < MAXWIN; i++)
        if (wins[i].alive && wins[i].visible && wins[i].proc) {
            void *h = hwnd_of(i);
            WNDPROC proc = wins[i].proc;
            intptr_t at = (20 << 16) | 20;
            proc(h, WM_LBUTTONDOWN, 1, at);
            proc(h, WM_LBUTTONUP, 0, at);
            return 1;
        }
    return 0;
}

/* Prints the game window as the desktop shows it, e.g. "[window] 380x640 at 770,220, shown, on top, in front,
   a notice up" (minimised or hidden in place of shown; behind when another program is in front). */
void standin_print_window(void)
{
    const struct win *w = &wins[0];
    int notice = 0;
    for (int i = 1; i < MAXWIN; i++) notice |= wins[i].alive && wins[i].visible && wins[i].proc;
    fprintf(stderr, "[window] %dx%d at %d,%d, %s%s, %s%s\n", w->rc.right - w->rc.left, w->rc.bottom - w->rc.top, w->rc.left, w->rc.top,
            !w->visible ? "hidden" : w->iconic ? "minimised" : "shown", w->ex & WS_EX_TOPMOST ? ", on top" : "",
            foreground == hwnd_of(0) ? "in front" : "behind", notice ? ", a notice up" : "");
    fflush(stderr);
}

/* on: the user brings the game to the front (taskbar button: restored, shown, active); 0: another program. */
void standin_set_foreground(int on)
{
    if (on) { wins[0].visible = 1; wins[0].iconic = 0; foreground = hwnd_of(0); }
    else foreground = NULL;
}
