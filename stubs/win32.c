/* Stand-in for Windows' user32.dll and kernel32.dll on Linux, built as user32.dll.so and
 * kernel32.dll.so. kernel32's INI and process calls do the real work from files and /proc; user32
 * is a desktop with no windows, since the Windows desktop itself is not rebuilt here. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int32_t (*WNDENUMPROC)(intptr_t hwnd, intptr_t param);

/* UTF-16 in, UTF-8 out; enough for paths and INI names. */
static void narrow(const wchar16 *from, char *to, size_t size)
{
    size_t n = 0;
    for (; from && *from && n + 4 < size; from++)
    {
        uint32_t c = *from;
        if (c >= 0xD800 && c < 0xDC00 && from[1] >= 0xDC00 && from[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++from - 0xDC00);
        if (c < 0x80) to[n++] = (char)c;
        else if (c < 0x800) { to[n++] = (char)(0xC0 | c >> 6); to[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { to[n++] = (char)(0xE0 | c >> 12); to[n++] = (char)(0x80 | (c >> 6 & 0x3F)); to[n++] = (char)(0x80 | (c & 0x3F)); }
        else { to[n++] = (char)(0xF0 | c >> 18); to[n++] = (char)(0x80 | (c >> 12 & 0x3F)); to[n++] = (char)(0x80 | (c >> 6 & 0x3F)); to[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    to[n] = 0;
}

/* Copies at most size-1 bytes, widened one to one as Windows reads an ANSI file, and terminates. */
static uint32_t widen(const char *from, wchar16 *to, uint32_t size)
{
    uint32_t n = 0;
    if (size == 0) return 0;
    for (; from[n] && n + 1 < size; n++) to[n] = (unsigned char)from[n];
    to[n] = 0;
    return n;
}

static char *trim(char *s)
{
    char *end = s + strlen(s);
    while (*s == ' ' || *s == '\t') s++;
    while (end > s && (end[-1] == ' ' || end[-1] == '\t' || end[-1] == '\r' || end[-1] == '\n')) *--end = 0;
    return s;
}

uint32_t GetPrivateProfileString(const wchar16 *section, const wchar16 *key, const wchar16 *fallback,
    wchar16 *result, int32_t size, const wchar16 *path)
{
    char wantSection[256], wantKey[256], file[4096], line[4096], value[4096];
    narrow(section, wantSection, sizeof wantSection);
    narrow(key, wantKey, sizeof wantKey);
    narrow(path, file, sizeof file);
    narrow(fallback, value, sizeof value);
    FILE *ini = fopen(file, "r");
    int inSection = 0;
    while (ini && fgets(line, sizeof line, ini))
    {
        char *text = trim(line), *equals;
        if (*text == '[')
        {
            char *close = strchr(text, ']');
            if (close) *close = 0;
            inSection = strcasecmp(trim(text + 1), wantSection) == 0;
        }
        else if (inSection && (equals = strchr(text, '=')))
        {
            *equals = 0;
            if (strcasecmp(trim(text), wantKey) == 0)
            {
                snprintf(value, sizeof value, "%s", trim(equals + 1));
                break;
            }
        }
    }
    if (ini) fclose(ini);
    return widen(value, result, size < 0 ? 0 : (uint32_t)size);
}

/* The handle is the pid itself; 0 where no such process exists. */
intptr_t OpenProcess(uint32_t rights, int32_t inherit, uint32_t pid)
{
    char proc[64];
    snprintf(proc, sizeof proc, "/proc/%u", pid);
    return pid != 0 && access(proc, F_OK) == 0 ? (intptr_t)pid : 0;
}

int32_t QueryFullProcessImageName(intptr_t process, uint32_t flags, wchar16 *buffer, uint32_t *length)
{
    char proc[64], path[4096];
    snprintf(proc, sizeof proc, "/proc/%ld/exe", (long)process);
    ssize_t n = readlink(proc, path, sizeof path - 1);
    if (n < 0 || (uint32_t)n >= *length) return 0;
    path[n] = 0;
    *length = widen(path, buffer, *length);
    return 1;
}

int32_t CloseHandle(intptr_t handle) { return handle != 0; }

/* user32: a desktop with no windows. */
int32_t GetWindowText(intptr_t hwnd, wchar16 *title, int32_t capacity)
{
    if (capacity > 0) title[0] = 0;
    return 0;
}
int32_t SetProcessDpiAwarenessContext(intptr_t value) { return 1; }
int32_t EnumWindows(WNDENUMPROC callback, intptr_t param) { return 1; }
int32_t IsWindowVisible(intptr_t hwnd) { return 0; }
int32_t IsIconic(intptr_t hwnd) { return 0; }
uint32_t GetWindowThreadProcessId(intptr_t hwnd, uint32_t *pid)
{
    if (pid) *pid = 0;
    return 0;
}
int32_t GetClientRect(intptr_t hwnd, RECT *rect)
{
    memset(rect, 0, sizeof *rect);
    return 0;
}
int32_t ClientToScreen(intptr_t hwnd, POINT *point) { return 0; }
intptr_t WindowFromPoint(POINT point) { return 0; }
intptr_t GetAncestor(intptr_t hwnd, uint32_t flag) { return 0; }
