/*
 * Stands in for the Windows kernel32 library, which doesn't exist here: the three calls that the
 * plug-in makes to load its bridge library, on top of dlopen, dlsym and dlclose. Mono finds it as
 * libkernel32.so beside the plug-in assembly.
 */
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>

/* Takes the Windows path that setup builds, with backslashes turned into slashes. */
void *LoadLibrary(const char *fileName)
{
    char *path = strdup(fileName);
    for (char *c = path; *c; c++)
    {
        if (*c == '\\')
        {
            *c = '/';
        }
    }
    void *handle = dlopen(path, RTLD_NOW);
    free(path);
    return handle;
}

void *GetProcAddress(void *handle, const char *procedureName)
{
    return dlsym(handle, procedureName);
}

int FreeLibrary(void *handle)
{
    return dlclose(handle) == 0;
}
