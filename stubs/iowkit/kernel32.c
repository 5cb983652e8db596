/*
 * Stand-in for the Windows kernel32 API on Linux (an OS API): LoadLibrary, GetProcAddress,
 * FreeLibrary and GetLastError over dlopen and dlsym, as IowKitFunctions binds them.
 * FreeLibrary on a handle that LoadLibrary did not hand out returns false.
 */
#include <dlfcn.h>
#include <stddef.h>

#define MAX_HANDLES 64
#define ERROR_MOD_NOT_FOUND 126
#define ERROR_PROC_NOT_FOUND 127
#define ERROR_INVALID_HANDLE 6

static void *handles[MAX_HANDLES];
static unsigned int last_error;

void *LoadLibrary(const char *fileName)
{
    void *handle = dlopen(fileName, RTLD_NOW | RTLD_LOCAL);
    if (handle == NULL) {
        last_error = ERROR_MOD_NOT_FOUND;
        return NULL;
    }
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (handles[i] == NULL) {
            handles[i] = handle;
            return handle;
        }
    }
    /* No slot left to track it: give the reference back. */
    dlclose(handle);
    last_error = ERROR_MOD_NOT_FOUND;
    return NULL;
}

void *GetProcAddress(void *module, const char *procName)
{
    void *address = dlsym(module, procName);
    if (address == NULL) last_error = ERROR_PROC_NOT_FOUND;
    return address;
}

int FreeLibrary(void *module)
{
    for (int i = 0; i < MAX_HANDLES; i++) {
        if (module != NULL && handles[i] == module) {
            handles[i] = NULL;
            dlclose(module);
            return 1;
        }
    }
    last_error = ERROR_INVALID_HANDLE;
    return 0;
}

unsigned int GetLastError(void)
{
    return last_error;
}
