/*
 * Stand-in for the user32.dll and gdi32.dll calls that PritaLix's GameSense makes, over libX11.
 * Built as libuser32x11.so; PritaLix.exe.config maps both DLL names to it. A window handle is an
 * X window id. The foreground window is the X input focus (or the root's _NET_ACTIVE_WINDOW, or with
 * PointerRoot focus the top-level window under the pointer),
 * raised to the nearest ancestor that carries _NET_WM_PID or a name; its process id comes from
 * _NET_WM_PID. GetDC(0) is the screen; StretchBlt reads it with XGetImage and, in HALFTONE mode,
 * averages each destination pixel's source area (other modes take the nearest pixel) into a
 * 32-bit DIB section.
 */
#include <X11/Xatom.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define HALFTONE 4
enum { TAG_DC = 0x44430001, TAG_DIB = 0x44494201 };

struct dib { int tag, w, h, topdown; uint32_t *bits; };
struct dc { int tag; Window window; struct dib *selected; int mode; };
static int stock_bitmap = 1;   /* what a new DC has selected */

static Display *dpy;
static int x_error;

static Display *display(void)
{
    if (!dpy) dpy = XOpenDisplay(NULL);
    return dpy;
}

static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; x_error = 1; return 0; }

/* Runs X calls with errors caught, so a vanished window fails the call instead of the process. */
#define GUARDED(body) do { XSync(dpy, False); x_error = 0; \
    int (*old)(Display *, XErrorEvent *) = XSetErrorHandler(on_error); body; \
    XSync(dpy, False); XSetErrorHandler(old); } while (0)

static int get_cardinal(Window w, const char *prop, unsigned long *value)
{
    Atom type; int format; unsigned long n, after; unsigned char *data = NULL; int ok = 0;
    GUARDED(
        if (XGetWindowProperty(dpy, w, XInternAtom(dpy, prop, False), 0, 1, False, AnyPropertyType,
                               &type, &format, &n, &after, &data) == Success && data && n == 1 && format == 32) {
            *value = *(unsigned long *)data; ok = 1;
        });
    if (data) XFree(data);
    return ok && !x_error;
}

static char *window_name(Window w)
{
    Atom type; int format; unsigned long n, after; unsigned char *data = NULL; char *name = NULL;
    GUARDED(
        if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                               XInternAtom(dpy, "UTF8_STRING", False), &type, &format, &n, &after, &data) == Success
            && data && n > 0) name = strdup((char *)data);
        if (!name) { char *f = NULL; if (XFetchName(dpy, w, &f) && f) { name = strdup(f); XFree(f); } });
    if (data) XFree(data);
    return name;
}

void *GetForegroundWindow(void)
{
    if (!display()) return NULL;
    Window root = DefaultRootWindow(dpy), w = None, parent, *kids;
    unsigned long active;
    unsigned int nkids;
    int revert;
    XGetInputFocus(dpy, &w, &revert);
    if ((w == None || w == PointerRoot || w == root) && get_cardinal(root, "_NET_ACTIVE_WINDOW", &active)) w = (Window)active;
    if (w == PointerRoot) {   /* focus follows the pointer: the top-level window under it */
        Window r, child = None; int rx, ry, wx, wy; unsigned int mask;
        XQueryPointer(dpy, root, &r, &child, &rx, &ry, &wx, &wy, &mask);
        w = child;
    }
    while (w != None && w != PointerRoot && w != root) {
        unsigned long pid;
        char *name = window_name(w);
        int named = name != NULL;
        free(name);
        if (named || get_cardinal(w, "_NET_WM_PID", &pid)) return (void *)(uintptr_t)w;
        int ok = 0;
        GUARDED(ok = XQueryTree(dpy, w, &root, &parent, &kids, &nkids));
        if (!ok || x_error) return NULL;
        if (kids) XFree(kids);
        w = parent;
    }
    return NULL;
}

int GetWindowThreadProcessId(void *hwnd, int *pid)
{
    unsigned long v = 0;
    if (pid) *pid = 0;
    if (!hwnd || !display() || !get_cardinal((Window)(uintptr_t)hwnd, "_NET_WM_PID", &v)) return 0;
    if (pid) *pid = (int)v;
    return (int)v;
}

/* Writes the window name as UTF-16 (CharSet.Unicode), cut to maxCount - 1 units. */
int GetWindowText(void *hwnd, uint16_t *text, int maxCount)
{
    if (!text || maxCount <= 0) return 0;
    text[0] = 0;
    if (!hwnd || !display()) return 0;
    char *name = window_name((Window)(uintptr_t)hwnd);
    if (!name) return 0;
    int n = 0;
    for (const unsigned char *p = (unsigned char *)name; *p && n < maxCount - 1;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > maxCount - 1) break;
            c -= 0x10000; text[n++] = (uint16_t)(0xD800 | (c >> 10)); text[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else text[n++] = (uint16_t)c;
    }
    text[n] = 0;
    free(name);
    return n;
}

static struct dc *new_dc(Window w)
{
    struct dc *d = calloc(1, sizeof *d);
    d->tag = TAG_DC; d->window = w; d->mode = 1;
    return d;
}

void *GetDC(void *hwnd)
{
    if (!display()) return NULL;
    return new_dc(hwnd ? (Window)(uintptr_t)hwnd : DefaultRootWindow(dpy));
}

int ReleaseDC(void *hwnd, void *hdc) { (void)hwnd; free(hdc); return 1; }

void *CreateCompatibleDC(void *hdc) { (void)hdc; return new_dc(None); }

int DeleteDC(void *hdc) { free(hdc); return 1; }

struct bitmapinfoheader { uint32_t size; int32_t width, height; uint16_t planes, bitcount; uint32_t compression; };

void *CreateDIBSection(void *hdc, const struct bitmapinfoheader *bmi, uint32_t usage, void **bits, void *section, uint32_t offset)
{
    (void)hdc; (void)usage; (void)section; (void)offset;
    if (bits) *bits = NULL;
    if (!bmi || bmi->bitcount != 32 || bmi->compression != 0 || bmi->width <= 0 || bmi->height == 0) return NULL;
    struct dib *b = calloc(1, sizeof *b);
    b->tag = TAG_DIB; b->w = bmi->width; b->h = abs(bmi->height); b->topdown = bmi->height < 0;
    b->bits = calloc((size_t)b->w * b->h, 4);
    if (bits) *bits = b->bits;
    return b;
}

void *SelectObject(void *hdc, void *obj)
{
    struct dc *d = hdc;
    if (!d || d->tag != TAG_DC || !obj) return NULL;
    void *old = d->selected ? (void *)d->selected : (void *)&stock_bitmap;
    d->selected = ((struct dib *)obj)->tag == TAG_DIB ? obj : NULL;
    return old;
}

int DeleteObject(void *obj)
{
    struct dib *b = obj;
    if (!b || obj == &stock_bitmap) return obj != NULL;
    if (b->tag == TAG_DIB) { b->tag = 0; free(b->bits); free(b); }
    return 1;
}

int SetStretchBltMode(void *hdc, int mode)
{
    struct dc *d = hdc;
    if (!d || d->tag != TAG_DC) return 0;
    int old = d->mode; d->mode = mode;
    return old;
}

static int shift_of(unsigned long mask) { int s = 0; while (mask && !(mask & 1)) { mask >>= 1; s++; } return s; }

int StretchBlt(void *hdcDest, int x, int y, int w, int h, void *hdcSrc, int sx, int sy, int sw, int sh, int rop)
{
    struct dc *dst = hdcDest, *src = hdcSrc;
    if (!dst || !src || dst->tag != TAG_DC || src->tag != TAG_DC || !dst->selected || src->window == None) return 0;
    if ((uint32_t)rop != 0x00CC0020u || w <= 0 || h <= 0 || sw <= 0 || sh <= 0 || !display()) return 0;
    XWindowAttributes wa;
    int ok = 0;
    GUARDED(ok = XGetWindowAttributes(dpy, src->window, &wa));
    if (!ok || x_error || sx < 0 || sy < 0 || sx + sw > wa.width || sy + sh > wa.height) return 0;
    XImage *img = NULL;
    GUARDED(img = XGetImage(dpy, src->window, sx, sy, (unsigned)sw, (unsigned)sh, AllPlanes, ZPixmap));
    if (!img) return 0;
    int rs = shift_of(img->red_mask), gs = shift_of(img->green_mask), bs = shift_of(img->blue_mask);
    unsigned long rm = img->red_mask >> rs, gm = img->green_mask >> gs, bm = img->blue_mask >> bs;
    struct dib *b = dst->selected;
    for (int dy = 0; dy < h; dy++) {
        int ty = y + dy;
        if (ty < 0 || ty >= b->h) continue;
        int y0 = (int)((long)dy * sh / h), y1 = (int)((long)(dy + 1) * sh / h);
        if (dst->mode != HALFTONE || y1 <= y0) { y0 = (int)(((long)dy * 2 + 1) * sh / (2L * h)); y1 = y0 + 1; }
        uint32_t *row = b->bits + (size_t)(b->topdown ? ty : b->h - 1 - ty) * b->w;
        for (int dx = 0; dx < w; dx++) {
            int tx = x + dx;
            if (tx < 0 || tx >= b->w) continue;
            int x0 = (int)((long)dx * sw / w), x1 = (int)((long)(dx + 1) * sw / w);
            if (dst->mode != HALFTONE || x1 <= x0) { x0 = (int)(((long)dx * 2 + 1) * sw / (2L * w)); x1 = x0 + 1; }
            unsigned long r = 0, g = 0, bl = 0, n = 0;
            for (int yy = y0; yy < y1; yy++)
                for (int xx = x0; xx < x1; xx++) {
                    unsigned long p = img->bits_per_pixel == 32
                        ? *(uint32_t *)(img->data + (size_t)yy * img->bytes_per_line + (size_t)xx * 4)
                        : XGetPixel(img, xx, yy);
                    r += ((p >> rs) & rm) * 255 / (rm ? rm : 1);
                    g += ((p >> gs) & gm) * 255 / (gm ? gm : 1);
                    bl += ((p >> bs) & bm) * 255 / (bm ? bm : 1);
                    n++;
                }
            row[tx] = 0xFF000000u | (uint32_t)(r / n) << 16 | (uint32_t)(g / n) << 8 | (uint32_t)(bl / n);
        }
    }
    XDestroyImage(img);
    return 1;
}
