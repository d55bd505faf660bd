/* Stand-in for the three Windows calls the launcher makes, for running it under Mono on Linux.
   kernel32 GetShortPathNameW: paths here have no 8.3 form, so the short path is the path itself,
   with the Windows return rule: the length copied (without the terminator) when it fits, else the
   buffer size needed (with the terminator), and 0 for no path. user32 ReleaseCapture and
   SendMessage: the title-bar drag; with no window manager there is nothing to move.
   Mono maps kernel32.dll to the runtime itself, so this library goes in LD_PRELOAD; for user32.dll
   Mono loads libuser32.so, a link to this library, from LD_LIBRARY_PATH. */
#include <stdint.h>
#include <stddef.h>

uint32_t GetShortPathNameW(const uint16_t *path, uint16_t *buffer, uint32_t size) {
    size_t n = 0;
    if (path == NULL) return 0;
    while (path[n] != 0) n++;
    if (buffer == NULL || n + 1 > size) return (uint32_t)(n + 1);
    for (size_t i = 0; i <= n; i++) buffer[i] = path[i];
    return (uint32_t)n;
}

int ReleaseCapture(void) { return 1; }

intptr_t SendMessage(void *window, uint32_t message, uintptr_t wparam, intptr_t lparam) {
    (void)window; (void)message; (void)wparam; (void)lparam;
    return 0;
}
