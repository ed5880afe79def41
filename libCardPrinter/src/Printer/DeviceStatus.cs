using System;

namespace libCardPrinter.Printer;

/// <summary>
/// The Source of device status from <see cref="Response"/> requests.
/// </summary>
[Flags]
public enum DeviceStatus
{
    /// <summary>
    /// This is a Flags enum, so values combine with |. Unknown is zero and is never present as a
    /// set bit.
    /// </summary>
    Unknown = 0x0,
    Ready = 0x1,
    /// <summary>
    /// Bits are not declared in ascending order, so a new member must be given a bit no other
    /// member uses.
    /// </summary>
    IoActive = 0x80,
    Busy = 0x100,
    Printing = 0x200,
    InputLow = 0x800,
    Error = 0x400,
    InputEmpty = 0x1000,
    OutputFull = 0x2000,
    RejectFull = 0x4000,
    NotAvailable = 0x8000,
    Initializing = 0x00010000,
    WarmingUp = 0x00020000,
    CoolingDown = 0x00040000,
    Cleaning = unchecked((int)0x80000000),
    RibbonLow = 0x80000,
    RibbonEmpty = 0x00100000,
    FilmLow = 0x4000000,
    Temperature = 0x8,
    UserIntervention = 0x00200000,
    DoorOpen = 0x00400000,
    FilmEmpty = 0x800000,
    FilmError = 0x1000000,
    RibbonError = 0x2000000,
    PowerSave = 0x00000002,
    Timeout = 0x00000004,
    MediaJam = 0x00000010,
    HardwareProblem = 0x00000020,
    Offline = 0x00000040,
    UnsupportedDevice = 0x8000000,
    Encoding = 0x10000000,

    /// <summary>
    /// A command has been sent with an incorrect structure or header
    /// </summary>
    InvalidCommand = 0x20000000,

    /// <summary>
    /// A command has been sent with a correct structure and header, but with one ore more invalid parameters
    /// </summary>
    InvalidParameter = 0x40000000,
}
