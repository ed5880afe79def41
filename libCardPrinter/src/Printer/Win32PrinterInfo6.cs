/*
 * Holds a single printer status flag set, matching the one-field Win32 PRINTER_INFO_6 layout.
 */
namespace libCardPrinter.Printer;

internal struct Win32PrinterInfo6
{
    #region Fields

    public Win32PrinterStatus Status;

    #endregion
}
