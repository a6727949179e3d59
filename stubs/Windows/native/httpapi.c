/*
 * Stand-in for httpapi.dll, the HTTP Server API's URL reservation store (URL ACLs), as
 * src/NativeMethods.cs and src/HttpApi.cs use it: HttpInitialize/HttpTerminate and
 * Http{Set,Query,Delete}ServiceConfiguration for HttpServiceConfigUrlAclInfo.
 *
 * The reservations live in <state>/httpapi/urlacl.txt, one "url|sddl" a line.
 */
#include "common.h"

#define HttpServiceConfigUrlAclInfo 2
#define HttpServiceConfigQueryExact 0
#define HttpServiceConfigQueryNext 1

typedef struct {
    uint16_t major, minor;
} HTTPAPI_VERSION;

typedef struct {
    WCHAR *pUrlPrefix;
    WCHAR *pStringSecurityDescriptor;
} URLACL_SET;

typedef struct {
    int32_t QueryDesc;
    WCHAR *pUrlPrefix;
    DWORD dwToken;
} URLACL_QUERY;

#define MAX_ENTRIES 1024

static int load(char **urls, char **sddls)
{
    char path[4200];
    state_path(path, sizeof path, "httpapi/urlacl.txt");
    char *text = read_file(path);
    int n = 0;
    for (char *line = text ? strtok(text, "\n") : NULL; line && n < MAX_ENTRIES; line = strtok(NULL, "\n")) {
        rtrim(line);
        char *bar = strchr(line, '|');
        if (!bar)
            continue;
        *bar = 0;
        urls[n] = strdup(line);
        sddls[n] = strdup(bar + 1);
        n++;
    }
    free(text);
    return n;
}

static void save(char **urls, char **sddls, int n)
{
    char path[4200];
    state_path(path, sizeof path, "httpapi/urlacl.txt");
    FILE *f = fopen(path, "w");
    for (int i = 0; f && i < n; i++)
        if (urls[i])
            fprintf(f, "%s|%s\n", urls[i], sddls[i]);
    if (f)
        fclose(f);
}

static void release(char **urls, char **sddls, int n)
{
    for (int i = 0; i < n; i++) {
        free(urls[i]);
        free(sddls[i]);
    }
}

EXPORT DWORD HttpInitialize(HTTPAPI_VERSION version, DWORD flags, void *reserved)
{
    (void)flags;
    if (reserved || version.major < 1)
        return ERROR_INVALID_PARAMETER;
    return ERROR_SUCCESS;
}

EXPORT DWORD HttpTerminate(DWORD flags, void *reserved)
{
    (void)flags;
    return reserved ? ERROR_INVALID_PARAMETER : ERROR_SUCCESS;
}

EXPORT DWORD HttpSetServiceConfiguration(void *service, int configId, void *config, DWORD length, void *overlapped)
{
    (void)service;
    (void)overlapped;
    if (configId != HttpServiceConfigUrlAclInfo || !config || length < sizeof(URLACL_SET))
        return ERROR_INVALID_PARAMETER;
    URLACL_SET *set = config;
    if (!set->pUrlPrefix || !set->pStringSecurityDescriptor)
        return ERROR_INVALID_PARAMETER;
    char *urls[MAX_ENTRIES + 1], *sddls[MAX_ENTRIES + 1];
    int n = load(urls, sddls);
    char *url = w2u(set->pUrlPrefix), *sddl = w2u(set->pStringSecurityDescriptor);
    DWORD rc = ERROR_SUCCESS;
    for (int i = 0; i < n; i++)
        if (ieq(urls[i], url))
            rc = ERROR_ALREADY_EXISTS;
    if (rc == ERROR_SUCCESS) {
        urls[n] = url;
        sddls[n] = sddl;
        n++;
        save(urls, sddls, n);
    } else {
        free(url);
        free(sddl);
    }
    release(urls, sddls, n);
    return rc;
}

EXPORT DWORD HttpDeleteServiceConfiguration(void *service, int configId, void *config, DWORD length, void *overlapped)
{
    (void)service;
    (void)overlapped;
    if (configId != HttpServiceConfigUrlAclInfo || !config || length < sizeof(URLACL_SET))
        return ERROR_INVALID_PARAMETER;
    URLACL_SET *set = config;
    if (!set->pUrlPrefix)
        return ERROR_INVALID_PARAMETER;
    char *urls[MAX_ENTRIES], *sddls[MAX_ENTRIES];
    int n = load(urls, sddls);
    char *url = w2u(set->pUrlPrefix);
    DWORD rc = ERROR_FILE_NOT_FOUND;
    for (int i = 0; i < n; i++)
        if (ieq(urls[i], url)) {
            free(urls[i]);
            urls[i] = NULL;
            rc = ERROR_SUCCESS;
        }
    if (rc == ERROR_SUCCESS)
        save(urls, sddls, n);
    free(url);
    release(urls, sddls, n);
    return rc;
}

EXPORT DWORD HttpQueryServiceConfiguration(void *service, int configId, void *input, DWORD inputLength, void *output,
                                           DWORD outputLength, DWORD *returnLength, void *overlapped)
{
    (void)service;
    (void)overlapped;
    if (configId != HttpServiceConfigUrlAclInfo || !input || inputLength < sizeof(URLACL_QUERY))
        return ERROR_INVALID_PARAMETER;
    URLACL_QUERY *query = input;
    char *urls[MAX_ENTRIES], *sddls[MAX_ENTRIES];
    int n = load(urls, sddls);
    int found = -1;
    if (query->QueryDesc == HttpServiceConfigQueryNext) {
        if (query->dwToken < (DWORD)n)
            found = (int)query->dwToken;
    } else if (query->QueryDesc == HttpServiceConfigQueryExact) {
        char *url = w2u(query->pUrlPrefix);
        for (int i = 0; i < n && found < 0; i++)
            if (ieq(urls[i], url))
                found = i;
        free(url);
    } else {
        release(urls, sddls, n);
        return ERROR_INVALID_PARAMETER;
    }
    DWORD rc;
    if (found < 0) {
        rc = query->QueryDesc == HttpServiceConfigQueryNext ? ERROR_NO_MORE_ITEMS : ERROR_FILE_NOT_FOUND;
    } else {
        size_t lu = u2w(urls[found], NULL, 0) + 1, ls = u2w(sddls[found], NULL, 0) + 1;
        DWORD needed = (DWORD)(sizeof(URLACL_SET) + (lu + ls) * sizeof(WCHAR));
        if (returnLength)
            *returnLength = needed;
        if (!output || outputLength < needed) {
            rc = ERROR_INSUFFICIENT_BUFFER;
        } else {
            URLACL_SET *set = output;
            WCHAR *strings = (WCHAR *)(set + 1);
            u2w(urls[found], strings, lu);
            u2w(sddls[found], strings + lu, ls);
            set->pUrlPrefix = strings;
            set->pStringSecurityDescriptor = strings + lu;
            rc = ERROR_SUCCESS;
        }
    }
    release(urls, sddls, n);
    return rc;
}
