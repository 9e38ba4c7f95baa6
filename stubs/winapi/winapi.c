/* Stand-in for the Windows API functions that PDFixer and TalbeNia import from kernel32.dll
 * and user32.dll. Windows is the host program here and is not rebuilt: on Linux, Mono maps
 * both DLL names to this library (dllmap in TalbeNia.dll.config and PDFixer.exe.config).
 * Only the imported functions are here. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>

/* kernel32 LoadLibraryW: takes the UTF-16 path that CharSet.Unicode passes and loads it with
 * dlopen; the handle, or NULL when it can't be loaded. */
void *LoadLibrary(const uint16_t *path)
{
    size_t n = 0, i, o = 0;
    char *utf8;
    void *h;
    if (path == NULL) return NULL;
    while (path[n]) n++;
    utf8 = malloc(n * 3 + 1);
    if (utf8 == NULL) return NULL;
    for (i = 0; i < n; i++)
    {
        unsigned c = path[i];
        if (c < 0x80) utf8[o++] = (char)c;
        else if (c < 0x800) { utf8[o++] = (char)(0xC0 | (c >> 6)); utf8[o++] = (char)(0x80 | (c & 0x3F)); }
        else
        {
            utf8[o++] = (char)(0xE0 | (c >> 12));
            utf8[o++] = (char)(0x80 | ((c >> 6) & 0x3F));
            utf8[o++] = (char)(0x80 | (c & 0x3F));
        }
    }
    utf8[o] = 0;
    h = dlopen(utf8, RTLD_NOW | RTLD_GLOBAL);
    free(utf8);
    return h;
}

/* kernel32 GetNamedPipeServerProcessId: no Windows pipe handle here, so no server process id. */
int GetNamedPipeServerProcessId(void *pipe, int *processId)
{
    (void)pipe;
    if (processId) *processId = 0;
    return 0;
}

/* user32 AllowSetForegroundWindow: there is no foreground lock to lift; reports success. */
int AllowSetForegroundWindow(int processId)
{
    (void)processId;
    return 1;
}

/* user32 IsWindowEnabled: a window handle here is always enabled (no modal state is known). */
int IsWindowEnabled(void *hWnd)
{
    return hWnd != NULL;
}

/* user32 SetForegroundWindow: the window manager decides; reports success for a real handle. */
int SetForegroundWindow(void *hWnd)
{
    return hWnd != NULL;
}
