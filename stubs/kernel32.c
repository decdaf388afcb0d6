/* A stand-in for Windows' kernel32.dll, for running the program off Windows: the process calls
   that src/Native.cs imports, done over Linux's /proc and kill(2). The build compiles it off
   Windows, and the dllmap in App.config points Mono's kernel32 imports at it. A failing call
   leaves a Windows error code in errno, which Mono's Marshal.GetLastWin32Error returns. */
#include <dirent.h>
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define ERROR_ACCESS_DENIED 5
#define ERROR_NO_MORE_FILES 18
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define FILETIME_UNIX_EPOCH 116444736000000000LL /* 1970-01-01 in 100 ns steps from 1601-01-01 */

typedef struct {
    uint32_t dwSize, cntUsage, th32ProcessID;
    uintptr_t th32DefaultHeapID;
    uint32_t th32ModuleID, cntThreads, th32ParentProcessID;
    int32_t pcPriClassBase;
    uint32_t dwFlags;
    uint16_t szExeFile[260];
} PROCESSENTRY32W;

/* A snapshot holds its entries and the next one to hand out; a process handle holds its id. */
typedef struct {
    int pid, count, next;
    PROCESSENTRY32W *entries;
} handle;

typedef struct {
    char comm[64];
    int ppid;
    unsigned long long utime, stime, start; /* clock ticks; start counts from boot */
} proc_stat;

/* Windows keeps a process' parent id when the parent ends, where Linux hands its children on to
   another parent at once. So the children of a process that TerminateProcess ends are kept here
   with their start times, and go on naming that parent while they run. */
#define KEPT 1024
static struct { int pid, ppid; unsigned long long start; } kept[KEPT];
static int kept_next, kept_used;
static pthread_mutex_t kept_lock = PTHREAD_MUTEX_INITIALIZER;

/* Reads /proc/PID/stat; 0 when the process isn't running, a zombie counting as gone. */
static int read_stat(int pid, proc_stat *s) {
    char path[64], buf[1024], state;
    snprintf(path, sizeof path, "/proc/%d/stat", pid);
    FILE *f = fopen(path, "r");
    if (!f) return 0;
    size_t n = fread(buf, 1, sizeof buf - 1, f);
    fclose(f);
    buf[n] = 0;
    /* The command name stands in parentheses and may hold either itself, so the fields are
       read from the last ')'. */
    char *open = strchr(buf, '('), *close = strrchr(buf, ')');
    if (!open || !close || close < open) return 0;
    if (sscanf(close + 2, "%c %d %*s %*s %*s %*s %*s %*s %*s %*s %*s %llu %llu %*s %*s %*s %*s %*s %*s %llu",
            &state, &s->ppid, &s->utime, &s->stime, &s->start) != 5 || state == 'Z' || state == 'X') return 0;
    size_t len = close - open - 1 < sizeof s->comm ? close - open - 1 : sizeof s->comm - 1;
    memcpy(s->comm, open + 1, len);
    s->comm[len] = 0;
    pthread_mutex_lock(&kept_lock);
    for (int i = 0; i < kept_used; i++) if (kept[i].pid == pid && kept[i].start == s->start) s->ppid = kept[i].ppid;
    pthread_mutex_unlock(&kept_lock);
    return 1;
}

/* The next running process in /proc, or 0 after the last. */
static int next_process(DIR *dir, proc_stat *s) {
    struct dirent *d;
    int id;
    while ((d = readdir(dir))) if ((id = atoi(d->d_name)) > 0 && read_stat(id, s)) return id;
    return 0;
}

static int exe_path(int pid, char *buf, size_t size) {
    char link[64];
    snprintf(link, sizeof link, "/proc/%d/exe", pid);
    ssize_t n = readlink(link, buf, size - 1);
    if (n < 0) return 0;
    buf[n] = 0;
    return 1;
}

/* Writes UTF-8 text as UTF-16 ending in 0; the units written before the 0, or -1 when the text
   was cut short to fit. */
static int to_utf16(const char *text, uint16_t *out, int size) {
    const unsigned char *p = (const unsigned char *)text;
    int n = 0;
    while (*p) {
        uint32_t c = *p++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 0x3F);
        if (n + (c >= 0x10000 ? 2 : 1) >= size) { out[n] = 0; return -1; }
        if (c >= 0x10000) {
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            out[n++] = 0xDC00 | (c & 0x3FF);
        } else out[n++] = c;
    }
    out[n] = 0;
    return n;
}

static unsigned long long boot_time(void) {
    char line[256];
    unsigned long long btime = 0;
    FILE *f = fopen("/proc/stat", "r");
    if (!f) return 0;
    while (fgets(line, sizeof line, f) && sscanf(line, "btime %llu", &btime) != 1) { }
    fclose(f);
    return btime;
}

/* Every running process, named by its exe file, else by its command name. */
void *CreateToolhelp32Snapshot(uint32_t flags, uint32_t pid) {
    DIR *dir = opendir("/proc");
    if (!dir) { errno = ERROR_ACCESS_DENIED; return (void *)-1; }
    handle *h = calloc(1, sizeof *h);
    char exe[4096];
    proc_stat s;
    int id;
    while ((id = next_process(dir, &s))) {
        if (h->count % 64 == 0) h->entries = realloc(h->entries, (h->count + 64) * sizeof *h->entries);
        PROCESSENTRY32W *e = &h->entries[h->count++];
        memset(e, 0, sizeof *e);
        e->dwSize = sizeof *e;
        e->th32ProcessID = id;
        e->th32ParentProcessID = s.ppid;
        to_utf16(exe_path(id, exe, sizeof exe) ? strrchr(exe, '/') + 1 : s.comm, e->szExeFile, 260);
    }
    closedir(dir);
    return h;
}

int Process32NextW(handle *h, PROCESSENTRY32W *entry) {
    if (h->next >= h->count) { errno = ERROR_NO_MORE_FILES; return 0; }
    *entry = h->entries[h->next++];
    return 1;
}

int Process32FirstW(handle *h, PROCESSENTRY32W *entry) {
    h->next = 0;
    return Process32NextW(h, entry);
}

void *OpenProcess(uint32_t access, int inherit, uint32_t pid) {
    proc_stat s;
    if (!read_stat(pid, &s)) { errno = ERROR_INVALID_PARAMETER; return NULL; }
    handle *h = calloc(1, sizeof *h);
    h->pid = pid;
    return h;
}

/* The path of the exe, written as Windows writes paths, with \ for /. */
int QueryFullProcessImageNameW(handle *h, uint32_t flags, uint16_t *name, uint32_t *size) {
    char path[4096];
    if (!exe_path(h->pid, path, sizeof path)) { errno = ERROR_ACCESS_DENIED; return 0; }
    for (char *c = path; *c; c++) if (*c == '/') *c = '\\';
    int n = to_utf16(path, name, *size);
    if (n < 0) { errno = ERROR_INSUFFICIENT_BUFFER; return 0; }
    *size = n;
    return 1;
}

/* Times as FILETIMEs: the creation time from 1601-01-01 UTC, the CPU times as spans; a process
   still running has no exit time, 0 here. */
int GetProcessTimes(handle *h, int64_t *creation, int64_t *exit, int64_t *kernel, int64_t *user) {
    proc_stat s;
    long hz = sysconf(_SC_CLK_TCK);
    if (!read_stat(h->pid, &s)) { errno = ERROR_ACCESS_DENIED; return 0; }
    *creation = FILETIME_UNIX_EPOCH + (int64_t)boot_time() * 10000000 + (int64_t)(s.start * 10000000 / hz);
    *exit = 0;
    *kernel = (int64_t)(s.stime * 10000000 / hz);
    *user = (int64_t)(s.utime * 10000000 / hz);
    return 1;
}

int TerminateProcess(handle *h, uint32_t exit_code) {
    DIR *dir = opendir("/proc");
    proc_stat s;
    int id;
    while (dir && (id = next_process(dir, &s))) {
        if (s.ppid != h->pid) continue;
        pthread_mutex_lock(&kept_lock);
        kept[kept_next].pid = id;
        kept[kept_next].ppid = h->pid;
        kept[kept_next].start = s.start;
        kept_next = (kept_next + 1) % KEPT;
        if (kept_used < KEPT) kept_used++;
        pthread_mutex_unlock(&kept_lock);
    }
    if (dir) closedir(dir);
    if (kill(h->pid, SIGKILL) == 0) return 1;
    /* EPERM, or a process that has exited meanwhile: Windows refuses both as access denied. */
    errno = ERROR_ACCESS_DENIED;
    return 0;
}

int CloseHandle(handle *h) {
    free(h->entries);
    free(h);
    return 1;
}
