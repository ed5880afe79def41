/*
 * Stand-in for libevolis, the Evolis SDK: evolis_open_with_mode, evolis_close, evolis_get_state,
 * evolis_set_card_pos and evolis_version, with a ready printer behind the handle. It takes a card
 * from its feeder when asked to move one and none is inside, moves it to the asked position and
 * ejects or rejects it; an eject with no card inside has nothing to do. State lives only in the
 * process.
 */
#include <stdint.h>
#include <stdlib.h>

#define EXPORT __attribute__((visibility("default")))

#define EVOLIS_OK 0
#define EVOLIS_EPARAMS -6
#define MAJOR_READY 1
#define MINOR_PRINTER_READY 6

enum { POS_INSERT, POS_INSERTBACK, POS_INSERTEJECT, POS_EJECT, POS_REJECT, POS_CONTACT, POS_CONTACTLESS, POS_SCAN };

typedef struct { int card_inside; int position; } printer;

EXPORT void *evolis_open_with_mode(const char *name, int mode)
{
    (void)mode;
    return name && *name ? calloc(1, sizeof(printer)) : NULL;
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
    printer *p = handle;
    if (!p || position < POS_INSERT || position > POS_SCAN)
        return EVOLIS_EPARAMS;
    if (position == POS_EJECT || position == POS_REJECT || position == POS_INSERTEJECT) {
        p->card_inside = 0;
    } else if (position != POS_INSERTBACK) {
        p->card_inside = 1;
        p->position = position;
    }
    return EVOLIS_OK;
}

EXPORT const char *evolis_version(void)
{
    return "stand-in";
}
