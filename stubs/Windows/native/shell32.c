/*
 * Stand-in for shell32.dll's SHGetKnownFolderPath, which src/ApiUtilities.cs asks for the
 * Program Files folders (UnsafeNativeMethods.ProgramFiles, ProgramFilesX86).
 *
 * This Windows's drive C: is the folder <state>/C; the known folders are in it as on Windows
 * ("<state>/C/Program Files", ...). On an x86 Windows there is no "Program Files (x86)": both
 * ids name "Program Files", as on a 32-bit Windows. The path is returned in memory from malloc,
 * which Mono's Marshal.FreeCoTaskMem frees.
 */
#include "common.h"

#define S_OK 0u
#define E_INVALIDARG 0x80070057u
#define KF_FLAG_CREATE 0x00008000u

typedef struct {
    uint32_t Data1;
    uint16_t Data2, Data3;
    uint8_t Data4[8];
} GUID;

struct known {
    const char *id;   /* as text, lower case */
    const char *path; /* below drive C: */
};

static const struct known folders[] = {
    {"905e63b6-c1bf-494e-b29c-65b732d3d21a", "Program Files"},              /* ProgramFiles */
    {"6d809377-6af0-444b-8957-a3773f02200e", "Program Files"},              /* ProgramFilesX64 */
    {"7c5a40ef-a0fb-4bfc-874a-c0f2e0b9fa8e", "Program Files (x86)"},        /* ProgramFilesX86 */
    {"f7f1ed05-9f6d-47a2-aaae-29d317c6f066", "Program Files/Common Files"}, /* ProgramFilesCommon */
    {"de974d24-d9c6-4d3e-bf91-f4455120b917", "Program Files (x86)/Common Files"}, /* ProgramFilesCommonX86 */
    {"62ab5d82-fdc1-4dc3-a9dd-070d1d495d97", "ProgramData"},                /* ProgramData */
    {"f38bf404-1d43-42f2-9305-67de0b28fc23", "Windows"},                    /* Windows */
    {"1ac14e77-02e7-4e5d-b744-2eb1ae5198b7", "Windows/System32"},           /* System */
    {"d65231b0-b2f1-4857-a4ce-a8e7c6ea7d27", "Windows/SysWOW64"},           /* SystemX86 */
    {NULL, NULL},
};

EXPORT uint32_t SHGetKnownFolderPath(const GUID *id, DWORD flags, void *token, WCHAR **path)
{
    (void)token;
    if (!path)
        return E_INVALIDARG;
    *path = NULL;
    if (!id)
        return E_INVALIDARG;
    char text[40];
    snprintf(text, sizeof text, "%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x", id->Data1, id->Data2, id->Data3,
             id->Data4[0], id->Data4[1], id->Data4[2], id->Data4[3], id->Data4[4], id->Data4[5], id->Data4[6],
             id->Data4[7]);
    for (int i = 0; folders[i].id; i++) {
        if (strcmp(folders[i].id, text) != 0)
            continue;
        const char *rel = folders[i].path;
        if (ieq(windows_arch(), "x86") && strncmp(rel, "Program Files (x86)", 19) == 0) {
            static char buf[256];
            snprintf(buf, sizeof buf, "Program Files%s", rel + 19);
            rel = buf;
        }
        char full[4400];
        snprintf(full, sizeof full, "%s/C/%s", state_dir(), rel);
        if (flags & KF_FLAG_CREATE)
            make_dirs(full);
        *path = u2w_alloc(full);
        return S_OK;
    }
    return E_INVALIDARG;
}
