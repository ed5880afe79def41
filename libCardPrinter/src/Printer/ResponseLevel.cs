/*
 * Severity levels, ordered from informational notice to outright error.
 */
namespace libCardPrinter.Printer;

public enum ResponseLevel {
    Info,
    Warning,
    Error,
}
