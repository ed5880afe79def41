/*
 * Stand-in for SeaorySDK.dll, the Seaory SDK, loaded through kernel32's LoadLibraryEx:
 * SOY_PR_ExecCommandW, SOY_PR_GetPrinterStatusW and SOY_PR_SdkVersionW (UTF-16 strings), with a
 * ready printer behind every name: every card movement command the SDK defines succeeds. It keeps
 * no card state, so an eject in another process than the feed succeeds as well.
 */
#include <stdint.h>

#define EXPORT __attribute__((visibility("default")))

#define SOY_OK 0
#define SOY_COMMAND_PARAMETER_WRONG 0x10102

enum {
    CMD_MOVE_CARD_TO_HOPPER = 1, CMD_MOVE_CARD_TO_CONTACT, CMD_MOVE_CARD_TO_CONTACTLESS, CMD_MOVE_CARD_TO_STANDBY_BACK,
    CMD_MOVE_CARD_TO_FLIPPER, CMD_MOVE_CARD_TO_REJECT_BOX_FRONT, CMD_MOVE_CARD_TO_REJECT_BOX_DOWN,
    CMD_MOVE_CARD_TO_STANDBY_FRONT, CMD_MOVE_CARD_TO_FRONT, CMD_MOVE_CARD_TO_PREPARE
};

EXPORT uint32_t SOY_PR_ExecCommandW(const uint16_t *printer, uint32_t command)
{
    if (!printer || !printer[0] || command < CMD_MOVE_CARD_TO_HOPPER || command > CMD_MOVE_CARD_TO_PREPARE)
        return SOY_COMMAND_PARAMETER_WRONG;
    return SOY_OK;
}

EXPORT uint32_t SOY_PR_GetPrinterStatusW(const uint16_t *printer, uint32_t *status)
{
    if (!printer || !printer[0])
        return SOY_COMMAND_PARAMETER_WRONG;
    *status = 0;
    return SOY_OK;
}

/* Writes the version, NUL-terminated, into the caller's 32-character buffer. */
EXPORT uint32_t SOY_PR_SdkVersionW(uint16_t *version)
{
    static const char text[] = "stand-in";
    for (unsigned i = 0; i < sizeof text; i++)
        version[i] = (unsigned char)text[i];
    return SOY_OK;
}
