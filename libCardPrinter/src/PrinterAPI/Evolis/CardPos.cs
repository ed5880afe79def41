namespace libCardPrinter.PrinterAPI.Evolis;
using System.Linq;

/// <summary>
/// These numbers are the SDK's position codes, so reordering or renumbering members changes what
/// the printer does.
/// </summary>
enum CardPos
{
    /// <summary>
    /// Insert a card from the feeder position to the insertion position.
    /// </summary>
    Insert = 0,
    /// <summary>
    /// Move the card from the current position to the previous one
    /// </summary>
    Insertback = 1,
    /// <summary>
    /// Eject the card from the current position to the ejection position and loop movement.
    /// </summary>
    Inserteject = 2,
    /// <summary>
    /// Move the card from the current position to the ejection position.
    /// </summary>
    Eject = 3,
    /// <summary>
    /// Move the card from the current position to the rejection position.
    /// </summary>
    Reject = 4,
    /// <summary>
    /// Move the card from the current position to the contact position.
    /// </summary>
    Contact = 5,
    /// <summary>
    /// Move the card from the current position to the contactless position.
    /// </summary>
    Contactless = 6,
    /// <summary>
    /// Move the card from the current position to the magnetic stripe read position.
    /// </summary>
    Scan = 7
}
