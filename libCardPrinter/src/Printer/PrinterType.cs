/*
 * Enums for the printer device layout and for the severity a Response carries.
 */
namespace libCardPrinter.Printer;

public enum PrinterType
{
    SingleDevice,
    ModularDevice
}

public enum ResponseKind
{
    Info,
    Warning,
    Error
}
