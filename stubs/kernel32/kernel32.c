/*
 * Stands in for the Windows kernel32.dll console, error-mode and uptime calls that the agent makes through
 * P/Invoke: NativeConsole (003, used by 006's console entry), ErrorModeHandler (002, 007) and
 * SystemInformationService's GetTickCount64 (006, the last boot time).
 * A Mono process already has its console: the terminal or pipe behind its standard handles. So
 * AllocConsole and FreeConsole succeed without doing anything, "CONOUT$" opens as the current
 * standard output, SetStdHandle puts a handle on standard output (dup2), and
 * SetErrorMode keeps the mode and returns the previous one (there are no error dialogs here).
 * GetTickCount64 gives the milliseconds since boot (CLOCK_BOOTTIME, which counts suspended time too).
 *
 * Built by kernel32.csproj with gcc as libkernel32.so; Mono finds it by library probing
 * ("kernel32.dll" -> libkernel32.so) in the directory of the calling assembly.
 * File names are UTF-16, as the callers marshal them (CharSet.Unicode).
 */
#include <stdint.h>
#include <time.h>
#include <unistd.h>

#define STD_OUTPUT_HANDLE -11
#define INVALID_HANDLE_VALUE ((intptr_t)-1)

typedef uint16_t wchar16;

static uint32_t error_mode;

int32_t AllocConsole(void) { return 1; }

int32_t FreeConsole(void) { return 1; }

static int same(const wchar16 *name, const char *ascii)
{
    while (*name && *ascii && *name == (unsigned char)*ascii) { name++; ascii++; }
    return *name == 0 && *ascii == 0;
}

/* Only the console's screen buffer exists here; any other name fails as a missing file would. */
intptr_t CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security,
                     uint32_t disposition, uint32_t flags, void *template_file)
{
    if (name && same(name, "CONOUT$")) return dup(STDOUT_FILENO);
    return INVALID_HANDLE_VALUE;
}

int32_t SetStdHandle(int32_t std_handle, intptr_t handle)
{
    if (std_handle != STD_OUTPUT_HANDLE || handle == INVALID_HANDLE_VALUE) return 0;
    return dup2((int)handle, STDOUT_FILENO) >= 0;
}

uint32_t SetErrorMode(uint32_t mode)
{
    uint32_t previous = error_mode;
    error_mode = mode;
    return previous;
}

uint64_t GetTickCount64(void)
{
    struct timespec now;
    clock_gettime(CLOCK_BOOTTIME, &now);
    return (uint64_t)now.tv_sec * 1000 + now.tv_nsec / 1000000;
}
