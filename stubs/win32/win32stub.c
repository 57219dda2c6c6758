/*
 * Stand-in for the Windows DLLs that src/Native.cs declares (hid.dll, setupapi.dll, kernel32.dll,
 * user32.dll, shell32.dll, advapi32.dll, powrprof.dll), for running the program off Windows.
 * DeviceBattery.exe.config maps those DLL names to this library. It serves the simulated machine
 * described in $DEVICEBATTERY_MACHINE, else machine.txt beside this library (kinds "hid" and
 * "system"; format at the top of stubs/machine.txt), with the Windows contracts of each entry point:
 * x64 struct layouts, UTF-16 strings, error codes through errno (read by SetLastError = true).
 * It holds no logic of the program and computes no battery value: it hands on scripted bytes.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define MAXR 1024
#define INVALID ((void *)(intptr_t)-1)
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120u
#define HIDP_SUCCESS 0x00110000
#define HIDP_INVALID_PREPARSED 0xC0110001
#define HIDP_INVALID_TYPE 0xC0110002
#define HIDP_INVALID_LENGTH 0xC0110003
#define HIDP_USAGE_NOT_FOUND 0xC0110004
#define HIDP_BUFFER_TOO_SMALL 0xC0110007
#define HIDP_INCOMPATIBLE_ID 0xC011000A

static const GUID HidGuid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
static const GUID HidClassGuid = { 0x745A17A0, 0x74D3, 0x11D0, { 0xB6, 0xFE, 0x00, 0xA0, 0xC9, 0x0F, 0x57, 0xDA } };

/* ---------- the machine ---------- */

typedef struct { int n; short v[MAXR]; } bytes_t;        /* v: 0..255, -1 any ("??"), -2 copy ("==") */
typedef struct { char kind; bytes_t data; } reply_t;     /* 'i' input, 'f' feature */
typedef struct { char on; bytes_t pat; int nrep; reply_t *rep; } rule_t; /* 'w' write, 's' setfeature */
typedef struct { int type, id, page, usage, bit, size, min, max, link; } vcap_t;

typedef struct {
    char path[512], instance[256], product[256], serial[256];
    int has_serial, vid, pid, page, usage, in, out, feature, denied;
    int nrules, nfeat, ninput, nval;
    rule_t *rules;
    bytes_t *feats, *inputs;
    vcap_t *vals;
} device_t;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t changed = PTHREAD_COND_INITIALIZER;
static device_t *devs;
static int ndevs;
static int sys_idle, sys_display = 1, sys_fullscreen, sys_rid = 0x2000;
static char loaded_path[1024];
static struct timespec loaded_mtime;
static off_t loaded_size = -1;

static void *grow(void *p, int count, size_t size) { return realloc(p, (size_t)(count + 1) * size); }

static void free_machine(void)
{
    for (int i = 0; i < ndevs; i++) {
        for (int r = 0; r < devs[i].nrules; r++) free(devs[i].rules[r].rep);
        free(devs[i].rules); free(devs[i].feats); free(devs[i].inputs); free(devs[i].vals);
    }
    free(devs);
    devs = NULL;
    ndevs = 0;
    sys_idle = 0; sys_display = 1; sys_fullscreen = 0; sys_rid = 0x2000;
}

/* Splits a line into words and key=value pairs ("quoted" values may hold spaces and '#'). */
static int tokenize(char *line, char **keys, char **vals, int max)
{
    int n = 0;
    char *p = line, *out = line;
    while (*p && n < max) {
        while (*p == ' ' || *p == '\t' || *p == '\r' || *p == '\n') p++;
        if (!*p || *p == '#') break;
        char *start = out, *eq = NULL;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t' && *p != '\r' && *p != '\n' && *p != '#'))) {
            if (*p == '"') { quoted = !quoted; p++; continue; }
            if (*p == '=' && !eq && !quoted) { *out++ = 0; eq = out; p++; continue; }
            *out++ = *p++;
        }
        int more = *p != 0 && *p != '#';
        if (more) p++;
        *out++ = 0;
        keys[n] = eq ? start : NULL;
        vals[n] = eq ? eq : start;
        n++;
        if (!more) break;
    }
    return n;
}

static int hexdigit(char c)
{
    return c >= '0' && c <= '9' ? c - '0' : c >= 'a' && c <= 'f' ? c - 'a' + 10 : c >= 'A' && c <= 'F' ? c - 'A' + 10 : -1;
}

/* Hex bytes, spaced ("05 5A") or not ("055A"); "??" any, "==" copy. */
static void parse_bytes(const char *s, bytes_t *b)
{
    b->n = 0;
    while (*s && b->n < MAXR) {
        if (*s == ' ' || *s == ',') { s++; continue; }
        if (s[0] == '?' && s[1] == '?') { b->v[b->n++] = -1; s += 2; continue; }
        if (s[0] == '=' && s[1] == '=') { b->v[b->n++] = -2; s += 2; continue; }
        int hi = hexdigit(s[0]), lo = hexdigit(s[1]);
        if (hi < 0) break;
        b->v[b->n++] = (short)(lo < 0 ? hi : hi * 16 + lo);
        s += lo < 0 ? 1 : 2;
    }
}

static int hexval(const char *s) { return (int)strtol(s, NULL, 16); }

static void load_machine(const char *path)
{
    free_machine();
    FILE *f = fopen(path, "r");
    if (!f) return;
    char line[8192];
    char *keys[64], *vals[64];
    device_t *cur = NULL;
    while (fgets(line, sizeof line, f)) {
        int indented = line[0] == ' ' || line[0] == '\t';
        int n = tokenize(line, keys, vals, 64);
        if (n == 0) continue;
        const char *kind = keys[0] ? "" : vals[0];
        if (!indented) {
            cur = NULL;
            if (strcmp(kind, "system") == 0) {
                for (int i = 1; i < n; i++) {
                    if (!keys[i]) continue;
                    if (!strcmp(keys[i], "idle")) sys_idle = atoi(vals[i]);
                    else if (!strcmp(keys[i], "display")) sys_display = strcmp(vals[i], "off") != 0;
                    else if (!strcmp(keys[i], "fullscreen")) sys_fullscreen = !strcmp(vals[i], "yes");
                    else if (!strcmp(keys[i], "integrity"))
                        sys_rid = !strcmp(vals[i], "low") ? 0x1000 : !strcmp(vals[i], "high") ? 0x3000 : 0x2000;
                }
            } else if (strcmp(kind, "hid") == 0) {
                devs = grow(devs, ndevs, sizeof(device_t));
                cur = &devs[ndevs++];
                memset(cur, 0, sizeof *cur);
                for (int i = 1; i < n; i++) {
                    if (!keys[i]) continue;
                    const char *k = keys[i], *v = vals[i];
                    if (!strcmp(k, "path")) snprintf(cur->path, sizeof cur->path, "%s", v);
                    else if (!strcmp(k, "instance")) snprintf(cur->instance, sizeof cur->instance, "%s", v);
                    else if (!strcmp(k, "product")) snprintf(cur->product, sizeof cur->product, "%s", v);
                    else if (!strcmp(k, "serial")) { snprintf(cur->serial, sizeof cur->serial, "%s", v); cur->has_serial = 1; }
                    else if (!strcmp(k, "vid")) cur->vid = hexval(v);
                    else if (!strcmp(k, "pid")) cur->pid = hexval(v);
                    else if (!strcmp(k, "page")) cur->page = hexval(v);
                    else if (!strcmp(k, "usage")) cur->usage = hexval(v);
                    else if (!strcmp(k, "in")) cur->in = atoi(v);
                    else if (!strcmp(k, "out")) cur->out = atoi(v);
                    else if (!strcmp(k, "feature")) cur->feature = atoi(v);
                    else if (!strcmp(k, "open")) cur->denied = !strcmp(v, "denied");
                }
            }
            continue;
        }
        if (!cur) continue;
        if (strcmp(kind, "when") == 0 && n >= 2 && keys[1]) {
            cur->rules = grow(cur->rules, cur->nrules, sizeof(rule_t));
            rule_t *r = &cur->rules[cur->nrules++];
            memset(r, 0, sizeof *r);
            r->on = !strcmp(keys[1], "setfeature") ? 's' : 'w';
            parse_bytes(vals[1], &r->pat);
            for (int i = 2; i < n; i++) {
                if (!keys[i] || (strcmp(keys[i], "input") && strcmp(keys[i], "feature"))) continue;
                r->rep = grow(r->rep, r->nrep, sizeof(reply_t));
                r->rep[r->nrep].kind = keys[i][0] == 'i' ? 'i' : 'f';
                parse_bytes(vals[i], &r->rep[r->nrep].data);
                r->nrep++;
            }
        } else if ((strcmp(kind, "feature") == 0 || strcmp(kind, "input") == 0) && n >= 2 && keys[1]) {
            int feat = kind[0] == 'f';
            bytes_t **list = feat ? &cur->feats : &cur->inputs;
            int *count = feat ? &cur->nfeat : &cur->ninput;
            *list = grow(*list, *count, sizeof(bytes_t));
            parse_bytes(vals[1], &(*list)[(*count)++]);
        } else if (strcmp(kind, "value") == 0) {
            cur->vals = grow(cur->vals, cur->nval, sizeof(vcap_t));
            vcap_t *c = &cur->vals[cur->nval++];
            memset(c, 0, sizeof *c);
            for (int i = 1; i < n; i++) {
                if (!keys[i]) continue;
                const char *k = keys[i], *v = vals[i];
                if (!strcmp(k, "type")) c->type = !strcmp(v, "feature") ? 2 : 0;
                else if (!strcmp(k, "id")) c->id = hexval(v);
                else if (!strcmp(k, "page")) c->page = hexval(v);
                else if (!strcmp(k, "usage")) c->usage = hexval(v);
                else if (!strcmp(k, "bit")) c->bit = atoi(v);
                else if (!strcmp(k, "size")) c->size = atoi(v);
                else if (!strcmp(k, "min")) c->min = atoi(v);
                else if (!strcmp(k, "max")) c->max = atoi(v);
                else if (!strcmp(k, "link")) c->link = atoi(v);
            }
        }
    }
    fclose(f);
}

/* Re-reads the machine file when its path, size or modification time changed. Call under lock. */
static void refresh(void)
{
    char path[1024];
    const char *env = getenv("DEVICEBATTERY_MACHINE");
    if (env && *env) {
        snprintf(path, sizeof path, "%s", env);
    } else {
        Dl_info info;
        path[0] = 0;
        if (dladdr((void *)refresh, &info) && info.dli_fname) {
            snprintf(path, sizeof path, "%s", info.dli_fname);
            char *slash = strrchr(path, '/');
            if (slash) slash[1] = 0; else path[0] = 0;
        }
        strncat(path, "machine.txt", sizeof path - strlen(path) - 1);
    }
    struct stat st;
    int ok = stat(path, &st) == 0;
    if (ok && strcmp(path, loaded_path) == 0 && st.st_size == loaded_size
        && st.st_mtim.tv_sec == loaded_mtime.tv_sec && st.st_mtim.tv_nsec == loaded_mtime.tv_nsec)
        return;
    snprintf(loaded_path, sizeof loaded_path, "%s", path);
    loaded_size = ok ? st.st_size : -1;
    if (ok) loaded_mtime = st.st_mtim; else memset(&loaded_mtime, 0, sizeof loaded_mtime);
    if (ok) load_machine(path); else free_machine();
}

static device_t *find_device(const char *path)
{
    for (int i = 0; i < ndevs; i++)
        if (strcasecmp(devs[i].path, path) == 0) return &devs[i];
    return NULL;
}

/* ---------- UTF-16 ---------- */

static void to_utf8(const WCHAR *s, char *out, size_t size)
{
    size_t o = 0;
    for (; s && *s && o + 4 < size; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (c < 0x80) out[o++] = (char)c;
        else if (c < 0x800) { out[o++] = (char)(0xC0 | c >> 6); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[o++] = (char)(0xE0 | c >> 12); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
        else { out[o++] = (char)(0xF0 | c >> 18); out[o++] = (char)(0x80 | ((c >> 12) & 0x3F)); out[o++] = (char)(0x80 | ((c >> 6) & 0x3F)); out[o++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[o] = 0;
}

/* UTF-8 to UTF-16 with its NUL; returns the number of units written, NUL included. */
static int to_utf16(const char *s, WCHAR *out, int max)
{
    const unsigned char *p = (const unsigned char *)s;
    int o = 0;
    while (*p && o + 3 < max) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= extra == 3 ? 0x07 : extra == 2 ? 0x0F : extra == 1 ? 0x1F : 0x7F;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) { c -= 0x10000; out[o++] = (WCHAR)(0xD800 + (c >> 10)); out[o++] = (WCHAR)(0xDC00 + (c & 0x3FF)); }
        else out[o++] = (WCHAR)c;
    }
    out[o++] = 0;
    return o;
}

/* ---------- handles ---------- */

typedef struct report { struct report *next; int n; unsigned char b[]; } report_t;

enum { H_FREE, H_SET, H_DEVICE, H_EVENT, H_TOKEN };

typedef struct {
    int kind;
    /* H_SET: snapshot of the listed interfaces */
    int count;
    char (*paths)[512];
    char (*instances)[256];
    /* H_DEVICE */
    char path[512];
    int read, write;
    report_t *inputs, *feats;
    unsigned char *pend_buf;
    uintptr_t *pend_ov;
    int pend_len;
    /* H_EVENT */
    int signaled;                /* manual-reset events only */
} handle_t;

#define MAXH 256
#define HBASE 0x1000
static handle_t handles[MAXH];

static void *new_handle(int kind)
{
    for (int i = 0; i < MAXH; i++) {
        if (handles[i].kind != H_FREE) continue;
        memset(&handles[i], 0, sizeof handles[i]);
        handles[i].kind = kind;
        return (void *)(intptr_t)(HBASE + i * 4);
    }
    return NULL;
}

static handle_t *get_handle(void *h, int kind)
{
    intptr_t v = (intptr_t)h - HBASE;
    if (v < 0 || v % 4 || v / 4 >= MAXH) return NULL;
    handle_t *e = &handles[v / 4];
    return e->kind == kind ? e : NULL;
}

static void push(report_t **queue, const unsigned char *data, int n)
{
    report_t *r = malloc(sizeof *r + (size_t)n);
    r->next = NULL;
    r->n = n;
    memcpy(r->b, data, (size_t)n);
    while (*queue) queue = &(*queue)->next;
    *queue = r;
}

static void clear(report_t **queue)
{
    while (*queue) { report_t *r = *queue; *queue = r->next; free(r); }
}

static void signal_event(void *h)
{
    handle_t *e = get_handle(h, H_EVENT);
    if (e) e->signaled = 1;
    pthread_cond_broadcast(&changed);
}

/* Builds a reply of `length` bytes: scripted bytes, "==" copied from the written report, rest 0. */
static void build(const bytes_t *script, const unsigned char *written, int wlen, unsigned char *out, int length)
{
    memset(out, 0, (size_t)length);
    for (int i = 0; i < script->n && i < length; i++)
        out[i] = script->v[i] == -2 ? (i < wlen ? written[i] : 0) : (unsigned char)(script->v[i] < 0 ? 0 : script->v[i]);
}

/* Completes a pending overlapped read from the input queue. Call under lock. */
static void complete_read(handle_t *d, device_t *dev)
{
    if (!d->pend_ov || !d->inputs) return;
    report_t *r = d->inputs;
    d->inputs = r->next;
    int n = dev->in < d->pend_len ? dev->in : d->pend_len;
    memset(d->pend_buf, 0, (size_t)n);
    memcpy(d->pend_buf, r->b, (size_t)(r->n < n ? r->n : n));
    free(r);
    d->pend_ov[0] = 0;
    d->pend_ov[1] = (uintptr_t)n;
    void *ev = (void *)d->pend_ov[3];
    d->pend_ov = NULL;
    signal_event(ev);
}

static void answer(handle_t *d, device_t *dev, char on, const unsigned char *data, int n)
{
    for (int r = 0; r < dev->nrules; r++) {
        rule_t *rule = &dev->rules[r];
        if (rule->on != on || rule->pat.n > n) continue;
        int match = 1;
        for (int i = 0; i < rule->pat.n && match; i++)
            match = rule->pat.v[i] < 0 || rule->pat.v[i] == data[i];
        if (!match) continue;
        unsigned char out[MAXR];
        for (int i = 0; i < rule->nrep; i++) {
            int input = rule->rep[i].kind == 'i';
            int length = input ? dev->in : dev->feature;
            if (length <= 0 || length > MAXR) continue;
            build(&rule->rep[i].data, data, n, out, length);
            push(input ? &d->inputs : &d->feats, out, length);
        }
        complete_read(d, dev);
        return;
    }
}

/* ---------- hid.dll ---------- */

void HidD_GetHidGuid(GUID *guid) { *guid = HidGuid; }

typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

/* Looks up the device behind an open handle, in the machine file as it is now; sets *err when the
   handle or the device is gone. */
static device_t *device_of(void *h, handle_t **out, int *err)
{
    refresh();
    handle_t *d = get_handle(h, H_DEVICE);
    if (!d) { *err = 6; return NULL; }              /* ERROR_INVALID_HANDLE */
    device_t *dev = find_device(d->path);
    if (!dev) { *err = 1167; return NULL; }         /* ERROR_DEVICE_NOT_CONNECTED */
    if (out) *out = d;
    return dev;
}

unsigned char HidD_GetAttributes(void *h, HIDD_ATTRIBUTES *a)
{
    int err = 0;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, NULL, &err);
    if (dev) { a->Size = sizeof *a; a->VendorID = (uint16_t)dev->vid; a->ProductID = (uint16_t)dev->pid; }
    pthread_mutex_unlock(&lock);
    errno = err;
    return dev != NULL;
}

static unsigned char get_string(void *h, void *buffer, uint32_t length, int serial)
{
    int err = 0, ok = 0;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, NULL, &err);
    if (dev) {
        const char *s = serial ? dev->serial : dev->product;
        WCHAR text[512];
        int units = to_utf16(s, text, 512);
        if ((serial && !dev->has_serial) || units <= 1) err = 31;   /* ERROR_GEN_FAILURE: no such string */
        else if ((uint32_t)units * 2 > length) err = 122;         /* ERROR_INSUFFICIENT_BUFFER */
        else { memcpy(buffer, text, (size_t)units * 2); ok = 1; }
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return (unsigned char)ok;
}

unsigned char HidD_GetProductString(void *h, void *buffer, uint32_t length) { return get_string(h, buffer, length, 0); }
unsigned char HidD_GetSerialNumberString(void *h, void *buffer, uint32_t length) { return get_string(h, buffer, length, 1); }

unsigned char HidD_SetFeature(void *h, unsigned char *buffer, uint32_t length)
{
    int err = 0;
    handle_t *d = NULL;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, &d, &err);
    if (dev && (dev->feature == 0 || length < (uint32_t)dev->feature)) err = 87;   /* ERROR_INVALID_PARAMETER */
    else if (dev) answer(d, dev, 's', buffer, (int)length);
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

unsigned char HidD_GetFeature(void *h, unsigned char *buffer, uint32_t length)
{
    int err = 0;
    handle_t *d = NULL;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, &d, &err);
    if (dev && (dev->feature == 0 || length < (uint32_t)dev->feature)) err = 87;
    else if (dev) {
        report_t **q = &d->feats;
        while (*q && (*q)->b[0] != buffer[0]) q = &(*q)->next;
        if (*q) {
            report_t *r = *q;
            *q = r->next;
            memcpy(buffer, r->b, (size_t)r->n);
            free(r);
        } else {
            int i = 0;
            while (i < dev->nfeat && !(dev->feats[i].n > 0 && dev->feats[i].v[0] == buffer[0])) i++;
            if (i < dev->nfeat) build(&dev->feats[i], NULL, 0, buffer, dev->feature);
            else err = 31;                                                   /* the device did not answer */
        }
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

/* Preparsed data: a copy of the collection's caps, valid after the device is gone. */
typedef struct { uint32_t magic; int page, usage, in, out, feature, nval; vcap_t vals[]; } preparsed_t;
#define PREPARSED_MAGIC 0x48505044

unsigned char HidD_GetPreparsedData(void *h, void **out)
{
    int err = 0;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, NULL, &err);
    if (dev) {
        preparsed_t *p = malloc(sizeof *p + (size_t)dev->nval * sizeof(vcap_t));
        p->magic = PREPARSED_MAGIC; p->page = dev->page; p->usage = dev->usage;
        p->in = dev->in; p->out = dev->out; p->feature = dev->feature; p->nval = dev->nval;
        memcpy(p->vals, dev->vals, (size_t)dev->nval * sizeof(vcap_t));
        *out = p;
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return dev != NULL;
}

unsigned char HidD_FreePreparsedData(void *pp)
{
    preparsed_t *p = pp;
    if (!p || p->magic != PREPARSED_MAGIC) return 0;
    p->magic = 0;
    free(p);
    return 1;
}

uint32_t HidP_GetCaps(void *pp, uint16_t *caps)
{
    preparsed_t *p = pp;
    if (!p || p->magic != PREPARSED_MAGIC) return HIDP_INVALID_PREPARSED;
    memset(caps, 0, 64);                       /* HIDP_CAPS: 32 USHORTs */
    caps[0] = (uint16_t)p->usage; caps[1] = (uint16_t)p->page;
    caps[2] = (uint16_t)p->in; caps[3] = (uint16_t)p->out; caps[4] = (uint16_t)p->feature;
    for (int i = 0; i < p->nval; i++) {
        if (p->vals[i].type == 0) caps[24]++;  /* NumberInputValueCaps */
        else caps[30]++;                       /* NumberFeatureValueCaps */
    }
    return HIDP_SUCCESS;
}

typedef struct {
    uint16_t UsagePage; uint8_t ReportID, IsAlias; uint16_t BitField, LinkCollection, LinkUsage, LinkUsagePage;
    uint8_t IsRange, IsStringRange, IsDesignatorRange, IsAbsolute, HasNull, Reserved;
    uint16_t BitSize, ReportCount, Reserved2[5];
    uint32_t UnitsExp, Units;
    int32_t LogicalMin, LogicalMax, PhysicalMin, PhysicalMax;
    uint16_t Usage, Reserved1, StringIndex, Reserved3, DesignatorIndex, Reserved4, DataIndex, Reserved5;
} HIDP_VALUE_CAPS;                             /* 72 bytes, as on x64 */

uint32_t HidP_GetValueCaps(int type, HIDP_VALUE_CAPS *caps, uint16_t *length, void *pp)
{
    preparsed_t *p = pp;
    if (!p || p->magic != PREPARSED_MAGIC) return HIDP_INVALID_PREPARSED;
    if (type < 0 || type > 2) return HIDP_INVALID_TYPE;
    int n = 0, total = 0;
    for (int i = 0; i < p->nval; i++) {
        vcap_t *v = &p->vals[i];
        if (v->type != type) continue;
        total++;
        if (n >= *length) continue;
        HIDP_VALUE_CAPS *c = &caps[n++];
        memset(c, 0, sizeof *c);
        c->UsagePage = (uint16_t)v->page; c->ReportID = (uint8_t)v->id; c->LinkCollection = (uint16_t)v->link;
        c->LogicalMin = v->min; c->LogicalMax = v->max; c->Usage = (uint16_t)v->usage;
    }
    *length = (uint16_t)n;
    return n < total ? HIDP_BUFFER_TOO_SMALL : HIDP_SUCCESS;
}

uint32_t HidP_GetUsageValue(int type, uint16_t page, uint16_t link, uint16_t usage, uint32_t *value,
                            void *pp, unsigned char *report, uint32_t length)
{
    preparsed_t *p = pp;
    if (!p || p->magic != PREPARSED_MAGIC) return HIDP_INVALID_PREPARSED;
    if (type != 0 && type != 2) return HIDP_INVALID_TYPE;
    if (length != (uint32_t)(type == 0 ? p->in : p->feature)) return HIDP_INVALID_LENGTH;
    uint32_t status = HIDP_USAGE_NOT_FOUND;
    for (int i = 0; i < p->nval; i++) {
        vcap_t *v = &p->vals[i];
        if (v->type != type || v->page != page || v->usage != usage || (link && v->link != link)) continue;
        if (report[0] != v->id) { status = HIDP_INCOMPATIBLE_ID; continue; }
        if (v->size <= 0 || v->size > 32 || (uint32_t)(v->bit + v->size + 7) / 8 + 1 > length) return HIDP_INVALID_LENGTH;
        uint32_t raw = 0;
        for (int b = 0; b < v->size; b++) {
            int at = v->bit + b;
            if (report[1 + at / 8] & (1 << (at % 8))) raw |= 1u << b;
        }
        *value = raw;
        return HIDP_SUCCESS;
    }
    return status;
}

/* ---------- setupapi.dll ---------- */

typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; GUID ClassGuid; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;

void *SetupDiGetClassDevsW(const GUID *guid, const WCHAR *enumerator, void *hwnd, uint32_t flags)
{
    (void)enumerator; (void)hwnd;
    pthread_mutex_lock(&lock);
    refresh();
    void *h = new_handle(H_SET);
    handle_t *s = get_handle(h, H_SET);
    /* Only the HID interface class (DIGCF_DEVICEINTERFACE) has members on this machine. */
    if (s && guid && (flags & 0x10) && memcmp(guid, &HidGuid, sizeof(GUID)) == 0 && ndevs > 0) {
        s->count = ndevs;
        s->paths = calloc((size_t)ndevs, sizeof *s->paths);
        s->instances = calloc((size_t)ndevs, sizeof *s->instances);
        for (int i = 0; i < ndevs; i++) {
            memcpy(s->paths[i], devs[i].path, sizeof s->paths[i]);
            memcpy(s->instances[i], devs[i].instance, sizeof s->instances[i]);
        }
    }
    pthread_mutex_unlock(&lock);
    errno = h ? 0 : 8;                          /* ERROR_NOT_ENOUGH_MEMORY */
    return h ? h : INVALID;
}

int SetupDiEnumDeviceInterfaces(void *set, SP_DEVINFO_DATA *devinfo, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    (void)devinfo;
    int err = 0;
    pthread_mutex_lock(&lock);
    handle_t *s = get_handle(set, H_SET);
    if (!s) err = 6;
    else if (!data || data->cbSize != sizeof *data) err = 1784;          /* ERROR_INVALID_USER_BUFFER */
    else if (!guid || memcmp(guid, &HidGuid, sizeof(GUID)) != 0 || index >= (uint32_t)s->count) err = 259; /* ERROR_NO_MORE_ITEMS */
    else { data->InterfaceClassGuid = HidGuid; data->Flags = 1; data->Reserved = index + 1; }
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

int SetupDiGetDeviceInterfaceDetailW(void *set, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size,
                                     uint32_t *required, SP_DEVINFO_DATA *devinfo)
{
    int err = 0;
    pthread_mutex_lock(&lock);
    handle_t *s = get_handle(set, H_SET);
    int index = data ? (int)data->Reserved - 1 : -1;
    if (!s) err = 6;
    else if (!data || index < 0 || index >= s->count) err = 87;
    else if (devinfo && devinfo->cbSize != sizeof *devinfo) err = 1784;
    else {
        WCHAR path[512];
        int units = to_utf16(s->paths[index], path, 512);
        uint32_t needed = 4 + (uint32_t)units * 2;  /* DWORD cbSize, then WCHAR DevicePath[] */
        if (required) *required = needed;
        if (devinfo) { devinfo->ClassGuid = HidClassGuid; devinfo->DevInst = (uint32_t)index + 1; devinfo->Reserved = 0; }
        if (!detail || size < needed) err = 122;
        else if (*(uint32_t *)detail != 8) err = 1784;                   /* cbSize of the x64 struct */
        else memcpy((char *)detail + 4, path, (size_t)units * 2);
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

int SetupDiGetDeviceInstanceIdW(void *set, SP_DEVINFO_DATA *devinfo, WCHAR *buffer, uint32_t chars, uint32_t *required)
{
    int err = 0;
    pthread_mutex_lock(&lock);
    handle_t *s = get_handle(set, H_SET);
    int index = devinfo ? (int)devinfo->DevInst - 1 : -1;
    if (!s) err = 6;
    else if (!devinfo || devinfo->cbSize != sizeof *devinfo || index < 0 || index >= s->count) err = 87;
    else {
        WCHAR id[256];
        int units = to_utf16(s->instances[index], id, 256);
        if (required) *required = (uint32_t)units;
        if (!buffer || chars < (uint32_t)units) err = 122;
        else memcpy(buffer, id, (size_t)units * 2);
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

int SetupDiDestroyDeviceInfoList(void *set)
{
    pthread_mutex_lock(&lock);
    handle_t *s = get_handle(set, H_SET);
    if (s) { free(s->paths); free(s->instances); s->kind = H_FREE; }
    pthread_mutex_unlock(&lock);
    errno = s ? 0 : 6;
    return s != NULL;
}

/* ---------- kernel32.dll ---------- */

#define GENERIC_READ 0x80000000u
#define GENERIC_WRITE 0x40000000u

void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *sa, uint32_t disposition, uint32_t flags, void *tmpl)
{
    (void)share; (void)sa; (void)disposition; (void)flags; (void)tmpl;
    char path[512];
    int err = 0;
    void *h = NULL;
    to_utf8(name, path, sizeof path);
    pthread_mutex_lock(&lock);
    refresh();
    device_t *dev = find_device(path);
    if (!dev) err = 2;                                                     /* ERROR_FILE_NOT_FOUND */
    else if (dev->denied && (access & (GENERIC_READ | GENERIC_WRITE))) err = 5; /* ERROR_ACCESS_DENIED */
    else if (!(h = new_handle(H_DEVICE))) err = 4;                         /* ERROR_TOO_MANY_OPEN_FILES */
    else {
        handle_t *d = get_handle(h, H_DEVICE);
        snprintf(d->path, sizeof d->path, "%s", dev->path);
        d->read = (access & GENERIC_READ) != 0;
        d->write = (access & GENERIC_WRITE) != 0;
        unsigned char out[MAXR];
        for (int i = 0; d->read && i < dev->ninput && dev->in > 0 && dev->in <= MAXR; i++) {
            build(&dev->inputs[i], NULL, 0, out, dev->in);
            push(&d->inputs, out, dev->in);
        }
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return h ? h : INVALID;
}

/* The overlapped I/O of both calls: OVERLAPPED on x64 is Internal, InternalHigh, Offset, hEvent. */
int ReadFile(void *h, unsigned char *buffer, uint32_t length, uint32_t *done, uintptr_t *ov)
{
    int err = 0, ok = 0;
    handle_t *d = NULL;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, &d, &err);
    if (dev && !d->read) err = 5;
    else if (dev && !ov) err = 87;
    else if (dev && (dev->in <= 0 || length < (uint32_t)dev->in)) err = 1784;
    else if (dev && d->pend_ov) err = 87;
    else if (dev) {
        handle_t *e = get_handle((void *)ov[3], H_EVENT);
        if (e) e->signaled = 0;
        ov[0] = STATUS_PENDING;
        ov[1] = 0;
        d->pend_buf = buffer;
        d->pend_len = (int)length;
        d->pend_ov = ov;
        complete_read(d, dev);
        if (ov[0] == STATUS_PENDING) err = 997;                            /* ERROR_IO_PENDING */
        else { ok = 1; if (done) *done = (uint32_t)ov[1]; }
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return ok;
}

int WriteFile(void *h, const unsigned char *buffer, uint32_t length, uint32_t *done, uintptr_t *ov)
{
    int err = 0;
    handle_t *d = NULL;
    pthread_mutex_lock(&lock);
    device_t *dev = device_of(h, &d, &err);
    if (dev && !d->write) err = 5;
    else if (dev && (dev->out <= 0 || length != (uint32_t)dev->out)) err = 87;  /* must be the output report length */
    else if (dev) {
        answer(d, dev, 'w', buffer, (int)length);
        if (done) *done = length;
        if (ov) { ov[0] = 0; ov[1] = length; signal_event((void *)ov[3]); }
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

int GetOverlappedResult(void *h, uintptr_t *ov, uint32_t *done, int wait)
{
    int err = 0;
    pthread_mutex_lock(&lock);
    if (!get_handle(h, H_DEVICE)) err = 6;
    else {
        while (wait && ov[0] == STATUS_PENDING) pthread_cond_wait(&changed, &lock);
        if (ov[0] == STATUS_PENDING) err = 996;                            /* ERROR_IO_INCOMPLETE */
        else if (ov[0] == STATUS_CANCELLED) err = 995;                     /* ERROR_OPERATION_ABORTED */
        if (done) *done = err ? 0 : (uint32_t)ov[1];
    }
    pthread_mutex_unlock(&lock);
    errno = err;
    return err == 0;
}

static void cancel(handle_t *d)
{
    if (!d->pend_ov) return;
    d->pend_ov[0] = STATUS_CANCELLED;
    d->pend_ov[1] = 0;
    void *ev = (void *)d->pend_ov[3];
    d->pend_ov = NULL;
    signal_event(ev);
}

int CancelIo(void *h)
{
    pthread_mutex_lock(&lock);
    handle_t *d = get_handle(h, H_DEVICE);
    if (d) cancel(d);
    pthread_mutex_unlock(&lock);
    errno = d ? 0 : 6;
    return d != NULL;
}

void *CreateEventW(void *sa, int manual, int initial, const WCHAR *name)
{
    (void)sa; (void)manual; (void)name;
    pthread_mutex_lock(&lock);
    void *h = new_handle(H_EVENT);
    handle_t *e = get_handle(h, H_EVENT);
    if (e) e->signaled = initial;
    pthread_mutex_unlock(&lock);
    errno = h ? 0 : 4;
    return h;
}

uint32_t WaitForSingleObject(void *h, uint32_t ms)
{
    uint32_t result = 0x102;                                               /* WAIT_TIMEOUT */
    struct timespec until;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += ms / 1000;
    until.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&lock);
    handle_t *e = get_handle(h, H_EVENT);
    if (!e) result = 0xFFFFFFFF;                                           /* WAIT_FAILED */
    while (e && e->kind == H_EVENT && !e->signaled)
        if (pthread_cond_timedwait(&changed, &lock, &until) != 0) break;
    if (e && e->kind == H_EVENT && e->signaled) result = 0;
    pthread_mutex_unlock(&lock);
    errno = e ? 0 : 6;
    return result;
}

int CloseHandle(void *h)
{
    if (h == INVALID) return 1;                                            /* the current-process pseudo handle */
    pthread_mutex_lock(&lock);
    intptr_t v = (intptr_t)h - HBASE;
    handle_t *e = v >= 0 && v % 4 == 0 && v / 4 < MAXH ? &handles[v / 4] : NULL;
    int ok = e && e->kind != H_FREE && e->kind != H_SET;
    if (ok && e->kind == H_DEVICE) { cancel(e); clear(&e->inputs); clear(&e->feats); }
    if (ok) e->kind = H_FREE;
    pthread_cond_broadcast(&changed);
    pthread_mutex_unlock(&lock);
    errno = ok ? 0 : 6;
    return ok;
}

uint32_t GetTickCount(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)((uint64_t)t.tv_sec * 1000u + (uint64_t)t.tv_nsec / 1000000u);
}

void *GetCurrentProcess(void) { return INVALID; }

/* ---------- user32 / shell32 / powrprof / advapi32 ---------- */

int SetProcessDPIAware(void) { return 1; }

int GetLastInputInfo(uint32_t *info)
{
    if (!info || info[0] != 8) { errno = 87; return 0; }                  /* LASTINPUTINFO.cbSize */
    pthread_mutex_lock(&lock);
    refresh();
    info[1] = GetTickCount() - (uint32_t)sys_idle * 1000u;
    pthread_mutex_unlock(&lock);
    return 1;
}

int SHQueryUserNotificationState(int *state)
{
    pthread_mutex_lock(&lock);
    refresh();
    *state = sys_fullscreen ? 2 : 5;                                       /* QUNS_BUSY : QUNS_ACCEPTS_NOTIFICATIONS */
    pthread_mutex_unlock(&lock);
    return 0;
}

uint32_t CallNtPowerInformation(int level, void *in, uint32_t inlen, int *out, uint32_t outlen)
{
    (void)in; (void)inlen;
    if (level != 29) return 0xC000000D;                                    /* only SystemVideoState */
    if (!out || outlen < 4) return 0xC0000023;                             /* STATUS_BUFFER_TOO_SMALL */
    pthread_mutex_lock(&lock);
    refresh();
    *out = sys_display ? 1 : 0;                                            /* PowerMonitorOn : PowerMonitorOff */
    pthread_mutex_unlock(&lock);
    return 0;
}

int OpenProcessToken(void *process, uint32_t access, void **token)
{
    (void)access;
    if (process != INVALID) { errno = 6; return 0; }
    pthread_mutex_lock(&lock);
    *token = new_handle(H_TOKEN);
    pthread_mutex_unlock(&lock);
    errno = *token ? 0 : 4;
    return *token != NULL;
}

int GetTokenInformation(void *token, int cls, unsigned char *info, uint32_t length, uint32_t *returned)
{
    /* TOKEN_MANDATORY_LABEL: SID_AND_ATTRIBUTES { PSID Sid; DWORD Attributes; } (16 bytes), then the SID. */
    const uint32_t needed = 16 + 12;
    pthread_mutex_lock(&lock);
    int ok = get_handle(token, H_TOKEN) != NULL;
    if (ok) refresh();
    int rid = sys_rid;
    pthread_mutex_unlock(&lock);
    if (!ok) { errno = 6; return 0; }
    if (cls != 25) { errno = 87; return 0; }                               /* only TokenIntegrityLevel */
    if (returned) *returned = needed;
    if (!info || length < needed) { errno = 122; return 0; }
    unsigned char *sid = info + 16;
    *(unsigned char **)info = sid;
    *(uint32_t *)(info + 8) = 0x20;                                        /* SE_GROUP_INTEGRITY */
    static const unsigned char head[8] = { 1, 1, 0, 0, 0, 0, 0, 16 };     /* S-1-16-<rid> */
    memcpy(sid, head, 8);
    *(uint32_t *)(sid + 8) = (uint32_t)rid;
    return 1;
}

unsigned char *GetSidSubAuthorityCount(unsigned char *sid) { return sid + 1; }
uint32_t *GetSidSubAuthority(unsigned char *sid, uint32_t index) { return (uint32_t *)(sid + 8) + index; }
