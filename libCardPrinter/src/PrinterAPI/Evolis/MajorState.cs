namespace libCardPrinter.PrinterAPI.Evolis;

/// <summary>
/// The major state of a device's status
/// </summary>
enum MajorState : uint
{
    /// <summary>
    /// Device is switched off.
    /// </summary>
    Off = 0,
    /// <summary>
    /// Device is switched on and status is ready; or the user has acknowledged the error and instructs the device to start again.
    /// </summary>
    Ready = 1,
    /// <summary>
    /// Device is switched on and is in warning status, or the device has detected a serious error. After a warning there is usually a reset automatic or manual. If the device is printing, the Evolis software will stop a warning going to other printers.
    /// Major State = Warning and Mac State = PrintError : Printer stopped printing on the row 241 but a new print job will start on the row 1. 
    /// Major State = Warning and Mac State = OK : Printer stopped printing in the same current printing area
    /// </summary>
    Warning = 2,
    /// <summary>
    /// Device is switched on and has encountered an error which has stopped it functioning. When in this state, no printing functions can be activated until the error has been rectified and the process restarted by the user. The device may also have a software failure.
    /// </summary>
    Error = 3
}
