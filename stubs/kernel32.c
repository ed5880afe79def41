/*
 * Stand-in for kernel32.dll, the Windows loader, as ExtLibrary (Seaory) uses it: LoadLibraryEx,
 * GetProcAddress, FreeLibrary and GetModuleFileNameW over dlopen. A Windows path is looked up by
 * its file name, first in the folder of this library (the makers' DLLs sit next to the program),
 * then on the usual dlopen search path.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <link.h>
#include <stdint.h>
#include <stdio.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT void *LoadLibraryEx(const char *path, void *file, uint32_t flags)
{
    (void)file; (void)flags;
    const char *name = strrchr(path, '\\');
    name = name ? name + 1 : path;
    if (strchr(name, '/'))
        return dlopen(name, RTLD_NOW);

    Dl_info self;
    char local[4096];
    if (dladdr((void *)LoadLibraryEx, &self) && self.dli_fname) {
        const char *slash = strrchr(self.dli_fname, '/');
        int dir = slash ? (int)(slash - self.dli_fname) : 0;
        snprintf(local, sizeof local, "%.*s/%s", dir, self.dli_fname, name);
        void *handle = dlopen(local, RTLD_NOW);
        if (handle)
            return handle;
    }
    return dlopen(name, RTLD_NOW);
}

EXPORT void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

EXPORT int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

/* The path of the loaded file as UTF-16; returns its length, or 0 when it is not known. */
EXPORT uint32_t GetModuleFileNameW(void *module, uint16_t *buffer, int size)
{
    struct link_map *map;
    if (size <= 0 || dlinfo(module, RTLD_DI_LINKMAP, &map) != 0 || !map->l_name)
        return 0;
    int n = 0;
    for (; map->l_name[n] && n < size - 1; n++)
        buffer[n] = (unsigned char)map->l_name[n];
    buffer[n] = 0;
    return n;
}
