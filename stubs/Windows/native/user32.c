/*
 * Stand-in for the user32.dll calls of the setup program: GetSystemMetrics, FindWindow and
 * ShowWindow (src/NativeMethods.cs) and SystemParametersInfo (src/Console/Common/
 * CommonInitialization.cs asks SPI_GETSCREENREADER).
 *
 * This Windows has no windows of its own: FindWindow finds none. A screen reader is reported
 * running when OBROTRO_WINDOWS_SCREENREADER=1.
 */
#include "common.h"

#define SM_CXSCREEN 0
#define SM_CYSCREEN 1
#define SM_CMONITORS 80
#define SM_SERVERR2 89
#define SM_REMOTESESSION 0x1000

#define SPI_GETSCREENREADER 0x0046

EXPORT int GetSystemMetrics(int index)
{
    switch (index) {
    case SM_CXSCREEN:
        return 1024;
    case SM_CYSCREEN:
        return 768;
    case SM_CMONITORS:
        return 1;
    case SM_SERVERR2: /* only Windows Server 2003 R2 says yes */
    case SM_REMOTESESSION:
    default:
        return 0;
    }
}

EXPORT void *FindWindowW(const WCHAR *className, const WCHAR *windowName)
{
    (void)className;
    (void)windowName;
    errno = 0;
    return NULL;
}
EXPORT __typeof__(FindWindowW) FindWindow __attribute__((alias("FindWindowW")));

EXPORT BOOL ShowWindow(void *hwnd, int cmdShow)
{
    (void)hwnd;
    (void)cmdShow;
    return 0; /* the window was not visible */
}

EXPORT BOOL SystemParametersInfoW(DWORD action, DWORD param, void *pvParam, DWORD winIni)
{
    (void)param;
    (void)winIni;
    if (action == SPI_GETSCREENREADER && pvParam) {
        const char *s = getenv("OBROTRO_WINDOWS_SCREENREADER");
        *(BOOL *)pvParam = (s && strcmp(s, "1") == 0) ? 1 : 0;
        return 1;
    }
    errno = (int)ERROR_INVALID_PARAMETER;
    return 0;
}
EXPORT __typeof__(SystemParametersInfoW) SystemParametersInfo __attribute__((alias("SystemParametersInfoW")));
EXPORT __typeof__(SystemParametersInfoW) SystemParametersInfoA __attribute__((alias("SystemParametersInfoW")));
