namespace libCardPrinter.PrinterAPI.Evolis;

/// <summary>
/// The values are passed to the SDK as its open-mode codes and must keep these numbers.
/// </summary>
enum OpenMode
{
    /// <summary>
    /// The printer to be opened is automatically determined
    /// </summary>
    Auto = 0,
    /// <summary>
    /// The printer is accessed directly
    /// </summary>
    Direct = 1,
    /// <summary>
    /// The printer is accessed via the supervised mode
    /// </summary>
    Supervised = 2
}
