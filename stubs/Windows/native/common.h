/*
 * Shared helpers of the Windows stand-in libraries (libmsi.so, libkernel32.so, ...).
 *
 * Mono resolves [DllImport("x.dll")] to libx.so on LD_LIBRARY_PATH. Strings of the imports that
 * declare CharSet.Unicode arrive as UTF-16 (WCHAR, 16 bits); the others as 8-bit text. The
 * libraries answer from the stand-in's state folder, named by OBROTRO_WINDOWS_STATE (default
 * ${TMPDIR:-/tmp}/obrotro-windows-state), which the stand-in's commands (System32/) share.
 * Each function included here is static, so every library carries its own copy.
 */
#ifndef OBROTRO_WINDOWS_COMMON_H
#define OBROTRO_WINDOWS_COMMON_H

#define _GNU_SOURCE
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef uint32_t DWORD;
typedef int32_t BOOL;

/* Win32 error codes used by more than one library. */
#define ERROR_SUCCESS 0u
#define ERROR_FILE_NOT_FOUND 2u
#define ERROR_INVALID_HANDLE 6u
#define ERROR_INVALID_PARAMETER 87u
#define ERROR_INSUFFICIENT_BUFFER 122u
#define ERROR_ALREADY_EXISTS 183u
#define ERROR_MORE_DATA 234u
#define ERROR_NO_MORE_ITEMS 259u

#define EXPORT __attribute__((visibility("default")))

/* Length of a UTF-16 string in code units. */
static __attribute__((unused)) size_t wlen(const WCHAR *s)
{
    size_t n = 0;
    if (s)
        while (s[n])
            n++;
    return n;
}

/* A malloc'ed UTF-8 copy of a UTF-16 string; NULL for NULL. */
static __attribute__((unused)) char *w2u(const WCHAR *s)
{
    if (!s)
        return NULL;
    size_t n = wlen(s);
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c <= 0xDBFF && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] <= 0xDFFF) {
            c = 0x10000 + ((c - 0xD800) << 10) + (s[i + 1] - 0xDC00);
            i++;
        }
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | (c >> 6));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | (c >> 12));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | (c >> 18));
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

/*
 * Converts UTF-8 to UTF-16 into out (capacity cap units, NUL included) when out is not NULL
 * and the text fits; returns the length in UTF-16 units without the NUL.
 */
static __attribute__((unused)) size_t u2w(const char *s, WCHAR *out, size_t cap)
{
    size_t n = 0;
    const unsigned char *p = (const unsigned char *)(s ? s : "");
    WCHAR tmp[2];
    while (*p) {
        uint32_t c = *p++;
        if (c >= 0xF0 && p[0] && p[1] && p[2]) {
            c = ((c & 0x07) << 18) | ((p[0] & 0x3F) << 12) | ((p[1] & 0x3F) << 6) | (p[2] & 0x3F);
            p += 3;
        } else if (c >= 0xE0 && p[0] && p[1]) {
            c = ((c & 0x0F) << 12) | ((p[0] & 0x3F) << 6) | (p[1] & 0x3F);
            p += 2;
        } else if (c >= 0xC0 && p[0]) {
            c = ((c & 0x1F) << 6) | (p[0] & 0x3F);
            p += 1;
        }
        size_t k = 0;
        if (c >= 0x10000) {
            c -= 0x10000;
            tmp[k++] = (WCHAR)(0xD800 + (c >> 10));
            tmp[k++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            tmp[k++] = (WCHAR)c;
        }
        for (size_t i = 0; i < k; i++, n++)
            if (out && n + 1 < cap)
                out[n] = tmp[i];
    }
    if (out && cap > 0)
        out[n < cap ? n : cap - 1] = 0;
    return n;
}

/* A malloc'ed UTF-16 copy of UTF-8 text. */
static __attribute__((unused)) WCHAR *u2w_alloc(const char *s)
{
    size_t n = u2w(s, NULL, 0);
    WCHAR *w = malloc((n + 1) * sizeof(WCHAR));
    u2w(s, w, n + 1);
    return w;
}

/*
 * Copies text into a caller's buffer the way the Win32 "buffer and count" functions do:
 * *pcch is the capacity in characters on entry and the length without the NUL on return;
 * ERROR_MORE_DATA when it does not fit (nothing is copied then, except the NUL).
 */
static __attribute__((unused)) DWORD copy_out(const char *value, WCHAR *buf, DWORD *pcch)
{
    size_t len = u2w(value, NULL, 0);
    if (!pcch)
        return buf ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
    if (!buf) {
        *pcch = (DWORD)len;
        return ERROR_SUCCESS;
    }
    if (*pcch <= len) {
        if (*pcch > 0)
            buf[0] = 0;
        *pcch = (DWORD)len;
        return ERROR_MORE_DATA;
    }
    u2w(value, buf, *pcch);
    *pcch = (DWORD)len;
    return ERROR_SUCCESS;
}

/* Windows paths as Linux paths: backslashes become slashes. Changes s in place. */
static __attribute__((unused)) char *to_host_path(char *s)
{
    for (char *p = s; p && *p; p++)
        if (*p == '\\')
            *p = '/';
    return s;
}

/* mkdir -p */
static __attribute__((unused)) void make_dirs(const char *path)
{
    char buf[4096];
    snprintf(buf, sizeof buf, "%s", path);
    for (char *p = buf + 1; *p; p++) {
        if (*p == '/') {
            *p = 0;
            mkdir(buf, 0755);
            *p = '/';
        }
    }
    mkdir(buf, 0755);
}

/* The stand-in's state folder (see the top of this file); created when missing. */
static __attribute__((unused)) const char *state_dir(void)
{
    static char dir[4096];
    if (!dir[0]) {
        const char *s = getenv("OBROTRO_WINDOWS_STATE");
        if (s && *s) {
            snprintf(dir, sizeof dir, "%s", s);
        } else {
            const char *t = getenv("TMPDIR");
            snprintf(dir, sizeof dir, "%s/obrotro-windows-state", (t && *t) ? t : "/tmp");
        }
        make_dirs(dir);
    }
    return dir;
}

/* path = state_dir()/rel, with the folder that holds it created. */
static __attribute__((unused)) void state_path(char *out, size_t cap, const char *rel)
{
    snprintf(out, cap, "%s/%s", state_dir(), rel);
    char *slash = strrchr(out, '/');
    if (slash) {
        *slash = 0;
        make_dirs(out);
        *slash = '/';
    }
}

/* A whole file as a malloc'ed string, or NULL. */
static __attribute__((unused)) char *read_file(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return NULL;
    size_t cap = 4096, n = 0;
    char *buf = malloc(cap);
    size_t r;
    while ((r = fread(buf + n, 1, cap - n - 1, f)) > 0) {
        n += r;
        if (cap - n - 1 == 0) {
            cap *= 2;
            buf = realloc(buf, cap);
        }
    }
    buf[n] = 0;
    fclose(f);
    return buf;
}

/* Case-insensitive equality of two ASCII strings. */
static __attribute__((unused)) int ieq(const char *a, const char *b)
{
    return a && b && strcasecmp(a, b) == 0;
}

/* Strips trailing CR/LF/blanks in place. */
static __attribute__((unused)) char *rtrim(char *s)
{
    size_t n = strlen(s);
    while (n > 0 && (s[n - 1] == '\n' || s[n - 1] == '\r' || s[n - 1] == ' ' || s[n - 1] == '\t'))
        s[--n] = 0;
    return s;
}

/* The OBROTRO_WINDOWS_ARCH setting, or the machine's own: "x64", "x86" or "arm64". */
static __attribute__((unused)) const char *windows_arch(void)
{
    const char *a = getenv("OBROTRO_WINDOWS_ARCH");
    if (a && *a)
        return a;
#if defined(__x86_64__)
    return "x64";
#elif defined(__aarch64__)
    return "arm64";
#else
    return "x86";
#endif
}

#endif
