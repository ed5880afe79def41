namespace libCardPrinter.PrinterAPI.Idp.Data;

/// <summary>
/// Kind of an S70 module. The values are the high nibble of the module id, so
/// Helpers.GetModuleType can cast the masked id directly.
/// </summary>
internal enum S70ModuleType
{
    Unknown = 0x00,
    Hopper = 0x10,
    MultiHopper = 0x20,
    Encoder = 0x30,
    Printer = 0x40,
    Laminator = 0x50,
    Flipper = 0x60,
    Stacker = 0x70,
    MultiStacker = 0x80,
}
