/* Stand-in for the Windows DLLs (kernel32, advapi32, user32, dbghelp) that
 * util's winapi class calls, so those calls run under Mono on Linux. Mapped
 * in by util.dll.config; each entry point does what Linux can do of it. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <ctype.h>
#include <fcntl.h>
#include <unistd.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define REG_SZ 1
#define HKEY_LOCAL_MACHINE 0x80000002u
/* KEY_SET_VALUE, KEY_CREATE_SUB_KEY, KEY_CREATE_LINK, DELETE, WRITE_DAC, WRITE_OWNER */
#define KEY_WRITE_RIGHTS 0xd0026u

/* UTF-16 from a CharSet.Unicode string, to UTF-8 */
static char *utf16_to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n])
        n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = s[i];
        if (c >= 0xd800 && c < 0xdc00 && i + 1 < n && s[i + 1] >= 0xdc00 && s[i + 1] < 0xe000)
            c = 0x10000 + ((c - 0xd800) << 10) + (s[++i] - 0xdc00);
        if (c < 0x80)
            *o++ = c;
        else if (c < 0x800)
        {
            *o++ = 0xc0 | c >> 6;
            *o++ = 0x80 | (c & 0x3f);
        }
        else if (c < 0x10000)
        {
            *o++ = 0xe0 | c >> 12;
            *o++ = 0x80 | (c >> 6 & 0x3f);
            *o++ = 0x80 | (c & 0x3f);
        }
        else
        {
            *o++ = 0xf0 | c >> 18;
            *o++ = 0x80 | (c >> 12 & 0x3f);
            *o++ = 0x80 | (c >> 6 & 0x3f);
            *o++ = 0x80 | (c & 0x3f);
        }
    }
    *o = 0;
    return out;
}

/* kernel32 */
int IsWow64Process(void *process, int *wow64)
{
    *wow64 = 0;
    return 1;
}

int CreateSymbolicLinkW(const uint16_t *link, const uint16_t *target, uint32_t flags)
{
    char *l = utf16_to_utf8(link), *t = utf16_to_utf8(target);
    int ok = symlink(t, l) == 0;
    free(l);
    free(t);
    return ok;
}

intptr_t CreateFileW(const uint16_t *path, uint32_t access, uint32_t share, void *sa,
    uint32_t disposition, uint32_t flags, void *tmpl)
{
    char *p = utf16_to_utf8(path);
    int fd = open(p, O_RDONLY);
    free(p);
    return fd;
}

/* the resolved path of the descriptor, as UTF-16 into buf of len chars */
uint32_t GetFinalPathNameByHandleW(intptr_t fd, uint16_t *buf, uint32_t len, uint32_t flags)
{
    char link[64], path[4096];
    snprintf(link, sizeof(link), "/proc/self/fd/%d", (int)fd);
    ssize_t n = readlink(link, path, sizeof(path));
    if (n <= 0 || n >= (ssize_t)sizeof(path))
        return 0;
    if ((uint32_t)n + 1 > len)
        return n + 1;
    /* widen byte by byte: UTF-8 above ASCII is decoded */
    uint32_t w = 0;
    for (ssize_t i = 0; i < n; )
    {
        unsigned char c = path[i];
        uint32_t cp = c;
        int extra = c >= 0xf0 ? 3 : c >= 0xe0 ? 2 : c >= 0xc0 ? 1 : 0;
        if (extra)
            cp = c & (0x3f >> extra);
        for (i++; extra-- > 0 && i < n; i++)
            cp = cp << 6 | (path[i] & 0x3f);
        if (cp >= 0x10000)
        {
            cp -= 0x10000;
            buf[w++] = 0xd800 + (cp >> 10);
            buf[w++] = 0xdc00 + (cp & 0x3ff);
        }
        else
            buf[w++] = cp;
    }
    buf[w] = 0;
    return w;
}

int CloseHandle(intptr_t fd)
{
    return close(fd) == 0;
}

/* advapi32: reads Mono's LocalMachine store, a key's handle is the path of
 * its values.xml */
int RegOpenKeyExW(uint32_t hive, const uint16_t *subkey, uint32_t options, uint32_t sam, char **result)
{
    *result = NULL;
    if (hive != HKEY_LOCAL_MACHINE)
        return ERROR_FILE_NOT_FOUND;
    const char *store = getenv("MONO_REGISTRY_PATH");
    char *key = utf16_to_utf8(subkey);
    for (char *k = key; *k; k++)
        *k = *k == '\\' ? '/' : tolower((unsigned char)*k);
    char *path;
    if (asprintf(&path, "%s/LocalMachine/%s/values.xml", store ? store : "/etc/mono/registry", key) < 0)
        path = NULL;
    free(key);
    if (path == NULL || access(path, R_OK) != 0)
    {
        free(path);
        return ERROR_FILE_NOT_FOUND;
    }
    /* as on Windows, write rights are granted only to who may write the key */
    if ((sam & KEY_WRITE_RIGHTS) && euidaccess(path, W_OK) != 0)
    {
        free(path);
        return ERROR_ACCESS_DENIED;
    }
    *result = path;
    return 0;
}

int RegQueryValueExA(char *key, const char *name, uint32_t *reserved, uint32_t *type, char *data, uint32_t *size)
{
    if (key == NULL)
        return ERROR_INVALID_HANDLE;
    FILE *f = fopen(key, "r");
    if (f == NULL)
        return ERROR_FILE_NOT_FOUND;
    char *xml = NULL;
    size_t cap = 0;
    ssize_t len = getdelim(&xml, &cap, '\0', f);
    fclose(f);
    if (len < 0)
    {
        free(xml);
        return ERROR_FILE_NOT_FOUND;
    }
    char *want;
    if (asprintf(&want, "<value name=\"%s\"", name) < 0)
        want = NULL;
    char *v = want ? strstr(xml, want) : NULL;
    const char *tag = "type=\"string\">";
    v = v ? strstr(v, tag) : NULL;
    char *end = v ? strstr(v, "</value>") : NULL;
    free(want);
    if (end == NULL)
    {
        free(xml);
        return ERROR_FILE_NOT_FOUND;
    }
    /* unescape XML in place */
    char *o = v, *s = v + strlen(tag);
    static const char *ent[][2] = {{"&amp;", "&"}, {"&lt;", "<"}, {"&gt;", ">"}, {"&quot;", "\""}, {"&apos;", "'"}};
    while (s < end)
    {
        size_t e = 0;
        for (; e < 5; e++)
            if (strncmp(s, ent[e][0], strlen(ent[e][0])) == 0)
                break;
        if (e < 5)
        {
            *o++ = ent[e][1][0];
            s += strlen(ent[e][0]);
        }
        else
            *o++ = *s++;
    }
    uint32_t need = o - v + 1;
    int rc = 0;
    if (type)
        *type = REG_SZ;
    if (data && need > *size)
        rc = ERROR_MORE_DATA;
    else if (data)
    {
        memcpy(data, v, need - 1);
        data[need - 1] = 0;
    }
    *size = need;
    free(xml);
    return rc;
}

int RegCloseKey(char *key)
{
    free(key);
    return 0;
}

/* user32: no desktop shell runs here, so there is no window */
void *FindWindowExW(void *parent, void *after, const uint16_t *cls, const uint16_t *title)
{
    return NULL;
}

int GetClientRect(void *hwnd, int32_t *rect)
{
    memset(rect, 0, 4 * sizeof(int32_t));
    return 0;
}

int UpdateWindow(void *hwnd)
{
    return 0;
}

intptr_t SendMessage(void *hwnd, uint32_t msg, intptr_t wparam, intptr_t lparam)
{
    return 0;
}

/* dbghelp: what Linux shows of the process, its memory map */
int MiniDumpWriteDump(void *process, uint32_t pid, intptr_t fd, uint32_t type, void *exc, void *user, void *cb)
{
    char path[64], buf[65536];
    snprintf(path, sizeof(path), "/proc/%u/maps", pid);
    int in = open(path, O_RDONLY);
    if (in < 0)
        return 0;
    ssize_t n;
    int ok = 1;
    while ((n = read(in, buf, sizeof(buf))) > 0)
        if (write(fd, buf, n) != n)
            ok = 0;
    close(in);
    return ok;
}
