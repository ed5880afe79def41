/*
 * Stand-in for SmartComm70.dll, the IDP SMART-70 SDK: one device, "IDP SMART-70 Card Printer" with
 * the id "S70-STANDIN", built from an input hopper (0x10), an encoder (0x30), the printer (0x40)
 * and a stacker (0x70), all connected and ready. Card movements need the preemption and modules
 * the device has; no card state is kept, so an eject in another process than the feed succeeds as
 * well. Structs as the maker declares them (UTF-16 strings). The preemption is the device's: one
 * handle holds it at a time; it lives only in the process.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define SM_SUCCESS 0x00000000u
#define SM_NOT_EXIST_DEVICE 0x80000003u
#define SM_INVALID_PARAMETER 0x80000004u
#define SM_INVALID_HANDLE 0x80000008u
#define SM_PREEMPTION_FAILED 0x80000350u
#define SM_MODULE_NOT_EXIST 0x80000355u

typedef uint16_t WCHAR;

typedef struct { WCHAR name[128], id[64], dev[64], desc[256]; int pid; } SMART_PRINTER_ITEM;
typedef struct { int n; SMART_PRINTER_ITEM item[32]; } SMART_PRINTER_LIST;
typedef struct { int n; struct { uint8_t id, status; } dev[32]; } SMART70_DEVCONNLIST;

static const char NAME[] = "IDP SMART-70 Card Printer";
static const char ID[] = "S70-STANDIN";
static const uint8_t MODULES[] = { 0x10, 0x30, 0x40, 0x70 };

typedef struct { intptr_t preemption; } device;

static device *holder; /* the handle that holds the device's preemption */

static void put(WCHAR *target, const char *text)
{
    size_t i = 0;
    for (; text[i]; i++)
        target[i] = (unsigned char)text[i];
    target[i] = 0;
}

static int equals(const WCHAR *text, const char *ascii)
{
    size_t i = 0;
    for (; ascii[i]; i++)
        if (text[i] != (unsigned char)ascii[i])
            return 0;
    return text[i] == 0;
}

static int has_module(uint8_t module)
{
    return memchr(MODULES, module, sizeof MODULES) != NULL;
}

/* The ready bit of each module type, as its status word carries it. */
static int64_t ready_status(uint8_t module)
{
    switch (module & 0xF0) {
    case 0x40: return 0x800;
    case 0x20: return 0x4;
    case 0x10: case 0x50: case 0x60: case 0x70: return 0x10000;
    default: return 0;
    }
}

static uint32_t check(device *d, int need_preemption)
{
    if (!d)
        return SM_INVALID_HANDLE;
    return need_preemption && holder != d ? SM_PREEMPTION_FAILED : SM_SUCCESS;
}

EXPORT uint32_t Smart70_GetDeviceList(SMART_PRINTER_LIST *list)
{
    memset(list, 0, sizeof *list);
    list->n = 1;
    put(list->item[0].name, NAME);
    put(list->item[0].id, ID);
    put(list->item[0].dev, "USB");
    put(list->item[0].desc, NAME);
    list->item[0].pid = 1;
    return SM_SUCCESS;
}

/* type 0 opens by id, type 1 by description. */
EXPORT uint32_t Smart70_OpenDevice(void **handle, const WCHAR *name, int type)
{
    *handle = NULL;
    if (!name || !equals(name, type == 1 ? NAME : ID))
        return SM_NOT_EXIST_DEVICE;
    *handle = calloc(1, sizeof(device));
    return SM_SUCCESS;
}

EXPORT uint32_t Smart70_CloseDevice(void *handle)
{
    if (!handle)
        return SM_INVALID_HANDLE;
    if (holder == handle)
        holder = NULL;
    free(handle);
    return SM_SUCCESS;
}

EXPORT uint32_t Smart70_GetConnectedModules(void *handle, SMART70_DEVCONNLIST *list)
{
    memset(list, 0, sizeof *list);
    if (!handle)
        return SM_INVALID_HANDLE;
    list->n = sizeof MODULES;
    for (int i = 0; i < list->n; i++) {
        list->dev[i].id = MODULES[i];
        list->dev[i].status = 1;
    }
    return SM_SUCCESS;
}

/* Ready is reported as 0. */
EXPORT uint32_t Smart70_IsModuleReady(void *handle, uint8_t module, int *ready)
{
    uint32_t err = check(handle, 0);
    if (err == SM_SUCCESS && !has_module(module))
        err = SM_MODULE_NOT_EXIST;
    *ready = err == SM_SUCCESS ? 0 : 1;
    return err;
}

EXPORT uint32_t Smart70_GetStatus(void *handle, uint8_t module, int64_t *status)
{
    uint32_t err = check(handle, 0);
    if (err == SM_SUCCESS && !has_module(module))
        err = SM_MODULE_NOT_EXIST;
    *status = err == SM_SUCCESS ? ready_status(module) : 0;
    return err;
}

EXPORT uint32_t Smart70_RequestPreemption(void *handle, intptr_t *id)
{
    device *d = handle;
    uint32_t err = check(d, 0);
    if (err != SM_SUCCESS)
        return err;
    if (holder)
        return SM_PREEMPTION_FAILED;
    holder = d;
    d->preemption = *id = 1;
    return SM_SUCCESS;
}

EXPORT uint32_t Smart70_ReleasePreemption(void *handle, intptr_t id)
{
    device *d = handle;
    uint32_t err = check(d, 1);
    if (err != SM_SUCCESS)
        return err;
    if (id != d->preemption)
        return SM_INVALID_PARAMETER;
    holder = NULL;
    d->preemption = 0;
    return SM_SUCCESS;
}

EXPORT uint32_t Smart70_CardMove2(void *handle, uint8_t from, uint8_t from_options, uint8_t to, uint8_t to_options,
                                  int options)
{
    uint32_t err = check(handle, 1);
    (void)from_options; (void)to_options; (void)options;
    if (err != SM_SUCCESS)
        return err;
    return has_module(from) && has_module(to) ? SM_SUCCESS : SM_MODULE_NOT_EXIST;
}

/* Positions 1 magnetic, 2 contact, 3 contactless; module 0 is wherever the card is. */
EXPORT uint32_t Smart70_CardMovePosition(void *handle, uint8_t module, int position)
{
    uint32_t err = check(handle, 1);
    if (err != SM_SUCCESS)
        return err;
    if (position < 1 || position > 3)
        return SM_INVALID_PARAMETER;
    return module && !has_module(module) ? SM_MODULE_NOT_EXIST : SM_SUCCESS;
}

EXPORT uint32_t Smart70_CardEject(void *handle, uint8_t module)
{
    uint32_t err = check(handle, 1);
    if (err != SM_SUCCESS)
        return err;
    return module && !has_module(module) ? SM_MODULE_NOT_EXIST : SM_SUCCESS;
}
