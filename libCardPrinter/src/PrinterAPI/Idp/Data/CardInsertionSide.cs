/*
 * Enums for how a device is opened, by id or by description, and for the card insertion side,
 * pinned to 0 and 1.
 */
namespace libCardPrinter.PrinterAPI.Idp.Data;

public enum IdpPrinterType
{
    Smart70OpenDeviceById,
    Smart70OpenDeviceByDesc,
}

internal enum CardInsertionSide
{
    Left = 0, Right = 1,
}
