/*
 * Stand-in for msi.dll, the Windows Installer API, as src/NativeMethods.cs declares it
 * (CharSet.Unicode: the W entry points, UTF-16 strings).
 *
 * It answers from the record of installed products that the stand-in's msiexec
 * (System32/msiexec -> winhost.exe) keeps in <state>/msi/products/<ProductCode>.txt, and reads
 * the stand-in's packages (plain "Key=Value" text files, see README.md). Installing, removing,
 * reconfiguring and patching are handed to that same msiexec, so there is one engine.
 */
#include "common.h"

#include <dirent.h>
#include <spawn.h>
#include <sys/wait.h>

extern char **environ;

#define ERROR_UNKNOWN_PRODUCT 1605u
#define ERROR_UNKNOWN_PROPERTY 1608u
#define ERROR_INSTALL_PACKAGE_OPEN_FAILED 1619u
#define ERROR_INSTALL_PACKAGE_INVALID 1620u
#define ERROR_INSTALL_SERVICE_FAILURE 1601u

#define INSTALLSTATE_MOREDATA (-3)
#define INSTALLSTATE_INVALIDARG (-2)
#define INSTALLSTATE_UNKNOWN (-1)
#define INSTALLSTATE_ABSENT 2
#define INSTALLSTATE_LOCAL 3
#define INSTALLSTATE_DEFAULT 5

/* Exports a function under its W name and its plain name. */
#define WALIAS(name) EXPORT __typeof__(name##W) name __attribute__((alias(#name "W")));

/* ---- GUIDs and records --------------------------------------------------------------------- */

/* "{XXXXXXXX-XXXX-XXXX-XXXX-XXXXXXXXXXXX}" in upper case into out[39]; 0 when s is no GUID. */
static int norm_guid(const char *s, char *out)
{
    if (!s || strlen(s) != 38 || s[0] != '{' || s[37] != '}')
        return 0;
    for (int i = 0; i < 38; i++) {
        char c = s[i];
        if (i == 0 || i == 37)
            out[i] = c;
        else if (i == 9 || i == 14 || i == 19 || i == 24) {
            if (c != '-')
                return 0;
            out[i] = c;
        } else {
            if (!isxdigit((unsigned char)c))
                return 0;
            out[i] = (char)toupper((unsigned char)c);
        }
    }
    out[38] = 0;
    return 1;
}

/* The value of the first "key=value" line of a record or package, malloc'ed; NULL if none. */
static char *rec_get(const char *text, const char *key)
{
    size_t kl = strlen(key);
    for (const char *line = text; line && *line;) {
        const char *end = strchr(line, '\n');
        size_t len = end ? (size_t)(end - line) : strlen(line);
        if (len > kl && line[kl] == '=' && strncasecmp(line, key, kl) == 0) {
            char *v = strndup(line + kl + 1, len - kl - 1);
            return rtrim(v);
        }
        line = end ? end + 1 : NULL;
    }
    return NULL;
}

/*
 * A property of a record or package: a "Property=NAME=value" line, or for the summary
 * properties (ProductCode, ProductVersion, ...) their own line.
 */
static char *rec_property(const char *text, const char *name)
{
    size_t nl = strlen(name);
    for (const char *line = text; line && *line;) {
        const char *end = strchr(line, '\n');
        size_t len = end ? (size_t)(end - line) : strlen(line);
        if (len > 9 + nl && strncmp(line, "Property=", 9) == 0 && strncmp(line + 9, name, nl) == 0 &&
            line[9 + nl] == '=') {
            char *v = strndup(line + 10 + nl, len - 10 - nl);
            return rtrim(v);
        }
        line = end ? end + 1 : NULL;
    }
    static const char *summary[] = {"ProductCode", "UpgradeCode", "ProductVersion", "ProductName",
                                    "Manufacturer", "ProductLanguage", NULL};
    for (int i = 0; summary[i]; i++)
        if (strcmp(summary[i], name) == 0)
            return rec_get(text, name);
    return NULL;
}

/* The record of an installed product (text), or NULL when it is not installed. */
static char *product_record(const char *code)
{
    char guid[39], path[4200];
    if (!norm_guid(code, guid))
        return NULL;
    snprintf(path, sizeof path, "%s/msi/products/%s.txt", state_dir(), guid);
    return read_file(path);
}

static int cmp_str(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

/*
 * The installed products (product codes, sorted), optionally only those of one upgrade code.
 * Returns the count; *out is a malloc'ed array of malloc'ed strings.
 */
static int list_products(const char *upgrade, char ***out)
{
    char dirpath[4200];
    snprintf(dirpath, sizeof dirpath, "%s/msi/products", state_dir());
    int n = 0, cap = 16;
    char **list = malloc(cap * sizeof *list);
    DIR *d = opendir(dirpath);
    struct dirent *e;
    while (d && (e = readdir(d))) {
        size_t l = strlen(e->d_name);
        if (l != 42 || strcmp(e->d_name + 38, ".txt") != 0)
            continue;
        char code[39];
        memcpy(code, e->d_name, 38);
        code[38] = 0;
        if (upgrade) {
            char *rec = product_record(code);
            char *uc = rec ? rec_get(rec, "UpgradeCode") : NULL;
            int match = uc && ieq(uc, upgrade);
            free(uc);
            free(rec);
            if (!match)
                continue;
        }
        if (n == cap)
            list = realloc(list, (cap *= 2) * sizeof *list);
        list[n++] = strdup(code);
    }
    if (d)
        closedir(d);
    qsort(list, n, sizeof *list, cmp_str);
    *out = list;
    return n;
}

static void free_list(char **list, int n)
{
    for (int i = 0; i < n; i++)
        free(list[i]);
    free(list);
}

/* ---- Handles ------------------------------------------------------------------------------- */

#define MAX_HANDLES 256
#define HANDLE_BASE 0x1000
static char *handles[MAX_HANDLES]; /* the text of the opened package or product record */

static uintptr_t new_handle(char *text)
{
    for (int i = 0; i < MAX_HANDLES; i++)
        if (!handles[i]) {
            handles[i] = text;
            return HANDLE_BASE + i;
        }
    free(text);
    return 0;
}

static char *handle_text(uintptr_t h)
{
    if (h < HANDLE_BASE || h >= HANDLE_BASE + MAX_HANDLES)
        return NULL;
    return handles[h - HANDLE_BASE];
}

/* ---- Handing work to msiexec ----------------------------------------------------------------- */

static int ui_level = 5; /* INSTALLUILEVEL_FULL until the process sets another */
static char *log_file;   /* set by MsiEnableLog */
static int log_append;

/* Splits a Windows-style property command line ("A=1 B="x y"") into argv entries. */
static int split_cmdline(const char *cmd, char **argv, int max)
{
    int n = 0;
    const char *p = cmd ? cmd : "";
    while (*p && n < max) {
        while (*p == ' ' || *p == '\t')
            p++;
        if (!*p)
            break;
        char *arg = malloc(strlen(p) + 1), *o = arg;
        int quoted = 0;
        while (*p && (quoted || (*p != ' ' && *p != '\t'))) {
            if (*p == '"') {
                quoted = !quoted;
                p++;
                continue;
            }
            *o++ = *p++;
        }
        *o = 0;
        argv[n++] = arg;
    }
    return n;
}

/* Runs the stand-in msiexec (found on PATH) with the given leading arguments and properties. */
static uint32_t run_msiexec(const char **lead, int nlead, const char *cmdline)
{
    char *argv[256];
    int n = 0;
    argv[n++] = "msiexec";
    for (int i = 0; i < nlead; i++)
        argv[n++] = (char *)lead[i];
    if (log_file) {
        argv[n++] = log_append ? "/l*v+" : "/l*v";
        argv[n++] = log_file;
    }
    argv[n++] = (ui_level & 0xF) == 5 ? "/qf" : (ui_level & 0xF) == 3 ? "/qb" : (ui_level & 0xF) == 4 ? "/qr" : "/qn";
    int first_prop = n;
    n += split_cmdline(cmdline, argv + n, 250 - n);
    argv[n] = NULL;

    pid_t pid;
    int rc = posix_spawnp(&pid, "msiexec", NULL, NULL, argv, environ);
    for (int i = first_prop; i < n; i++)
        free(argv[i]);
    if (rc != 0)
        return ERROR_INSTALL_SERVICE_FAILURE;
    int status;
    while (waitpid(pid, &status, 0) < 0)
        if (errno != EINTR)
            return ERROR_INSTALL_SERVICE_FAILURE;
    return WIFEXITED(status) ? (uint32_t)WEXITSTATUS(status) : ERROR_INSTALL_SERVICE_FAILURE;
}

/* ---- Queries --------------------------------------------------------------------------------- */

EXPORT int32_t MsiQueryProductStateW(const WCHAR *product)
{
    char *code = w2u(product), guid[39];
    int32_t state;
    if (!norm_guid(code, guid)) {
        state = INSTALLSTATE_INVALIDARG;
    } else {
        char *rec = product_record(guid);
        state = rec ? INSTALLSTATE_DEFAULT : INSTALLSTATE_UNKNOWN;
        free(rec);
    }
    free(code);
    return state;
}
WALIAS(MsiQueryProductState)

EXPORT uint32_t MsiGetProductInfoW(const WCHAR *product, const WCHAR *attribute, WCHAR *buf, DWORD *pcch)
{
    if (!product || !attribute)
        return ERROR_INVALID_PARAMETER;
    char *code = w2u(product), *attr = w2u(attribute);
    uint32_t rc;
    char *rec = product_record(code), *value = NULL;
    if (!rec) {
        rc = ERROR_UNKNOWN_PRODUCT;
    } else {
        /* INSTALLPROPERTY_* names and where the record keeps them. */
        if (ieq(attr, "ProductName") || ieq(attr, "InstalledProductName"))
            value = rec_get(rec, "ProductName");
        else if (ieq(attr, "VersionString"))
            value = rec_get(rec, "ProductVersion");
        else if (ieq(attr, "Publisher"))
            value = rec_get(rec, "Manufacturer");
        else if (ieq(attr, "LocalPackage"))
            value = rec_get(rec, "LocalPackage");
        else if (ieq(attr, "PackageName"))
            value = rec_get(rec, "PackageName");
        else if (ieq(attr, "InstallLocation"))
            value = rec_get(rec, "InstallLocation");
        else if (ieq(attr, "InstallSource"))
            value = rec_get(rec, "InstallSource");
        else if (ieq(attr, "InstallDate"))
            value = rec_get(rec, "InstallDate");
        else if (ieq(attr, "Language"))
            value = rec_get(rec, "ProductLanguage");
        else if (ieq(attr, "AssignmentType"))
            value = strdup("1"); /* per-machine */
        if (!value && (ieq(attr, "InstallLocation") || ieq(attr, "InstallSource") || ieq(attr, "Publisher")))
            value = strdup("");
        rc = value ? copy_out(value, buf, pcch) : ERROR_UNKNOWN_PROPERTY;
    }
    free(value);
    free(rec);
    free(code);
    free(attr);
    return rc;
}
WALIAS(MsiGetProductInfo)

EXPORT uint32_t MsiEnumRelatedProductsW(const WCHAR *upgradeCode, DWORD reserved, DWORD index, WCHAR *productBuf)
{
    char *uc = w2u(upgradeCode), guid[39];
    if (reserved != 0 || !productBuf || !norm_guid(uc, guid)) {
        free(uc);
        return ERROR_INVALID_PARAMETER;
    }
    free(uc);
    char **list;
    int n = list_products(guid, &list);
    uint32_t rc = ERROR_NO_MORE_ITEMS;
    if (index < (DWORD)n) {
        u2w(list[index], productBuf, 39);
        rc = ERROR_SUCCESS;
    }
    free_list(list, n);
    return rc;
}
WALIAS(MsiEnumRelatedProducts)

EXPORT int32_t MsiGetComponentPathW(const WCHAR *product, const WCHAR *component, WCHAR *buf, DWORD *pcch)
{
    char *code = w2u(product), *comp = w2u(component), cguid[39];
    int32_t state = INSTALLSTATE_UNKNOWN;
    char *rec = product_record(code);
    if (!comp || !norm_guid(comp, cguid)) {
        state = INSTALLSTATE_INVALIDARG;
    } else if (rec) {
        /* "Component={GUID}|path" lines */
        for (const char *line = rec; line && *line;) {
            const char *end = strchr(line, '\n');
            size_t len = end ? (size_t)(end - line) : strlen(line);
            if (len > 10 + 38 && strncmp(line, "Component=", 10) == 0 && strncasecmp(line + 10, cguid, 38) == 0 &&
                line[48] == '|') {
                char *path = rtrim(strndup(line + 49, len - 49));
                DWORD rc = copy_out(path, buf, pcch);
                state = rc == ERROR_MORE_DATA ? INSTALLSTATE_MOREDATA : INSTALLSTATE_LOCAL;
                free(path);
                break;
            }
            line = end ? end + 1 : NULL;
        }
    }
    free(rec);
    free(code);
    free(comp);
    return state;
}
WALIAS(MsiGetComponentPath)

/* ---- Packages and products as handles ------------------------------------------------------- */

static uint32_t open_package(const WCHAR *packagePath, uintptr_t *hProduct)
{
    if (!packagePath || !hProduct)
        return ERROR_INVALID_PARAMETER;
    *hProduct = 0;
    char *path = to_host_path(w2u(packagePath));
    char *text = read_file(path);
    free(path);
    if (!text)
        return ERROR_INSTALL_PACKAGE_OPEN_FAILED;
    char *pc = rec_get(text, "ProductCode");
    if (!pc) {
        free(text);
        return ERROR_INSTALL_PACKAGE_INVALID;
    }
    free(pc);
    *hProduct = new_handle(text);
    return *hProduct ? ERROR_SUCCESS : ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}

EXPORT uint32_t MsiOpenPackageW(const WCHAR *packagePath, uintptr_t *hProduct)
{
    return open_package(packagePath, hProduct);
}
WALIAS(MsiOpenPackage)

EXPORT uint32_t MsiOpenPackageExW(const WCHAR *packagePath, DWORD options, uintptr_t *hProduct)
{
    (void)options; /* MSIOPENPACKAGEFLAGS_IGNOREMACHINESTATE: the package is only read anyway */
    return open_package(packagePath, hProduct);
}
WALIAS(MsiOpenPackageEx)

EXPORT uint32_t MsiOpenProductW(const WCHAR *product, uintptr_t *hProduct)
{
    if (!product || !hProduct)
        return ERROR_INVALID_PARAMETER;
    *hProduct = 0;
    char *code = w2u(product);
    char *rec = product_record(code);
    free(code);
    if (!rec)
        return ERROR_UNKNOWN_PRODUCT;
    *hProduct = new_handle(rec);
    return *hProduct ? ERROR_SUCCESS : ERROR_INSTALL_PACKAGE_OPEN_FAILED;
}
WALIAS(MsiOpenProduct)

EXPORT uint32_t MsiGetProductPropertyW(uintptr_t hProduct, const WCHAR *property, WCHAR *buf, DWORD *pcch)
{
    char *text = handle_text(hProduct);
    if (!text)
        return ERROR_INVALID_HANDLE;
    if (!property)
        return ERROR_INVALID_PARAMETER;
    char *name = w2u(property);
    char *value = rec_property(text, name);
    uint32_t rc = copy_out(value ? value : "", buf, pcch);
    free(value);
    free(name);
    return rc;
}
WALIAS(MsiGetProductProperty)

EXPORT uint32_t MsiCloseHandleW(uintptr_t h)
{
    if (h == 0)
        return ERROR_SUCCESS;
    char *text = handle_text(h);
    if (!text)
        return ERROR_INVALID_HANDLE;
    free(text);
    handles[h - HANDLE_BASE] = NULL;
    return ERROR_SUCCESS;
}
WALIAS(MsiCloseHandle)

EXPORT uint32_t MsiSetInternalUIW(DWORD level, void *phWnd)
{
    (void)phWnd;
    uint32_t previous = (uint32_t)ui_level;
    if (level != 0) /* INSTALLUILEVEL_NOCHANGE */
        ui_level = (int)level;
    return previous;
}
WALIAS(MsiSetInternalUI)

EXPORT uint32_t MsiEnableLogW(DWORD mode, const WCHAR *logFile, DWORD attributes)
{
    free(log_file);
    log_file = NULL;
    if (logFile && mode != 0) {
        log_file = to_host_path(w2u(logFile));
        log_append = (attributes & 1) != 0; /* INSTALLLOGATTRIBUTES_APPEND */
    }
    return ERROR_SUCCESS;
}
WALIAS(MsiEnableLog)

/* ---- Changes, done by msiexec ------------------------------------------------------------- */

EXPORT uint32_t MsiInstallProductW(const WCHAR *packagePath, const WCHAR *commandLine)
{
    if (!packagePath)
        return ERROR_INVALID_PARAMETER;
    char *path = w2u(packagePath), *cmd = w2u(commandLine);
    const char *lead[] = {"/i", path};
    uint32_t rc = run_msiexec(lead, 2, cmd);
    free(path);
    free(cmd);
    return rc;
}
WALIAS(MsiInstallProduct)

EXPORT uint32_t MsiConfigureProductExW(const WCHAR *product, int level, int state, const WCHAR *commandLine)
{
    (void)level;
    char *code = w2u(product), guid[39];
    if (!norm_guid(code, guid)) {
        free(code);
        return ERROR_INVALID_PARAMETER;
    }
    free(code);
    char *rec = product_record(guid);
    if (!rec)
        return ERROR_UNKNOWN_PRODUCT;
    free(rec);
    char *cmd = w2u(commandLine);
    uint32_t rc;
    if (state == INSTALLSTATE_ABSENT) {
        const char *lead[] = {"/x", guid};
        rc = run_msiexec(lead, 2, cmd);
    } else if (state == INSTALLSTATE_LOCAL || state == INSTALLSTATE_DEFAULT) {
        const char *lead[] = {"/i", guid};
        rc = run_msiexec(lead, 2, cmd);
    } else {
        rc = ERROR_INVALID_PARAMETER;
    }
    free(cmd);
    return rc;
}
WALIAS(MsiConfigureProductEx)

EXPORT uint32_t MsiConfigureProductW(const WCHAR *product, int level, int state)
{
    return MsiConfigureProductExW(product, level, state, NULL);
}
WALIAS(MsiConfigureProduct)

EXPORT uint32_t MsiApplyPatchW(const WCHAR *patchPackage, const WCHAR *installPackage, int installType,
                               const WCHAR *commandLine)
{
    (void)installPackage;
    (void)installType;
    if (!patchPackage)
        return ERROR_INVALID_PARAMETER;
    char *patch = w2u(patchPackage), *cmd = w2u(commandLine);
    const char *lead[] = {"/p", patch};
    uint32_t rc = run_msiexec(lead, 2, cmd);
    free(patch);
    free(cmd);
    return rc;
}
WALIAS(MsiApplyPatch)

EXPORT uint32_t MsiApplyMultiplePatchesW(const WCHAR *patchPackages, const WCHAR *productCode,
                                         const WCHAR *propertiesList)
{
    if (!patchPackages)
        return ERROR_INVALID_PARAMETER;
    char *patches = w2u(patchPackages), *props = w2u(propertiesList), *code = w2u(productCode);
    /* msiexec /update takes the same semicolon-separated list; properties are separated by ';' */
    for (char *p = props; p && *p; p++)
        if (*p == ';')
            *p = ' ';
    const char *lead[4] = {"/update", patches};
    int nlead = 2;
    if (code) {
        lead[nlead++] = "/product";
        lead[nlead++] = code;
    }
    uint32_t rc = run_msiexec(lead, nlead, props);
    free(patches);
    free(props);
    free(code);
    return rc;
}
WALIAS(MsiApplyMultiplePatches)
