/* Stand-in for Windows' kernel32 GetTickCount64 under Mono: milliseconds since boot.
   Built as a shared library and loaded with LD_PRELOAD, so MachineInfo's DllImport finds it. */
#include <time.h>

unsigned long long GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return now.tv_sec * 1000ULL + now.tv_nsec / 1000000;
}
