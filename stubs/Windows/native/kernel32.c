/*
 * Stand-in for the kernel32.dll calls of the setup program: GetVersionEx and GetNativeSystemInfo
 * (src/NativeMethods.cs), GetConsoleProcessList (MetaInstallerApplication counts consoles) and
 * GlobalMemoryStatusEx (src/Obrotro/CoreUtilities/CoreUtilities.Machine.cs).
 *
 * The Windows release is the setting OBROTRO_WINDOWS (server2022, the default; server2019,
 * server2016, server2012r2, server2012, server2008r2, win11, win10, win11ms, win10ms), the
 * processor architecture OBROTRO_WINDOWS_ARCH (x64, x86, arm64; default: this machine's). The
 * memory figures are this machine's own, from /proc/meminfo.
 */
#include "common.h"

/* OSVERSIONINFOEXW */
typedef struct {
    DWORD dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
    WCHAR szCSDVersion[128];
    uint16_t wServicePackMajor, wServicePackMinor, wSuiteMask;
    uint8_t wProductType, wReserved;
} OSVERSIONINFOEXW;

/* SYSTEM_INFO */
typedef struct {
    uint16_t wProcessorArchitecture, wReserved;
    DWORD dwPageSize;
    void *lpMinimumApplicationAddress, *lpMaximumApplicationAddress;
    uintptr_t dwActiveProcessorMask;
    DWORD dwNumberOfProcessors, dwProcessorType, dwAllocationGranularity;
    uint16_t wProcessorLevel, wProcessorRevision;
} SYSTEM_INFO;

/* MEMORYSTATUSEX */
typedef struct {
    DWORD dwLength, dwMemoryLoad;
    uint64_t ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual,
        ullAvailVirtual, ullAvailExtendedVirtual;
} MEMORYSTATUSEX;

#define VER_NT_WORKSTATION 1
#define VER_NT_SERVER 3
#define VER_PLATFORM_WIN32_NT 2
#define VER_SUITE_TERMINAL 0x10
#define VER_SUITE_SINGLEUSERTS 0x100

struct release {
    const char *name;
    DWORD major, minor, build;
    uint8_t type;
    uint16_t sp;
};

/* The releases the setting can name. The multi-session editions report a server product type
 * (Windows tells them from Windows Server by the installation type "Client"). */
static const struct release releases[] = {
    {"server2022", 10, 0, 20348, VER_NT_SERVER, 0},
    {"server2019", 10, 0, 17763, VER_NT_SERVER, 0},
    {"server2016", 10, 0, 14393, VER_NT_SERVER, 0},
    {"server2012r2", 6, 3, 9600, VER_NT_SERVER, 0},
    {"server2012", 6, 2, 9200, VER_NT_SERVER, 0},
    {"server2008r2", 6, 1, 7601, VER_NT_SERVER, 1},
    {"win11", 10, 0, 22631, VER_NT_WORKSTATION, 0},
    {"win10", 10, 0, 19045, VER_NT_WORKSTATION, 0},
    {"win11ms", 10, 0, 22631, VER_NT_SERVER, 0},
    {"win10ms", 10, 0, 19045, VER_NT_SERVER, 0},
    {NULL, 0, 0, 0, 0, 0},
};

static const struct release *current_release(void)
{
    const char *s = getenv("OBROTRO_WINDOWS");
    for (int i = 0; s && *s && releases[i].name; i++)
        if (ieq(s, releases[i].name))
            return &releases[i];
    return &releases[0];
}

EXPORT BOOL GetVersionExW(OSVERSIONINFOEXW *info)
{
    /* sizeof(OSVERSIONINFOW) is 276, sizeof(OSVERSIONINFOEXW) 284 */
    if (!info || (info->dwOSVersionInfoSize != 276 && info->dwOSVersionInfoSize != sizeof(OSVERSIONINFOEXW))) {
        errno = (int)ERROR_INSUFFICIENT_BUFFER;
        return 0;
    }
    const struct release *r = current_release();
    info->dwMajorVersion = r->major;
    info->dwMinorVersion = r->minor;
    info->dwBuildNumber = r->build;
    info->dwPlatformId = VER_PLATFORM_WIN32_NT;
    memset(info->szCSDVersion, 0, sizeof info->szCSDVersion);
    if (r->sp)
        u2w("Service Pack 1", info->szCSDVersion, 128);
    if (info->dwOSVersionInfoSize == sizeof(OSVERSIONINFOEXW)) {
        info->wServicePackMajor = r->sp;
        info->wServicePackMinor = 0;
        info->wSuiteMask = r->type == VER_NT_SERVER ? VER_SUITE_TERMINAL : VER_SUITE_SINGLEUSERTS;
        info->wProductType = r->type;
        info->wReserved = 0;
    }
    return 1;
}
EXPORT __typeof__(GetVersionExW) GetVersionEx __attribute__((alias("GetVersionExW")));

EXPORT void GetNativeSystemInfo(SYSTEM_INFO *info)
{
    if (!info)
        return;
    memset(info, 0, sizeof *info);
    const char *arch = windows_arch();
    if (ieq(arch, "x86")) {
        info->wProcessorArchitecture = 0; /* PROCESSOR_ARCHITECTURE_INTEL */
        info->dwProcessorType = 586;
        info->lpMaximumApplicationAddress = (void *)(uintptr_t)0x7FFEFFFF;
    } else if (ieq(arch, "arm64")) {
        info->wProcessorArchitecture = 12; /* PROCESSOR_ARCHITECTURE_ARM64 */
        info->lpMaximumApplicationAddress = (void *)(uintptr_t)0x7FFFFFFEFFFF;
    } else {
        info->wProcessorArchitecture = 9; /* PROCESSOR_ARCHITECTURE_AMD64 */
        info->dwProcessorType = 8664;
        info->lpMaximumApplicationAddress = (void *)(uintptr_t)0x7FFFFFFEFFFF;
    }
    long page = sysconf(_SC_PAGESIZE), cpus = sysconf(_SC_NPROCESSORS_ONLN);
    info->dwPageSize = page > 0 ? (DWORD)page : 4096;
    info->lpMinimumApplicationAddress = (void *)(uintptr_t)0x10000;
    info->dwNumberOfProcessors = cpus > 0 ? (DWORD)cpus : 1;
    info->dwActiveProcessorMask = info->dwNumberOfProcessors >= 64 ? ~(uintptr_t)0
                                                                   : (((uintptr_t)1 << info->dwNumberOfProcessors) - 1);
    info->dwAllocationGranularity = 65536;
    info->wProcessorLevel = 6;
}
EXPORT void GetSystemInfo(SYSTEM_INFO *info)
{
    GetNativeSystemInfo(info);
}

/*
 * The processes attached to this process's console: a setup program started from a command
 * prompt shares its console with that prompt, so the list is this process and its parent (just
 * this process when it has no parent but init).
 */
EXPORT DWORD GetConsoleProcessList(DWORD *list, DWORD count)
{
    if (!list || count == 0) {
        errno = (int)ERROR_INVALID_PARAMETER;
        return 0;
    }
    pid_t parent = getppid();
    DWORD n = parent > 1 ? 2 : 1;
    list[0] = (DWORD)getpid();
    if (n == 2 && count >= 2)
        list[1] = (DWORD)parent;
    return n;
}

EXPORT DWORD WTSGetActiveConsoleSessionId(void)
{
    return 1;
}

static uint64_t meminfo(const char *key)
{
    FILE *f = fopen("/proc/meminfo", "r");
    char line[256];
    uint64_t kb = 0;
    size_t kl = strlen(key);
    while (f && fgets(line, sizeof line, f))
        if (strncmp(line, key, kl) == 0 && line[kl] == ':') {
            kb = strtoull(line + kl + 1, NULL, 10);
            break;
        }
    if (f)
        fclose(f);
    return kb * 1024;
}

EXPORT BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *status)
{
    if (!status || status->dwLength != sizeof(MEMORYSTATUSEX)) {
        errno = (int)ERROR_INVALID_PARAMETER;
        return 0;
    }
    uint64_t total = meminfo("MemTotal"), avail = meminfo("MemAvailable");
    uint64_t swap = meminfo("SwapTotal"), swapfree = meminfo("SwapFree");
    if (total == 0) {
        long pages = sysconf(_SC_PHYS_PAGES), avpages = sysconf(_SC_AVPHYS_PAGES), page = sysconf(_SC_PAGESIZE);
        total = (uint64_t)pages * (uint64_t)page;
        avail = (uint64_t)avpages * (uint64_t)page;
    }
    status->ullTotalPhys = total;
    status->ullAvailPhys = avail;
    status->dwMemoryLoad = total ? (DWORD)(100 - (avail * 100) / total) : 0;
    status->ullTotalPageFile = total + swap;
    status->ullAvailPageFile = avail + swapfree;
    status->ullTotalVirtual = 0x7FFFFFFE0000ull; /* 128 TB user address space of a 64-bit process */
    status->ullAvailVirtual = status->ullTotalVirtual;
    status->ullAvailExtendedVirtual = 0;
    return 1;
}

/*
 * The memory functions that Mono's own configuration (/etc/mono/config) maps kernel32.dll's
 * names to; the stand-in's Mono configuration (out/mono-config) maps kernel32.dll here
 * instead, so they are here too.
 */
EXPORT void CopyMemory(void *dest, const void *src, size_t n)
{
    memcpy(dest, src, n);
}
EXPORT void MoveMemory(void *dest, const void *src, size_t n)
{
    memmove(dest, src, n);
}
EXPORT void FillMemory(void *dest, size_t n, uint8_t fill)
{
    memset(dest, fill, n);
}
EXPORT void ZeroMemory(void *dest, size_t n)
{
    memset(dest, 0, n);
}
