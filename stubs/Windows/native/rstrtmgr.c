/*
 * Stand-in for rstrtmgr.dll, the Restart Manager, as src/UnsafeNativeMethods.cs declares it:
 * RmStartSession, RmRegisterResources, RmGetList, RmEndSession (strings UTF-16).
 *
 * Which process holds which file is the stand-in's state: <state>/rstrtmgr/locks.txt, one
 * "path|pid|application name[|application type]" a line (the type a number of RM_APP_TYPE:
 * 1 main window, 3 service, 5 console, ...; default 0, unknown). A line counts while that
 * process is alive. Without the file no file is in use.
 */
#include "common.h"

#include <signal.h>
#include <time.h>

#define ERROR_MAX_SESSIONS_REACHED 353u
#define CCH_RM_SESSION_KEY 32
#define MAX_SESSIONS 64

typedef struct {
    DWORD dwProcessId;
    DWORD startLow, startHigh; /* FILETIME */
} RM_UNIQUE_PROCESS;

typedef struct {
    RM_UNIQUE_PROCESS Process;
    WCHAR strAppName[256];
    WCHAR strServiceShortName[64];
    int32_t ApplicationType;
    DWORD AppStatus;
    DWORD TSSessionId;
    BOOL bRestartable;
} RM_PROCESS_INFO;

struct session {
    int used;
    int nfiles;
    char **files;
};
static struct session sessions[MAX_SESSIONS];

static struct session *find(DWORD h)
{
    return (h < MAX_SESSIONS && sessions[h].used) ? &sessions[h] : NULL;
}

EXPORT DWORD RmStartSession(DWORD *handle, DWORD flags, WCHAR *sessionKey)
{
    (void)flags;
    if (!handle)
        return ERROR_INVALID_PARAMETER;
    for (DWORD i = 0; i < MAX_SESSIONS; i++) {
        if (!sessions[i].used) {
            sessions[i] = (struct session){1, 0, NULL};
            *handle = i;
            if (sessionKey) {
                char key[CCH_RM_SESSION_KEY + 1];
                snprintf(key, sizeof key, "%08x%08x%08x%08x", (unsigned)getpid(), (unsigned)i, 0u, 0u);
                u2w(key, sessionKey, CCH_RM_SESSION_KEY + 1);
            }
            return ERROR_SUCCESS;
        }
    }
    return ERROR_MAX_SESSIONS_REACHED;
}
EXPORT __typeof__(RmStartSession) RmStartSessionW __attribute__((alias("RmStartSession")));

EXPORT DWORD RmRegisterResources(DWORD handle, DWORD nFiles, WCHAR **files, DWORD nApplications,
                                 RM_UNIQUE_PROCESS *applications, DWORD nServices, WCHAR **services)
{
    (void)applications;
    (void)services;
    (void)nApplications;
    (void)nServices;
    struct session *s = find(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    if (nFiles && !files)
        return ERROR_INVALID_PARAMETER;
    s->files = realloc(s->files, (s->nfiles + nFiles) * sizeof *s->files);
    for (DWORD i = 0; i < nFiles; i++)
        s->files[s->nfiles++] = to_host_path(w2u(files[i]));
    return ERROR_SUCCESS;
}
EXPORT __typeof__(RmRegisterResources) RmRegisterResourcesW __attribute__((alias("RmRegisterResources")));

/* Start time of a process as a FILETIME (100 ns since 1601), from /proc. */
static void start_time(pid_t pid, DWORD *low, DWORD *high)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/stat", (int)pid);
    char *stat = read_file(path);
    uint64_t ticks = 0;
    char *p = stat ? strrchr(stat, ')') : NULL;
    for (int field = 2; p && *p && field < 22; p++)
        if (*p == ' ' && ++field == 22)
            ticks = strtoull(p + 1, NULL, 10);
    free(stat);
    char *up = read_file("/proc/uptime");
    double uptime = up ? strtod(up, NULL) : 0;
    free(up);
    long hz = sysconf(_SC_CLK_TCK);
    double started = (double)time(NULL) - uptime + (hz > 0 ? (double)ticks / hz : 0);
    uint64_t ft = (uint64_t)((started + 11644473600.0) * 10000000.0);
    *low = (DWORD)ft;
    *high = (DWORD)(ft >> 32);
}

static int same_path(const char *a, const char *b)
{
    char *x = to_host_path(strdup(a)), *y = to_host_path(strdup(b));
    int eq = ieq(x, y);
    free(x);
    free(y);
    return eq;
}

EXPORT DWORD RmGetList(DWORD handle, DWORD *needed, DWORD *count, RM_PROCESS_INFO *info, DWORD *rebootReasons)
{
    struct session *s = find(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    if (!needed || !count || !rebootReasons || (*count > 0 && !info))
        return ERROR_INVALID_PARAMETER;
    char path[4200];
    state_path(path, sizeof path, "rstrtmgr/locks.txt");
    char *text = read_file(path);
    RM_PROCESS_INFO found[256];
    DWORD n = 0;
    for (char *line = text ? strtok(text, "\n") : NULL; line && n < 256; line = strtok(NULL, "\n")) {
        rtrim(line);
        char *f[4] = {line, NULL, NULL, NULL};
        for (int i = 1; i < 4; i++) {
            f[i] = f[i - 1] ? strchr(f[i - 1], '|') : NULL;
            if (f[i])
                *f[i]++ = 0;
        }
        if (!f[1] || !f[2])
            continue;
        pid_t pid = (pid_t)atoi(f[1]);
        if (pid <= 0 || (kill(pid, 0) != 0 && errno != EPERM))
            continue;
        int registered = 0;
        for (int i = 0; i < s->nfiles && !registered; i++)
            registered = same_path(s->files[i], f[0]);
        if (!registered)
            continue;
        int dup = 0;
        for (DWORD i = 0; i < n; i++)
            dup |= found[i].Process.dwProcessId == (DWORD)pid;
        if (dup)
            continue;
        RM_PROCESS_INFO *r = &found[n++];
        memset(r, 0, sizeof *r);
        r->Process.dwProcessId = (DWORD)pid;
        start_time(pid, &r->Process.startLow, &r->Process.startHigh);
        u2w(f[2], r->strAppName, 256);
        r->ApplicationType = f[3] ? atoi(f[3]) : 0;
        r->AppStatus = 1; /* RmStatusRunning */
        r->TSSessionId = r->ApplicationType == 3 ? 0 : 1;
    }
    free(text);
    *needed = n;
    *rebootReasons = 0; /* RmRebootReasonNone */
    if (*count < n) {
        *count = 0;
        return n ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    memcpy(info, found, n * sizeof *found);
    *count = n;
    return ERROR_SUCCESS;
}

EXPORT DWORD RmEndSession(DWORD handle)
{
    struct session *s = find(handle);
    if (!s)
        return ERROR_INVALID_HANDLE;
    for (int i = 0; i < s->nfiles; i++)
        free(s->files[i]);
    free(s->files);
    *s = (struct session){0, 0, NULL};
    return ERROR_SUCCESS;
}
