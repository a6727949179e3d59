/*
 * Stand-in for Wtsapi32.dll, the Remote Desktop Services session API, as
 * src/UnsafeNativeMethods.cs declares it (WTSQuerySessionInformation, 8-bit strings;
 * WTSFreeMemory), with WTSEnumerateSessions for completeness.
 *
 * This Windows has two sessions: session 0, where services run, and the console session 1,
 * where the user who runs the setup program is logged on (the user and host of this process).
 */
#include "common.h"

#include <pwd.h>

enum { WTSActive = 0, WTSDisconnected = 4 };
enum {
    WTSSessionId = 4,
    WTSUserName = 5,
    WTSWinStationName = 6,
    WTSDomainName = 7,
    WTSConnectState = 8,
    WTSClientProtocolType = 16
};

typedef struct {
    DWORD SessionId;
    char *pWinStationName;
    int32_t State;
} WTS_SESSION_INFOA;

typedef struct {
    DWORD SessionId;
    WCHAR *pWinStationName;
    int32_t State;
} WTS_SESSION_INFOW;

static const char *user_name(void)
{
    struct passwd *pw = getpwuid(geteuid());
    if (pw && pw->pw_name)
        return pw->pw_name;
    const char *u = getenv("USER");
    return u ? u : "Administrator";
}

/* The NetBIOS-style domain: the host name up to its first dot, in capitals. */
static void domain_name(char *out, size_t cap)
{
    char host[256] = "WORKGROUP";
    gethostname(host, sizeof host);
    host[sizeof host - 1] = 0;
    char *dot = strchr(host, '.');
    if (dot)
        *dot = 0;
    for (char *p = host; *p; p++)
        *p = (char)toupper((unsigned char)*p);
    snprintf(out, cap, "%s", host);
}

/* The answer as bytes: text (with its NUL) or a number. Returns a malloc'ed buffer. */
static void *answer(DWORD session, int infoClass, DWORD *bytes, int wide)
{
    char text[512];
    const char *s = NULL;
    DWORD number;
    int is_number = 0;
    switch (infoClass) {
    case WTSSessionId:
        number = session;
        is_number = 1;
        break;
    case WTSConnectState:
        number = session == 1 ? WTSActive : WTSDisconnected;
        is_number = 1;
        break;
    case WTSClientProtocolType: {
        uint16_t *p = calloc(1, sizeof *p); /* 0: the console */
        *bytes = sizeof *p;
        return p;
    }
    case WTSUserName:
        s = session == 1 ? user_name() : "";
        break;
    case WTSDomainName:
        if (session == 1) {
            domain_name(text, sizeof text);
            s = text;
        } else {
            s = "";
        }
        break;
    case WTSWinStationName:
        s = session == 1 ? "Console" : "Services";
        break;
    default:
        s = "";
        break;
    }
    if (is_number) {
        DWORD *p = malloc(sizeof *p);
        *p = number;
        *bytes = sizeof *p;
        return p;
    }
    if (wide) {
        WCHAR *w = u2w_alloc(s);
        *bytes = (DWORD)((wlen(w) + 1) * sizeof(WCHAR));
        return w;
    }
    *bytes = (DWORD)strlen(s) + 1;
    return strdup(s);
}

static BOOL query(void *server, DWORD session, int infoClass, void **buffer, DWORD *bytes, int wide)
{
    (void)server;
    if (!buffer || !bytes) {
        errno = (int)ERROR_INVALID_PARAMETER;
        return 0;
    }
    if (session == 0xFFFFFFFFu) /* WTS_CURRENT_SESSION */
        session = 1;
    if (session > 1) {
        errno = (int)ERROR_FILE_NOT_FOUND;
        return 0;
    }
    *buffer = answer(session, infoClass, bytes, wide);
    return 1;
}

EXPORT BOOL WTSQuerySessionInformationA(void *server, DWORD session, int infoClass, char **buffer, DWORD *bytes)
{
    return query(server, session, infoClass, (void **)buffer, bytes, 0);
}
EXPORT __typeof__(WTSQuerySessionInformationA) WTSQuerySessionInformation
    __attribute__((alias("WTSQuerySessionInformationA")));

EXPORT BOOL WTSQuerySessionInformationW(void *server, DWORD session, int infoClass, WCHAR **buffer, DWORD *bytes)
{
    return query(server, session, infoClass, (void **)buffer, bytes, 1);
}

EXPORT BOOL WTSEnumerateSessionsA(void *server, DWORD reserved, DWORD version, WTS_SESSION_INFOA **info, DWORD *count)
{
    (void)server;
    if (reserved != 0 || version != 1 || !info || !count) {
        errno = (int)ERROR_INVALID_PARAMETER;
        return 0;
    }
    /* One block, as Windows returns it: the entries, then their names. */
    WTS_SESSION_INFOA *s = malloc(2 * sizeof *s + 32);
    char *names = (char *)(s + 2);
    strcpy(names, "Services");
    strcpy(names + 16, "Console");
    s[0] = (WTS_SESSION_INFOA){0, names, WTSDisconnected};
    s[1] = (WTS_SESSION_INFOA){1, names + 16, WTSActive};
    *info = s;
    *count = 2;
    return 1;
}
EXPORT __typeof__(WTSEnumerateSessionsA) WTSEnumerateSessions __attribute__((alias("WTSEnumerateSessionsA")));

EXPORT BOOL WTSEnumerateSessionsW(void *server, DWORD reserved, DWORD version, WTS_SESSION_INFOW **info, DWORD *count)
{
    (void)server;
    if (reserved != 0 || version != 1 || !info || !count) {
        errno = (int)ERROR_INVALID_PARAMETER;
        return 0;
    }
    WTS_SESSION_INFOW *s = malloc(2 * sizeof *s + 32 * sizeof(WCHAR));
    WCHAR *names = (WCHAR *)(s + 2);
    u2w("Services", names, 16);
    u2w("Console", names + 16, 16);
    s[0] = (WTS_SESSION_INFOW){0, names, WTSDisconnected};
    s[1] = (WTS_SESSION_INFOW){1, names + 16, WTSActive};
    *info = s;
    *count = 2;
    return 1;
}

EXPORT void WTSFreeMemory(void *memory)
{
    free(memory);
}
