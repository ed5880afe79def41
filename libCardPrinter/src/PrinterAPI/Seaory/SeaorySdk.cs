/*
 * Wraps the native Seaory printer SDK. The constructor loads the DLL build that matches the
 * process bitness. Each wrapper method resolves one exported function by name through GetFunc and
 * calls it through a StdCall delegate with UTF-16 strings. Calls identify the printer by name
 * rather than a session handle and return the SDK's uint result, with outputs written through ref
 * values or caller-supplied buffers. The INFO_, CMD_, CARD_POS_, MODULE_ and CONFIG_ constants
 * hold the SDK's numeric codes. GetErrorMessage turns a result code into readable text, falling
 * back to the Windows system message.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace libCardPrinter.PrinterAPI.Seaory
{
    #nullable disable
    #pragma warning disable CA1401, CRR0024

    internal sealed class SeaorySdk : ExtLibrary
    {
        #region Constant & Data Structures

        /// <summary>
        /// Absolute paths, so loading succeeds only when the SDK is installed at exactly this
        /// location.
        /// </summary>
        private const string DLL_X86_NAME = @"C:\Program Files (x86)\Seaory\SeaorySDK\DLL_x86\SeaorySDK.dll";
        private const string DLL_X64_NAME = @"C:\Program Files (x86)\Seaory\SeaorySDK\DLL_x64\SeaorySDK.dll";

        /// <summary>
        /// Selectors for the infoType argument of GetPrinterInfo; the answer arrives as characters
        /// in the caller's char array.
        /// </summary>
        public const uint INFO_MODEL_NAME = 1;
        public const uint INFO_FW_VERSION = 2;
        public const uint INFO_SERIAL_NUMBER = 3;
        public const uint INFO_CARD_POSITION = 4;
        public const uint INFO_RIBBON_TYPE = 5;
        public const uint INFO_RIBBON_COUNT = 6;
        public const uint INFO_PRINT_COUNT = 7;
        public const uint INFO_REGION_CODE = 8;
        public const uint INFO_UNCLEAN_COUNT = 9;
        public const uint INFO_INSTALLED_MODULE = 10;
        public const uint INFO_REJECT_BOX_STATUS = 11;
        public const uint INFO_CARD_OUT_STATUS = 12;
        public const uint INFO_FILM_COUNT = 13;
        public const uint INFO_MAC_ADDRESS = 14;


        /// <summary>
        /// Command codes for ExecCommand. The card-movement commands use 1 through 10, and reset,
        /// cleaning, flipping and erase commands start at 21.
        /// </summary>
        public const uint CMD_MOVE_CARD_TO_HOPPER = 1;
        public const uint CMD_MOVE_CARD_TO_CONTACT = 2;
        public const uint CMD_MOVE_CARD_TO_CONTACTLESS = 3;
        public const uint CMD_MOVE_CARD_TO_STANDBY_BACK = 4;
        public const uint CMD_MOVE_CARD_TO_FLIPPER = 5;
        public const uint CMD_MOVE_CARD_TO_REJECT_BOX_FRONT = 6;
        public const uint CMD_MOVE_CARD_TO_REJECT_BOX_DOWN = 7;
        public const uint CMD_MOVE_CARD_TO_STANDBY_FRONT = 8;
        public const uint CMD_MOVE_CARD_TO_FRONT = 9;
        public const uint CMD_MOVE_CARD_TO_PREPARE = 10;
        public const uint CMD_RESET_PRINTER_HARD = 21;
        public const uint CMD_RESET_PRINTER_JAM = 22;
        public const uint CMD_CLEAN_CARD_PATH = 23;
        public const uint CMD_FLIP_CARD = 24;
        public const uint CMD_CLEAN_CARD_PATH_NO_EJECT = 25;
        public const uint CMD_INITIALIZE_FLIPPER = 27;
        public const uint CMD_ERASE_FULL_CARD = 31;


        /// <summary>
        /// Codes naming positions along the card path. The numbering has gaps, so compare a
        /// position with the named constant rather than by range.
        /// </summary>
        public const uint CARD_POS_OUT_OF_PRINTER = 0;
        public const uint CARD_POS_FRONT_STANDBY = 3;
        public const uint CARD_POS_FLIPPER = 4;
        public const uint CARD_POS_MAG_IN = 5;
        public const uint CARD_POS_MAG_OUT = 6;
        public const uint CARD_POS_START_PRINTING = 7;
        public const uint CARD_POS_PRINT_END = 8;
        public const uint CARD_POS_CONTACT = 9;
        public const uint CARD_POS_CONTACTLESS = 10;
        public const uint CARD_POS_BACK_STANDBY = 11;
        public const uint CARD_POS_CARD_JAM_POS = 12;
        public const uint CARD_POS_PREPARE_POS = 13;
        public const uint CARD_POS_UNKNOW_POS = 15;


        /// <summary>
        /// Each module constant is a single bit, so several can be combined with bitwise OR and one
        /// tested with (value &amp; MODULE_RFID) != 0. MODULE_600DPI lies in the upper 16 bits,
        /// apart from the others.
        /// </summary>
        public const uint MODULE_FLIPPER = 0x00000001;
        public const uint MODULE_MAG_STRIPE = 0x00000002;
        public const uint MODULE_CONTACT_IC = 0x00000004;
        public const uint MODULE_RFID = 0x00000008;
        public const uint MODULE_ETHERNET = 0x00000010;
        public const uint MODULE_600DPI = 0x00010000;


        /// <summary>
        /// Configuration item codes: 1 to 20 form one block, and the items from 101 upward, all
        /// prefixed RTR, form a second.
        /// </summary>
        public const uint CONFIG_MANUAL_FEED_FRONT = 1;
        public const uint CONFIG_MANUAL_FEED_BACK = 2;
        public const uint CONFIG_INPUT_BIN = 3;
        public const uint CONFIG_ADF_HOOK_MODE = 4;
        public const uint CONFIG_OUTPUT_BIN_MODE = 5;
        public const uint CONFIG_INPUT_OUTPUT_BINDING = 6;
        public const uint CONFIG_CARD_IN_SIGNAL = 7;
        public const uint CONFIG_REJECT_BOX_SENSOR = 8;
        public const uint CONFIG_CARD_OUT_SENSOR = 9;
        public const uint CONFIG_REJECT_BIN = 10;
        public const uint CONFIG_INITIAL_RIBBON_MODE = 11;
        public const uint CONFIG_IC_CARD_POS = 12;
        public const uint CONFIG_RF_CARD_POS = 13;
        public const uint CONFIG_PRINT_POS_L = 14;
        public const uint CONFIG_PRINT_POS_T = 15;
        public const uint CONFIG_PRINT_POS_S = 16;
        public const uint CONFIG_STANDBY_FRONT_END = 17;
        public const uint CONFIG_STANDBY_BACK_END = 18;
        public const uint CONFIG_AUTO_EJECT_AT_INIT = 19;
        public const uint CONFIG_AUTO_EJECT_OUTPUT_BIN = 20;
        public const uint CONFIG_RTR_CARD_TYPE = 101;
        public const uint CONFIG_RTR_USER1_SPEED = 102;
        public const uint CONFIG_RTR_USER1_TEMPERATURE = 103;
        public const uint CONFIG_RTR_USER1_OFFSET = 104;
        public const uint CONFIG_RTR_USER2_SPEED = 105;
        public const uint CONFIG_RTR_USER2_TEMPERATURE = 106;
        public const uint CONFIG_RTR_USER2_OFFSET = 107;
        public const uint CONFIG_RTR_USER3_SPEED = 108;
        public const uint CONFIG_RTR_USER3_TEMPERATURE = 109;
        public const uint CONFIG_RTR_USER3_OFFSET = 110;
        public const uint CONFIG_RTR_FLAT_SINGLE_SIDE = 111;
        public const uint CONFIG_RTR_FLAT_FRONT_SIDE = 112;
        public const uint CONFIG_RTR_FLAT_BACK_SIDE = 113;
        public const uint CONFIG_RTR_FLAT_SPEED = 114;
        public const uint CONFIG_RTR_EJECT_CARD_SIDE = 115;

        #endregion


        #region Constructor

        /// <summary>
        /// IntPtr.Size is 8 only in a 64-bit process, and a process can load only a DLL of its own
        /// bitness, so the path is picked at run time. The library is loaded here, before any
        /// wrapper method resolves a function.
        /// </summary>
        public SeaorySdk()
        {
            var x64 = IntPtr.Size == 8;
            LoadLibrary(x64 ? DLL_X64_NAME : DLL_X86_NAME);
        }

        #endregion


        #region PrinterAPI Methods

        /// <summary>
        /// StdCall with CharSet.Unicode marshals each string argument as a UTF-16 wide string,
        /// matching the W-suffixed export names.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint DExecCommandW(string printer, uint command);

        /// <summary>
        /// The export is looked up by name through GetFunc on every call. The returned uint is the
        /// SDK result code, which GetErrorMessage can turn into text.
        /// </summary>
        public uint ExecCommand(string printer, uint command)
        {
            var func = GetFunc<DExecCommandW>("SOY_PR_ExecCommandW");
            return func(printer, command);
        }

        /// <summary>
        /// [Out] on the char array makes the marshaller copy the characters written by the native
        /// side back into the managed array after the call.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint DGetPrinterInfo(string printer, uint infoType, [Out] char[] infoOut);

        /// <summary>
        /// The caller allocates infoOut and reads the answer from it afterwards. The return value
        /// is the SDK result code, not the requested information.
        /// </summary>
        public uint GetPrinterInfo(string printer, uint infoType, [Out] char[] infoOut)
        {
            var func = GetFunc<DGetPrinterInfo>("SOY_PR_GetPrinterInfoW");
            return func(printer, infoType, infoOut);
        }


        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint DGetPrinterStatusW(string printer, ref uint status);

        /// <summary>
        /// status is passed by reference so the native function writes the printer status into the
        /// caller's variable, separate from the result code it returns.
        /// </summary>
        public uint GetPrinterStatus(string printer, ref uint status)
        {
            var func = GetFunc<DGetPrinterStatusW>("SOY_PR_GetPrinterStatusW");
            return func(printer, ref status);
        }


        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint DWaitPrinterBusyW(string printer, ref uint status);

        /// <summary>
        /// Same shape as GetPrinterStatus: a value is written back through ref, and the returned
        /// uint is again the result code.
        /// </summary>
        public uint WaitPrinterBusy(string printer, ref uint status)
        {
            var func = GetFunc<DWaitPrinterBusyW>("SOY_PR_WaitPrinterBusyW");
            return func(printer, ref status);
        }


        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint DGetPrinterWarningW(string printer, ref uint warning);

        /// <summary>
        /// The current warning value is written into the caller's variable through ref; the return
        /// value is the result code.
        /// </summary>
        public uint GetPrinterWarning(string printer, ref uint warning)
        {
            var func = GetFunc<DGetPrinterWarningW>("SOY_PR_GetPrinterWarningW");
            return func(printer, ref warning);
        }


        [UnmanagedFunctionPointer(CallingConvention.StdCall, CharSet = CharSet.Unicode)]
        private delegate uint DSdkVersionW([Out] char[] version);

        /// <summary>
        /// A fixed 32-character buffer receives the version text, which is cut at its first null
        /// character. The SDK result is returned next to the string through out.
        /// </summary>
        public uint GetSdkVersion(out string version)
        {
            var buffer = new char[32];

            var func = GetFunc<DSdkVersionW>("SOY_PR_SdkVersionW");
            var ret = func(buffer);

            version = CharArrayToString(buffer);
            return ret;
        }

        #endregion


        #region Helper Methods
        
        /// <summary>
        /// Returns the characters from startIndex up to the first '\0'. For ['1','.','0','\0', ...]
        /// and startIndex 0 the result is "1.0". A null character must exist at or after startIndex
        /// for the computed length to be valid.
        /// </summary>
        private static string CharArrayToString(char[] chars, int startIndex = 0)
        {
            var nullCharIndex = Array.IndexOf(chars, '\0', startIndex);
            return new string(chars, startIndex, nullCharIndex - startIndex);
        }

        /// <summary>
        /// The code is cast to int to match the case labels. Codes from 0x10001 describe printer
        /// hardware, card path, ribbon, feeder, authentication, film and firmware-command faults.
        /// Codes from 0x11001 cover magnetic stripe, drawing, smart card and firmware update
        /// errors, and codes from 0x20001 are printer warnings. Any other value goes to
        /// Win32Exception, whose Message is the Windows system text for that error number. Every
        /// listed text begins with a space.
        /// </summary>
        public static string GetErrorMessage(uint lastErrorCode)
        {
            switch ((int)lastErrorCode)
            {
                //printer fw error
                case 0x10001: return " Firmware error";
                case 0x10002: return " TPH thermistor error";
                case 0x10003: return " Encoder error(take)";
                case 0x10004: return " Encoder error(supply)";
                case 0x10005: return " ADC error";
                case 0x10006: return " Encoder error (film) (06)";
                case 0x10007: return " Heater thermistor error (07)";
                case 0x10008: return " FPGA error (08)";
                case 0x10009: return " Burn FPGA error (09)";
                case 0x1000A: return " Burn LCD error (0A)";
                //carrier error
                case 0x10010: return " Card jam (10)";
                case 0x10011: return " Card jam (11)";
                case 0x10012: return " Card jam (12)";
                case 0x10013: return " Card jam (13)";
                case 0x10014: return " Card jam (14)";
                case 0x10015: return " Card jam (15)";
                case 0x10016: return " Card jam (16)";
                case 0x10017: return " Card jam (17)";
                case 0x10018: return " Card jam (18)";
                case 0x10019: return " Card jam (19)";
                case 0x1001A: return " Card jam (1A)";
                case 0x1001B: return " Card jam (1B)";
                // Cover and reject box conditions share the card path group but have their own
                // plain texts.
                case 0x10021: return " Cover open";
                case 0x10022: return " Rejectbox open";
                case 0x10023: return " Rejectbox full";
                case 0x10024: return " Flat cover open (24)";
                //carrier mech error
                case 0x10031: return " TPH cam error";
                case 0x10032: return " ADF cam error";
                case 0x10033: return " Flipper error";
                case 0x10034: return " Heater cam error (34)";
                case 0x10035: return " Flat cam error (35)";
                //ribbon error
                case 0x10041: return " Ribbon out (41)";
                // Ribbon out appears for both 0x10041 and 0x10046, and ribbon missing for both
                // 0x10043 and 0x10045; only the bracketed suffix separates them.
                case 0x10042: return " Ribbon error (42)";
                case 0x10043: return " Ribbon missing (43)";
                case 0x10044: return " Ribbon unsupport (44)";
                case 0x10045: return " Ribbon missing (45)";
                case 0x10046: return " Ribbon out (46)";
                case 0x10047: return " Ribbon mismatch (47)";
                case 0x10048: return " Ribbon error (48)";
                case 0x10049: return " Ribbon error (49)";
                case 0x1004A: return " Ribbon installation error (4A)";
                //feeder error
                case 0x10051: return " Card feed error (51)";
                case 0x10052: return " Card feed error (52)";
                case 0x10053: return " Card feed error (53)";
                case 0x1005E: return " Card eject error (5E)";
                case 0x1005F: return " Card out (5F)";
                //auth error
                case 0x10061: return " Auth. error (61)";
                case 0x10062: return " Auth. error (62)";
                case 0x10063: return " Auth. error (63)";
                //film error
                case 0x10071: return " Film out (71)";
                // The film codes mirror the ribbon block, with a suffix such as (72) separating
                // repeated texts.
                case 0x10072: return " Film error (72)";
                case 0x10073: return " Film missing (73)";
                case 0x10074: return " Film unsupport (74)";
                case 0x10075: return " Film missing (75)";
                case 0x10076: return " Film out (76)";
                case 0x10077: return " Film error (77)";
                case 0x10078: return " Film error (78)";
                case 0x10079: return " Film unsupport (79)";
                case 0x1007A: return " Film installation error (7A)";
                //printer cmd error
                case 0x10101: return " The firmware command is not supported.";
                // Firmware command failures 0x10101 to 0x10107 carry full sentences without a hex
                // suffix.
                case 0x10102: return " The firmware command parameter is wrong.";
                case 0x10103: return " The firmware task is not created.";
                case 0x10104: return " The firmware command is rejected.";
                case 0x10105: return " The printer memory is full.";
                case 0x10106: return " Need authentication before processing command.";
                case 0x10107: return " Fail to update firmware.";
                //mag stripe error
                case 0x11001: return " Track data is empty.";
                case 0x11002: return " There is wrong character in track 1.";
                case 0x11003: return " There is wrong character in track 2.";
                case 0x11004: return " There is wrong character in track 3.";
                case 0x11005: return " Magnetic encoding module is not attached.";
                case 0x11006: return " Encoding magnetic stripe fail!";
                case 0x11007: return " The flipper module is not attached.";
                case 0x11008: return " The 600DPI feature is not enabled.";
                // Codes 0x11009 to 0x1100F name each of the seven non-empty combinations of tracks
                // 1, 2 and 3 that are empty.
                case 0x11009: return " Track 1 is empty.";
                case 0x1100A: return " Track 2 is empty.";
                case 0x1100B: return " Track 3 is empty.";
                case 0x1100C: return " Track 1,2 are empty.";
                case 0x1100D: return " Track 1,3 are empty.";
                case 0x1100E: return " Track 2,3 are empty.";
                case 0x1100F: return " Track 1,2,3 are empty.";
                //printer cmd error
                case 0x11011: return " Ribbon is not matched setting.";
                case 0x11012: return " The feature of printing non-standard length card is not enabled.";
                case 0x11013: return " The drawing text or image is outside the scope of the card.";
                case 0x11014: return " There is no card in printer.";
                case 0x11015: return " Please take out ribbon.";
                //mag stripe error
                case 0x11020: return " Magstripe is blank.";
                // Codes 0x11021 to 0x11027 follow the same seven-combination pattern for tracks
                // whose data has errors.
                case 0x11021: return " Track 1 data has errors.";
                case 0x11022: return " Track 2 data has errors.";
                case 0x11023: return " Track 3 data has errors.";
                case 0x11024: return " Track 1,2 data has errors.";
                case 0x11025: return " Track 1,3 data has errors.";
                case 0x11026: return " Track 2,3 data has errors.";
                case 0x11027: return " Track 1,2,3 data has errors.";
                //smart carder error
                case 0x11030: return " The smart card module is not attached.";
                // Smart card codes report a missing module or a failed position calibration.
                case 0x11031: return " Calibrate smart card position fail.";
                //firmware update error
                case 0x11040: return " The firmware file does not match the printer model.";
                // Firmware update codes separate a model mismatch from version comparisons, either
                // equal or already newer.
                case 0x11041: return " The current firmware version is the same as the firmware file.";
                case 0x11042: return " The current firmware version is newer than firmware file.";
                //printer warning
                case 0x20001: return " Ribbon low";
                // Card low levels run 3, 2 and 1 across 0x20002, 0x20005 and 0x20006, so the level
                // must be read from the text, not from code order.
                case 0x20002: return " Card low 3";
                case 0x20003: return " Waiting for card insertion";
                case 0x20004: return " Waiting for card removal";
                case 0x20005: return " Card low 2";
                case 0x20006: return " Card low 1";
                case 0x20009: return " Cleaning procedure recommended";
                case 0x2000A: return " Data undentified";
                case 0x20011: return " Magstripe is blank";
                case 0x20014: return " Magstripe data error";
                //win32 error
                default:      return new Win32Exception((int)lastErrorCode).Message;
            }
        }

        #endregion
    }
}
