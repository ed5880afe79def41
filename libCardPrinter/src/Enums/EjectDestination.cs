namespace libCardPrinter.Enums;

/// <summary>
/// Destination of the Eject operation.
/// </summary>
public enum EjectDestination
{
    /// <summary>
    /// Reject sends the card to the reject position and Eject sends it to the output.
    /// </summary>
    Reject,
    Eject
}
