/* Stand-in for Windows' user32.dll, which these machines lack: SystemParametersInfoW only.
   It prints the action and the path it is given and, as Windows does, answers TRUE when that file exists.
   Build: gcc -shared -fPIC -o libuser32.so user32.c */
#include <stdio.h>
#include <stdint.h>
#include <unistd.h>

int SystemParametersInfoW(unsigned action, unsigned param, const uint16_t *path, unsigned flags)
{
    char utf8[4096];
    size_t n = 0;
    for (; path && *path && n < sizeof utf8 - 4; path++)
        if (*path < 0x80) utf8[n++] = (char)*path;
        else if (*path < 0x800) { utf8[n++] = (char)(0xC0 | *path >> 6); utf8[n++] = (char)(0x80 | (*path & 0x3F)); }
        else { utf8[n++] = (char)(0xE0 | *path >> 12); utf8[n++] = (char)(0x80 | (*path >> 6 & 0x3F)); utf8[n++] = (char)(0x80 | (*path & 0x3F)); }
    utf8[n] = 0;
    printf("SystemParametersInfoW action 0x%X flags 0x%X: %s\n", action, flags, utf8);
    fflush(stdout);
    return access(utf8, F_OK) == 0;
}
