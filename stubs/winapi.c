/* Stand-in for the three Windows API calls the launcher makes (kernel32.dll, user32.dll),
   mapped in by Program.exe.config.  Built as libwinapi.so next to Program.exe. */
#include <stdint.h>

int AttachConsole(int pid) { return 1; }      /* the console is already ours */
int SetProcessDPIAware(void) { return 1; }

/* As on a volume without 8.3 names: the path as given.  UTF-16 in and out (CharSet.Unicode). */
int GetShortPathName(const uint16_t *path, uint16_t *buf, int size)
{
    int n = 0;
    while (path[n]) n++;
    if (n + 1 > size) return n + 1;
    for (int i = 0; i <= n; i++) buf[i] = path[i];
    return n;
}
