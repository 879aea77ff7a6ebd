/*
 * StencilBridge stand-in.
 *
 * This is NOT the maker's native core. It is a plain stand-in with the same C API as the
 * declarations in src/Ass.cs, so that the program runs without the real engine. It computes
 * plainly from its input and makes no attempt at the engine's quality: the layers are a few
 * rounds of k-means on the image's colours, masks are the pixels of each layer, cut paths are
 * bounding boxes, the spray simulation is a blurred, grainy blend of the masks, and the SVG
 * export writes runs of sprayed pixels as rectangles. The contract is
 * ../shared/standin-api.md (beside the repository).
 *
 * Build: gcc -shared -fPIC -O2 -I/usr/include/stb -o build/libStencilBridge.so <this> -lm
 *        x86_64-w64-mingw32-gcc -shared -O2 -static-libgcc -I/usr/include/stb -o build/StencilBridge.dll <this>
 */
#define __USE_MINGW_ANSI_STDIO 1
#define STB_IMAGE_IMPLEMENTATION
#define STB_IMAGE_STATIC
#define STBI_WINDOWS_UTF8
#include <stb_image.h>
#include <math.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#ifdef _WIN32
#include <direct.h>
#include <windows.h>
#define API __declspec(dllexport)
/* MultiByteToWideChar is declared by stb_image with STBI_WINDOWS_UTF8. */
static int mkdir_u(const char *p)
{
    wchar_t w[1024];
    return MultiByteToWideChar(65001, 0, p, -1, w, 1024) ? _wmkdir(w) : -1;
}
#else
#include <pthread.h>
#include <sys/stat.h>
#define API __attribute__((visibility("default")))
static int mkdir_u(const char *p) { return mkdir(p, 0777); }
#endif
/* stb's own fopen opens UTF-8 paths on Windows too. */
#define fopen_u stbi__fopen

typedef long long H;

/* One lock for the library: each function that touches a session holds it until it returns, so calls
 * from the program's worker tasks and from its window never run at the same time. */
#ifdef _WIN32
static SRWLOCK g_lock = SRWLOCK_INIT;
static int lock_on(void) { AcquireSRWLockExclusive(&g_lock); return 1; }
static void lock_off(int *on) { (void)on; ReleaseSRWLockExclusive(&g_lock); }
#else
static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static int lock_on(void) { pthread_mutex_lock(&g_lock); return 1; }
static void lock_off(int *on) { (void)on; pthread_mutex_unlock(&g_lock); }
#endif
#define LOCK int locked_ __attribute__((cleanup(lock_off))) = lock_on()

/* ---- small helpers ------------------------------------------------------------------- */

static char g_err[1024];
static void err(const char *f, ...)
{
    va_list a;
    va_start(a, f);
    vsnprintf(g_err, sizeof g_err, f, a);
    va_end(a);
}

/* Copies text into buf (NUL-terminated where room) and answers its whole byte length. */
static int put(const char *s, char *buf, int len)
{
    int n = (int)strlen(s);
    if (buf && len > 0) {
        int k = n < len - 1 ? n : len - 1;
        memcpy(buf, s, k);
        buf[k] = 0;
    }
    return n;
}

static char *dupstr(const char *s) { char *d = malloc(strlen(s) + 1); strcpy(d, s); return d; }
static int clampi(int v, int lo, int hi) { return v < lo ? lo : v > hi ? hi : v; }
static double sq(double v) { return v * v; }
static double cdist(const unsigned char *p, double r, double g, double b)
{
    return sqrt(sq(p[0] - r) + sq(p[1] - g) + sq(p[2] - b));
}
static double lum(unsigned rgb) { return 0.299 * (rgb >> 16 & 255) + 0.587 * (rgb >> 8 & 255) + 0.114 * (rgb & 255); }

/* growable text */
typedef struct { char *p; size_t n, cap; } B;
static void bres(B *b, size_t extra)
{
    if (b->n + extra + 1 > b->cap) { b->cap = (b->n + extra + 1) * 2; b->p = realloc(b->p, b->cap); }
}
static void bp(B *b, const char *f, ...)
{
    for (;;) {
        bres(b, 64);
        va_list a;
        va_start(a, f);
        int k = vsnprintf(b->p + b->n, b->cap - b->n, f, a);
        va_end(a);
        if (k >= 0 && (size_t)k < b->cap - b->n) { b->n += k; return; }
        bres(b, k > 0 ? (size_t)k : b->cap);
    }
}
static void bstr(B *b, const char *s)
{
    bp(b, "\"");
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if (c == '"' || c == '\\') bp(b, "\\%c", c);
        else if (c < 0x20) bp(b, "\\u%04x", c);
        else bp(b, "%c", c);
    }
    bp(b, "\"");
}
static const char B64[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
static void b64e(B *b, const unsigned char *d, size_t n)
{
    bres(b, n / 3 * 4 + 8);
    char *o = b->p + b->n;
    for (size_t i = 0; i < n; i += 3) {
        unsigned v = d[i] << 16 | (i + 1 < n ? d[i + 1] << 8 : 0) | (i + 2 < n ? d[i + 2] : 0);
        *o++ = B64[v >> 18]; *o++ = B64[v >> 12 & 63];
        *o++ = i + 1 < n ? B64[v >> 6 & 63] : '=';
        *o++ = i + 2 < n ? B64[v & 63] : '=';
    }
    b->n = o - b->p;
    b->p[b->n] = 0;
}
static unsigned char *b64d(const char *s, size_t *n)
{
    unsigned char *o = malloc(strlen(s) / 4 * 3 + 3);
    unsigned v = 0; int bits = 0;
    *n = 0;
    for (; *s && *s != '='; s++) {
        const char *q = strchr(B64, *s);
        if (!q) continue;
        v = v << 6 | (unsigned)(q - B64);
        if ((bits += 6) >= 8) { bits -= 8; o[(*n)++] = (unsigned char)(v >> bits); }
    }
    return o;
}

/* ---- minimal JSON reader ------------------------------------------------------------- */

typedef struct J { int t; double n; char *s, *k; struct J *c; int nc; } J; /* t: 0 null 1 false 2 true 3 number 4 string 5 array 6 object */
static const char *ws(const char *p) { while (*p == ' ' || *p == '\t' || *p == '\n' || *p == '\r') p++; return p; }
static const char *jstr(const char *p, char **out)
{
    size_t n = 0;
    const char *e = p + 1;
    while (*e && *e != '"') e += *e == '\\' && e[1] ? 2 : 1;
    char *o = malloc(e - p + 1);
    for (p++; *p && *p != '"'; ) {
        unsigned c = (unsigned char)*p++;
        if (c == '\\') {
            c = (unsigned char)*p++;
            if (c == 'n') c = '\n'; else if (c == 't') c = '\t'; else if (c == 'r') c = '\r';
            else if (c == 'b') c = '\b'; else if (c == 'f') c = '\f';
            else if (c == 'u') {
                char h[5] = {0};
                strncpy(h, p, 4); p += strlen(h);
                c = (unsigned)strtoul(h, NULL, 16);
                if (c >= 0xD800 && c < 0xDC00 && p[0] == '\\' && p[1] == 'u') {
                    strncpy(h, p + 2, 4); p += 2 + strlen(h);
                    c = 0x10000 + ((c - 0xD800) << 10) + ((unsigned)strtoul(h, NULL, 16) - 0xDC00);
                }
                if (c < 0x80) o[n++] = (char)c;
                else if (c < 0x800) { o[n++] = (char)(0xC0 | c >> 6); o[n++] = (char)(0x80 | (c & 63)); }
                else if (c < 0x10000) { o[n++] = (char)(0xE0 | c >> 12); o[n++] = (char)(0x80 | (c >> 6 & 63)); o[n++] = (char)(0x80 | (c & 63)); }
                else { o[n++] = (char)(0xF0 | c >> 18); o[n++] = (char)(0x80 | (c >> 12 & 63)); o[n++] = (char)(0x80 | (c >> 6 & 63)); o[n++] = (char)(0x80 | (c & 63)); }
                continue;
            }
        }
        o[n++] = (char)c;
    }
    o[n] = 0;
    *out = o;
    return *p == '"' ? p + 1 : NULL;
}
static const char *jp(const char *p, J *o)
{
    memset(o, 0, sizeof *o);
    p = ws(p);
    if (*p == '{' || *p == '[') {
        char end = *p == '{' ? '}' : ']';
        o->t = end == '}' ? 6 : 5;
        p = ws(p + 1);
        if (*p == end) return p + 1;
        for (;;) {
            char *k = NULL;
            if (o->t == 6) {
                if (*(p = ws(p)) != '"' || !(p = jstr(p, &k)) || *(p = ws(p)) != ':') { free(k); return NULL; }
                p++;
            }
            o->c = realloc(o->c, (o->nc + 1) * sizeof(J));
            p = jp(p, &o->c[o->nc]);
            o->c[o->nc++].k = k;
            if (!p) return NULL;
            p = ws(p);
            if (*p == ',') { p++; continue; }
            return *p == end ? p + 1 : NULL;
        }
    }
    if (*p == '"') { o->t = 4; return jstr(p, &o->s); }
    if (!strncmp(p, "true", 4)) { o->t = 2; return p + 4; }
    if (!strncmp(p, "false", 5)) { o->t = 1; return p + 5; }
    if (!strncmp(p, "null", 4)) return p + 4;
    char *e;
    o->n = strtod(p, &e);
    o->t = 3;
    return e == p ? NULL : e;
}
static void jfree(J *o)
{
    for (int i = 0; i < o->nc; i++) jfree(&o->c[i]);
    free(o->c); free(o->s); free(o->k);
}
static J *jget(J *o, const char *k)
{
    if (o && o->t == 6)
        for (int i = 0; i < o->nc; i++) if (!strcmp(o->c[i].k, k)) return &o->c[i];
    return NULL;
}

/* ---- session --------------------------------------------------------------------------- */

typedef struct { char k[48]; double d; char *s; } Set;
typedef struct { double x0, y0, x1, y1; } Br;
typedef struct { int id; unsigned rgb; char *name, *recipe; int master; Br *br; int nbr; } Lay;
#define HMAX 64
typedef struct {
    int w, h; unsigned char *img;            /* loaded (edited) image, RGBA */
    unsigned char *hist[HMAX]; int nh, cur;  /* image history, hist[cur] equals img */
    unsigned char *base;                     /* copy kept by ass_edit_begin */
    double *st; int nst;                     /* mask strokes: x, y, r, add */
    Set *set; int nset;
    char *pal;                               /* palettes JSON */
    int ww, wh, *lab; Lay *L; int nl;        /* result: layer id per work pixel, -1 = none */
    unsigned char *stage; int nstage;        /* spray stages, BGRA */
} S;
static S *P(H h) { return (S *)(intptr_t)h; }

static const char *DEFPAL =
    "[{\"name\":\"Grundfarben\",\"colors\":[{\"name\":\"Weiß\",\"hex\":\"#FFFFFF\"},{\"name\":\"Schwarz\",\"hex\":\"#000000\"},"
    "{\"name\":\"Rot\",\"hex\":\"#E32119\"},{\"name\":\"Gelb\",\"hex\":\"#FFD500\"},{\"name\":\"Blau\",\"hex\":\"#1F4E9E\"},"
    "{\"name\":\"Grün\",\"hex\":\"#2E8B3A\"}]},"
    "{\"name\":\"Graustufen\",\"colors\":[{\"name\":\"Weiß\",\"hex\":\"#FFFFFF\"},{\"name\":\"Hellgrau\",\"hex\":\"#C8C8C8\"},"
    "{\"name\":\"Mittelgrau\",\"hex\":\"#808080\"},{\"name\":\"Dunkelgrau\",\"hex\":\"#404040\"},{\"name\":\"Schwarz\",\"hex\":\"#000000\"}]},"
    "{\"name\":\"Airbrush Standard\",\"colors\":[{\"name\":\"Weiß\",\"hex\":\"#FFFFFF\"},{\"name\":\"Schwarz\",\"hex\":\"#000000\"},"
    "{\"name\":\"Zinnoberrot\",\"hex\":\"#E34234\"},{\"name\":\"Orange\",\"hex\":\"#FF8C00\"},{\"name\":\"Zitronengelb\",\"hex\":\"#FFF44F\"},"
    "{\"name\":\"Ocker\",\"hex\":\"#CC7722\"},{\"name\":\"Umbra\",\"hex\":\"#635147\"},{\"name\":\"Siena\",\"hex\":\"#A0522D\"},"
    "{\"name\":\"Ultramarin\",\"hex\":\"#4166F5\"},{\"name\":\"Türkis\",\"hex\":\"#30D5C8\"},{\"name\":\"Olivgrün\",\"hex\":\"#6B8E23\"},"
    "{\"name\":\"Hautton\",\"hex\":\"#F1C27D\"},{\"name\":\"Rosa\",\"hex\":\"#FF9FB4\"},{\"name\":\"Violett\",\"hex\":\"#7F3FBF\"},"
    "{\"name\":\"Grau\",\"hex\":\"#808080\"}]}]";

/* Keys the program sends under another name are kept under the project file's name. */
static const char *REN[][2] = {{"maxSpanMM", "bridgeMaxSpanMM"}, {"toleranceDE", "substrateToleranceDE"},
    {"bleachMode", "isBleachMode"}, {"adhesive", "isAdhesive"}, {"passmarks", "passmarksEnabled"},
    {"maxBridgeMM", "maxBridgeLengthMM"}};
static const char *TOP[] = {"motifWidthMM", "kLayers", "bridgeWidth", "rdpEpsilon", "splitMode",
    "maxBridgeLengthMM", "removeBackground", "isBleachMode", "isAdhesive", "bridgeStyle", NULL};
static const char *BOOLS[] = {"splitMode", "removeBackground", "isBleachMode", "isAdhesive", "formatLandscape",
    "passmarksEnabled", "engraveText", "stableBridges", "weedingLines", "passHole", "english", "illustrationMode", NULL};
static const char *INTS[] = {"kLayers", "subFoilCount", "bleedPx", "cleanVal", "spraySeed", "paletteIndex", NULL};
static int inlist(const char **l, const char *k) { for (; *l; l++) if (!strcmp(*l, k)) return 1; return 0; }

static Set *slot(S *s, const char *key)
{
    for (int i = 0; i < 6; i++) if (!strcmp(key, REN[i][0])) key = REN[i][1];
    for (int i = 0; i < s->nset; i++) if (!strcmp(s->set[i].k, key)) return &s->set[i];
    s->set = realloc(s->set, (s->nset + 1) * sizeof(Set));
    Set *e = &s->set[s->nset++];
    memset(e, 0, sizeof *e);
    snprintf(e->k, sizeof e->k, "%s", key);
    return e;
}
static double getd(S *s, const char *k, double def)
{
    for (int i = 0; i < s->nset; i++) if (!strcmp(s->set[i].k, k) && !s->set[i].s) return s->set[i].d;
    return def;
}
static const char *gets_(S *s, const char *k)
{
    for (int i = 0; i < s->nset; i++) if (!strcmp(s->set[i].k, k) && s->set[i].s) return s->set[i].s;
    return "";
}
static void setd(S *s, const char *k, double v) { Set *e = slot(s, k); free(e->s); e->s = NULL; e->d = v; }
static void sets(S *s, const char *k, const char *v) { Set *e = slot(s, k); free(e->s); e->s = dupstr(v); }

static int split(S *s) { return getd(s, "splitMode", 0) != 0; }
static int nparts(S *s) { return clampi((int)getd(s, "subFoilCount", 1), 1, 64); }
static double ppm(S *s) { return s->ww / fmax(1, getd(s, "motifWidthMM", 200)); } /* work px per mm */
static int okl(S *s, int i) { if (s->lab && i >= 0 && i < s->nl) return 1; err("Ungültige Ebene %d", i); return 0; }

/* lightest layer first */
static void sortl(S *s)
{
    for (int i = 1; i < s->nl; i++)
        for (int j = i; j > 0 && lum(s->L[j].rgb) > lum(s->L[j - 1].rgb); j--) {
            Lay t = s->L[j]; s->L[j] = s->L[j - 1]; s->L[j - 1] = t;
        }
}
static void clear_result(S *s)
{
    for (int i = 0; i < s->nl; i++) { free(s->L[i].name); free(s->L[i].recipe); free(s->L[i].br); }
    free(s->L); free(s->lab); free(s->stage);
    s->L = NULL; s->lab = NULL; s->stage = NULL; s->nl = s->nstage = s->ww = s->wh = 0;
}
static void clear_hist(S *s)
{
    for (int i = 0; i < s->nh; i++) free(s->hist[i]);
    free(s->base);
    s->base = NULL; s->nh = s->cur = 0;
}
/* Records the current image as a new step; redo steps past the current one are dropped. */
static void push_hist(S *s)
{
    size_t n = (size_t)s->w * s->h * 4;
    while (s->nh > s->cur + 1) free(s->hist[--s->nh]);
    if (s->nh == HMAX) { free(s->hist[0]); memmove(s->hist, s->hist + 1, (HMAX - 1) * sizeof(void *)); s->nh--; }
    s->hist[s->nh] = malloc(n);
    memcpy(s->hist[s->nh], s->img, n);
    s->cur = s->nh++;
}
static void set_image(S *s, unsigned char *rgba, int w, int h)
{
    free(s->img);
    s->img = rgba; s->w = w; s->h = h;
    clear_result(s); clear_hist(s);
    free(s->st); s->st = NULL; s->nst = 0;
    if (rgba) push_hist(s);
}

/* Name of the palette colour nearest to rgb in the palette at paletteIndex, else "Farbe N". */
static char *palname(S *s, unsigned rgb, int i)
{
    char out[256];
    snprintf(out, sizeof out, "Farbe %d", i + 1);
    J j;
    int pi = (int)getd(s, "paletteIndex", 2);
    double best = 1e9;
    if (jp(s->pal, &j) && j.t == 5 && pi >= 0 && pi < j.nc) {
        J *cs = jget(&j.c[pi], "colors");
        for (int k = 0; cs && cs->t == 5 && k < cs->nc; k++) {
            J *hx = jget(&cs->c[k], "hex"), *nm = jget(&cs->c[k], "name");
            if (!hx || hx->t != 4 || !nm || nm->t != 4) continue;
            unsigned v = (unsigned)strtoul(hx->s + (hx->s[0] == '#'), NULL, 16);
            double d = sq((double)(v >> 16 & 255) - (rgb >> 16 & 255)) + sq((double)(v >> 8 & 255) - (rgb >> 8 & 255))
                     + sq((double)(v & 255) - (rgb & 255));
            if (d < best) { best = d; snprintf(out, sizeof out, "%s", nm->s); }
        }
    }
    jfree(&j);
    return dupstr(out);
}

/* Mask of layer i: 255 on its pixels; manual bridges cut through as 0 lines. */
static void mk(S *s, int i, int part, unsigned char *m)
{
    int w = s->ww, h = s->wh;
    Lay *L = &s->L[i];
    int on = part == 0 || split(s);
    for (int p = 0; p < w * h; p++) m[p] = on && s->lab[p] == L->id ? 255 : 0;
    double r = fmax(1, getd(s, "bridgeWidth", 2)) / 2;
    for (int b = 0; b < L->nbr; b++) {
        Br e = L->br[b];
        double dx = e.x1 - e.x0, dy = e.y1 - e.y0, l2 = dx * dx + dy * dy;
        int xa = clampi((int)floor(fmin(e.x0, e.x1) - r), 0, w), xb = clampi((int)ceil(fmax(e.x0, e.x1) + r), 0, w);
        int ya = clampi((int)floor(fmin(e.y0, e.y1) - r), 0, h), yb = clampi((int)ceil(fmax(e.y0, e.y1) + r), 0, h);
        for (int y = ya; y < yb; y++)
            for (int x = xa; x < xb; x++) {
                double t = l2 > 0 ? fmin(1, fmax(0, ((x + .5 - e.x0) * dx + (y + .5 - e.y0) * dy) / l2)) : 0;
                if (sq(x + .5 - e.x0 - t * dx) + sq(y + .5 - e.y0 - t * dy) <= r * r) m[y * w + x] = 0;
            }
    }
}
/* Part k of n: the mask's pixels in the k-th of n equal vertical bands. */
static void band(S *s, int k, int n, unsigned char *m)
{
    int a = (int)((long long)k * s->ww / n), b = (int)((long long)(k + 1) * s->ww / n);
    for (int y = 0; y < s->wh; y++)
        for (int x = 0; x < s->ww; x++) if (x < a || x >= b) m[y * s->ww + x] = 0;
}
/* Sprayed pixels that touch an unsprayed one or the border. */
static long edges(const unsigned char *m, int w, int h)
{
    long n = 0;
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            int p = y * w + x;
            if (m[p] && (x == 0 || y == 0 || x == w - 1 || y == h - 1 || !m[p - 1] || !m[p + 1] || !m[p - w] || !m[p + w])) n++;
        }
    return n;
}

/* ---- version, errors, session ---------------------------------------------------------- */

API int ass_version(void) { return 1; }
API int ass_last_error(char *buf, int len) { return put(g_err, buf, len); }
API H ass_session_create(void)
{
    S *s = calloc(1, sizeof(S));
    s->pal = dupstr(DEFPAL);
    return (H)(intptr_t)s;
}
API void ass_session_destroy(H h)
{
    LOCK;
    S *s = P(h);
    set_image(s, NULL, 0, 0);
    for (int i = 0; i < s->nset; i++) free(s->set[i].s);
    free(s->set); free(s->pal); free(s);
}
API int ass_set_image_file(H h, const char *path)
{
    LOCK;
    int w, ht, n;
    unsigned char *d = stbi_load(path, &w, &ht, &n, 4);
    if (!d) { err("Bild nicht lesbar (%s): %s", stbi_failure_reason(), path); return -1; }
    set_image(P(h), d, w, ht);
    return 0;
}
API int ass_image_size(H h, int *w, int *ht)
{
    LOCK;
    S *s = P(h);
    *w = s->w; *ht = s->h;
    if (!s->img) { err("Kein Bild geladen"); return -1; }
    return 0;
}
API int ass_image_bgra(H h, unsigned char *buf, int len)
{
    LOCK;
    S *s = P(h);
    if (!s->img || len < s->w * s->h * 4) { err("Kein Bild oder Puffer zu klein"); return -1; }
    for (int p = 0; p < s->w * s->h * 4; p += 4) {
        buf[p] = s->img[p + 2]; buf[p + 1] = s->img[p + 1]; buf[p + 2] = s->img[p]; buf[p + 3] = s->img[p + 3];
    }
    return 0;
}
API int ass_set_double(H h, const char *key, double v) { LOCK; setd(P(h), key, v); return 0; }
API int ass_set_string(H h, const char *key, const char *v) { LOCK; sets(P(h), key, v); return 0; }

/* ---- computation ----------------------------------------------------------------------- */

API int ass_compute(H h)
{
    LOCK;
    S *s = P(h);
    if (!s->img) { err("Kein Bild geladen"); return -1; }
    int w = s->w, ht = s->h, N = w * ht, k = clampi((int)lround(getd(s, "kLayers", 6)), 1, 16);
    int *lab = malloc(N * sizeof(int)), rb = getd(s, "removeBackground", 0) != 0;
    const unsigned char *im = s->img;
    for (int p = 0; p < N; p++) lab[p] = rb && im[p * 4 + 3] < 128 ? -1 : 0;
    for (int i = 0; rb && i < s->nst; i++) {          /* strokes in order: add = in the layers, else out */
        double *t = s->st + i * 4;
        for (int y = clampi((int)(t[1] - t[2]), 0, ht); y < clampi((int)(t[1] + t[2]) + 1, 0, ht); y++)
            for (int x = clampi((int)(t[0] - t[2]), 0, w); x < clampi((int)(t[0] + t[2]) + 1, 0, w); x++)
                if (sq(x + .5 - t[0]) + sq(y + .5 - t[1]) <= t[2] * t[2]) lab[y * w + x] = t[3] != 0 ? 0 : -1;
    }
    /* start: the lightest pixel, then each time the pixel farthest from the centres chosen so far */
    double c[16][3], sum[16][4];
    int stride = N / 200000 + 1, nc = 0;
    for (; nc < k; nc++) {
        double bd = 0;
        int at = -1;
        for (int p = 0; p < N; p += stride) {
            if (lab[p] < 0) continue;
            const unsigned char *q = im + p * 4;
            double d = nc ? HUGE_VAL : 1 + lum((unsigned)(q[0] << 16 | q[1] << 8 | q[2]));
            for (int j = 0; j < nc; j++) d = fmin(d, sq(q[0] - c[j][0]) + sq(q[1] - c[j][1]) + sq(q[2] - c[j][2]));
            if (d > bd) { bd = d; at = p; }
        }
        if (at < 0) break;                             /* no further distinct colour */
        for (int ch = 0; ch < 3; ch++) c[nc][ch] = im[at * 4 + ch];
    }
    k = nc;
    for (int round = 0; round < 8; round++) {          /* k-means rounds on a sample */
        memset(sum, 0, sizeof sum);
        for (int p = 0; p < N; p += stride) {
            if (lab[p] < 0) continue;
            const unsigned char *q = im + p * 4;
            int best = 0;
            double bd = HUGE_VAL;
            for (int j = 0; j < k; j++) {
                double d = sq(q[0] - c[j][0]) + sq(q[1] - c[j][1]) + sq(q[2] - c[j][2]);
                if (d < bd) { bd = d; best = j; }
            }
            sum[best][0] += q[0]; sum[best][1] += q[1]; sum[best][2] += q[2]; sum[best][3]++;
        }
        for (int j = 0; j < k; j++)
            if (sum[j][3] > 0) for (int ch = 0; ch < 3; ch++) c[j][ch] = sum[j][ch] / sum[j][3];
    }
    /* final assignment of every pixel, then the layers from the non-empty clusters */
    memset(sum, 0, sizeof sum);
    for (int p = 0; p < N; p++) {
        if (lab[p] < 0) continue;
        const unsigned char *q = im + p * 4;
        double bd = HUGE_VAL;
        for (int j = 0; j < k; j++) {
            double d = sq(q[0] - c[j][0]) + sq(q[1] - c[j][1]) + sq(q[2] - c[j][2]);
            if (d < bd) { bd = d; lab[p] = j; }
        }
        for (int ch = 0; ch < 3; ch++) sum[lab[p]][ch] += q[ch];
        sum[lab[p]][3]++;
    }
    clear_result(s);
    s->L = calloc(k, sizeof(Lay));
    for (int j = 0; j < k; j++) {
        if (sum[j][3] == 0) continue;
        Lay *L = &s->L[s->nl];
        L->id = j;
        L->rgb = (unsigned)lround(sum[j][0] / sum[j][3]) << 16 | (unsigned)lround(sum[j][1] / sum[j][3]) << 8
               | (unsigned)lround(sum[j][2] / sum[j][3]);
        L->recipe = dupstr("");
        L->master = 1;
        s->nl++;
    }
    sortl(s);
    for (int i = 0; i < s->nl; i++) s->L[i].name = palname(s, s->L[i].rgb, i);
    s->lab = lab; s->ww = w; s->wh = ht;
    return s->nl;
}
API int ass_work_size(H h, int *w, int *ht)
{
    LOCK;
    S *s = P(h);
    *w = s->ww; *ht = s->wh;
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    return 0;
}
API int ass_layer_count(H h) { LOCK; return P(h)->nl; }
API H ass_layer_color(H h, int i) { LOCK; S *s = P(h); return okl(s, i) ? (H)s->L[i].rgb : -1; }
API int ass_layer_mask(H h, int i, int part, unsigned char *buf, int len)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    if (len < s->ww * s->wh) { err("Puffer zu klein"); return -1; }
    mk(s, i, part, buf);
    return 0;
}
API int ass_layer_part_count(H h, int i, int part) { LOCK; S *s = P(h); (void)part; return okl(s, i) ? nparts(s) : -1; }
API int ass_layer_part_mask(H h, int i, int part, int k, unsigned char *buf, int len)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    if (k < 0 || k >= nparts(s) || len < s->ww * s->wh) { err("Ungültiges Teil oder Puffer zu klein"); return -1; }
    mk(s, i, part, buf);
    band(s, k, nparts(s), buf);
    return 0;
}
API int ass_layer_suggest(H h, int *out)
{
    LOCK;
    S *s = P(h);
    if (!s->img) { err("Kein Bild geladen"); return -1; }
    long long *bins = calloc(4096, sizeof(long long)), n = 0;
    int d = 0;
    for (int p = 0; p < s->w * s->h; p++) {
        const unsigned char *q = s->img + p * 4;
        if (q[3] >= 128) { bins[(q[0] >> 4) << 8 | (q[1] >> 4) << 4 | q[2] >> 4]++; n++; }
    }
    for (int i = 0; i < 4096; i++) if (bins[i] > 0 && bins[i] * 1000 >= n) d++;   /* colours of at least 0.1 % */
    free(bins);
    int eco = clampi((int)ceil(log2(d + 1.0)), 1, 16), det = clampi(d < 2 * eco ? d : 2 * eco, 1, 16);
    if (eco > det) eco = det;
    out[0] = eco; out[1] = (eco + det) / 2; out[2] = det;
    return 0;
}
API int ass_foil_count(H h)
{
    LOCK;
    S *s = P(h);
    if (!s->lab) return 0;
    return getd(s, "isAdhesive", 0) != 0 ? 1 : s->nl * nparts(s) * (split(s) ? 2 : 1);
}
API int ass_has_split(H h) { LOCK; return split(P(h)); }
API int ass_layer_has_b(H h, int i) { LOCK; S *s = P(h); return i >= 0 && i < s->nl && split(s); }
API int ass_cut_stats(H h, double *meters, int *seconds)
{
    LOCK;
    S *s = P(h);
    *meters = 0; *seconds = 0;
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    unsigned char *m = malloc((size_t)s->ww * s->wh);
    long e = 0;
    for (int i = 0; i < s->nl; i++)
        for (int part = 0; part < (split(s) ? 2 : 1); part++) { mk(s, i, part, m); e += edges(m, s->ww, s->wh); }
    free(m);
    double mm = e / ppm(s), speed = getd(s, "presetSpeed", 0);
    *meters = mm / 1000;
    *seconds = (int)lround(mm / (speed > 0 ? speed : 40));
    return 0;
}
API int ass_layer_paths(H h, int i, int part, double *buf, int max)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    int w = s->ww, n = 0, parts = nparts(s);
    unsigned char *m = malloc((size_t)w * s->wh);
    mk(s, i, part, m);
    for (int k = 0; k < parts; k++) {             /* one closed outline round each part's bounding box */
        int a = (int)((long long)k * w / parts), b = (int)((long long)(k + 1) * w / parts);
        int x0 = w, y0 = s->wh, x1 = -1, y1 = -1;
        for (int y = 0; y < s->wh; y++)
            for (int x = a; x < b; x++)
                if (m[y * w + x]) { if (x < x0) x0 = x; if (x > x1) x1 = x; if (y < y0) y0 = y; if (y > y1) y1 = y; }
        if (x1 < 0) continue;
        double r[11] = {5, x0, y0, x1 + 1, y0, x1 + 1, y1 + 1, x0, y1 + 1, x0, y0};
        for (int j = 0; j < 11; j++, n++) if (buf && n < max) buf[n] = r[j];
    }
    free(m);
    return n;
}

/* ---- layers ------------------------------------------------------------------------------ */

API int ass_layer_name(H h, int i, char *buf, int len) { LOCK; S *s = P(h); return okl(s, i) ? put(s->L[i].name, buf, len) : -1; }
API int ass_layer_set_name(H h, int i, const char *name)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    free(s->L[i].name);
    s->L[i].name = *name ? dupstr(name) : palname(s, s->L[i].rgb, i);
    return 0;
}
API int ass_layer_set_color(H h, int i, int r, int g, int b)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    s->L[i].rgb = (unsigned)(r & 255) << 16 | (unsigned)(g & 255) << 8 | (unsigned)(b & 255);
    return 0;
}
API int ass_layer_recipe(H h, int i, char *buf, int len) { LOCK; S *s = P(h); return okl(s, i) ? put(s->L[i].recipe, buf, len) : -1; }
API int ass_layer_set_recipe(H h, int i, const char *t)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    free(s->L[i].recipe);
    s->L[i].recipe = dupstr(t);
    return 0;
}
API int ass_layer_in_master(H h, int i) { LOCK; S *s = P(h); return okl(s, i) ? s->L[i].master : -1; }
API int ass_layer_set_in_master(H h, int i, int on)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    s->L[i].master = on != 0;
    return 0;
}
API int ass_layer_move(H h, int from, int to)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, from) || !okl(s, to)) return -1;
    Lay t = s->L[from];
    if (from < to) memmove(s->L + from, s->L + from + 1, (to - from) * sizeof(Lay));
    else memmove(s->L + to + 1, s->L + to, (from - to) * sizeof(Lay));
    s->L[to] = t;
    return 0;
}
API int ass_layer_sort_light_to_dark(H h) { LOCK; sortl(P(h)); return 0; }
API int ass_bridge_add(H h, int i, double x0, double y0, double x1, double y1, int snap, double *out)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    if (snap) { x0 = floor(x0) + .5; y0 = floor(y0) + .5; x1 = floor(x1) + .5; y1 = floor(y1) + .5; }  /* pixel centres */
    if (hypot(x1 - x0, y1 - y0) < 3) return 1;
    Lay *L = &s->L[i];
    L->br = realloc(L->br, (L->nbr + 1) * sizeof(Br));
    L->br[L->nbr++] = (Br){x0, y0, x1, y1};
    out[0] = x0; out[1] = y0; out[2] = x1; out[3] = y1;
    return 0;
}
API int ass_bridge_remove_last(H h, int i)
{
    LOCK;
    S *s = P(h);
    if (!okl(s, i)) return -1;
    if (s->L[i].nbr == 0) { err("Keine manuellen Stege"); return 1; }
    s->L[i].nbr--;
    return 0;
}
API int ass_bridge_count(H h, int i) { LOCK; S *s = P(h); return okl(s, i) ? s->L[i].nbr : -1; }

/* ---- mask strokes -------------------------------------------------------------------------- */

static void stroke(S *s, double x, double y, double r, int add)
{
    s->st = realloc(s->st, (s->nst + 1) * 4 * sizeof(double));
    double *t = s->st + s->nst++ * 4;
    t[0] = x; t[1] = y; t[2] = r; t[3] = add != 0;
}
API int ass_mask_stroke(H h, double x, double y, double r, int add) { LOCK; stroke(P(h), x, y, r, add); return 0; }
API int ass_mask_clear(H h) { LOCK; S *s = P(h); free(s->st); s->st = NULL; s->nst = 0; return 0; }
API int ass_mask_count(H h) { LOCK; return P(h)->nst; }
API int ass_mask_get(H h, double *out, int max)
{
    LOCK;
    S *s = P(h);
    memcpy(out, s->st, (size_t)(s->nst < max ? s->nst : max) * 4 * sizeof(double));
    return s->nst;
}

/* ---- image edits ----------------------------------------------------------------------------- */

static int inimg(S *s, int x, int y)
{
    if (s->img && x >= 0 && y >= 0 && x < s->w && y < s->h) return 1;
    err("Punkt außerhalb des Bildes");
    return 0;
}
API int ass_edit_flatten(H h, int x, int y, double tol, double drift, int useColor, int r, int g, int b)
{
    LOCK;
    S *s = P(h);
    if (!inimg(s, x, y)) return -1;
    int w = s->w, N = w * s->h, n = 1, head = 0;
    int *q = malloc(N * sizeof(int));
    unsigned char *v = calloc(N, 1), *im = s->img, *sd = im + (y * w + x) * 4;
    double seed[3] = {sd[0], sd[1], sd[2]}, sum[3] = {sd[0], sd[1], sd[2]};
    q[0] = y * w + x; v[q[0]] = 1;
    while (head < n) {                 /* flood fill: near the seed and near the region's running mean */
        int p = q[head++], px = p % w, py = p / w;
        int nb[4] = {px > 0 ? p - 1 : -1, px < w - 1 ? p + 1 : -1, py > 0 ? p - w : -1, py < s->h - 1 ? p + w : -1};
        for (int j = 0; j < 4; j++) {
            int o = nb[j];
            if (o < 0 || v[o]) continue;
            unsigned char *c = im + o * 4;
            if (cdist(c, seed[0], seed[1], seed[2]) <= tol && cdist(c, sum[0] / n, sum[1] / n, sum[2] / n) <= drift) {
                v[o] = 1; q[n++] = o;
                sum[0] += c[0]; sum[1] += c[1]; sum[2] += c[2];
            }
        }
    }
    int col[3] = {r, g, b};
    for (int j = 0; j < 3; j++) if (!useColor) col[j] = (int)lround(sum[j] / n);
    for (int i = 0; i < n; i++) for (int j = 0; j < 3; j++) im[q[i] * 4 + j] = (unsigned char)col[j];
    free(q); free(v);
    push_hist(s);
    return n;
}
API int ass_edit_replace(H h, int x, int y, int r, int g, int b, double tol)
{
    LOCK;
    S *s = P(h);
    if (!inimg(s, x, y)) return -1;
    unsigned char *c = s->img + (y * s->w + x) * 4, c0[3] = {c[0], c[1], c[2]};
    int n = 0;
    for (int p = 0; p < s->w * s->h; p++) {
        unsigned char *q = s->img + p * 4;
        if (cdist(q, c0[0], c0[1], c0[2]) <= tol) { q[0] = (unsigned char)r; q[1] = (unsigned char)g; q[2] = (unsigned char)b; n++; }
    }
    if (n > 0) push_hist(s);
    return n;
}
API int ass_edit_begin(H h)
{
    LOCK;
    S *s = P(h);
    if (!s->img) { err("Kein Bild geladen"); return -1; }
    free(s->base);
    s->base = malloc((size_t)s->w * s->h * 4);
    memcpy(s->base, s->img, (size_t)s->w * s->h * 4);
    return 0;
}
API int ass_edit_brush(H h, const double *pts, int count, double radius, int r, int g, int b, double smartTol)
{
    LOCK;
    S *s = P(h);
    if (!s->base || count < 1) { err("Kein Pinselstrich begonnen"); return -1; }
    int w = s->w, ht = s->h;
    memcpy(s->img, s->base, (size_t)w * ht * 4);        /* the whole stroke again onto the kept copy */
    const unsigned char *f = s->base + (clampi((int)pts[1], 0, ht - 1) * w + clampi((int)pts[0], 0, w - 1)) * 4;
    double step = fmax(0.5, radius / 2);
    for (int i = 0; i < count; i++) {
        double ax = pts[i * 2], ay = pts[i * 2 + 1], px = i ? pts[i * 2 - 2] : ax, py = i ? pts[i * 2 - 1] : ay;
        int nsteps = (int)(hypot(ax - px, ay - py) / step) + 1;
        for (int k = 1; k <= nsteps; k++) {            /* discs along the segment from the previous point */
            double cx = px + (ax - px) * k / nsteps, cy = py + (ay - py) * k / nsteps;
            for (int y = clampi((int)floor(cy - radius), 0, ht); y < clampi((int)ceil(cy + radius) + 1, 0, ht); y++)
                for (int x = clampi((int)floor(cx - radius), 0, w); x < clampi((int)ceil(cx + radius) + 1, 0, w); x++) {
                    int o = (y * w + x) * 4;
                    if (sq(x + .5 - cx) + sq(y + .5 - cy) > radius * radius) continue;
                    if (smartTol >= 0 && cdist(s->base + o, f[0], f[1], f[2]) > smartTol) continue;
                    s->img[o] = (unsigned char)r; s->img[o + 1] = (unsigned char)g; s->img[o + 2] = (unsigned char)b;
                }
        }
    }
    return 0;
}
API int ass_edit_end(H h)
{
    LOCK;
    S *s = P(h);
    if (s->base) push_hist(s);                         /* one undo step per stroke, changed or not */
    free(s->base);
    s->base = NULL;
    return 0;
}
API int ass_edit_undo(H h)
{
    LOCK;
    S *s = P(h);
    if (!s->img || s->cur == 0) { err("Nichts rückgängig zu machen"); return 1; }
    memcpy(s->img, s->hist[--s->cur], (size_t)s->w * s->h * 4);
    return 0;
}
API int ass_edit_redo(H h)
{
    LOCK;
    S *s = P(h);
    if (!s->img || s->cur + 1 >= s->nh) { err("Nichts zu wiederholen"); return 1; }
    memcpy(s->img, s->hist[++s->cur], (size_t)s->w * s->h * 4);
    return 0;
}

static double hue(const unsigned char *p)
{
    double r = p[0], g = p[1], b = p[2], mx = fmax(r, fmax(g, b)), d = mx - fmin(r, fmin(g, b));
    if (d == 0) return 0;
    return 60 * (mx == r ? fmod((g - b) / d + 6, 6) : mx == g ? (b - r) / d + 2 : (r - g) / d + 4);
}
/* Selection of pixels like the clicked one (hue within tol degrees, or colour within tol). */
static int family(S *s, int x, int y, int byHue, double tol, int connected, unsigned char *m)
{
    int w = s->w, N = w * s->h, n = 0;
    const unsigned char *c0 = s->img + (y * w + x) * 4;
    double h0 = hue(c0);
    for (int p = 0; p < N; p++) {
        const unsigned char *q = s->img + p * 4;
        double d = byHue ? fabs(hue(q) - h0) : cdist(q, c0[0], c0[1], c0[2]);
        m[p] = (byHue ? fmin(d, 360 - d) : d) <= tol ? 255 : 0;
    }
    if (!connected) { for (int p = 0; p < N; p++) n += m[p] != 0; return n; }
    int *q = malloc(N * sizeof(int)), head = 0;         /* keep only those joined to the clicked pixel */
    q[n++] = y * w + x; m[q[0]] = 1;
    while (head < n) {
        int p = q[head++], px = p % w, py = p / w;
        int nb[4] = {px > 0 ? p - 1 : -1, px < w - 1 ? p + 1 : -1, py > 0 ? p - w : -1, py < s->h - 1 ? p + w : -1};
        for (int j = 0; j < 4; j++) if (nb[j] >= 0 && m[nb[j]] == 255) { m[nb[j]] = 1; q[n++] = nb[j]; }
    }
    for (int p = 0; p < N; p++) m[p] = m[p] == 1 ? 255 : 0;
    free(q);
    return n;
}
API int ass_family_select(H h, int x, int y, int byHue, double tol, int connected, unsigned char *buf, int len)
{
    LOCK;
    S *s = P(h);
    if (!inimg(s, x, y)) return -1;
    if (len < s->w * s->h) { err("Puffer zu klein"); return -1; }
    return family(s, x, y, byHue, tol, connected, buf);
}
API int ass_family_apply(H h, int x, int y, int byHue, double tol, int connected, int useColor, int r, int g, int b)
{
    LOCK;
    S *s = P(h);
    if (!inimg(s, x, y)) return -1;
    unsigned char *m = malloc((size_t)s->w * s->h), *c = s->img + (y * s->w + x) * 4;
    unsigned char col[3] = {useColor ? (unsigned char)r : c[0], useColor ? (unsigned char)g : c[1], useColor ? (unsigned char)b : c[2]};
    int n = family(s, x, y, byHue, tol, connected, m);
    for (int p = 0; p < s->w * s->h; p++) if (m[p]) memcpy(s->img + p * 4, col, 3);
    free(m);
    if (n > 0) push_hist(s);
    return n;
}

/* ---- palettes, formats, guns -------------------------------------------------------------- */

API int ass_default_palettes_json(char *buf, int len) { return put(DEFPAL, buf, len); }
API int ass_set_palettes_json(H h, const char *json)
{
    LOCK;
    S *s = P(h);
    J j;
    int ok = jp(json, &j) && j.t == 5;
    jfree(&j);
    if (!ok) { err("Paletten-JSON nicht lesbar"); return -1; }
    free(s->pal);
    s->pal = dupstr(json);
    return 0;
}
API int ass_formats_json(char *buf, int len)
{
    static const struct { const char *id, *group, *name; int w, h; } F[] = {
        {"din_a4", "DIN", "A4", 210, 297}, {"din_a3", "DIN", "A3", 297, 420}, {"din_a2", "DIN", "A2", 420, 594},
        {"din_a1", "DIN", "A1", 594, 841}, {"frame_30x40", "Keilrahmen", "30 × 40 cm", 300, 400},
        {"frame_40x50", "Keilrahmen", "40 × 50 cm", 400, 500}, {"frame_50x70", "Keilrahmen", "50 × 70 cm", 500, 700},
        {"frame_60x80", "Keilrahmen", "60 × 80 cm", 600, 800}};
    B b = {0};
    bp(&b, "[");
    for (int i = 0; i < 8; i++)
        bp(&b, "%s{\"id\":\"%s\",\"group\":\"%s\",\"name\":\"%s\",\"widthMM\":%d,\"heightMM\":%d}",
           i ? "," : "", F[i].id, F[i].group, F[i].name, F[i].w, F[i].h);
    bp(&b, "]");
    int n = put(b.p, buf, len);
    free(b.p);
    return n;
}
static const struct { const char *id, *title; double v[6]; } GUN[] = {  /* softness, grain, spatter, flow, fan mm, nozzle mm */
    {"detail02", "Detailpistole", {2, 0.10, 0.05, 0.60, 10, 0.2}},
    {"universal03", "Universalpistole", {4, 0.20, 0.10, 0.75, 20, 0.3}},
    {"flaeche05", "Flächenpistole", {7, 0.30, 0.20, 0.90, 35, 0.5}}};
API int ass_spray_gun_count(void) { return 3; }
API int ass_spray_gun(int i, char *id, int idLen, char *title, int titleLen, double *vals)
{
    if (i < 0 || i >= 3) { err("Ungültige Pistole %d", i); return -1; }
    put(GUN[i].id, id, idLen);
    put(GUN[i].title, title, titleLen);
    if (vals) memcpy(vals, GUN[i].v, sizeof GUN[i].v);
    return 0;
}

/* ---- spray simulation ------------------------------------------------------------------------- */

static unsigned g_rng;
static double rnd(void) { g_rng ^= g_rng << 13; g_rng ^= g_rng >> 17; g_rng ^= g_rng << 5; return g_rng / 4294967296.0; }
/* box blur of radius R along one line (n values, stride apart) */
static void blur1(float *a, int n, int stride, int R, double *pre)
{
    pre[0] = 0;
    for (int i = 0; i < n; i++) pre[i + 1] = pre[i] + a[(size_t)i * stride];
    for (int i = 0; i < n; i++) {
        int lo = i - R < 0 ? 0 : i - R, hi = i + R + 1 > n ? n : i + R + 1;
        a[(size_t)i * stride] = (float)((pre[hi] - pre[lo]) / (hi - lo));
    }
}
API int ass_spray_render(H h)
{
    LOCK;
    S *s = P(h);
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    int w = s->ww, ht = s->wh, N = w * ht, ns = s->nl + 1;
    const char *sub = gets_(s, "substrate");
    unsigned bg = !strcmp(sub, "white") ? 0xEDE6D8 : !strcmp(sub, "black") ? 0x1A1A1A : !strcmp(sub, "wood") ? 0xCCA878
                : !strcmp(sub, "walnut") ? 0x6E4D33 : !strcmp(sub, "canvas") ? 0xEDE8DB : !strcmp(sub, "metal") ? 0xB3B5BA : 0xE6E6E6;
    int R = clampi((int)lround(getd(s, "spraySoftness", 4)), 1, 12);
    double grain = getd(s, "sprayGrain", 0.2), spat = getd(s, "spraySpatter", 0.1), flow = getd(s, "sprayFlow", 0.8);
    g_rng = (unsigned)getd(s, "spraySeed", 1) * 2654435761u | 1;
    free(s->stage);
    s->stage = malloc((size_t)N * 4 * ns);
    s->nstage = ns;
    unsigned char *m = malloc(N), *st = s->stage;
    float *a = malloc(N * sizeof(float));
    double *pre = malloc((size_t)(w > ht ? w : ht) * sizeof(double) + sizeof(double));
    for (int p = 0; p < N; p++) { st[p * 4] = bg & 255; st[p * 4 + 1] = bg >> 8 & 255; st[p * 4 + 2] = bg >> 16; st[p * 4 + 3] = 255; }
    for (int i = 0; i < s->nl; i++) {
        unsigned char *prev = st + (size_t)N * 4 * i, *cur = prev + (size_t)N * 4;
        unsigned col = s->L[i].rgb;
        mk(s, i, 0, m);
        for (int p = 0; p < N; p++) a[p] = m[p] / 255.f;
        for (int y = 0; y < ht; y++) blur1(a + (size_t)y * w, w, 1, R, pre);   /* soft edges */
        for (int x = 0; x < w; x++) blur1(a + x, ht, w, R, pre);
        for (int p = 0; p < N; p++)                    /* spatter: single dots scattered near sprayed pixels */
            if (m[p] && rnd() < spat * 0.0025) {
                int x = clampi(p % w + (int)((rnd() * 2 - 1) * 3 * R), 0, w - 1), y = clampi(p / w + (int)((rnd() * 2 - 1) * 3 * R), 0, ht - 1);
                a[y * w + x] = 1;
            }
        for (int p = 0; p < N; p++) {
            double al = a[p] * flow * (1 - grain * rnd());   /* grain: random thinning of the paint */
            unsigned char *o = cur + p * 4, *q = prev + p * 4;
            o[0] = (unsigned char)lround(q[0] + ((int)(col & 255) - q[0]) * al);
            o[1] = (unsigned char)lround(q[1] + ((int)(col >> 8 & 255) - q[1]) * al);
            o[2] = (unsigned char)lround(q[2] + ((int)(col >> 16) - q[2]) * al);
            o[3] = 255;
        }
    }
    free(m); free(a); free(pre);
    return ns;
}
API int ass_spray_stage_bgra(H h, int stage, unsigned char *buf, int len)
{
    LOCK;
    S *s = P(h);
    size_t n = (size_t)s->ww * s->wh * 4;
    if (!s->stage || stage < 0 || stage >= s->nstage || !buf || (size_t)len < n) { err("Keine solche Stufe oder Puffer zu klein"); return -1; }
    memcpy(buf, s->stage + n * stage, n);
    return 0;
}
API int ass_calibrate_spray(H h, const float *luma, int n, double *out)
{
    LOCK;
    S *s = P(h);
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    int w = s->ww, ht = s->wh;
    if (n != w * ht) { err("Das Foto hat nicht die Größe des Arbeitsbildes"); return -1; }
    double soft = 0, grain = 0, wsum = 0, specks = 0, sprayed = 0;
    for (int p = 0; p < n; p++) sprayed += s->lab[p] >= 0;
    for (int i = 0; i < s->nl; i++) {   /* per layer: contrast, edge gradient, variation inside */
        int id = s->L[i].id;
        double in = 0, in2 = 0, nin = 0, ot = 0, not_ = 0, g = 0, ng = 0;
        for (int y = 1; y < ht - 1; y++)
            for (int x = 1; x < w - 1; x++) {
                int p = y * w + x, l = s->lab[p] == id;
                int inner = l && s->lab[p - 1] == id && s->lab[p + 1] == id && s->lab[p - w] == id && s->lab[p + w] == id;
                if (inner) { in += luma[p]; in2 += luma[p] * luma[p]; nin++; }
                else if (l) { g += hypot(luma[p + 1] - luma[p - 1], luma[p + w] - luma[p - w]) / 2; ng++; }
                else { ot += luma[p]; not_++; }
            }
        if (nin < 1 || not_ < 1 || ng < 1) continue;
        double C = fabs(in / nin - ot / not_), sd = sqrt(fmax(0, in2 / nin - sq(in / nin)));
        soft += nin * (C / fmax(g / ng, 1e-3) / 2);   /* a ramp of width W has gradient C / W */
        grain += nin * sd * 3.46 / fmax(C, 1);
        wsum += nin;
    }
    out[0] = fmin(12, fmax(1, wsum > 0 ? soft / wsum : 1));
    out[1] = fmin(1, fmax(0, wsum > 0 ? grain / wsum : 0));
    /* specks: dark dots inside an area (a layer's pixels, or those of no layer) against that area's mean,
     * farther from its edges than the softness found above */
    int M = (int)ceil(out[0]) + 1, *d = malloc((size_t)n * sizeof(int));
    double am[17][3] = {{0}};                          /* per area (id + 1): pixels, sum, sum of squares */
    for (int p = 0; p < n; p++) {
        int x = p % w, y = p / w, l = s->lab[p];
        d[p] = (x > 0 && s->lab[p - 1] != l) || (x < w - 1 && s->lab[p + 1] != l) || (y > 0 && s->lab[p - w] != l)
            || (y < ht - 1 && s->lab[p + w] != l) ? 0 : n;
    }
    for (int pass = 0, sg = -1; pass < 2; pass++, sg = 1)   /* chessboard distance to the area's edge, two sweeps */
        for (int i = 0; i < n; i++) {
            int p = sg < 0 ? i : n - 1 - i, x = p % w, y = p / w;
            for (int k = 0; k < 4; k++) {
                int qx = x + (k == 2 ? 0 : k == 3 ? -sg : sg), qy = y + (k ? sg : 0);
                if (qx >= 0 && qy >= 0 && qx < w && qy < ht && d[qy * w + qx] + 1 < d[p]) d[p] = d[qy * w + qx] + 1;
            }
        }
    for (int p = 0; p < n; p++)
        if (d[p] > M) { double *a = am[s->lab[p] + 1]; a[0]++; a[1] += luma[p]; a[2] += luma[p] * luma[p]; }
    for (int i = 0; i < 17; i++)                       /* threshold: the mean less 3 standard deviations, at least 20 */
        if (am[i][0] > 0) { double mean = am[i][1] / am[i][0]; am[i][2] = mean - fmax(20, 3 * sqrt(fmax(0, am[i][2] / am[i][0] - mean * mean))); }
    for (int p = 0; p < n; p++) specks += d[p] > M && luma[p] < am[s->lab[p] + 1][2];
    free(d);
    out[2] = fmin(1, sprayed > 0 ? specks / sprayed / 0.0025 : 0);
    return 0;
}

/* ---- workshop ------------------------------------------------------------------------------------ */

/* Visits every unsprayed run (rows, then columns) shorter than web px with sprayed pixels at both ends.
 * mode 0 marks it in t; mode 1 merges it into layer id; mode 2 widens it to web px by taking the
 * layer's pixels beside it out of the layer. Answers the pixels changed. */
static int gaps(const unsigned char *m, int w, int h, double web, int mode, unsigned char *t, int *lab, int id)
{
    int n = 0;
    for (int dir = 0; dir < 2; dir++) {
        int lines = dir ? w : h, len = dir ? h : w, sp = dir ? w : 1, ls = dir ? 1 : w;
        for (int l = 0; l < lines; l++)
            for (int i = 0; i < len;) {
                if (m[l * ls + i * sp]) { i++; continue; }
                int a = i;
                while (i < len && !m[l * ls + i * sp]) i++;
                if (a == 0 || i == len || i - a >= web) continue;
                int need = (int)ceil((web - (i - a)) / 2);
                for (int j = mode == 2 ? a - need : a; j < (mode == 2 ? i + need : i); j++) {
                    if (j < 0 || j >= len) continue;
                    int q = l * ls + j * sp;
                    if (mode == 0) t[q] = 1;
                    else if (mode == 1 && lab[q] != id) { lab[q] = id; n++; }
                    else if (mode == 2 && (j < a || j >= i) && lab[q] == id) { lab[q] = -1; n++; }
                }
            }
    }
    return n;
}
static double risk(S *s, const int *order, const double *over)
{
    double r = 0;
    for (int j = 0; j < s->nl; j++)
        for (int i = 0; i < j; i++)
            if (lum(s->L[order[i]].rgb) < lum(s->L[order[j]].rgb)) { r += over[order[j]]; break; }
    return r;
}
API int ass_workshop(H h, double minWeb, double fan, double nozzle, char *buf, int len)
{
    LOCK;
    S *s = P(h);
    (void)nozzle;
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    int w = s->ww, ht = s->wh, N = w * ht, nl = s->nl;
    double k = ppm(s), total = 0, *over = calloc(nl + 1, sizeof(double));
    int *q = malloc(N * sizeof(int)), *order = malloc((nl + 1) * sizeof(int));
    unsigned char *m = malloc(N), *t = malloc(N);
    B b = {0}, hot = {0};
    bp(&b, "{\"layers\":[");
    bp(&hot, "");
    for (int i = 0; i < nl; i++) {
        unsigned c = s->L[i].rgb;
        long area = 0;
        mk(s, i, 0, m);
        for (int p = 0; p < N; p++) area += m[p] != 0;
        double amm = area / (k * k), ml = amm * 0.02 / 1000;   /* a wet film of 0.02 mm */
        over[i] = edges(m, w, ht) / k * fan;
        memset(t, 0, (size_t)w * ht);
        gaps(m, w, ht, minWeb * k, 0, t, NULL, 0);
        int thin = 0;
        for (int p0 = 0; p0 < N; p0++) {                   /* each joined group of thin gap pixels: one spot */
            if (t[p0] != 1) continue;
            int n = 1, head = 0;
            double sx = 0, sy = 0;
            q[0] = p0; t[p0] = 2;
            while (head < n) {
                int p = q[head++], px = p % w, py = p / w;
                sx += px + .5; sy += py + .5;
                for (int dy = -1; dy <= 1; dy++)
                    for (int dx = -1; dx <= 1; dx++) {
                        int x = px + dx, y = py + dy;
                        if (x >= 0 && y >= 0 && x < w && y < ht && t[y * w + x] == 1) { t[y * w + x] = 2; q[n++] = y * w + x; }
                    }
            }
            bp(&hot, "%s[%.1f,%.1f]", hot.n ? "," : "", sx / n, sy / n);
            thin++;
        }
        total += ml;
        bp(&b, "%s{\"r\":%u,\"g\":%u,\"b\":%u,\"area\":%.3f,\"ml\":%.4f,\"over\":%.3f,\"ratio\":%.5f,\"thin\":%d}", i ? "," : "",
           c >> 16, c >> 8 & 255, c & 255, amm, ml, over[i], amm > 0 ? over[i] / amm : 0, thin);
        order[i] = i;
    }
    double cur = risk(s, order, over);
    for (int i = 1; i < nl; i++)            /* light-to-dark order */
        for (int j = i; j > 0 && lum(s->L[order[j]].rgb) > lum(s->L[order[j - 1]].rgb); j--) { int x = order[j]; order[j] = order[j - 1]; order[j - 1] = x; }
    bp(&b, "],\"total\":%.4f,\"riskCur\":%.3f,\"riskSug\":%.3f,\"hot\":[%s]}", total * 1.2, cur, risk(s, order, over), hot.p);
    int n = put(b.p, buf, len);
    free(b.p); free(hot.p); free(over); free(q); free(order); free(m); free(t);
    return n;
}
API int ass_fix_weak(H h, int widen, double minWeb)
{
    LOCK;
    S *s = P(h);
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    int N = s->ww * s->wh, n = 0;
    unsigned char *m = malloc(N);
    for (int i = 0; i < s->nl; i++) {
        for (int p = 0; p < N; p++) m[p] = s->lab[p] == s->L[i].id;
        n += gaps(m, s->ww, s->wh, minWeb * ppm(s), widen ? 2 : 1, NULL, s->lab, s->L[i].id);
    }
    free(m);
    return n;
}

/* ---- export ------------------------------------------------------------------------------------- */

/* Runs of sprayed pixels as rectangles in mm, those inside the window (x0, y0, ww, hh) moved to its
 * corner. Answers 1 when written, 0 when skipped empty, -1 when the file can't be written. */
static int svg(S *s, const char *path, const unsigned char *m, double x0, double y0, double ww, double hh, int skipEmpty)
{
    double k = ppm(s);
    B b = {0};
    int rects = 0;
    bp(&b, "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"%.3fmm\" "
           "height=\"%.3fmm\" viewBox=\"0 0 %.3f %.3f\">\n", ww, hh, ww, hh);
    for (int y = 0; y < s->wh; y++)
        for (int x = 0; x < s->ww;) {
            if (!m[y * s->ww + x]) { x++; continue; }
            int a = x;
            while (x < s->ww && m[y * s->ww + x]) x++;
            double l = fmax(a / k, x0), r = fmin(x / k, x0 + ww), t = fmax(y / k, y0), bo = fmin((y + 1) / k, y0 + hh);
            if (l >= r || t >= bo) continue;
            bp(&b, "<rect x=\"%.3f\" y=\"%.3f\" width=\"%.3f\" height=\"%.3f\"/>\n", l - x0, t - y0, r - l, bo - t);
            rects++;
        }
    bp(&b, "</svg>\n");
    int res = 0;
    if (rects || !skipEmpty) {
        FILE *f = fopen_u(path, "wb");
        res = f && fwrite(b.p, 1, b.n, f) == b.n ? 1 : -1;
        if (f) fclose(f);
        if (res < 0) err("Datei nicht beschreibbar: %s", path);
    }
    free(b.p);
    return res;
}
/* One SVG per layer and part inside the window; prefix + "_NN_name_A.svg". */
static int export_all(S *s, const char *prefix, double x0, double y0, double ww, double hh, int skipEmpty)
{
    int files = 0, parts = nparts(s);
    unsigned char *m = malloc((size_t)s->ww * s->wh);
    char path[2048], name[200];
    for (int i = 0; i < s->nl; i++) {
        int j = 0;
        for (const char *c = s->L[i].name; *c && j < 190; c++)
            name[j++] = ((unsigned char)*c >= 0x80 || (*c >= '0' && *c <= '9') || ((*c | 32) >= 'a' && (*c | 32) <= 'z')) ? *c : '_';
        name[j] = 0;
        for (int part = 0; part < (split(s) ? 2 : 1); part++)
            for (int k = 0; k < parts; k++) {
                mk(s, i, part, m);
                if (parts > 1) band(s, k, parts, m);
                char tag[16];
                snprintf(tag, sizeof tag, parts > 1 ? "%c%d" : "%c", part ? 'B' : 'A', k + 1);
                snprintf(path, sizeof path, "%s_%02d_%s_%s.svg", prefix, i + 1, name, tag);
                int r = svg(s, path, m, x0, y0, ww, hh, skipEmpty);
                if (r < 0) { free(m); return -1; }
                files += r;
            }
    }
    free(m);
    return files;
}
API int ass_export(H h, const char *basePath)
{
    LOCK;
    S *s = P(h);
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    return export_all(s, basePath, 0, 0, s->ww / ppm(s), s->wh / ppm(s), 0);
}
API int ass_tile_export(H h, const char *folder, double bedW, double bedH, double overlap)
{
    LOCK;
    S *s = P(h);
    if (!s->lab) { err("Noch kein Ergebnis – bitte berechnen"); return -1; }
    mkdir_u(folder);
    double W = s->ww / ppm(s), Hm = s->wh / ppm(s), sw = bedW - overlap > 0 ? bedW - overlap : bedW, sh = bedH - overlap > 0 ? bedH - overlap : bedH;
    int cols = W <= bedW ? 1 : (int)ceil((W - overlap) / sw), rows = Hm <= bedH ? 1 : (int)ceil((Hm - overlap) / sh), files = 0;
    char prefix[2048];
    for (int r = 0; r < rows; r++)
        for (int c = 0; c < cols; c++) {
            snprintf(prefix, sizeof prefix, "%s/Kachel_Z%d_S%d", folder, r + 1, c + 1);
            int n = export_all(s, prefix, c * sw, r * sh, bedW, bedH, 1);
            if (n < 0) return -1;
            files += n;
        }
    return files;
}

/* ---- project file ---------------------------------------------------------------------------------- */

static void jval(B *b, Set *e)
{
    if (e->s) bstr(b, e->s);
    else if (inlist(BOOLS, e->k)) bp(b, e->d != 0 ? "true" : "false");
    else if (inlist(INTS, e->k)) bp(b, "%d", (int)lround(e->d));
    else bp(b, "%.10g", e->d);
}
API int ass_save_project(H h, const char *path)
{
    LOCK;
    S *s = P(h);
    B b = {0};
    bp(&b, "{");
    if (s->img) {
        bp(&b, "\"image\":{\"width\":%d,\"height\":%d,\"rgba\":\"", s->w, s->h);
        b64e(&b, s->img, (size_t)s->w * s->h * 4);
        bp(&b, "\"},");
    }
    bp(&b, "\"strokes\":[");
    for (int i = 0; i < s->nst; i++)
        bp(&b, "%s[%.10g,%.10g,%.10g,%d]", i ? "," : "", s->st[i * 4], s->st[i * 4 + 1], s->st[i * 4 + 2], (int)s->st[i * 4 + 3]);
    bp(&b, "]");
    for (int i = 0; i < s->nset; i++)
        if (inlist(TOP, s->set[i].k)) { bp(&b, ","); bstr(&b, s->set[i].k); bp(&b, ":"); jval(&b, &s->set[i]); }
    bp(&b, ",\"settings\":{");
    for (int i = 0, first = 1; i < s->nset; i++)
        if (!inlist(TOP, s->set[i].k)) { bp(&b, first ? "" : ","); first = 0; bstr(&b, s->set[i].k); bp(&b, ":"); jval(&b, &s->set[i]); }
    bp(&b, "}}\n");
    FILE *f = fopen_u(path, "wb");
    int ok = f && fwrite(b.p, 1, b.n, f) == b.n;
    if (f && fclose(f)) ok = 0;
    free(b.p);
    if (!ok) { err("Projekt nicht beschreibbar: %s", path); return -1; }
    return 0;
}
static void load_setting(S *s, J *v)
{
    if (v->t == 4) sets(s, v->k, v->s);
    else if (v->t >= 1 && v->t <= 3) setd(s, v->k, v->t == 3 ? v->n : v->t == 2);
}
API int ass_load_project(H h, const char *path)
{
    LOCK;
    S *s = P(h);
    FILE *f = fopen_u(path, "rb");
    if (!f) { err("Projekt nicht lesbar: %s", path); return -1; }
    B t = {0};
    size_t r;
    do { bres(&t, 65536); r = fread(t.p + t.n, 1, 65536, f); t.n += r; } while (r > 0);
    fclose(f);
    t.p[t.n] = 0;
    J j;
    if (!jp(t.p, &j) || j.t != 6) { jfree(&j); free(t.p); err("Keine gültige Projektdatei: %s", path); return -1; }
    free(t.p);
    J *im = jget(&j, "image"), *iw = jget(im, "width"), *ih = jget(im, "height"), *px = jget(im, "rgba");
    unsigned char *rgba = NULL;
    int w = 0, ht = 0;
    if (iw && ih && px && px->t == 4) {
        size_t n;
        w = (int)iw->n; ht = (int)ih->n;
        rgba = b64d(px->s, &n);
        if (n != (size_t)w * ht * 4 || w <= 0 || ht <= 0) { free(rgba); jfree(&j); err("Bilddaten im Projekt beschädigt"); return -1; }
    }
    set_image(s, rgba, w, ht);
    J *st = jget(&j, "strokes");
    for (int i = 0; st && st->t == 5 && i < st->nc; i++)
        if (st->c[i].t == 5 && st->c[i].nc == 4)
            stroke(s, st->c[i].c[0].n, st->c[i].c[1].n, st->c[i].c[2].n, st->c[i].c[3].n != 0);
    for (int i = 0; i < j.nc; i++) if (inlist(TOP, j.c[i].k)) load_setting(s, &j.c[i]);
    J *se = jget(&j, "settings");
    for (int i = 0; se && i < se->nc; i++) load_setting(s, &se->c[i]);
    jfree(&j);
    return 0;
}
