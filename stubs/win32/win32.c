/* Stand-in for Windows' user32.dll and shcore.dll, so VelnoRa runs under Mono off Windows.
 * It is not Windows: it stands for one 96-dpi screen with no window manager. Every DPI is 96, the
 * frame metrics are Windows' own at 96 dpi, no window is zoomed or iconic, it knows no window's
 * rectangle, and each call that acts on a window succeeds and writes one line to standard error
 * naming the call, so a run shows what the program asked Windows to do.
 * The build compiles it as libuser32.so, and with -DSHCORE as libshcore.so, beside VelnoRa.exe. */
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>

#ifdef SHCORE

int GetDpiForMonitor(void *monitor, int type, unsigned *dpiX, unsigned *dpiY)
{
    *dpiX = *dpiY = 96;
    return 0;
}

#else

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { unsigned cbSize; void *hwnd; unsigned dwFlags, uCount, dwTimeout; } FLASHWINFO;

static void say(const char *format, ...)
{
    va_list args;
    va_start(args, format);
    fputs("user32: ", stderr);
    vfprintf(stderr, format, args);
    fputc('\n', stderr);
    fflush(stderr);
    va_end(args);
}

int IsIconic(void *hwnd) { return 0; }
int IsZoomed(void *hwnd) { return 0; }
unsigned GetDpiForWindow(void *hwnd) { return 96; }
void *MonitorFromPoint(POINT pt, int flags) { return (void *)1; }
int DestroyIcon(void *icon) { return 1; }

/* SM_CXFRAME and SM_CXPADDEDBORDER are 4 px each at 96 dpi, and scale with it. */
int GetSystemMetricsForDpi(int index, unsigned dpi)
{
    return index == 32 || index == 92 ? (int)(4 * dpi / 96) : 0;
}

/* Nothing here tracks window rectangles, so both queries fail as Windows does for a bad window. */
int GetWindowRect(void *hwnd, RECT *rect) { return 0; }
int GetWindowPlacement(void *hwnd, void *placement) { return 0; }

int SetForegroundWindow(void *hwnd)
{
    say("SetForegroundWindow hwnd=%p", hwnd);
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int x, int y, int cx, int cy, int flags)
{
    say("SetWindowPos hwnd=%p x=%d y=%d cx=%d cy=%d flags=0x%x", hwnd, x, y, cx, cy, flags);
    return 1;
}

int FlashWindowEx(FLASHWINFO *info)
{
    say("FlashWindowEx hwnd=%p flags=0x%x", info->hwnd, info->dwFlags);
    return 1;
}

static const char *command(intptr_t sc)
{
    switch (sc & 0xFFF0)
    {
        case 0xF020: return "SC_MINIMIZE";
        case 0xF030: return "SC_MAXIMIZE";
        case 0xF120: return "SC_RESTORE";
        default: return "SC_OTHER";
    }
}

intptr_t SendMessage(void *hwnd, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    if (msg == 0x0112)
        say("SendMessage hwnd=%p WM_SYSCOMMAND %s", hwnd, command(wParam));
    else
        say("SendMessage hwnd=%p msg=0x%x", hwnd, msg);
    return 0;
}

int PostMessage(void *hwnd, unsigned msg, intptr_t wParam, intptr_t lParam)
{
    if (hwnd == (void *)0xFFFF)
        say("PostMessage HWND_BROADCAST msg=0x%x", msg);
    else
        say("PostMessage hwnd=%p msg=0x%x", hwnd, msg);
    return 1;
}

/* Each name gets its own id from 0xC000 up, as on Windows; the same name gives the same id. */
static uint16_t names[256][64];
static unsigned count;

unsigned RegisterWindowMessage(const uint16_t *name)
{
    unsigned i, j;
    for (i = 0; i < count; i++)
    {
        for (j = 0; j < 63 && names[i][j] == name[j] && name[j]; j++)
            ;
        if (names[i][j] == name[j] || j == 63)
            return 0xC000 + i;
    }
    if (count == 256)
        return 0;
    for (j = 0; j < 63 && name[j]; j++)
        names[count][j] = name[j];
    return 0xC000 + count++;
}

#endif
