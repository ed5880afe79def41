/*
 * Declares the native magapi.dll entry points for driving a Magicard card printer: opening and
 * closing an SDK session, querying status, SDK version, printer type and connection type, and
 * feeding, ejecting or moving a card. A session starts with the public OpenSession, which builds a
 * printer device context through gdi32 CreateDC and hands it to the native ID_OpenSession. The
 * session handle it returns is passed to every card and query call, and CloseSession ends it.
 * Integer results are compared against the constants here and turned into text by GetErrorMessage.
 */
using System;
using System.Runtime.InteropServices;

namespace libCardPrinter.PrinterAPI.Magicard
{
    #nullable disable

    /// <summary>
    /// P/Invoke bindings for magapi.dll plus the gdi32 call that makes the device context the SDK
    /// session is opened on.
    /// </summary>
    internal static class MagicardSdk
    {
        #region Constants & Data Structures

        /// <summary>
        /// Every import below binds to this library name, so the DLL must be on the process's
        /// search path when the first call is made, or the runtime throws DllNotFoundException.
        /// </summary>
        private const string DLL_NAME = "magapi.dll";
        
        // Status messages
        public const int STATUS_READY   =  0;
        /// <summary>
        /// The status values are non-negative and the return codes below are zero or negative, so
        /// zero is the only value shared by the two tables.
        /// </summary>
        public const int STATUS_BUSY    =  1;
        public const int STATUS_ERROR   =  2;
        public const int STATUS_OFFLINE =  3;
        // Return values
        public const int RETURN_SUCCESS              =  0;
        /// <summary>
        /// Each failure code is negative, from -1 down to -17, and only RETURN_SUCCESS is zero.
        /// </summary>
        public const int RETURN_TIMEOUT              = -1;
        public const int RETURN_ERROR                = -2;
        public const int RETURN_PRINTER_ERROR        = -3;
        public const int RETURN_DRIVER_NOT_COMPLIANT = -4;
        public const int RETURN_OPEN_PRINTER_ERROR   = -5;
        public const int RETURN_REMOTE_COMM_ERROR    = -6;
        public const int RETURN_LOCAL_COMM_ERROR     = -7;
        public const int RETURN_SPOOLER_NOT_EMPTY    = -8;
        public const int RETURN_REMOTE_COMM_IN_USE   = -9;
        public const int RETURN_LOCAL_COMM_IN_USE    = -10;
        public const int RETURN_PARAM_ERROR          = -11;
        public const int RETURN_INVALID_SESSION      = -12;
        public const int RETURN_MORE_DATA            = -13;
        public const int RETURN_INVALID_PRINTER      = -14;
        public const int RETURN_INVALID_ACTION       = -15;
        public const int RETURN_READ_ERROR           = -16;
        public const int RETURN_WRITE_ERROR          = -17;
        // Port types
        public const int PORT_UNKNOWN = 0;
        /// <summary>
        /// The values skip 2, so a ConnectionType result of 2 matches none of these names.
        /// </summary>
        public const int PORT_USB     = 1;
        public const int PORT_ETH     = 3;
        public const int PORT_FILE    = 4;

        // Magicard Rio Contactless/Chip encoder position
        public const int POS_CONTACTLESS_ENCODE = 1;
        public const int POS_CHIP_ENCODE        = 0;
        #endregion


        #region Eject

        [DllImport(DLL_NAME, EntryPoint = "ID_FeedCard")]
        public static extern int FeedCard(IntPtr session, byte mode, byte param);

        [DllImport(DLL_NAME, EntryPoint = "ID_EjectCard")]
        public static extern int EjectCard(IntPtr session);

        /// <summary>
        /// The position is marshalled as one unsigned byte, so each CardPosition value must fit in
        /// 0 to 255 whatever the enum's underlying type is.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "ID_MoveCard")]
        public static extern int MoveCard(
            IntPtr session,
            [In, MarshalAs(UnmanagedType.U1)] CardPosition position);

        #endregion


        [DllImport(DLL_NAME, EntryPoint = "ID_CloseSession")]
        public static extern int CloseSession(IntPtr session);

        /// <summary>
        /// CreateDC returns IntPtr.Zero when it cannot make the context. That zero handle is still
        /// passed on, so such a failure shows only through the SDK's return code, and session is
        /// then whatever the native call writes.
        /// </summary>
        public static int OpenSession(string printerName, out IntPtr session)
        {
            // No option bits are set.
            const byte flags = 0x00;
            
            // Makes a printer device context through the WINSPOOL driver. The SDK opens its
            // session on that DC rather than on a printer name.
            var hdc = CreateDC("WINSPOOL", printerName, null, IntPtr.Zero);
            // The argument types (IntPtr, out IntPtr, byte) select the private extern overload
            // rather than this method.
            return OpenSession(hdc, out session, flags);
        }

        /// <summary>
        /// This overload is private, so callers must go through the printer-name overload, which
        /// makes the device context first.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "ID_OpenSession")]
        private static extern int OpenSession(IntPtr hdc, out IntPtr session, byte flags);

        [DllImport(DLL_NAME, EntryPoint = "ID_PrinterStatus")]
        public static extern int PrinterStatus(IntPtr session);

        [DllImport(DLL_NAME, EntryPoint = "ID_SDKVersion")]
        public static extern int GetVersion(IntPtr session, ref SdkVersion version);

        /// <summary>
        /// The native integer result is returned directly as the PrinterType enum without a range
        /// check.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "ID_PrinterType")]
        public static extern PrinterType GetPrinterType(IntPtr session);

        [DllImport(DLL_NAME, EntryPoint = "ID_ConnectionType")]
        public static extern int ConnectionType(IntPtr session);

        
        #region winapi DC

        /// <summary>
        /// With no CharSet given, the name and strings use ANSI marshalling, so the ANSI export of
        /// CreateDC is bound.
        /// </summary>
        [DllImport("gdi32.dll", EntryPoint = "CreateDC")]
        private static extern IntPtr CreateDC(string driver, string device, string output, IntPtr initData);

        #endregion

        /// <summary>
        /// Maps return codes, plus the positive values 3 and 254, to text. Any other code is echoed
        /// in the fallback message.
        /// </summary>
        public static string GetErrorMessage(int errorCode)
        {
            // STATUS_OFFLINE sits in the same switch as the return codes, so 3 reads as offline
            // whichever call produced it, while other status values fall through. For example,
            // STATUS_BUSY (1) gives "Unknown Error '1'".
            switch (errorCode)
            {
                case RETURN_SUCCESS:              return "Success";
                case RETURN_TIMEOUT:              return "Timeout";
                case RETURN_ERROR:                return "Other SDK Error.";
                case RETURN_PRINTER_ERROR:        return "The printer has aborted the operation, due to an error.";
                case RETURN_DRIVER_NOT_COMPLIANT: return "Non compliant driver.";
                case RETURN_OPEN_PRINTER_ERROR:   return "Failed to open the printer for the given DC.";
                case RETURN_REMOTE_COMM_ERROR:    return "Remote communication error.";
                case RETURN_LOCAL_COMM_ERROR:     return "Local communication error.";
                case RETURN_SPOOLER_NOT_EMPTY:    return "Spooler is not empty.";
                case RETURN_REMOTE_COMM_IN_USE:   return "Remote communication is in use.";
                case RETURN_LOCAL_COMM_IN_USE:    return "Local communication is in use.";
                case RETURN_PARAM_ERROR:          return "Invalid parameter.";
                case RETURN_INVALID_SESSION:      return "Invalid session.";
                case RETURN_MORE_DATA:            return "Buffer presented is to small.";
                case RETURN_INVALID_PRINTER:      return "Invalid printer.";
                case RETURN_INVALID_ACTION:       return "Invalid action.";
                case RETURN_READ_ERROR:           return "Read error";
                case RETURN_WRITE_ERROR:          return "Write error";
                case STATUS_OFFLINE:              return "The printer is offline";
                case 254:                         return "There are no cards left";
                // A code outside the table, for example -20, gives "Unknown Error '-20'".
                default:                          return $"Unknown Error '{errorCode}'";
            }
        }
    }
}
