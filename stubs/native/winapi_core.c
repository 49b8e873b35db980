/* Stand-in for Windows itself (user32/kernel32/... message machinery), for running under Mono on Linux only.
 * Windows is a host Linux lacks: this small library answers the program's P/Invokes by their entry-point names (mapped in
 * by the <dllmap> entries of App.config, which only apply off Windows). Windows made by RegisterClassEx/CreateWindowEx get
 * a message queue: PostMessage/SendMessage reach their window procedure, also from another process of this program (a
 * datagram socket per process under $XDG_RUNTIME_DIR or /tmp), so a second start can hand on to the first.
 * GetMessage waits like an empty queue while it keeps Mono's Windows Forms pumped through a callback into managed code,
 * and returns 0 after PostQuitMessage. Everything else (winapi_plain.c) returns plain values. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <unistd.h>
#include <time.h>
#include <dirent.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <sys/stat.h>
#include <poll.h>
#include <signal.h>
#include <pthread.h>
#include <sys/syscall.h>

typedef intptr_t (*WNDPROC)(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp);
typedef void (*PUMP)(void);

/* MSG as the 64-bit Windows ABI lays it out. */
typedef struct { intptr_t hwnd; uint32_t message; intptr_t wParam; intptr_t lParam; uint32_t time; int32_t x, y; } MSG;
typedef struct { uintptr_t dwData; uint32_t cbData; void *lpData; } COPYDATASTRUCT;
/* WNDCLASSEXW: cbSize, style, lpfnWndProc ... lpszClassName at offset 64 (x64). */
typedef struct { uint32_t cbSize, style; WNDPROC lpfnWndProc; int32_t cbClsExtra, cbWndExtra; intptr_t hInstance, hIcon, hCursor, hbrBackground;
                 const uint16_t *lpszMenuName; const uint16_t *lpszClassName; intptr_t hIconSm; } WNDCLASSEXW;

#define MAXCLS 1024
#define MAXWND 1024
#define MAXQ 1024
static struct { char name[128]; WNDPROC proc; } classes[MAXCLS];
static int nclasses;
static struct { intptr_t hwnd; WNDPROC proc; long tid; char cls[128]; char title[128]; } windows[MAXWND];
static int nwindows;
/* One queue for the process; each entry names the thread whose GetMessage takes it (a window's messages go to the
 * thread that made the window, as on Windows). Only the thread that handed over the pump serves the socket and the pump. */
static MSG queue[MAXQ];
static long qtid[MAXQ];
static int qhead, qtail;
static pthread_mutex_t qlock = PTHREAD_RECURSIVE_MUTEX_INITIALIZER_NP;
static volatile int quit_posted;
static long quit_tid;
static int quit_code;
static PUMP pump;
static long pump_tid;

static long tid_now(void) { return (long)syscall(SYS_gettid); }
static int sock = -1;
static char dir[256];
static int next_id = 1;

static void utf16_to_utf8(const uint16_t *s, char *out, size_t n)
{
    size_t i = 0;
    if (!s) { out[0] = 0; return; }
    if ((uintptr_t)s < 0x10000) { snprintf(out, n, "#%u", (unsigned)(uintptr_t)s); return; } /* an atom */
    for (; *s && i + 4 < n; s++) {
        uint32_t c = *s;
        if (c < 0x80) out[i++] = (char)c;
        else if (c < 0x800) { out[i++] = 0xC0 | (c >> 6); out[i++] = 0x80 | (c & 0x3F); }
        else { out[i++] = 0xE0 | (c >> 12); out[i++] = 0x80 | ((c >> 6) & 0x3F); out[i++] = 0x80 | (c & 0x3F); }
    }
    out[i] = 0;
}

static uint32_t now_ms(void)
{
    struct timespec ts; clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint32_t)(ts.tv_sec * 1000 + ts.tv_nsec / 1000000);
}

static const char *run_dir(void)
{
    if (!dir[0]) {
        const char *base = getenv("XDG_RUNTIME_DIR");
        if (!base || access(base, W_OK) != 0) base = "/tmp";
        snprintf(dir, sizeof dir, "%s/winapi-standin-%u", base, (unsigned)getuid());
        mkdir(dir, 0700);
    }
    return dir;
}

/* hwnd = pid << 12 | n, so a handle names its process. Functions that take strings exist only as ...A (UTF-8, Mono's
 * ANSI) and ...W (UTF-16): Mono tries the plain name first, then adds the suffix of the declaration's CharSet. */
static pid_t owner_of(intptr_t hwnd) { return (pid_t)(hwnd >> 12); }

static void sock_path(pid_t pid, struct sockaddr_un *a)
{
    memset(a, 0, sizeof *a); a->sun_family = AF_UNIX;
    snprintf(a->sun_path, sizeof a->sun_path, "%s/%d.sock", run_dir(), (int)pid);
}

static void open_socket(void)
{
    struct sockaddr_un a;
    if (sock >= 0) return;
    sock = socket(AF_UNIX, SOCK_DGRAM | SOCK_CLOEXEC, 0);
    sock_path(getpid(), &a);
    unlink(a.sun_path);
    bind(sock, (struct sockaddr *)&a, sizeof a);
}

static int find_local(intptr_t hwnd)
{
    for (int i = 0; i < nwindows; i++) if (windows[i].hwnd == hwnd) return i;
    return -1;
}

static int enqueue_for(long tid, intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp)
{
    pthread_mutex_lock(&qlock);
    int next = (qtail + 1) % MAXQ;
    if (next == qhead) { pthread_mutex_unlock(&qlock); return 0; }
    queue[qtail].hwnd = hwnd; queue[qtail].message = msg; queue[qtail].wParam = wp; queue[qtail].lParam = lp;
    queue[qtail].time = now_ms(); queue[qtail].x = queue[qtail].y = 0;
    qtid[qtail] = tid;
    qtail = next;
    pthread_mutex_unlock(&qlock);
    return 1;
}

static int enqueue(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp)
{
    int i = find_local(hwnd);
    return enqueue_for(i >= 0 ? windows[i].tid : (pump_tid ? pump_tid : tid_now()), hwnd, msg, wp, lp);
}

/* Wire format between processes: kind (0 post, 1 send, 2 reply), hwnd, msg, wParam, lParam, reply-to pid, payload. */
typedef struct { int32_t kind; int32_t from; int64_t hwnd; uint32_t msg; int64_t wp, lp; uint32_t len; uint64_t dwData; } WIRE;

static intptr_t call_proc(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp)
{
    int i = find_local(hwnd);
    if (i < 0 || !windows[i].proc) return 0;
    return windows[i].proc(hwnd, msg, wp, lp);
}

static void handle_datagram(const char *buf, ssize_t n)
{
    WIRE w;
    if (n < (ssize_t)sizeof w) return;
    memcpy(&w, buf, sizeof w);
    if (w.kind == 0) { enqueue((intptr_t)w.hwnd, w.msg, (intptr_t)w.wp, (intptr_t)w.lp); return; }
    if (w.kind != 1) return;
    intptr_t r;
    if (w.msg == 0x004A) { /* WM_COPYDATA: the payload travels with the message */
        COPYDATASTRUCT cds = { (uintptr_t)w.dwData, w.len, (void *)(buf + sizeof w) };
        r = call_proc((intptr_t)w.hwnd, w.msg, (intptr_t)w.wp, (intptr_t)&cds);
    } else r = call_proc((intptr_t)w.hwnd, w.msg, (intptr_t)w.wp, (intptr_t)w.lp);
    WIRE rep; memset(&rep, 0, sizeof rep); rep.kind = 2; rep.from = getpid(); rep.wp = r;
    struct sockaddr_un a; sock_path(w.from, &a);
    sendto(sock, &rep, sizeof rep, 0, (struct sockaddr *)&a, sizeof a);
}

static void poll_socket(int timeout_ms)
{
    static char buf[65536 + sizeof(WIRE)];
    if (sock < 0) { if (timeout_ms > 0) usleep(timeout_ms * 1000); return; }
    struct pollfd p = { sock, POLLIN, 0 };
    while (poll(&p, 1, timeout_ms) > 0) {
        ssize_t n = recv(sock, buf, sizeof buf, 0);
        if (n > 0) handle_datagram(buf, n);
        timeout_ms = 0;
    }
}

static intptr_t send_remote(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp, int kind)
{
    static char buf[65536 + sizeof(WIRE)];
    WIRE w; memset(&w, 0, sizeof w);
    size_t len = sizeof w;
    open_socket();
    w.kind = kind; w.from = getpid(); w.hwnd = hwnd; w.msg = msg; w.wp = wp; w.lp = lp;
    if (kind == 1 && msg == 0x004A && lp) {
        COPYDATASTRUCT *c = (COPYDATASTRUCT *)lp;
        w.dwData = c->dwData; w.len = c->cbData > 65536 ? 65536 : c->cbData;
        memcpy(buf + sizeof w, c->lpData, w.len); len += w.len;
    }
    memcpy(buf, &w, sizeof w);
    struct sockaddr_un a; sock_path(owner_of(hwnd), &a);
    if (sendto(sock, buf, len, 0, (struct sockaddr *)&a, sizeof a) < 0) return 0;
    if (kind == 0) return 1;
    /* SendMessage waits for the answer (5 s at most), serving its own messages meanwhile. */
    uint32_t t0 = now_ms();
    struct pollfd p = { sock, POLLIN, 0 };
    while (now_ms() - t0 < 5000) {
        if (poll(&p, 1, 50) <= 0) continue;
        ssize_t n = recv(sock, buf, sizeof buf, 0);
        if (n >= (ssize_t)sizeof w) {
            WIRE r; memcpy(&r, buf, sizeof r);
            if (r.kind == 2) return (intptr_t)r.wp;
            handle_datagram(buf, n);
        }
    }
    return 0;
}

/* ---- managed side hands its pump over at start (stubs/WinApiStandIn.cs) ---- */
void winapi_standin_set_pump(PUMP p) { pump = p; pump_tid = tid_now(); }

/* The process is ending: every thread's GetMessage answers WM_QUIT, as the threads of an ending process stop on Windows. */
static volatile int shutting_down;
void winapi_standin_shutdown(void) { shutting_down = 1; }

/* ---- window classes and windows ---- */
static uint16_t register_class(const char *name, WNDPROC proc)
{
    for (int i = 0; i < nclasses; i++) if (!strcmp(classes[i].name, name)) { classes[i].proc = proc; return (uint16_t)(0xC000 + i); }
    for (int i = 0; i < nclasses; i++)
        if (!classes[i].name[0]) { snprintf(classes[i].name, sizeof classes[i].name, "%s", name); classes[i].proc = proc; return (uint16_t)(0xC000 + i); }
    if (nclasses >= MAXCLS) return 0;
    snprintf(classes[nclasses].name, sizeof classes[nclasses].name, "%s", name);
    classes[nclasses].proc = proc;
    return (uint16_t)(0xC000 + nclasses++);
}

uint16_t RegisterClassExW(const WNDCLASSEXW *wc) { char n[128]; utf16_to_utf8(wc->lpszClassName, n, sizeof n); return register_class(n, wc->lpfnWndProc); }
uint16_t RegisterClassExA(const WNDCLASSEXW *wc)
{ char n[128]; if ((uintptr_t)wc->lpszClassName < 0x10000) snprintf(n, sizeof n, "#%u", (unsigned)(uintptr_t)wc->lpszClassName); else snprintf(n, sizeof n, "%s", (const char *)wc->lpszClassName); return register_class(n, wc->lpfnWndProc); }
uint16_t RegisterClassW(const void *wc) { (void)wc; return 0; }
static int unregister_class(const char *name)
{
    for (int i = 0; i < nclasses; i++)
        if (!strcmp(classes[i].name, name)) { classes[i].name[0] = 0; classes[i].proc = 0; return 1; }
    return 0;
}
int UnregisterClassW(const uint16_t *n, intptr_t h) { char c[128]; (void)h; utf16_to_utf8(n, c, sizeof c); return unregister_class(c); }
int UnregisterClassA(const char *n, intptr_t h) { (void)h; return unregister_class(n); }

static intptr_t create_window(const char *cls, const char *title)
{
    WNDPROC proc = 0;
    for (int i = 0; i < nclasses; i++) if (!strcmp(classes[i].name, cls)) proc = classes[i].proc;
    if (nwindows >= MAXWND) return 0;
    intptr_t h = ((intptr_t)getpid() << 12) | next_id++;
    windows[nwindows].hwnd = h; windows[nwindows].proc = proc; windows[nwindows].tid = tid_now();
    snprintf(windows[nwindows].cls, sizeof windows[nwindows].cls, "%s", cls);
    snprintf(windows[nwindows].title, sizeof windows[nwindows].title, "%s", title);
    nwindows++;
    open_socket();
    char p[512]; snprintf(p, sizeof p, "%s/%ld.wnd", run_dir(), (long)h);
    FILE *f = fopen(p, "w");
    if (f) { fprintf(f, "%s\n%s\n", cls, title); fclose(f); }
    if (proc) proc(h, 0x0001 /* WM_CREATE */, 0, 0);
    return h;
}

intptr_t CreateWindowExW(uint32_t ex, const uint16_t *cls, const uint16_t *title, uint32_t style, int x, int y, int w, int h,
                         intptr_t parent, intptr_t menu, intptr_t inst, void *param)
{
    char c[128], t[128]; (void)ex; (void)style; (void)x; (void)y; (void)w; (void)h; (void)parent; (void)menu; (void)inst; (void)param;
    utf16_to_utf8(cls, c, sizeof c); utf16_to_utf8(title, t, sizeof t);
    return create_window(c, t);
}
intptr_t CreateWindowExA(uint32_t ex, const char *cls, const char *title, uint32_t style, int x, int y, int w, int h,
                         intptr_t parent, intptr_t menu, intptr_t inst, void *param)
{
    (void)ex; (void)style; (void)x; (void)y; (void)w; (void)h; (void)parent; (void)menu; (void)inst; (void)param;
    return create_window(cls ? cls : "", title ? title : "");
}

int DestroyWindow(intptr_t hwnd)
{
    int i = find_local(hwnd);
    if (i < 0) return 0;
    char p[512]; snprintf(p, sizeof p, "%s/%ld.wnd", run_dir(), (long)hwnd); unlink(p);
    windows[i] = windows[--nwindows];
    return 1;
}

static int process_alive(pid_t pid) { return pid > 0 && kill(pid, 0) == 0; }

/* FindWindow: this process's windows first, then the windows other live processes of this program registered. */
static intptr_t find_window(const char *cls, const char *title)
{
    for (int i = 0; i < nwindows; i++)
        if ((!cls || !strcmp(windows[i].cls, cls)) && (!title || !strcmp(windows[i].title, title))) return windows[i].hwnd;
    DIR *d = opendir(run_dir());
    struct dirent *e;
    intptr_t found = 0;
    if (!d) return 0;
    while (!found && (e = readdir(d))) {
        char *dot = strstr(e->d_name, ".wnd");
        if (!dot) continue;
        intptr_t h = (intptr_t)strtoll(e->d_name, 0, 10);
        char p[512], c[128] = "", t[128] = "";
        snprintf(p, sizeof p, "%s/%s", run_dir(), e->d_name);
        if (!process_alive(owner_of(h))) { unlink(p); continue; }
        FILE *f = fopen(p, "r");
        if (!f) continue;
        if (fgets(c, sizeof c, f)) c[strcspn(c, "\n")] = 0;
        if (fgets(t, sizeof t, f)) t[strcspn(t, "\n")] = 0;
        fclose(f);
        if ((!cls || !strcmp(c, cls)) && (!title || !strcmp(t, title))) found = h;
    }
    closedir(d);
    return found;
}

intptr_t FindWindowW(const uint16_t *cls, const uint16_t *title)
{
    char c[128], t[128];
    utf16_to_utf8(cls, c, sizeof c); utf16_to_utf8(title, t, sizeof t);
    return find_window(cls ? c : 0, title ? t : 0);
}
intptr_t FindWindowA(const char *cls, const char *title) { return find_window(cls, title); }
intptr_t FindWindowExW(intptr_t parent, intptr_t after, const uint16_t *cls, const uint16_t *title)
{ if (parent || after) return 0; return FindWindowW(cls, title); }
intptr_t FindWindowExA(intptr_t parent, intptr_t after, const char *cls, const char *title)
{ if (parent || after) return 0; return find_window(cls, title); }

int IsWindow(intptr_t hwnd) { return find_local(hwnd) >= 0 || (hwnd > 0xFFF && owner_of(hwnd) != getpid() && process_alive(owner_of(hwnd)) && find_window(0, 0) != 0); }

/* ---- messages ---- */
int PostMessageW(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp)
{
    if (find_local(hwnd) >= 0 || hwnd == 0) return enqueue(hwnd, msg, wp, lp);
    if (hwnd > 0xFFF && process_alive(owner_of(hwnd))) return (int)send_remote(hwnd, msg, wp, lp, 0);
    return 0;
}
int PostMessage(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return PostMessageW(hwnd, msg, wp, lp); }
int PostMessageA(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return PostMessageW(hwnd, msg, wp, lp); }
int PostThreadMessageW(uint32_t tid, uint32_t msg, intptr_t wp, intptr_t lp) { return enqueue_for((long)tid, 0, msg, wp, lp); }
int PostThreadMessage(uint32_t tid, uint32_t msg, intptr_t wp, intptr_t lp) { return PostThreadMessageW(tid, msg, wp, lp); }

intptr_t SendMessageW(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp)
{
    if (find_local(hwnd) >= 0) return call_proc(hwnd, msg, wp, lp);
    if (hwnd > 0xFFF && process_alive(owner_of(hwnd))) return send_remote(hwnd, msg, wp, lp, 1);
    return 0;
}
intptr_t SendMessage(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return SendMessageW(hwnd, msg, wp, lp); }
intptr_t SendMessageA(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return SendMessageW(hwnd, msg, wp, lp); }
intptr_t SendMessageTimeoutW(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp, uint32_t flags, uint32_t timeout, intptr_t *result)
{
    (void)flags; (void)timeout;
    intptr_t r = SendMessageW(hwnd, msg, wp, lp);
    if (result) *result = r;
    return find_local(hwnd) >= 0 || (hwnd > 0xFFF && process_alive(owner_of(hwnd)));
}
intptr_t SendMessageTimeout(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp, uint32_t flags, uint32_t timeout, intptr_t *result)
{ return SendMessageTimeoutW(hwnd, msg, wp, lp, flags, timeout, result); }

void PostQuitMessage(int code) { quit_code = code; quit_tid = tid_now(); quit_posted = 1; }

static int take(MSG *m, intptr_t hwnd, int remove)
{
    long me = tid_now();
    pthread_mutex_lock(&qlock);
    for (int i = qhead; i != qtail; i = (i + 1) % MAXQ) {
        if (qtid[i] != me || (hwnd && queue[i].hwnd != hwnd)) continue;
        *m = queue[i];
        if (remove) {
            for (int j = i; j != qhead; j = (j - 1 + MAXQ) % MAXQ) { int k = (j - 1 + MAXQ) % MAXQ; queue[j] = queue[k]; qtid[j] = qtid[k]; }
            qhead = (qhead + 1) % MAXQ;
        }
        pthread_mutex_unlock(&qlock);
        return 1;
    }
    pthread_mutex_unlock(&qlock);
    return 0;
}

static int quit_for_me(void) { return shutting_down || (quit_posted && quit_tid == tid_now()); }

/* GetMessage: waits like an empty queue while Mono's Windows Forms keep running; 0 after PostQuitMessage. */
int GetMessageW(MSG *m, intptr_t hwnd, uint32_t fmin, uint32_t fmax)
{
    (void)fmin; (void)fmax;
    int serving = tid_now() == pump_tid;
    for (;;) {
        if (take(m, hwnd, 1)) return 1;
        if (quit_for_me()) { memset(m, 0, sizeof *m); m->message = 0x0012; m->wParam = quit_code; quit_posted = 0; return 0; }
        if (serving) {
            if (pump) pump();
            poll_socket(10);
        } else usleep(10000);
    }
}
int GetMessage(MSG *m, intptr_t hwnd, uint32_t fmin, uint32_t fmax) { return GetMessageW(m, hwnd, fmin, fmax); }
int GetMessageA(MSG *m, intptr_t hwnd, uint32_t fmin, uint32_t fmax) { return GetMessageW(m, hwnd, fmin, fmax); }

int PeekMessageW(MSG *m, intptr_t hwnd, uint32_t fmin, uint32_t fmax, uint32_t flags)
{
    (void)fmin; (void)fmax;
    if (tid_now() == pump_tid) poll_socket(0);
    if (take(m, hwnd, flags & 1)) return 1;
    if (quit_for_me()) { memset(m, 0, sizeof *m); m->message = 0x0012; if (flags & 1) quit_posted = 0; return 1; }
    return 0;
}
int PeekMessage(MSG *m, intptr_t hwnd, uint32_t fmin, uint32_t fmax, uint32_t flags) { return PeekMessageW(m, hwnd, fmin, fmax, flags); }

int TranslateMessage(const MSG *m) { (void)m; return 0; }
intptr_t DispatchMessageW(const MSG *m) { return m->hwnd ? call_proc(m->hwnd, m->message, m->wParam, m->lParam) : 0; }
intptr_t DispatchMessage(const MSG *m) { return DispatchMessageW(m); }
intptr_t DefWindowProcW(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { (void)hwnd; (void)msg; (void)wp; (void)lp; return 0; }
intptr_t DefWindowProc(intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return DefWindowProcW(hwnd, msg, wp, lp); }
intptr_t CallWindowProcW(WNDPROC p, intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return p ? p(hwnd, msg, wp, lp) : 0; }
intptr_t CallWindowProc(WNDPROC p, intptr_t hwnd, uint32_t msg, intptr_t wp, intptr_t lp) { return CallWindowProcW(p, hwnd, msg, wp, lp); }

uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    if (pid) *pid = (hwnd > 0xFFF) ? (uint32_t)owner_of(hwnd) : 0;
    return hwnd > 0xFFF ? 1 : 0;
}

intptr_t GetModuleHandleW(const uint16_t *name) { (void)name; return 0x400000; }
intptr_t GetModuleHandleA(const char *name) { (void)name; return 0x400000; }
uint32_t GetCurrentThreadId(void) { return (uint32_t)tid_now(); }
uint32_t GetCurrentProcessId(void) { return (uint32_t)getpid(); }
uint32_t GetTickCount(void) { return now_ms(); }
uint64_t GetTickCount64(void) { return now_ms(); }

/* DwmFlush waits for the next composition frame: here, one 60 Hz frame. */
int32_t DwmFlush(void) { usleep(16667); return 0; }

/* ---- clipboard listeners: the managed half watches Mono's clipboard and reports a change here ---- */
static intptr_t clip_listeners[16];
static int nclip;

int AddClipboardFormatListener(intptr_t hwnd)
{
    for (int i = 0; i < nclip; i++) if (clip_listeners[i] == hwnd) return 1;
    if (nclip >= 16) return 0;
    clip_listeners[nclip++] = hwnd;
    return 1;
}

int RemoveClipboardFormatListener(intptr_t hwnd)
{
    for (int i = 0; i < nclip; i++) if (clip_listeners[i] == hwnd) { clip_listeners[i] = clip_listeners[--nclip]; return 1; }
    return 0;
}

int winapi_standin_clipboard_listeners(void) { return nclip; }

/* WM_CLIPBOARDUPDATE to every listener, as Windows posts it after the clipboard changed. */
void winapi_standin_clipboard_changed(void)
{
    for (int i = 0; i < nclip; i++) PostMessageW(clip_listeners[i], 0x031D, 0, 0);
}

/* ---- SHFileOperation FO_DELETE: with FOF_ALLOWUNDO into the freedesktop.org trash (the recycle bin here), else removed ---- */
#include <errno.h>
#include <ftw.h>
#include <libgen.h>

typedef struct { intptr_t hwnd; uint32_t wFunc; const void *pFrom; const void *pTo; uint16_t fFlags; int32_t fAnyOperationsAborted;
                 intptr_t hNameMappings; const void *lpszProgressTitle; } SHFILEOPSTRUCT;

static int rm_entry(const char *p, const struct stat *sb, int flag, struct FTW *ftw) { (void)sb; (void)flag; (void)ftw; return remove(p); }

static int trash_path(const char *path)
{
    char base[512], files[600], info[600], dest[1200], inf[1200], full[4096];
    const char *xdg = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    if (xdg && *xdg) snprintf(base, sizeof base, "%s/Trash", xdg); else snprintf(base, sizeof base, "%s/.local/share/Trash", home ? home : "/tmp");
    snprintf(files, sizeof files, "%s/files", base); snprintf(info, sizeof info, "%s/info", base);
    mkdir(base, 0700); mkdir(files, 0700); mkdir(info, 0700);
    if (!realpath(path, full)) return errno ? errno : 2;
    char tmp[4096]; snprintf(tmp, sizeof tmp, "%s", full);
    const char *name = basename(tmp);
    snprintf(dest, sizeof dest, "%s/%s", files, name);
    snprintf(inf, sizeof inf, "%s/%s.trashinfo", info, name);
    for (int n = 2; access(dest, F_OK) == 0 || access(inf, F_OK) == 0; n++) {
        snprintf(dest, sizeof dest, "%s/%s.%d", files, name, n);
        snprintf(inf, sizeof inf, "%s/%s.%d.trashinfo", info, name, n);
    }
    FILE *f = fopen(inf, "w");
    if (!f) return errno;
    time_t t = time(0); struct tm tm; localtime_r(&t, &tm);
    fprintf(f, "[Trash Info]\nPath=");
    for (const unsigned char *c = (const unsigned char *)full; *c; c++)
        if ((*c >= 'a' && *c <= 'z') || (*c >= 'A' && *c <= 'Z') || (*c >= '0' && *c <= '9') || strchr("/-_.~", *c)) fputc(*c, f);
        else fprintf(f, "%%%02X", *c);
    fprintf(f, "\nDeletionDate=%04d-%02d-%02dT%02d:%02d:%02d\n", tm.tm_year + 1900, tm.tm_mon + 1, tm.tm_mday, tm.tm_hour, tm.tm_min, tm.tm_sec);
    fclose(f);
    if (rename(full, dest) != 0) { int e = errno; unlink(inf); return e; }
    return 0;
}

static int delete_list(const char **paths, int n, uint16_t flags)
{
    for (int i = 0; i < n; i++) {
        int r;
        if (flags & 0x0040 /* FOF_ALLOWUNDO */) r = trash_path(paths[i]);
        else r = nftw(paths[i], rm_entry, 16, FTW_DEPTH | FTW_PHYS) == 0 ? 0 : (errno ? errno : 2);
        if (r) return r;
    }
    return 0;
}

static int file_operation(SHFILEOPSTRUCT *op, int wide)
{
    const char *paths[64]; char buf[64][1024]; int n = 0;
    if (!op || op->wFunc != 3 /* FO_DELETE */ || !op->pFrom) return 0x78; /* ERROR_CALL_NOT_IMPLEMENTED */
    if (wide) {
        for (const uint16_t *s = op->pFrom; *s && n < 64; n++) {
            utf16_to_utf8(s, buf[n], sizeof buf[n]); paths[n] = buf[n];
            while (*s) s++;
            s++;
        }
    } else {
        for (const char *s = op->pFrom; *s && n < 64; n++) { paths[n] = s; s += strlen(s) + 1; }
    }
    op->fAnyOperationsAborted = 0;
    return delete_list(paths, n, op->fFlags);
}

int SHFileOperationW(SHFILEOPSTRUCT *op) { return file_operation(op, 1); }
int SHFileOperationA(SHFILEOPSTRUCT *op) { return file_operation(op, 0); }

/* CPU and memory figures (SystemStatsService) from /proc: GetSystemTimes in 100 ns FILETIME units, kernel time counting
 * idle as on Windows; GlobalMemoryStatusEx fills MEMORYSTATUSEX (dwLength, dwMemoryLoad, then ullTotalPhys, ullAvailPhys). */
int GetSystemTimes(uint64_t *idle, uint64_t *kernel, uint64_t *user)
{
    unsigned long long v[8] = {0};
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    int n = fscanf(f, "cpu %llu %llu %llu %llu %llu %llu %llu %llu", &v[0], &v[1], &v[2], &v[3], &v[4], &v[5], &v[6], &v[7]);
    fclose(f);
    if (n < 4) return 0;
    uint64_t tick = 10000000ULL / (uint64_t)sysconf(_SC_CLK_TCK);
    if (idle) *idle = (v[3] + v[4]) * tick;
    if (kernel) *kernel = (v[2] + v[3] + v[4] + v[5] + v[6]) * tick;
    if (user) *user = (v[0] + v[1] + v[7]) * tick;
    return 1;
}

typedef struct { uint32_t dwLength, dwMemoryLoad; uint64_t ullTotalPhys, ullAvailPhys, rest[5]; } MEMORYSTATUSEX;
int GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    char key[64]; unsigned long long kb, total = 0, avail = 0;
    FILE *f = fopen("/proc/meminfo", "r");
    if (!f || !m) { if (f) fclose(f); return 0; }
    while (fscanf(f, "%63s %llu kB", key, &kb) == 2) {
        if (!strcmp(key, "MemTotal:")) total = kb * 1024;
        else if (!strcmp(key, "MemAvailable:")) avail = kb * 1024;
    }
    fclose(f);
    if (!total) return 0;
    m->ullTotalPhys = total; m->ullAvailPhys = avail;
    m->dwMemoryLoad = (uint32_t)((total - avail) * 100 / total);
    return 1;
}

/* ---- StrCmpLogicalW (shlwapi): Explorer's name order, case-insensitive, runs of digits by value ("file2" before "file10") ---- */
#include <wctype.h>

int StrCmpLogicalW(const uint16_t *a, const uint16_t *b)
{
    while (*a && *b) {
        if (*a >= '0' && *a <= '9' && *b >= '0' && *b <= '9') {
            while (*a == '0') a++;
            while (*b == '0') b++;
            const uint16_t *x = a, *y = b;
            while (*x >= '0' && *x <= '9') x++;
            while (*y >= '0' && *y <= '9') y++;
            if (x - a != y - b) return x - a < y - b ? -1 : 1;
            for (; a < x; a++, b++) if (*a != *b) return *a < *b ? -1 : 1;
            continue;
        }
        wint_t p = towlower(*a), q = towlower(*b);
        if (p != q) return p < q ? -1 : 1;
        a++, b++;
    }
    return *a ? 1 : *b ? -1 : 0;
}
