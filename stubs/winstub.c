/* Stand-in for the Windows hosts user32, kernel32, shell32 and dwmapi, and for native
   Lexilla's CreateLexer. One library, installed under the four names as links to one file
   (libwinstub.so), so glibc loads it once and its static state is shared.
   Scintilla itself is the managed stand-in Scintilla.dll, started by LoadLibraryW. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/sysinfo.h>

typedef intptr_t (*send_fn)(intptr_t hwnd, int msg, intptr_t w, intptr_t l);
static send_fn g_send;      /* set by the managed Scintilla stand-in */
static int g_sci_started;

/* Called by Scintilla.dll to answer SendMessage. */
void WinStubSetSendCallback(send_fn fn) { g_send = fn; }

intptr_t SendMessage(intptr_t hwnd, int msg, intptr_t w, intptr_t l)
{
    return g_send ? g_send(hwnd, msg, w, l) : 0;
}

int SetForegroundWindow(intptr_t hwnd) { (void)hwnd; return 1; }
int AllowSetForegroundWindow(int pid) { (void)pid; return 1; }
int DwmSetWindowAttribute(intptr_t hwnd, int attr, void *value, int size)
{ (void)hwnd; (void)attr; (void)value; (void)size; return 0; }

typedef struct {
    uint32_t dwLength, dwMemoryLoad;
    uint64_t TotalPhys, AvailPhys, TotalPageFile, AvailPageFile,
             TotalVirtual, AvailVirtual, AvailExtendedVirtual;
} MEMORYSTATUSEX;

int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (!m || sysinfo(&si) != 0) return 0;
    uint64_t u = si.mem_unit ? si.mem_unit : 1;
    m->TotalPhys = (uint64_t)si.totalram * u;
    m->AvailPhys = ((uint64_t)si.freeram + si.bufferram) * u;
    m->TotalPageFile = m->TotalPhys + (uint64_t)si.totalswap * u;
    m->AvailPageFile = m->AvailPhys + (uint64_t)si.freeswap * u;
    m->dwMemoryLoad = m->TotalPhys ? (uint32_t)(100 - m->AvailPhys * 100 / m->TotalPhys) : 0;
    m->TotalVirtual = m->AvailVirtual = 0x7FFFFFFE0000ull; /* x64 user address space */
    m->AvailExtendedVirtual = 0;
    return 1;
}

/* hDrop (made by WinStubDropCreate, for a stand-in drop source): the count, then the paths as UTF-16, each NUL-terminated. */
typedef struct { uint32_t count, nchars; uint16_t chars[]; } Drop;

/* Makes an hDrop from `n` UTF-16 units holding NUL-separated paths (trailing NUL optional). */
void *WinStubDropCreate(const uint16_t *buf, int n)
{
    Drop *d = malloc(sizeof(Drop) + ((size_t)n + 1) * 2);
    if (!d) return 0;
    memcpy(d->chars, buf, (size_t)n * 2);
    if (n == 0 || buf[n - 1] != 0) d->chars[n++] = 0;
    d->nchars = (uint32_t)n;
    d->count = 0;
    for (int i = 0; i < n; i++) if (d->chars[i] == 0) d->count++;
    return d;
}

uint32_t DragQueryFile(Drop *d, uint32_t i, uint16_t *buf, uint32_t cch)
{
    if (!d) return 0;
    if (i == 0xFFFFFFFFu) return d->count;
    if (i >= d->count) return 0;
    const uint16_t *p = d->chars;
    while (i--) { while (*p) p++; p++; }
    uint32_t len = 0;
    while (p[len]) len++;
    if (!buf) return len;
    if (cch == 0) return 0;
    uint32_t n = len < cch - 1 ? len : cch - 1;
    memcpy(buf, p, n * 2);
    buf[n] = 0;
    return n;
}

void DragFinish(Drop *d) { free(d); }

/* Lexilla: lexers are opaque; the Scintilla stand-in ignores them. */
static char g_lexer;
static void *CreateLexer(const char *name) { (void)name; return &g_lexer; }

#define SCI_HANDLE ((intptr_t)0x5C1)
#define LEX_HANDLE ((intptr_t)0x1E8)

typedef void *(*fn)();
#define MONO(name) ((fn)dlsym(RTLD_DEFAULT, "mono_" name))

/* Loads Scintilla.dll from this library's folder into the running Mono (embedding API) and
   calls ScintillaStandIn.Host.Start(), which registers the SendMessage callback. */
static int start_scintilla(void)
{
    Dl_info info;
    char path[4096];
    if (!dladdr((void *)start_scintilla, &info) || !info.dli_fname || strlen(info.dli_fname) > 4000) return 0;
    strcpy(path, info.dli_fname);
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, "Scintilla.dll");
    fn f[6] = { MONO("domain_get"), MONO("domain_assembly_open"), MONO("assembly_get_image"),
                MONO("class_from_name"), MONO("class_get_method_from_name"), MONO("runtime_invoke") };
    for (int i = 0; i < 6; i++) if (!f[i]) return 0;
    void *assembly = f[1](f[0](), path);
    void *cls = assembly ? f[3](f[2](assembly), "ScintillaStandIn", "Host") : 0;
    void *start = cls ? f[4](cls, "Start", 0) : 0;
    void *exc = 0;
    if (start) f[5](start, (void *)0, (void *)0, &exc);
    return start && !exc && g_send;
}

/* Compares a UTF-16 file name (any folder, any case) with an ASCII name. */
static int name_is(const uint16_t *w, const char *name)
{
    const uint16_t *base = w;
    for (const uint16_t *p = w; *p; p++) if (*p == '/' || *p == '\\') base = p + 1;
    size_t i = 0;
    for (; base[i] && name[i]; i++) {
        uint16_t c = base[i];
        if (c >= 'A' && c <= 'Z') c += 32;
        if (c != (uint16_t)name[i]) return 0;
    }
    return base[i] == 0 && name[i] == 0;
}

intptr_t LoadLibraryW(const uint16_t *name)
{
    if (!name) return 0;
    if (name_is(name, "scintilla.dll") || name_is(name, "scintilla")) {
        if (!g_sci_started) g_sci_started = start_scintilla();
        return g_sci_started ? SCI_HANDLE : 0;
    }
    if (name_is(name, "lexilla.dll") || name_is(name, "lexilla")) return LEX_HANDLE;
    return 0;
}

void *GetProcAddress(intptr_t h, const char *name)
{
    if (h == LEX_HANDLE && name && strcmp(name, "CreateLexer") == 0) return (void *)CreateLexer;
    return 0;
}
