/*
 * Stand-in for libevolis, the Evolis SDK: evolis_open_with_mode, evolis_close, evolis_get_state,
 * evolis_set_card_pos and evolis_version, with a ready printer behind the handle: a card moves to
 * any position the SDK defines, from the feeder to the encoders and out. It keeps no card state, so
 * an eject in another process than the feed succeeds as well.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define EVOLIS_OK 0
#define EVOLIS_EPARAMS -6
#define MAJOR_READY 1
#define MINOR_PRINTER_READY 6

enum { POS_INSERT, POS_INSERTBACK, POS_INSERTEJECT, POS_EJECT, POS_REJECT, POS_CONTACT, POS_CONTACTLESS, POS_SCAN };

EXPORT void *evolis_open_with_mode(const char *name, int mode)
{
    (void)mode;
    return name && *name ? strdup(name) : NULL;
}

EXPORT void evolis_close(void *handle)
{
    free(handle);
}

EXPORT int evolis_get_state(void *handle, uint32_t *major, uint32_t *minor)
{
    if (!handle)
        return EVOLIS_EPARAMS;
    *major = MAJOR_READY;
    *minor = MINOR_PRINTER_READY;
    return EVOLIS_OK;
}

EXPORT int evolis_set_card_pos(void *handle, int position)
{
    return handle && position >= POS_INSERT && position <= POS_SCAN ? EVOLIS_OK : EVOLIS_EPARAMS;
}

EXPORT const char *evolis_version(void)
{
    return "stand-in";
}
