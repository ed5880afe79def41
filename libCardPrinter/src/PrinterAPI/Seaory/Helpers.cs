/*
 * Turns a numeric return code from the Seaory SDK into a Response by deriving two things from the
 * same code: a severity level from its numeric range and a device status from a case-by-case
 * table, then pairing them with the SDK's message text for that code. The two derivations do not
 * consult each other, so adding a code to the status table never changes its level, which the
 * range alone decides.
 */
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Seaory;

internal static class Helpers
{
    /// <summary>
    /// The printer class passes every SDK result through here, and the raw code feeds all three
    /// parts of the Response; for example 0x1_0021 yields level Error, status DoorOpen and whatever
    /// text the SDK returns for that code.
    /// </summary>
    public static Response MapResponseCode(uint code)
    {
        // Level and status are computed separately from the raw code, and neither looks at the
        // other's result.
        var level = MapLevel(code);
        var status = MapStatus(code);

        // The text is looked up by the SDK for the raw code, not for the mapped status, so two
        // codes that share a status still keep their own messages.
        return new Response(level, SeaorySdk.GetErrorMessage(code), status);
    }

    /// <summary>
    /// Only zero is Info and everything from 0x2_0001 upward is a Warning. Every other non-zero
    /// code falls to Error, including values below 0x2_0001 that the status table does not list,
    /// such as 0x1_00FF.
    /// </summary>
    private static ResponseKind MapLevel(uint code)
    {
        return code switch
        {
            0 => ResponseKind.Info,
            >= 0x2_0001 => ResponseKind.Warning,
            _ => ResponseKind.Error
        };
    }

    /// <summary>
    /// Maps each listed code to a device condition. The 0x1_xxxx block holds fault statuses, while
    /// the 0x2_xxxx block, which MapLevel treats as Warning, includes the RibbonLow and InputLow
    /// statuses.
    /// </summary>
    private static DeviceStatus MapStatus(uint code)
    {
        // There is no case for zero, so a successful code gets level Info but status Unknown. Any
        // unlisted code, such as 0x2_0007 or 0x1_0020, also becomes Unknown but keeps the level
        // its range gives it.
        return code switch
        {
            0x1_0001 => DeviceStatus.HardwareProblem,
            0x1_0002 => DeviceStatus.HardwareProblem,
            0x1_0003 => DeviceStatus.HardwareProblem,
            0x1_0004 => DeviceStatus.HardwareProblem,
            0x1_0005 => DeviceStatus.HardwareProblem,
            0x1_0006 => DeviceStatus.HardwareProblem,
            0x1_0007 => DeviceStatus.HardwareProblem,
            0x1_0008 => DeviceStatus.HardwareProblem,
            0x1_0009 => DeviceStatus.HardwareProblem,
            0x1_000A => DeviceStatus.HardwareProblem,
            0x1_0010 => DeviceStatus.MediaJam,
            0x1_0011 => DeviceStatus.MediaJam,
            0x1_0012 => DeviceStatus.MediaJam,
            0x1_0013 => DeviceStatus.MediaJam,
            0x1_0014 => DeviceStatus.MediaJam,
            0x1_0015 => DeviceStatus.MediaJam,
            0x1_0016 => DeviceStatus.MediaJam,
            0x1_0017 => DeviceStatus.MediaJam,
            0x1_0018 => DeviceStatus.MediaJam,
            0x1_0019 => DeviceStatus.MediaJam,
            0x1_001A => DeviceStatus.MediaJam,
            0x1_001B => DeviceStatus.MediaJam,
            0x1_0021 => DeviceStatus.DoorOpen,
            0x1_0022 => DeviceStatus.DoorOpen,
            0x1_0023 => DeviceStatus.RejectFull,
            0x1_0024 => DeviceStatus.MediaJam,
            0x1_0031 => DeviceStatus.HardwareProblem,
            0x1_0032 => DeviceStatus.HardwareProblem,
            0x1_0033 => DeviceStatus.HardwareProblem,
            0x1_0034 => DeviceStatus.HardwareProblem,
            0x1_0035 => DeviceStatus.HardwareProblem,
            0x1_0041 => DeviceStatus.RibbonEmpty,
            0x1_0042 => DeviceStatus.RibbonError,
            0x1_0043 => DeviceStatus.RibbonError,
            0x1_0044 => DeviceStatus.RibbonError,
            0x1_0045 => DeviceStatus.RibbonEmpty,
            0x1_0046 => DeviceStatus.RibbonEmpty,
            0x1_0047 => DeviceStatus.RibbonError,
            0x1_0048 => DeviceStatus.RibbonError,
            0x1_0049 => DeviceStatus.RibbonError,
            0x1_004A => DeviceStatus.RibbonError,
            0x1_0051 => DeviceStatus.MediaJam,
            0x1_0052 => DeviceStatus.MediaJam,
            0x1_0053 => DeviceStatus.MediaJam,
            0x1_005E => DeviceStatus.MediaJam,
            0x1_005F => DeviceStatus.MediaJam,
            0x1_0061 => DeviceStatus.InvalidParameter,
            0x1_0062 => DeviceStatus.InvalidParameter,
            0x1_0063 => DeviceStatus.InvalidParameter,
            0x1_0071 => DeviceStatus.FilmEmpty,
            0x1_0072 => DeviceStatus.FilmError,
            0x1_0073 => DeviceStatus.FilmEmpty,
            0x1_0074 => DeviceStatus.FilmError,
            0x1_0075 => DeviceStatus.FilmEmpty,
            0x1_0076 => DeviceStatus.FilmEmpty,
            0x1_0077 => DeviceStatus.FilmError,
            0x1_0078 => DeviceStatus.FilmError,
            0x1_0079 => DeviceStatus.FilmError,
            0x1_007A => DeviceStatus.FilmError,
            0x1_00A1 => DeviceStatus.InvalidCommand,
            0x1_00A2 => DeviceStatus.InvalidParameter,
            0x1_00A3 => DeviceStatus.Error,
            0x1_00A4 => DeviceStatus.InvalidCommand,
            0x1_00A5 => DeviceStatus.InvalidCommand,
            0x1_00A6 => DeviceStatus.InvalidCommand,
            0x1_00A7 => DeviceStatus.Error,
            0x1_1001 => DeviceStatus.Error,
            0x1_1002 => DeviceStatus.Error,
            0x1_1003 => DeviceStatus.Error,
            0x1_1004 => DeviceStatus.Error,
            0x1_1005 => DeviceStatus.Error,
            0x1_1006 => DeviceStatus.Error,
            0x1_1007 => DeviceStatus.Error,
            0x1_1008 => DeviceStatus.Error,
            0x1_1009 => DeviceStatus.Error,
            0x1_100A => DeviceStatus.Error,
            0x1_100B => DeviceStatus.Error,
            0x1_100C => DeviceStatus.Error,
            0x1_100D => DeviceStatus.Error,
            0x1_100E => DeviceStatus.Error,
            0x1_100F => DeviceStatus.Error,
            0x1_1011 => DeviceStatus.RibbonError,
            0x1_1012 => DeviceStatus.NotAvailable,
            0x1_1013 => DeviceStatus.Error,
            0x1_1014 => DeviceStatus.InputEmpty,
            0x1_1015 => DeviceStatus.Error,
            0x1_1020 => DeviceStatus.Error,
            0x1_1021 => DeviceStatus.Error,
            0x1_1022 => DeviceStatus.Error,
            0x1_1023 => DeviceStatus.Error,
            0x1_1024 => DeviceStatus.Error,
            0x1_1025 => DeviceStatus.Error,
            0x1_1026 => DeviceStatus.Error,
            0x1_1027 => DeviceStatus.Error,
            0x1_1030 => DeviceStatus.NotAvailable,
            0x1_1031 => DeviceStatus.Error,
            0x1_1040 => DeviceStatus.Error,
            0x1_1041 => DeviceStatus.Error,
            0x1_1042 => DeviceStatus.Error,
            0x2_0001 => DeviceStatus.RibbonLow,
            0x2_0002 => DeviceStatus.InputLow,
            0x2_0003 => DeviceStatus.Error,
            0x2_0004 => DeviceStatus.Error,
            0x2_0005 => DeviceStatus.InputLow,
            0x2_0006 => DeviceStatus.InputLow,
            0x2_0009 => DeviceStatus.Error,
            0x2_000A => DeviceStatus.Error,
            0x2_0011 => DeviceStatus.Error,
            0x2_0014 => DeviceStatus.Error,
            _ => DeviceStatus.Unknown
        };
    }
}
