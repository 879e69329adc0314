/* A stand-in for user32.dll's GetLastInputInfo on X11, where Mono loads it as libuser32.so. It reports the
   tick of the last mouse or key input from the X server's idle time (libXss). */
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>
#include <time.h>

typedef struct { unsigned int size; unsigned int time; } LastInput;

static Display *display;
static unsigned int last;

int GetLastInputInfo(LastInput *info)
{
    XScreenSaverInfo idle;
    struct timespec now;
    unsigned int tick;
    if (!display)
        display = XOpenDisplay(NULL);
    if (!display || !XScreenSaverQueryInfo(display, DefaultRootWindow(display), &idle))
        return 0;
    clock_gettime(CLOCK_MONOTONIC, &now);
    tick = (unsigned int)(now.tv_sec * 1000 + now.tv_nsec / 1000000 - idle.idle);
    /* The same input read at two moments can differ by the few milliseconds between the server's clock and
       this one, so only a later input moves the tick. */
    if (!last || (int)(tick - last) > 20)
        last = tick;
    info->time = last;
    return 1;
}
