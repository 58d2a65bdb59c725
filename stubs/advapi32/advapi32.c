/* Stand-in for Windows' advapi32.dll on Linux, built by gcc into libadvapi32.dll.so. .NET binds the exact
   export names below (no A/W suffix) and passes text as UTF-16. Only the registry calls of the game client's
   PrefsMigrate (TalleNoApp/src/PrefsMigrate.cs), over HKEY_CURRENT_USER only. A key is the folder that the
   PlayerPrefs stand-in (stubs/UnityEngine/PlayerPrefs.cs) keeps: HKCU\Software\<company>\<product> is
   <user data>/Software/<company>/<product>, where <user data> is $XDG_CONFIG_HOME (if absolute) else
   $HOME/.config, as .NET's ApplicationData. A value is one file in it, named as PlayerPrefs names it (the
   value name with '%', control characters and / \ : * ? " < > | as %XX; "" as "%"; "." and ".." as %2E…),
   holding the value type as 4 bytes little-endian and then the value's bytes. */
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

enum { OK = 0, ERROR_FILE_NOT_FOUND = 2, ERROR_ACCESS_DENIED = 5, ERROR_INVALID_HANDLE = 6, ERROR_MORE_DATA = 234,
       ERROR_NO_MORE_ITEMS = 259, REG_CREATED_NEW_KEY = 1, REG_OPENED_EXISTING_KEY = 2 };
#define HKCU ((uintptr_t)0x80000001u)
#define MAXKEY 8
#define PATHLEN 4096

static char keys[MAXKEY][PATHLEN]; /* open keys: their folders; "" is a free slot */

static uintptr_t handle_of(int i) { return 0x5000 + 16 * (uintptr_t)i; }
static char *folder_of(uintptr_t h)
{
    uintptr_t v = h - 0x5000;
    return v % 16 == 0 && v / 16 < MAXKEY && keys[v / 16][0] ? keys[v / 16] : NULL;
}

/* UTF-16 to UTF-8 appended at out[*n] (at most cap-1 bytes in all); an unpaired surrogate becomes U+FFFD.
   Returns 0 when it does not fit. */
static int put_utf8(char *out, size_t *n, size_t cap, uint32_t c)
{
    char b[4]; int k;
    if (c < 0x80) b[0] = (char)c, k = 1;
    else if (c < 0x800) b[0] = (char)(0xC0 | c >> 6), b[1] = (char)(0x80 | (c & 0x3F)), k = 2;
    else if (c < 0x10000) b[0] = (char)(0xE0 | c >> 12), b[1] = (char)(0x80 | ((c >> 6) & 0x3F)), b[2] = (char)(0x80 | (c & 0x3F)), k = 3;
    else b[0] = (char)(0xF0 | c >> 18), b[1] = (char)(0x80 | ((c >> 12) & 0x3F)), b[2] = (char)(0x80 | ((c >> 6) & 0x3F)), b[3] = (char)(0x80 | (c & 0x3F)), k = 4;
    if (*n + k >= cap) return 0;
    memcpy(out + *n, b, k); *n += k; out[*n] = 0;
    return 1;
}
static uint32_t next16(const uint16_t **s)
{
    uint32_t c = *(*s)++;
    if (c >= 0xD800 && c < 0xDC00 && **s >= 0xDC00 && **s < 0xE000) return 0x10000 + ((c - 0xD800) << 10) + (*(*s)++ - 0xDC00);
    return c >= 0xD800 && c < 0xE000 ? 0xFFFD : c;
}

/* The folder of HKCU\<sub> (or of an open key's <sub>): each '\'-separated part of the key path is a folder. */
static int key_folder(uintptr_t parent, const uint16_t *sub, char *out)
{
    size_t n;
    const char *home = getenv("XDG_CONFIG_HOME");
    if (parent != HKCU) { const char *f = folder_of(parent); if (!f) return 0; snprintf(out, PATHLEN, "%s", f); }
    else if (home && home[0] == '/') snprintf(out, PATHLEN, "%s", home);
    else snprintf(out, PATHLEN, "%s/.config", getenv("HOME") ? getenv("HOME") : "");
    n = strlen(out);
    if (sub && *sub && !put_utf8(out, &n, PATHLEN, '/')) return 0;
    while (sub && *sub) {
        uint32_t c = next16(&sub);
        if (!put_utf8(out, &n, PATHLEN, c == '\\' ? '/' : c)) return 0;
    }
    return 1;
}

/* The file of a value: the folder, '/', the value name escaped as PlayerPrefs.FileName does. */
static int value_file(const char *folder, const uint16_t *name, char *out)
{
    size_t n = (size_t)snprintf(out, PATHLEN, "%s/", folder), start = n;
    if (!name || !*name) return put_utf8(out, &n, PATHLEN, '%');
    while (*name) {
        uint32_t c = next16(&name);
        if (c < 32 || c == 127 || (c < 128 && strchr("%/\\:*?\"<>|", (int)c))) {
            char hex[4];
            snprintf(hex, sizeof hex, "%%%02X", c);
            for (int i = 0; hex[i]; i++) if (!put_utf8(out, &n, PATHLEN, (uint8_t)hex[i])) return 0;
        }
        else if (!put_utf8(out, &n, PATHLEN, c)) return 0;
    }
    if (!strcmp(out + start, ".") || !strcmp(out + start, "..")) /* room enough: PATHLEN is far above any real name */
        strcpy(out + start, out[start + 1] ? "%2E%2E" : "%2E");
    return 1;
}

static int open_key(uintptr_t parent, const uint16_t *sub, int create, uintptr_t *res, int *disp)
{
    char path[PATHLEN];
    struct stat st;
    int i, created = 0;
    if (!res || !key_folder(parent, sub, path)) return ERROR_FILE_NOT_FOUND;
    if (stat(path, &st) != 0) {
        if (!create) return ERROR_FILE_NOT_FOUND;
        /* mkdir -p */
        for (char *p = path + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
        if (mkdir(path, 0755) != 0 && errno != EEXIST) return ERROR_ACCESS_DENIED;
        created = 1;
    }
    else if (!S_ISDIR(st.st_mode)) return ERROR_FILE_NOT_FOUND;
    for (i = 0; i < MAXKEY && keys[i][0]; i++) ;
    if (i == MAXKEY) return ERROR_ACCESS_DENIED; /* out of handles */
    snprintf(keys[i], PATHLEN, "%s", path);
    *res = handle_of(i);
    if (disp) *disp = created ? REG_CREATED_NEW_KEY : REG_OPENED_EXISTING_KEY;
    return OK;
}

int RegOpenKeyEx(uintptr_t key, const uint16_t *sub, uint32_t opt, uint32_t sam, uintptr_t *res)
{
    (void)opt; (void)sam;
    return open_key(key, sub, 0, res, NULL);
}

int RegCreateKeyEx(uintptr_t key, const uint16_t *sub, uint32_t reserved, const uint16_t *cls, uint32_t opt, uint32_t sam,
                   void *sec, uintptr_t *res, int *disp)
{
    (void)reserved; (void)cls; (void)opt; (void)sam; (void)sec;
    return open_key(key, sub, 1, res, disp);
}

int RegCloseKey(uintptr_t key)
{
    char *f = folder_of(key);
    if (!f) return ERROR_INVALID_HANDLE;
    f[0] = 0;
    return OK;
}

/* Reads a value file: its type and its bytes into data (*len in: room, out: the size). A NULL data only
   asks the size; too little room answers ERROR_MORE_DATA with the size needed. */
static int read_value(const char *file, uint32_t *type, uint8_t *data, uint32_t *len)
{
    FILE *f = fopen(file, "rb");
    uint8_t head[4];
    long size;
    int rc = OK;
    if (!f) return ERROR_FILE_NOT_FOUND;
    if (fread(head, 1, 4, f) != 4 || fseek(f, 0, SEEK_END) != 0 || (size = ftell(f) - 4) < 0) { fclose(f); return ERROR_FILE_NOT_FOUND; }
    if (type) *type = (uint32_t)head[0] | (uint32_t)head[1] << 8 | (uint32_t)head[2] << 16 | (uint32_t)head[3] << 24;
    if (data && len && *len < (uint32_t)size) rc = ERROR_MORE_DATA;
    else if (data && (fseek(f, 4, SEEK_SET) != 0 || fread(data, 1, (size_t)size, f) != (size_t)size)) rc = ERROR_ACCESS_DENIED;
    if (len) *len = (uint32_t)size;
    fclose(f);
    return rc;
}

int RegQueryValueEx(uintptr_t key, const uint16_t *name, void *reserved, uint32_t *type, uint8_t *data, uint32_t *len)
{
    char file[PATHLEN];
    const char *f = folder_of(key);
    (void)reserved;
    if (!f) return ERROR_INVALID_HANDLE;
    if (!value_file(f, name, file)) return ERROR_FILE_NOT_FOUND;
    return read_value(file, type, data, len);
}

int RegSetValueEx(uintptr_t key, const uint16_t *name, uint32_t reserved, uint32_t type, const uint8_t *data, uint32_t len)
{
    char file[PATHLEN];
    uint8_t head[4] = { (uint8_t)type, (uint8_t)(type >> 8), (uint8_t)(type >> 16), (uint8_t)(type >> 24) };
    const char *f = folder_of(key);
    FILE *out;
    int ok;
    (void)reserved;
    if (!f) return ERROR_INVALID_HANDLE;
    if (!value_file(f, name, file) || !(out = fopen(file, "wb"))) return ERROR_ACCESS_DENIED;
    ok = fwrite(head, 1, 4, out) == 4 && (len == 0 || (data && fwrite(data, 1, len, out) == len));
    return fclose(out) == 0 && ok ? OK : ERROR_ACCESS_DENIED;
}

static int by_name(const struct dirent **a, const struct dirent **b) { return strcmp((*a)->d_name, (*b)->d_name); }
static int is_value(const struct dirent *e) { return e->d_name[0] != '.'; }

/* The index-th value in name order: its name back from the file name (%XX undone, UTF-8 to UTF-16; *nameLen in:
   room in chars, out: the length without the terminator), type and data as RegQueryValueEx. */
int RegEnumValue(uintptr_t key, uint32_t index, uint16_t *name, uint32_t *nameLen, void *reserved, uint32_t *type,
                 uint8_t *data, uint32_t *len)
{
    char file[PATHLEN];
    const char *f = folder_of(key), *s;
    struct dirent **list;
    struct stat st;
    uint32_t n = 0, found = 0;
    int count, rc = ERROR_NO_MORE_ITEMS, i;
    (void)reserved;
    if (!f) return ERROR_INVALID_HANDLE;
    if ((count = scandir(f, &list, is_value, by_name)) < 0) return ERROR_NO_MORE_ITEMS;
    for (i = 0; i < count; i++) {
        snprintf(file, PATHLEN, "%s/%s", f, list[i]->d_name);
        if (rc == ERROR_NO_MORE_ITEMS && stat(file, &st) == 0 && S_ISREG(st.st_mode) && found++ == index) {
            s = list[i]->d_name;
            rc = OK;
            if (strcmp(s, "%") != 0)
                while (*s) {
                    uint32_t c = (uint8_t)*s++;
                    if (c == '%' && s[0] && s[1]) { char hex[3] = { s[0], s[1], 0 }; c = (uint32_t)strtoul(hex, NULL, 16); s += 2; }
                    else if (c >= 0xC0) {
                        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : 1;
                        c &= 0x3F >> more;
                        for (; more > 0 && (*s & 0xC0) == 0x80; more--) c = c << 6 | (*s++ & 0x3F);
                    }
                    if (c >= 0x10000) {
                        if (name && n + 2 < *nameLen) name[n] = (uint16_t)(0xD800 + ((c - 0x10000) >> 10)), name[n + 1] = (uint16_t)(0xDC00 + ((c - 0x10000) & 0x3FF));
                        n += 2;
                    }
                    else { if (name && n + 1 < *nameLen) name[n] = (uint16_t)c; n++; }
                }
            if (!nameLen || n + 1 > *nameLen) rc = ERROR_MORE_DATA;
            else {
                if (name) name[n] = 0;
                rc = read_value(file, type, data, len);
            }
            if (nameLen && rc != ERROR_MORE_DATA) *nameLen = n;
        }
        free(list[i]);
    }
    free(list);
    return rc;
}
