namespace libCardPrinter.Enums;

/// <summary>
/// The card printer SDKs option from Console or Windows Service
/// </summary>
public enum PrinterSdk
{
    /// <summary>
    /// One member for each supported maker SDK. Their order sets the underlying integer values.
    /// </summary>
    Magicard,
    Seaory,
    Jvc,
    Zebra,
    Evolis,
    Idp
}
