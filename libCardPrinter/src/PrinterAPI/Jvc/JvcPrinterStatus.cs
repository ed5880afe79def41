/*
 * Card state decoded by Cx7000Sdk.ReadPosition from its 8-byte position buffer.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

internal class JvcPrinterStatus
{
    public bool CardPresent { get; set; }

    public JvcCardPosition CardPosition { get; set; }

    public JvcLoadMode LoadMode { get; set; }
}
