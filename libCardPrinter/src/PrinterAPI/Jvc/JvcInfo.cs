/*
 * Empty abstract base that JvcInkInfo derives from.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

internal abstract class JvcInfo
{
}
