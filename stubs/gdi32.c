/*
 * Stand-in for gdi32.dll: CreateDC, which Magicard calls to get the printer device context that
 * its SDK opens a session on. The context is the printer's name, kept until the process ends.
 */
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

EXPORT void *CreateDC(const char *driver, const char *device, const char *output, const void *init)
{
    (void)driver; (void)output; (void)init;
    return device ? strdup(device) : NULL;
}
