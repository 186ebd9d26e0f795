/* Stand-in for the kernel32.dll calls that PelmeNex makes, for Mono on Linux. Built into
 * libkernel32.so beside PelmeNex.exe; PelmeNex.exe.config maps kernel32.dll to it.
 * - CreateMutexW / CloseHandle: a named mutex is an flock on a file named after it, held while the
 *   handle is open. When another handle holds it, the handle still comes back and errno (which Mono
 *   hands to Marshal.GetLastWin32Error) is ERROR_ALREADY_EXISTS, as on Windows.
 * - GetUserDefaultUILanguage: the LANGID of the language that LC_ALL, LC_MESSAGES or LANG names. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <unistd.h>

#define ERROR_ALREADY_EXISTS 183

intptr_t CreateMutexW(void *attr, int owner, const uint16_t *name)
{
    (void)attr; (void)owner;
    const char *tmp = getenv("TMPDIR");
    char path[1024];
    int n = snprintf(path, sizeof path - 6, "%s/", tmp && *tmp ? tmp : "/tmp");
    /* The names are ASCII; a path separator in one becomes '_'. */
    for (; *name && n < (int)sizeof path - 6; name++)
        path[n++] = *name == '\\' || *name == '/' || *name > 126 ? '_' : (char)*name;
    strcpy(path + n, ".lock");
    int fd = open(path, O_RDWR | O_CREAT | O_CLOEXEC, 0666);
    if (fd < 0) return 0;
    errno = flock(fd, LOCK_EX | LOCK_NB) == 0 ? 0 : ERROR_ALREADY_EXISTS;
    return fd + 1;   /* 0 means failure, so the handle is the descriptor plus one */
}

int CloseHandle(intptr_t h)
{
    return h > 0 && close((int)(h - 1)) == 0;
}

unsigned short GetUserDefaultUILanguage(void)
{
    static const struct { const char *lang; unsigned short id; } ids[] = {
        {"de", 0x0407}, {"en", 0x0409}, {"es", 0x0C0A}, {"fr", 0x040C}, {"hu", 0x040E},
        {"it", 0x0410}, {"pl", 0x0415}, {"pt", 0x0816}, {"ro", 0x0418}, {"tr", 0x041F},
    };
    const char *vars[] = {"LC_ALL", "LC_MESSAGES", "LANG"};
    for (int v = 0; v < 3; v++)
    {
        const char *l = getenv(vars[v]);
        if (!l || !*l) continue;
        for (size_t i = 0; i < sizeof ids / sizeof ids[0]; i++)
            if (strncmp(l, ids[i].lang, 2) == 0 && !((l[2] >= 'a' && l[2] <= 'z') || (l[2] >= 'A' && l[2] <= 'Z')))
                return ids[i].id;
        break;   /* the first one set names the language */
    }
    return 0x0409;
}
