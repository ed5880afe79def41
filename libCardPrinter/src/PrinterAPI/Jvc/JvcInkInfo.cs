/*
 * Ink record with code, quantity, capacity and lot number; LotNumber starts empty.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

internal class JvcInkInfo : JvcInfo
{
    public JvcInkCode JvcInkCode { get; set; }

    public int InkQuantity { get; set; }

    public int InkCapacity { get; set; }

    public string LotNumber { get; set; } = "";
}
