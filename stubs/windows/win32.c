/*
 * Substituto do Windows para estas máquinas Linux: as funções de kernel32, advapi32, wtsapi32,
 * user32 e gdi32 que src/Nativo.cs declara, com os nomes do Windows, numa só biblioteca
 * (libwin32.so). O Mono chega aqui pelo mapa de MONO_CONFIG (env.sh).
 *   - sessões: as que stubs/windows/bin/sessao guarda em $TIEMARK_WINDOWS/sessoes ("id estado usuario");
 *   - processos: iniciados com posix_spawn, anotados em $TIEMARK_WINDOWS/processos ("pid sessao");
 *   - janelas: o Handle de um Form no Mono (X11) é a janela X; UpdateLayeredWindow pinta o bitmap
 *     (uma imagem do libgdiplus) misturado pelo alfa com o que está embaixo, numa janela filha
 *     recortada (XShape) só nos pixels da marca.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/shape.h>
#include <X11/extensions/XInput2.h>
#include <dlfcn.h>
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
extern char **environ;

/* ---------- comum ---------- */

static const char *pasta(void) {
    const char *w = getenv("TIEMARK_WINDOWS");
    return w ? w : "/tmp/tiemark-windows";
}

static void caminho(char *dst, size_t n, const char *nome) { snprintf(dst, n, "%s/%s", pasta(), nome); }

static char *utf8(const WCHAR *w) {
    size_t n = 0;
    if (!w) return NULL;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        unsigned c = w[i];
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

static WCHAR *utf16(const char *s) {
    size_t n = strlen(s), k = 0;
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    for (const unsigned char *p = (const unsigned char *)s; *p; ) {
        unsigned c = *p++;
        if (c >= 0xE0 && p[0] && p[1]) { c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F); p += 2; }
        else if (c >= 0xC0 && p[0]) { c = ((c & 0x1F) << 6) | (p[0] & 0x3F); p++; }
        w[k++] = c;
    }
    w[k] = 0;
    return w;
}

/* Um handle deste substituto: processo (pid) ou token (sessão). */
enum { PROCESSO = 0x50524F43, TOKEN = 0x544F4B4E };
typedef struct { int tipo, pid, sessao, terminou; } Objeto;

static Objeto *novo(int tipo, int pid, int sessao) {
    Objeto *o = calloc(1, sizeof *o);
    o->tipo = tipo; o->pid = pid; o->sessao = sessao;
    return o;
}

/* A sessão em que um processo foi aberto; 0 (serviços) para os outros. */
static int sessao_do_processo(int pid) {
    char f[512]; int p, s, r = 0;
    caminho(f, sizeof f, "processos");
    FILE *a = fopen(f, "r");
    if (!a) return 0;
    while (fscanf(a, "%d %d", &p, &s) == 2) if (p == pid) r = s;
    fclose(a);
    return r;
}

/* ---------- kernel32 ---------- */

uint64_t GetTickCount64(void) {
    struct timespec t;
    clock_gettime(CLOCK_BOOTTIME, &t);
    return (uint64_t)t.tv_sec * 1000 + t.tv_nsec / 1000000;
}

void *GetCurrentProcess(void) { return (void *)(intptr_t)-1; }

BOOL CloseHandle(void *h) {
    Objeto *o = h;
    if (h == (void *)(intptr_t)-1 || !h) return 1;
    if (o->tipo != PROCESSO && o->tipo != TOKEN) return 0;
    o->tipo = 0;
    free(o);
    return 1;
}

static int vivo(Objeto *o) {
    int st;
    if (o->terminou) return 0;
    pid_t r = waitpid(o->pid, &st, WNOHANG);
    if (r == 0 || (r < 0 && errno == ECHILD && kill(o->pid, 0) == 0)) return 1;
    o->terminou = 1;
    return 0;
}

BOOL TerminateProcess(void *h, unsigned codigo) {
    Objeto *o = h;
    (void)codigo;
    if (!o || o->tipo != PROCESSO || !vivo(o)) return 0;
    return kill(o->pid, SIGKILL) == 0;
}

unsigned WaitForSingleObject(void *h, unsigned ms) {
    Objeto *o = h;
    if (!o || o->tipo != PROCESSO) return 0xFFFFFFFF;
    for (unsigned t = 0; vivo(o); t += 50) {
        if (ms != 0xFFFFFFFF && t >= ms) return 258;   /* WAIT_TIMEOUT */
        usleep(50000);
    }
    return 0;
}

unsigned SetErrorMode(unsigned modo) { (void)modo; return 0; }

BOOL ProcessIdToSessionId(int pid, int *sessao) { *sessao = sessao_do_processo(pid); return 1; }

/* Sem terminal, o console é só deste processo. */
unsigned GetConsoleProcessList(unsigned *lista, unsigned n) {
    int tty = open("/dev/tty", O_RDONLY | O_NOCTTY);
    if (n > 0) lista[0] = getpid();
    if (tty < 0) return 1;
    close(tty);
    if (n > 1) lista[1] = getppid();
    return 2;
}

/* ---------- wtsapi32 ---------- */

typedef struct { int SessionId; WCHAR *pWinStationName; int State; } WTS_SESSION_INFOW;
typedef struct { int id, estado; char usuario[128]; } Sessao;

static int ler_sessoes(Sessao *v, int max) {
    char f[512], linha[256];
    int n = 0;
    v[n].id = 0; v[n].estado = 4; v[n].usuario[0] = 0; n++;   /* sessão 0: a dos serviços */
    caminho(f, sizeof f, "sessoes");
    FILE *a = fopen(f, "r");
    if (!a) return n;
    while (n < max && fgets(linha, sizeof linha, a))
        if (sscanf(linha, "%d %d %127s", &v[n].id, &v[n].estado, v[n].usuario) == 3 && v[n].id > 0) n++;
    fclose(a);
    return n;
}

BOOL WTSEnumerateSessionsW(void *servidor, int reservado, int versao, WTS_SESSION_INFOW **info, int *quantos) {
    Sessao s[64];
    (void)servidor; (void)reservado; (void)versao;
    int n = ler_sessoes(s, 64);
    WTS_SESSION_INFOW *v = calloc(n, sizeof *v + 32 * sizeof(WCHAR));
    WCHAR *nomes = (WCHAR *)(v + n);
    for (int i = 0; i < n; i++) {
        char nome[32];
        snprintf(nome, sizeof nome, i == 0 ? "Services" : "Console#%d", s[i].id);
        WCHAR *w = utf16(nome);
        memcpy(nomes + i * 32, w, (strlen(nome) + 1) * sizeof(WCHAR));
        free(w);
        v[i].SessionId = s[i].id; v[i].State = s[i].estado; v[i].pWinStationName = nomes + i * 32;
    }
    *info = v; *quantos = n;
    return 1;
}

BOOL WTSQuerySessionInformationW(void *servidor, int id, int classe, WCHAR **buf, int *bytes) {
    Sessao s[64];
    (void)servidor;
    int n = ler_sessoes(s, 64);
    if (classe != 5) return 0;   /* só WTSUserName */
    for (int i = 0; i < n; i++)
        if (s[i].id == id) {
            *buf = utf16(s[i].usuario);
            *bytes = (strlen(s[i].usuario) + 1) * sizeof(WCHAR);
            return 1;
        }
    return 0;
}

void WTSFreeMemory(void *p) { free(p); }

/* O mesmo que "sessao logoff ID": encerra os processos da sessão, tira-a e avisa os serviços. */
BOOL WTSLogoffSession(void *servidor, int id, BOOL esperar) {
    char cmd[64];
    (void)servidor; (void)esperar;
    snprintf(cmd, sizeof cmd, "sessao logoff %d", id);
    return system(cmd) == 0;
}

/* ---------- advapi32 ---------- */

BOOL OpenProcessToken(void *processo, unsigned acesso, Objeto **token) {
    (void)processo; (void)acesso;
    *token = novo(TOKEN, 0, sessao_do_processo(getpid()));
    return 1;
}

BOOL DuplicateTokenEx(Objeto *t, unsigned acesso, void *atrib, int nivel, int tipo, Objeto **novo_) {
    (void)acesso; (void)atrib; (void)nivel; (void)tipo;
    if (!t || t->tipo != TOKEN) return 0;
    *novo_ = novo(TOKEN, 0, t->sessao);
    return 1;
}

BOOL CreateRestrictedToken(Objeto *t, unsigned flags, unsigned n1, void *s1, unsigned n2, void *s2, unsigned n3, void *s3, Objeto **novo_) {
    (void)flags; (void)n1; (void)s1; (void)n2; (void)s2; (void)n3; (void)s3;
    return DuplicateTokenEx(t, 0, NULL, 0, 0, novo_);
}

BOOL SetTokenInformation(Objeto *t, int classe, int *valor, int tamanho) {
    if (!t || t->tipo != TOKEN || classe != 12 || tamanho != 4) return 0;   /* TokenSessionId */
    t->sessao = *valor;
    return 1;
}

/* Linha de comando pelas regras do Windows (aspas e barras invertidas antes de aspas). */
static int separar(const char *linha, char **argv, int max) {
    int n = 0;
    const char *p = linha;
    while (*p && n < max - 1) {
        while (*p == ' ' || *p == '\t') p++;
        if (!*p) break;
        char *a = malloc(strlen(p) + 1), *o = a;
        int aspas = 0;
        while (*p && (aspas || (*p != ' ' && *p != '\t'))) {
            int barras = 0;
            while (*p == '\\') { barras++; p++; }
            if (*p == '"') {
                for (int i = 0; i < barras / 2; i++) *o++ = '\\';
                if (barras % 2) *o++ = '"'; else aspas = !aspas;
                p++;
            } else {
                for (int i = 0; i < barras; i++) *o++ = '\\';
                if (*p && (aspas || (*p != ' ' && *p != '\t'))) *o++ = *p++;
            }
        }
        *o = 0;
        argv[n++] = a;
    }
    argv[n] = NULL;
    return n;
}

typedef struct { void *hProcess, *hThread; int dwProcessId, dwThreadId; } PROCESS_INFORMATION;

BOOL CreateProcessAsUserW(Objeto *token, const WCHAR *app, WCHAR *linha, void *ap, void *at, BOOL herdar,
                          unsigned flags, void *ambiente, const WCHAR *dir, void *si, PROCESS_INFORMATION *pi) {
    char *argv[66], log[512], *l = utf8(linha), *d = utf8(dir), *a = utf8(app);
    (void)ap; (void)at; (void)herdar; (void)flags; (void)ambiente; (void)si;
    if (!token || token->tipo != TOKEN) return 0;
    int n = separar(l ? l : a, argv + 1, 65), base = 1;
    size_t t = n ? strlen(argv[1]) : 0;
    if (t > 4 && strcasecmp(argv[1] + t - 4, ".exe") == 0) { argv[0] = "mono"; base = 0; }   /* .exe pelo Mono */
    caminho(log, sizeof log, "log");
    posix_spawn_file_actions_t acoes;
    posix_spawnattr_t attr;
    posix_spawn_file_actions_init(&acoes);
    posix_spawn_file_actions_addopen(&acoes, 0, "/dev/null", O_RDONLY, 0);
    posix_spawn_file_actions_addopen(&acoes, 1, log, O_WRONLY | O_CREAT | O_APPEND, 0644);
    posix_spawn_file_actions_adddup2(&acoes, 1, 2);
    if (d && *d) posix_spawn_file_actions_addchdir_np(&acoes, d);
    posix_spawnattr_init(&attr);
    posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSID);
    pid_t pid;
    int r = n ? posix_spawnp(&pid, argv[base], &acoes, &attr, argv + base, environ) : EINVAL;
    posix_spawn_file_actions_destroy(&acoes);
    posix_spawnattr_destroy(&attr);
    for (int i = 1; i <= n; i++) free(argv[i]);
    free(l); free(d); free(a);
    if (r != 0) { errno = r; return 0; }
    char f[512];
    caminho(f, sizeof f, "processos");
    FILE *p = fopen(f, "a");
    if (p) { fprintf(p, "%d %d\n", pid, token->sessao); fclose(p); }
    pi->hProcess = novo(PROCESSO, pid, token->sessao);
    pi->hThread = novo(PROCESSO, pid, token->sessao);
    pi->dwProcessId = pid; pi->dwThreadId = pid;
    return 1;
}

/* ---------- user32 e gdi32 (X11) ---------- */

static pthread_mutex_t trava = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int xi_opcode = -1, print_em_baixo, print_apertado;
static int (*erro_anterior)(Display *, XErrorEvent *);

static int ignorar_erro(Display *d, XErrorEvent *e) {
    return d == dpy || !erro_anterior ? 0 : erro_anterior(d, e);
}

static Display *tela(void) {
    if (!dpy && (dpy = XOpenDisplay(NULL))) erro_anterior = XSetErrorHandler(ignorar_erro);
    return dpy;
}

/* Janela em camadas: a de topo do Form, o estilo estendido, a filha onde a marca é pintada, a cópia
 * do bitmap (ARGB), onde está, e o fundo lido e a máscara da última pintura. */
typedef struct {
    Window h, topo, tinta;
    int estilo, x, y, w, h_, gx, gy;
    unsigned constante;
    uint32_t *argb;
    char *mascara;
    XImage *fundo;
} Camada;
static Camada camadas[64];
static int ncamadas;

static Camada *camada(void *hwnd) {
    Window h = (Window)(uintptr_t)hwnd, raiz, pai, *filhos;
    unsigned n;
    for (int i = 0; i < ncamadas; i++) if (camadas[i].h == h) return &camadas[i];
    if (!tela() || ncamadas == 64) return NULL;
    Camada *c = &camadas[ncamadas++];
    memset(c, 0, sizeof *c);
    c->h = c->topo = h;
    while (XQueryTree(dpy, c->topo, &raiz, &pai, &filhos, &n)) {
        if (filhos) XFree(filhos);
        if (pai == raiz || !pai) break;
        c->topo = pai;
    }
    return c;
}

BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetProcessDpiAwarenessContext(void *contexto) { (void)contexto; return 1; }

BOOL IsWindowVisible(void *hwnd) {
    XWindowAttributes a;
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    BOOL r = c && XGetWindowAttributes(dpy, c->topo, &a) && a.map_state == IsViewable;
    pthread_mutex_unlock(&trava);
    return r;
}

typedef struct { int Left, Top, Right, Bottom; } RECT;

BOOL GetWindowRect(void *hwnd, RECT *r) {
    XWindowAttributes a;
    Window filho;
    int x, y;
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    BOOL ok = c && XGetWindowAttributes(dpy, c->topo, &a)
        && XTranslateCoordinates(dpy, c->topo, a.root, 0, 0, &x, &y, &filho);
    if (ok) { r->Left = x; r->Top = y; r->Right = x + a.width; r->Bottom = y + a.height; }
    pthread_mutex_unlock(&trava);
    return ok;
}

int GetWindowLongW(void *hwnd, int indice) {
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    int r = c && indice == -20 ? c->estilo : 0;
    pthread_mutex_unlock(&trava);
    return r;
}

int SetWindowLongW(void *hwnd, int indice, int valor) {
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    int r = 0;
    if (c && indice == -20) {   /* GWL_EXSTYLE */
        r = c->estilo; c->estilo = valor;
        if (valor & 0x8) XRaiseWindow(dpy, c->topo);   /* WS_EX_TOPMOST */
        if (valor & 0x20)   /* WS_EX_TRANSPARENT: o mouse passa para as janelas de baixo */
            XShapeCombineRectangles(dpy, c->topo, ShapeInput, 0, 0, NULL, 0, ShapeSet, Unsorted);
        else XShapeCombineMask(dpy, c->topo, ShapeInput, 0, 0, None, ShapeSet);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&trava);
    return r;
}

BOOL ShowWindow(void *hwnd, int comando) {
    XWindowAttributes a;
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    BOOL antes = c && XGetWindowAttributes(dpy, c->topo, &a) && a.map_state != IsUnmapped;
    if (c) {
        if (comando == 0) XUnmapWindow(dpy, c->topo); else XMapWindow(dpy, c->topo);
        XFlush(dpy);
    }
    pthread_mutex_unlock(&trava);
    return antes;
}

static void pintar(Camada *c);
static int mudou_embaixo(Camada *c);

BOOL SetWindowPos(void *hwnd, void *depois, int x, int y, int cx, int cy, int flags) {
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    if (c) {
        if (!(flags & 0x2)) XMoveWindow(dpy, c->topo, x, y);                 /* SWP_NOMOVE */
        if (!(flags & 0x1) && cx > 0 && cy > 0) XResizeWindow(dpy, c->topo, cx, cy);   /* SWP_NOSIZE */
        if (flags & 0x40) XMapWindow(dpy, c->topo);                          /* SWP_SHOWWINDOW */
        if (depois == (void *)(intptr_t)-1) { c->estilo |= 0x8; XRaiseWindow(dpy, c->topo); }   /* HWND_TOPMOST */
        if (mudou_embaixo(c)) pintar(c);   /* a mistura acompanha o que está embaixo */
        XFlush(dpy);
    }
    pthread_mutex_unlock(&trava);
    return c != NULL;
}

/* DC: guarda qual bitmap (imagem do libgdiplus) está selecionado nele. */
typedef struct { int tipo; void *bitmap; } DC;
enum { DC_TELA = 0x44435445, DC_MEMORIA = 0x44434D45 };

void *GetDC(void *hwnd) { DC *d = calloc(1, sizeof *d); (void)hwnd; d->tipo = DC_TELA; return d; }
int ReleaseDC(void *hwnd, DC *d) { (void)hwnd; if (d && d->tipo == DC_TELA) { d->tipo = 0; free(d); return 1; } return 0; }
void *CreateCompatibleDC(void *dc) { DC *d = calloc(1, sizeof *d); (void)dc; d->tipo = DC_MEMORIA; return d; }
BOOL DeleteDC(DC *d) { if (!d || d->tipo != DC_MEMORIA) return 0; d->tipo = 0; free(d); return 1; }

void *SelectObject(DC *d, void *objeto) {
    if (!d || d->tipo != DC_MEMORIA) return NULL;
    void *antes = d->bitmap;
    d->bitmap = objeto;
    return antes;
}

static void *gdiplus(const char *nome) {
    static void *lib;
    if (!lib) lib = dlopen("libgdiplus.so.0", RTLD_NOW);
    return lib ? dlsym(lib, nome) : NULL;
}

BOOL DeleteObject(void *objeto) {
    int (*descartar)(void *) = gdiplus("GdipDisposeImage");
    return objeto && descartar && descartar(objeto) == 0;
}

typedef struct { unsigned Width, Height; int Stride; int PixelFormat; void *Scan0; uintptr_t Reserved; } BitmapData;
typedef struct { int x, y; } PONTO;
typedef struct { int cx, cy; } TAMANHO;
typedef struct { unsigned char BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLEND;

/* Lê o que está embaixo (a camada sai do caminho enquanto a tela é lida), mistura o bitmap pelo alfa,
 * pinta o resultado na filha e recorta a janela aos pixels da marca. */
static void pintar(Camada *c) {
    int scr = DefaultScreen(dpy), w = c->w, h = c->h_;
    if (!c->tinta) {
        c->tinta = XCreateSimpleWindow(dpy, c->topo, 0, 0, w, h, 0, 0, 0);
        XMapRaised(dpy, c->tinta);
    }
    XMoveResizeWindow(dpy, c->topo, c->x, c->y, w, h);
    XMoveResizeWindow(dpy, c->tinta, 0, 0, w, h);
    XRaiseWindow(dpy, c->tinta);
    XShapeCombineRectangles(dpy, c->topo, ShapeBounding, 0, 0, NULL, 0, ShapeSet, Unsorted);
    XSync(dpy, False);
    usleep(30000);
    int sw = DisplayWidth(dpy, scr), sh = DisplayHeight(dpy, scr);
    c->gx = c->x < 0 ? 0 : c->x; c->gy = c->y < 0 ? 0 : c->y;
    int gw = (c->x + w > sw ? sw : c->x + w) - c->gx, gh = (c->y + h > sh ? sh : c->y + h) - c->gy;
    if (c->fundo) XDestroyImage(c->fundo);
    c->fundo = gw > 0 && gh > 0 ? XGetImage(dpy, RootWindow(dpy, scr), c->gx, c->gy, gw, gh, AllPlanes, ZPixmap) : NULL;
    XImage *img = XCreateImage(dpy, DefaultVisual(dpy, scr), DefaultDepth(dpy, scr), ZPixmap, 0,
                               malloc((size_t)w * h * 4), w, h, 32, 0);
    int linha = (w + 7) / 8;
    free(c->mascara);
    c->mascara = calloc((size_t)linha * h, 1);
    for (int y = 0; y < h; y++)
        for (int x = 0; x < w; x++) {
            uint32_t p = c->argb[(size_t)y * w + x];
            unsigned a = (p >> 24) * c->constante / 255;
            int fx = c->x + x - c->gx, fy = c->y + y - c->gy;
            unsigned long f = c->fundo && fx >= 0 && fy >= 0 && fx < c->fundo->width && fy < c->fundo->height ? XGetPixel(c->fundo, fx, fy) : 0;
            unsigned long r = 0;
            for (int k = 0; k < 24; k += 8)
                r |= (unsigned long)((((p >> k) & 0xFF) * a + ((f >> k) & 0xFF) * (255 - a)) / 255) << k;
            XPutPixel(img, x, y, r);
            if (a > 0) c->mascara[y * linha + x / 8] |= 1 << (x % 8);
        }
    Pixmap pm = XCreatePixmap(dpy, c->tinta, w, h, DefaultDepth(dpy, scr));
    GC gc = XCreateGC(dpy, pm, 0, NULL);
    XPutImage(dpy, pm, gc, img, 0, 0, 0, 0, w, h);
    XSetWindowBackgroundPixmap(dpy, c->tinta, pm);
    XClearWindow(dpy, c->tinta);
    Pixmap bits = XCreateBitmapFromData(dpy, c->topo, c->mascara, w, h);
    XShapeCombineMask(dpy, c->topo, ShapeBounding, 0, 0, bits, ShapeSet);
    XFreePixmap(dpy, bits);
    XFreeGC(dpy, gc);
    XFreePixmap(dpy, pm);
    XDestroyImage(img);
    XFlush(dpy);
}

/* Algo mudou embaixo (uma janela abriu, repintou)? Compara, fora da marca, a tela com o fundo lido. */
static int mudou_embaixo(Camada *c) {
    if (!c->argb || !c->fundo) return 0;
    XImage *agora = XGetImage(dpy, DefaultRootWindow(dpy), c->gx, c->gy, c->fundo->width, c->fundo->height, AllPlanes, ZPixmap);
    int r = 0, linha = (c->w + 7) / 8;
    for (int y = 0; agora && !r && y < agora->height; y += 8)
        for (int x = 0; !r && x < agora->width; x += 8) {
            int lx = c->gx + x - c->x, ly = c->gy + y - c->y;
            if (!(c->mascara[ly * linha + lx / 8] & (1 << (lx % 8)))) r = XGetPixel(agora, x, y) != XGetPixel(c->fundo, x, y);
        }
    if (agora) XDestroyImage(agora);
    return r;
}

BOOL UpdateLayeredWindow(void *hwnd, void *dcDestino, PONTO *pos, TAMANHO *tam, DC *origem, PONTO *ptOrigem,
                         int chave, BLEND *blend, int flags) {
    int (*travar)(void *, void *, unsigned, int, BitmapData *) = gdiplus("GdipBitmapLockBits");
    int (*destravar)(void *, BitmapData *) = gdiplus("GdipBitmapUnlockBits");
    BitmapData bd;
    (void)dcDestino; (void)chave; (void)flags;
    if (!origem || origem->tipo != DC_MEMORIA || !origem->bitmap || !travar || !destravar || tam->cx <= 0 || tam->cy <= 0) return 0;
    if (travar(origem->bitmap, NULL, 1, 0x26200A, &bd) != 0) return 0;   /* leitura, 32bpp ARGB */
    pthread_mutex_lock(&trava);
    Camada *c = camada(hwnd);
    if (c) {
        int w = tam->cx, h = tam->cy, x0 = ptOrigem ? ptOrigem->x : 0, y0 = ptOrigem ? ptOrigem->y : 0;
        free(c->argb);
        c->argb = malloc((size_t)w * h * 4);
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
                c->argb[(size_t)y * w + x] = x + x0 < (int)bd.Width && y + y0 < (int)bd.Height
                    ? ((uint32_t *)((char *)bd.Scan0 + (size_t)(y + y0) * bd.Stride))[x + x0] : 0;
        c->x = pos->x; c->y = pos->y; c->w = w; c->h_ = h;
        c->constante = blend ? blend->SourceConstantAlpha : 255;
        pintar(c);
    }
    destravar(origem->bitmap, &bd);
    pthread_mutex_unlock(&trava);
    return c != NULL;
}

/* Teclado pelo XInput2 (eventos crus na raiz): 0x8000 = em baixo, 1 = apertada desde a última consulta. */
short GetAsyncKeyState(int tecla) {
    short r = 0;
    pthread_mutex_lock(&trava);
    if (tecla == 0x2C && tela()) {   /* VK_SNAPSHOT */
        if (xi_opcode < 0) {
            int ev, er, maior = 2, menor = 0;
            unsigned char m[XIMaskLen(XI_LASTEVENT)] = { 0 };
            XIEventMask mascara = { XIAllMasterDevices, sizeof m, m };
            if (XQueryExtension(dpy, "XInputExtension", &xi_opcode, &ev, &er) && XIQueryVersion(dpy, &maior, &menor) == Success) {
                XISetMask(m, XI_RawKeyPress);
                XISetMask(m, XI_RawKeyRelease);
                XISelectEvents(dpy, DefaultRootWindow(dpy), &mascara, 1);
                XFlush(dpy);
            }
        }
        KeyCode print = XKeysymToKeycode(dpy, XK_Print);
        while (XPending(dpy)) {
            XEvent e;
            XNextEvent(dpy, &e);
            if (e.xcookie.type == GenericEvent && e.xcookie.extension == xi_opcode && XGetEventData(dpy, &e.xcookie)) {
                XIRawEvent *raw = e.xcookie.data;
                if (raw->detail == print) {
                    print_em_baixo = e.xcookie.evtype == XI_RawKeyPress;
                    if (print_em_baixo) print_apertado = 1;
                }
                XFreeEventData(dpy, &e.xcookie);
            }
        }
        r = (print_em_baixo ? (short)0x8000 : 0) | print_apertado;
        print_apertado = 0;
    }
    pthread_mutex_unlock(&trava);
    return r;
}
