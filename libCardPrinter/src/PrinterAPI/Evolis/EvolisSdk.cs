/*
 * Binds the native Evolis library's C functions for opening and closing a printer, reading its
 * state, positioning a card and reading the library version, and turns SDK return codes into
 * readable messages. The handle from OpenWithMode is the first argument of every other printer
 * call and must stay valid until Close. GetState and SetCardPos return int codes, which Evolis
 * maps through Helpers.
 */
using System;
using System.Runtime.InteropServices;

namespace libCardPrinter.PrinterAPI.Evolis
{
    /// <summary>
    /// Static and stateless; every printer call takes the handle explicitly.
    /// </summary>
    internal static class EvolisSdk
    {
        /// <summary>
        /// This is a bare library name, which the runtime's native library loading resolves to the
        /// platform's file; every import below uses it with the Cdecl calling convention.
        /// </summary>
        private const string LIBRARY = "evolis";

        /// <summary>
        /// The name is marshalled as an ANSI string, the DllImport default here. The returned
        /// pointer is the handle, and Evolis treats it as unopened when it is IntPtr.Zero.
        /// </summary>
        [DllImport(LIBRARY, EntryPoint = "evolis_open_with_mode", CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr OpenWithMode(string name, OpenMode mode);

        /// <summary>
        /// After this call the handle must not be passed again; Evolis resets its field to zero
        /// right after closing.
        /// </summary>
        [DllImport(LIBRARY, EntryPoint = "evolis_close", CallingConvention = CallingConvention.Cdecl)]
        public static extern void Close(IntPtr printer);

        /// <summary>
        /// Major and minor are passed by reference as the enums' underlying integer type, so
        /// callers must initialise them. The int result is a return code, and Evolis reads the
        /// state values only when that code maps to success.
        /// </summary>
        [DllImport(LIBRARY, EntryPoint = "evolis_get_state", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetState(IntPtr printer, ref MajorState major, ref MinorState minor);

        /// <summary>
        /// Returns an SDK return code; the position enum is passed as its integer value, so its
        /// numbering has to match the native one.
        /// </summary>
        [DllImport(LIBRARY, EntryPoint = "evolis_set_card_pos", CallingConvention = CallingConvention.Cdecl)]
        public static extern int SetCardPos(IntPtr printer, CardPos pos);

        /// <summary>
        /// Returns a pointer to a native ANSI string, which GetVersion reads but this code never
        /// frees.
        /// </summary>
        [DllImport(LIBRARY, EntryPoint = "evolis_version", CallingConvention = CallingConvention.Cdecl)]
        private static extern IntPtr GetSdkVersion();

        /// <summary>
        /// Marshal.PtrToStringAnsi returns null for a zero pointer, so a missing version gives an
        /// empty string instead of null.
        /// </summary>
        public static string GetVersion() => Marshal.PtrToStringAnsi(GetSdkVersion()) ?? "";

        /// <summary>
        /// Gives a fixed English description for each named return code. Ok also gets a message, so
        /// callers must check success separately rather than treating any message as an error.
        /// </summary>
        public static string GetSdkStatusMessage(ReturnCode code)
        {
            // Any value without a case here falls to the default arm, including an int from the
            // SDK that matches no enum member. There the enum's ToString gives the member name, or
            // the number for an unnamed value: if 9999 had no member, it would give "Unknown error
            // (9999)".
            return code switch
            {
                ReturnCode.Ok => "Everything is good",
                ReturnCode.Eundefined => "An undefined error occured",
                ReturnCode.Einternal => "An internal logic error occured",
                ReturnCode.Ecancelled => "The operation was cancelled before completion",
                ReturnCode.Edisabled => "The requested feature is currently disabled",
                ReturnCode.Eunsupported => "The requested feature is not supported by the library or the printer",
                ReturnCode.Eparams => "Some invalid parameters were provided to the API",
                ReturnCode.Etimeout => "A timeout occured during function call",
                ReturnCode.SessionEtimeout => "The printer reservation has expired",
                ReturnCode.SessionEbusy => "The printer is in use, session detected",
                ReturnCode.SessionDisabled =>
                    "The session management is disabled. See evolis_set_session_management()",
                ReturnCode.SessionFailed => "An error occured while trying to reserve the printer",
                ReturnCode.SessionEnabled =>
                    "The operation is not available when the session management is on.See evolis_set_session_management()",
                ReturnCode.PrintEdata => "Invalid input data, check images and settings",
                ReturnCode.PrintNeedaction =>
                    "The printer is not ready to print.Check ribbon, cover, feeder, etc",
                ReturnCode.PrintEmechanical => "A mechanical error happened during printing",
                ReturnCode.PrintWaitcardinsert => "Avansia only",
                ReturnCode.PrintWaitcardeject => "Avansia only",
                ReturnCode.PrintEunknownribbon => "The GRibbonType setting missing",
                ReturnCode.PrintEnoimage => "No image was provided",
                ReturnCode.PrintWsetting =>
                    "The settings were imported from the driver and at least one could not be read",
                ReturnCode.PrintEjob => "A print job was not created or has expired",
                ReturnCode.PrintEsession => "No session currently available",
                ReturnCode.LamEnocom =>
                    "The lamination module is missing or can't communicate with the printer",
                ReturnCode.LamEdevice => "The device is not a lamination module",
                ReturnCode.LamError => "The lamination module indicated an error",
                ReturnCode.LamEvalue =>
                    "The value used or returned by the lamination module doesn't match the expected format",
                ReturnCode.MagError => "Error reading or writing magnetic data",
                ReturnCode.MagEdata => "The data intended to be written to the magnetic track is not valid",
                ReturnCode.MagEblank => "The magnetic track is blank",
                ReturnCode.PrinterEnocom => "The printer is offline",
                ReturnCode.PrinterEreply => "The printer reply contains 'ERR'",
                ReturnCode.PrinterEother => "macOS only. USB printer in use by other software",
                ReturnCode.PrinterEbusy => "macOS only. CUPS is printing",
                ReturnCode.PrinterNostatus => "Statuses are disabled on the printer",
                ReturnCode.PrinterEmodel => "The printer model is invalid",
                ReturnCode.PrinterNetworkError => "An error occured during network operation",
                ReturnCode.PrinterNetworkEcert => "The certificate is invalid",
                ReturnCode.CardError => "An error occured during card movement",
                ReturnCode.CardEinsertion => "An error occured during card insertion",
                ReturnCode.SmartError => "An error occured during a smart operation",
                ReturnCode.SmartEnocom => "Failed to communicate with the PCSC reader",
                ReturnCode.SmartEnocard =>
                    "No smart card present to perform the reading / encoding operations",
                ReturnCode.SmartEbusy => "The card is already connected to a PCSC encoder",
                ReturnCode.SystemError => "An error occured during an internal OS process",
                ReturnCode.SystemEbusy => "The OS is currently busy",
                ReturnCode.SystemEfile => "An error occured during a filesystem operation",
                ReturnCode.SystemEnetwork => "An error occured during a network operation",
                ReturnCode.UserError => "Authentication failure",
                ReturnCode.UserEunidentified => "No user currently logged in, authentication required",
                ReturnCode.UserEunauthorized => "The user is not authorized to perform this action",
                ReturnCode.UserEtimeout => "The login session expired",
                ReturnCode.UserEinvalid => "Invalid login data was provided",
                ReturnCode.SandboxError => "An error occured during sandbox operation",
                ReturnCode.SandboxEbusy => "The sandbox is currently busy",
                ReturnCode.SvcEnocom => "Failed to communicate with the service",
                ReturnCode.SvcEreply => "Invalid service reply",
                ReturnCode.SvcError => "The service indicated an error",
                ReturnCode.SvcEdata => "The input data could not be send to the service",
                ReturnCode.SvcNoEvent => "No active event available for the printer",
                ReturnCode.SvcEevent => "The selected event is not active for the printer",
                ReturnCode.SvcEaction => "The selected action is not active for current printer event",
                ReturnCode.HttpReplyNotOk =>
                    "A reply was received with an HTTP error code (internal usage)",
                ReturnCode.HttpErequestError => "The HTTP request is invalid",
                ReturnCode.HttpEreplyFormat => "The received data didn't match the expected format",
                ReturnCode.HttpError => "An unexpected HTTP communication error occured",
                _ => $"Unknown error ({code.ToString()})"
            };
        }
    }
}
