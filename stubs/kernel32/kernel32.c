/* Stand-in for Windows' kernel32.dll on Linux. It is not part of the app: the test project
 * builds it with gcc into its output folder as kernel32.dll.so, the name .NET probes there for
 * DllImport("kernel32.dll"). It exports the four calls VaultService and MainWindow make
 * (FindFirstFile, FindNextFile, FindClose, GetFileAttributes) and does the real work on the
 * Linux file system: opendir/readdir and lstat, with UTF-16 names in and out as on Windows. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define ATTR_DIRECTORY 0x10u
#define ATTR_NORMAL 0x80u
#define ATTR_REPARSE 0x400u
#define INVALID_HANDLE ((void *)-1)

typedef struct { uint32_t low, high; } FILETIME;
typedef struct {                         /* WIN32_FIND_DATA as the C# side declares it */
    uint32_t dwFileAttributes;
    FILETIME ftCreationTime, ftLastAccessTime, ftLastWriteTime;
    uint32_t nFileSizeHigh, nFileSizeLow, dwReserved0, dwReserved1;
    uint16_t cFileName[260];
    uint16_t cAlternateFileName[14];
} FIND_DATA;

typedef struct { DIR *dir; char *dirpath; uint16_t pattern[260]; } FIND;

/* UTF-16 (lone surrogates kept as 3-byte sequences) to a malloc'd UTF-8 string. */
static char *to_utf8(const uint16_t *s)
{
    size_t n = 0;
    while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *p = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return out;
}

/* UTF-8 to zero-terminated UTF-16 in at most cap units; a malformed byte becomes U+FFFD. */
static void to_utf16(const char *s, uint16_t *out, size_t cap)
{
    const unsigned char *p = (const unsigned char *)s;
    size_t n = 0;
    while (*p && n + 1 < cap) {
        uint32_t c = *p++;
        int more = c >= 0xF8 ? 0 : c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (c >= 0x80 && more == 0) c = 0xFFFD;
        else if (more) c &= 0x3F >> more;
        for (; more > 0; more--, p++) {
            if ((*p & 0xC0) != 0x80) { c = 0xFFFD; break; }
            c = c << 6 | (*p & 0x3F);
        }
        if (c > 0x10FFFF) c = 0xFFFD;
        if (c >= 0x10000) {
            if (n + 2 >= cap) break;
            c -= 0x10000;
            out[n++] = 0xD800 | c >> 10;
            c = 0xDC00 | (c & 0x3FF);
        }
        out[n++] = c;
    }
    out[n] = 0;
}

/* Upper case for ASCII, Latin-1 and Latin Extended-A (Turkish ç ğ ö ş ü among them). */
static uint32_t upper(uint32_t c)
{
    if (c >= 'a' && c <= 'z') return c - 32;
    if (c == 0x131) return 'I';                    /* dotless ı, as Windows' upcase table has it */
    if (c >= 0xE0 && c <= 0xFE && c != 0xF7) return c - 32;
    if (c >= 0x100 && c <= 0x17E && c != 0x130 && c != 0x138 && c != 0x149 && c != 0x178) {
        uint32_t odd_upper = (c >= 0x139 && c <= 0x148) || c >= 0x179;
        if ((c & 1) != odd_upper) return c - 1;
    }
    return c;
}

/* Windows-style wildcard match, case-insensitive: '*' any run, '?' one unit. */
static int match(const uint16_t *pat, const uint16_t *name)
{
    if (*pat == '*') {
        while (*pat == '*') pat++;
        if (!*pat) return 1;
        for (; *name; name++)
            if (match(pat, name)) return 1;
        return 0;
    }
    if (!*pat) return !*name;
    if (!*name) return 0;
    if (*pat != '?' && upper(*pat) != upper(*name)) return 0;
    return match(pat + 1, name + 1);
}

static uint32_t attributes_of(const char *path, struct stat *st)
{
    if (lstat(path, st) != 0) return 0xFFFFFFFFu;
    if (S_ISLNK(st->st_mode)) {
        struct stat target;
        return ATTR_REPARSE | (stat(path, &target) == 0 && S_ISDIR(target.st_mode) ? ATTR_DIRECTORY : 0);
    }
    return S_ISDIR(st->st_mode) ? ATTR_DIRECTORY : ATTR_NORMAL;
}

/* Reads on to the next entry matching the pattern and fills data; 0 when there is none. */
static int next_match(FIND *f, FIND_DATA *data)
{
    struct dirent *e;
    while ((e = readdir(f->dir)) != NULL) {
        uint16_t name[260];
        to_utf16(e->d_name, name, 260);
        if (!match(f->pattern, name)) continue;

        char *path = malloc(strlen(f->dirpath) + strlen(e->d_name) + 2);
        strcpy(path, f->dirpath);
        strcat(path, "/");
        strcat(path, e->d_name);
        struct stat st;
        uint32_t attrs = attributes_of(path, &st);
        free(path);

        memset(data, 0, sizeof *data);
        data->dwFileAttributes = attrs == 0xFFFFFFFFu ? ATTR_NORMAL : attrs;
        if (attrs != 0xFFFFFFFFu) {
            uint64_t size = attrs == ATTR_NORMAL ? (uint64_t)st.st_size : 0;  /* 0 for folders and links */
            uint64_t ticks = ((uint64_t)st.st_mtim.tv_sec + 11644473600ull) * 10000000ull + st.st_mtim.tv_nsec / 100;
            data->nFileSizeHigh = size >> 32;
            data->nFileSizeLow = (uint32_t)size;
            data->ftLastWriteTime.low = (uint32_t)ticks;
            data->ftLastWriteTime.high = ticks >> 32;
            data->ftCreationTime = data->ftLastAccessTime = data->ftLastWriteTime;
        }
        memcpy(data->cFileName, name, sizeof name);
        return 1;
    }
    return 0;
}

int FindClose(void *handle)
{
    FIND *f = handle;
    if (f == NULL || f == INVALID_HANDLE) { errno = EBADF; return 0; }
    closedir(f->dir);
    free(f->dirpath);
    free(f);
    return 1;
}

void *FindFirstFile(const uint16_t *fileName, FIND_DATA *data)
{
    memset(data, 0, sizeof *data);
    char *path = to_utf8(fileName);
    char *slash = strrchr(path, '/');
    FIND *f = calloc(1, sizeof *f);
    if (slash) {
        *slash = 0;
        f->dirpath = strdup(slash == path ? "/" : path);
        to_utf16(slash + 1, f->pattern, 260);
    } else {
        f->dirpath = strdup(".");
        to_utf16(path, f->pattern, 260);
    }
    free(path);
    /* "*.*" means every name on Windows, dotless ones included. */
    if (f->pattern[0] == '*' && f->pattern[1] == '.' && f->pattern[2] == '*' && !f->pattern[3]) f->pattern[1] = 0;

    f->dir = opendir(f->dirpath);
    if (f->dir && next_match(f, data)) return f;
    if (f->dir) { closedir(f->dir); errno = ENOENT; }
    free(f->dirpath);
    free(f);
    return INVALID_HANDLE;
}

int FindNextFile(void *handle, FIND_DATA *data)
{
    FIND *f = handle;
    if (f == NULL || f == INVALID_HANDLE) { errno = EBADF; return 0; }
    if (next_match(f, data)) return 1;
    errno = ENOENT;
    return 0;
}

uint32_t GetFileAttributes(const uint16_t *fileName)
{
    if (fileName == NULL) { errno = EINVAL; return 0xFFFFFFFFu; }
    char *path = to_utf8(fileName);
    struct stat st;
    uint32_t attrs = attributes_of(path, &st);
    free(path);
    return attrs;
}
