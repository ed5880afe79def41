/*
 * Turns an integer result from Cx7000Sdk into a Response by deriving three parts from the same
 * code: a severity level, the text from Cx7000Sdk.GetErrorMessage and a DeviceStatus. Zero is the
 * only success value. Positive codes count as busy, and negative codes are matched by their
 * negated value.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

using Printer;

/// <summary>
/// Stateless; each Cx7000 command that reports an SDK result goes through it.
/// </summary>
internal static class Helpers
{
    /// <summary>
    /// For example, -0x102_D100 yields Error, "102d100 - Door Open" and DoorOpen, while 0 yields
    /// Info, "NoError" and Ready.
    /// </summary>
    public static Response MapResponse(int code)
    {
        var level = MapLevel(code);
        var status = MapStatus(code);

        return new Response(
            level,
            Cx7000Sdk.GetErrorMessage(code),
            status);
    }

    /// <summary>
    /// Any non-zero code counts as an error, including the positive codes that MapStatus reports as
    /// Busy.
    /// </summary>
    private static ResponseKind MapLevel(int responseCode)
    {
        if (responseCode != 0)
        {
            return ResponseKind.Error;
        }

        return ResponseKind.Info;
    }

    private static DeviceStatus MapStatus(int code)
    {
        if (code == 0)
        {
            return DeviceStatus.Ready;
        }

        // Every positive code maps to Busy, even those above 5 that GetErrorMessage reports as an
        // unknown API error.
        if (code > 0)
        {
            return DeviceStatus.Busy;
        }

        // The negated code is matched against the same values as Cx7000Sdk.Messages. Codes not
        // listed fall to Unknown, including the SRB, HA and Target status ranges. For example,
        // -0x142_B200 becomes 0x142_B200 and maps to FilmEmpty.
        return -code switch
        {
            0x102_D000 => DeviceStatus.InputEmpty,
            0x102_D100 => DeviceStatus.DoorOpen,
            0x102_D300 => DeviceStatus.Busy,
            0x102_D400 => DeviceStatus.Busy,
            0x102_D500 => DeviceStatus.Busy,
            0x102_D600 => DeviceStatus.NotAvailable,
            0x102_D700 => DeviceStatus.NotAvailable,
            0x102_DA00 => DeviceStatus.WarmingUp,
            0x102_DB00 => DeviceStatus.Initializing,
            0x102_DC00 => DeviceStatus.Busy,
            0x102_DD00 => DeviceStatus.Busy,
            0x102_DE00 => DeviceStatus.Busy,
            0x102_FD00 => DeviceStatus.PowerSave,
            0x102_FE00 => DeviceStatus.InvalidCommand,
            0x103_9000 => DeviceStatus.MediaJam,
            0x103_9100 => DeviceStatus.MediaJam,
            0x103_9200 => DeviceStatus.MediaJam,
            0x103_9300 => DeviceStatus.MediaJam,
            0x103_9400 => DeviceStatus.MediaJam,
            0x103_9500 => DeviceStatus.HardwareProblem,
            0x103_A000 => DeviceStatus.HardwareProblem,
            0x103_A100 => DeviceStatus.HardwareProblem,
            0x103_AD00 => DeviceStatus.HardwareProblem,
            0x103_AE00 => DeviceStatus.HardwareProblem,
            0x103_B000 => DeviceStatus.FilmError,
            0x103_B100 => DeviceStatus.Busy,
            0x103_BB00 => DeviceStatus.MediaJam,
            0x104_4400 => DeviceStatus.HardwareProblem,
            0x104_A900 => DeviceStatus.HardwareProblem,
            0x104_AB00 => DeviceStatus.HardwareProblem,
            0x104_AC00 => DeviceStatus.HardwareProblem,
            0x104_AF00 => DeviceStatus.HardwareProblem,
            0x104_B900 => DeviceStatus.Offline,
            0x104_BA00 => DeviceStatus.Error,
            0x104_BE00 => DeviceStatus.Offline,
            0x104_BF00 => DeviceStatus.Offline,
            0x104_C000 => DeviceStatus.HardwareProblem,
            0x104_C100 => DeviceStatus.HardwareProblem,
            0x104_D800 => DeviceStatus.HardwareProblem,
            0x104_F000 => DeviceStatus.HardwareProblem, // TR Overheat
            0x104_F100 => DeviceStatus.HardwareProblem, // TR Broken
            0x104_F200 => DeviceStatus.HardwareProblem, // TR Sensor Broken
            0x104_F300 => DeviceStatus.HardwareProblem, // RR Overheat
            0x104_F400 => DeviceStatus.HardwareProblem, // RR Broken
            0x104_F500 => DeviceStatus.HardwareProblem, // RR Sensor Broken
            0x104_F600 => DeviceStatus.Temperature, // Overcool
            0x104_F800 => DeviceStatus.Temperature, // Head Overheat
            0x104_FA00 => DeviceStatus.HardwareProblem, // EEPROM Broken
            0x105_1A00 => DeviceStatus.InvalidParameter,
            0x105_2000 => DeviceStatus.InvalidCommand,
            0x105_2400 => DeviceStatus.InvalidParameter,
            0x105_2500 => DeviceStatus.InvalidParameter,
            0x105_2600 => DeviceStatus.InvalidParameter,
            0x105_2700 => DeviceStatus.InvalidParameter,
            0x105_2A00 => DeviceStatus.InvalidCommand,
            0x105_2B00 => DeviceStatus.Error,
            0x105_2C00 => DeviceStatus.NotAvailable, // IC Encoder not installed
            0x105_2D00 => DeviceStatus.NotAvailable, // MG Encoder not installed
            0x105_FB00 => DeviceStatus.Error,
            0x106_2800 => DeviceStatus.Busy,
            0x106_2900 => DeviceStatus.Busy,
            0x142_A200 => DeviceStatus.InputEmpty,
            0x142_B200 => DeviceStatus.FilmEmpty,

            // ProCardXDriver Custom errors
            0x2000001 => DeviceStatus.Error,
            0x2000002 => DeviceStatus.Busy,
            0x2000003 => DeviceStatus.InvalidCommand,
            0x2000004 => DeviceStatus.Timeout,
            0x2000005 => DeviceStatus.UnsupportedDevice,
            0x2000006 => DeviceStatus.Offline,
            0x9000001 => DeviceStatus.InvalidParameter,
            0x9000002 => DeviceStatus.Offline,
            0x9000003 => DeviceStatus.Error,
            0x9000004 => DeviceStatus.Error,
            0x9000005 => DeviceStatus.Error,
            _ => DeviceStatus.Unknown,
        };
    }
}
