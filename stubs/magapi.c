/*
 * Stand-in for magapi.dll, the Magicard SDK: a session on a printer device context (gdi32's
 * CreateDC) with an Enduro behind it, connected by USB and ready. ID_FeedCard takes a card from
 * the feeder to the chip or contactless encoder, ID_MoveCard moves it, ID_EjectCard ejects it. It
 * keeps no card state, so an eject in another process than the feed succeeds as well.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define RETURN_SUCCESS 0
#define RETURN_OPEN_PRINTER_ERROR -5
#define RETURN_PARAM_ERROR -11
#define RETURN_INVALID_SESSION -12
#define STATUS_READY 0
#define PORT_USB 1
#define PRINTER_ENDURO 3
#define CARD_POSITIONS 5 /* contact, contactless, magnetic encoder, eject, reject */

typedef struct { int major, minor, build, private_; } sdk_version;

EXPORT int ID_OpenSession(void *hdc, void **handle, uint8_t flags)
{
    (void)flags;
    if (!hdc)
        return RETURN_OPEN_PRINTER_ERROR;
    *handle = strdup(hdc); /* the printer's name, as gdi32's CreateDC made it */
    return RETURN_SUCCESS;
}

EXPORT int ID_CloseSession(void *handle)
{
    if (!handle)
        return RETURN_INVALID_SESSION;
    free(handle);
    return RETURN_SUCCESS;
}

EXPORT int ID_PrinterStatus(void *handle)
{
    return handle ? STATUS_READY : RETURN_INVALID_SESSION;
}

EXPORT int ID_PrinterType(void *handle)
{
    return handle ? PRINTER_ENDURO : 0;
}

EXPORT int ID_ConnectionType(void *handle)
{
    return handle ? PORT_USB : 0;
}

/* The version of the SDK itself, so it needs no session. */
EXPORT int ID_SDKVersion(void *handle, sdk_version *version)
{
    (void)handle;
    *version = (sdk_version){ 1, 0, 0, 0 };
    return RETURN_SUCCESS;
}

EXPORT int ID_FeedCard(void *handle, uint8_t mode, uint8_t param)
{
    (void)param;
    if (!handle)
        return RETURN_INVALID_SESSION;
    return mode > 1 ? RETURN_PARAM_ERROR : RETURN_SUCCESS; /* 0 chip encoder, 1 contactless encoder */
}

EXPORT int ID_MoveCard(void *handle, uint8_t position)
{
    if (!handle)
        return RETURN_INVALID_SESSION;
    return position >= CARD_POSITIONS ? RETURN_PARAM_ERROR : RETURN_SUCCESS;
}

EXPORT int ID_EjectCard(void *handle)
{
    return handle ? RETURN_SUCCESS : RETURN_INVALID_SESSION;
}
