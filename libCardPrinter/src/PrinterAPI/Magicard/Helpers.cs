/*
 * Turns one integer result from the Magicard SDK into the library's Printer.Response. The response
 * kind, the SDK's message text and a device status are all derived from that same value.
 */
namespace libCardPrinter.PrinterAPI.Magicard
{
    internal static class Helpers
    {
        /// <summary>
        /// All three parts read the same code. For example, RETURN_ERROR gives kind Error, the
        /// SDK's text for that code and DeviceStatus.InvalidCommand.
        /// </summary>
        public static Printer.Response MapResponse(int code)
        {
            return new Printer.Response(MapReturnCode(code),
                                        MagicardSdk.GetErrorMessage(code),
                                        MapPrinterStatus(code));
        }

        /// <summary>
        /// Only an exact match with RETURN_SUCCESS is reported as Info; every other value is Error.
        /// </summary>
        public static Printer.ResponseKind MapReturnCode(int code)
        {
            return code == MagicardSdk.RETURN_SUCCESS
                ? Printer.ResponseKind.Info
                : Printer.ResponseKind.Error;
        }

        /// <summary>
        /// Both RETURN_INVALID_SESSION and RETURN_ERROR map to InvalidCommand, and any value not
        /// listed falls to Unknown rather than throwing.
        /// </summary>
        public static Printer.DeviceStatus MapPrinterStatus(int statusInfo)
        {
            switch (statusInfo)
            {
                case MagicardSdk.STATUS_READY:                    return Printer.DeviceStatus.Ready;
                case MagicardSdk.STATUS_BUSY:                     return Printer.DeviceStatus.Busy;
                case MagicardSdk.STATUS_ERROR:                    return Printer.DeviceStatus.HardwareProblem;
                case MagicardSdk.STATUS_OFFLINE:                  return Printer.DeviceStatus.Offline;
                case MagicardSdk.RETURN_INVALID_SESSION:          return Printer.DeviceStatus.InvalidCommand;
                case MagicardSdk.RETURN_ERROR:                    return Printer.DeviceStatus.InvalidCommand;
                default:                                          return Printer.DeviceStatus.Unknown;
            }
        }
    }
}
