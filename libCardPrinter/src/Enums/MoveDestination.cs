namespace libCardPrinter.Enums;

/// <summary>
/// Destination of the Move operation.
/// </summary>
public enum MoveDestination
{
    /// <summary>
    /// Each member names the station a card is moved to before encoding.
    /// </summary>
    ChipEncoding,
    ContactlessEncoding,
    MagneticEncoding,
}
