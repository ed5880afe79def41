/*
 * Turns return codes from the Evolis SDK into readable English text for messages and logs. One
 * static method does the mapping with a single switch expression. It holds no state and calls
 * nothing else, so it needs no order of calls and can be used from any thread. Codes are grouped
 * by area: network, smart card, OS, authentication, sandbox, service, HTTP, printer and general.
 * The groups share nothing but the fallback arm.
 */
using Evolis;

namespace libCardPrinter.PrinterAPI.Evolis.Direct;

// The SDK's return codes, which the enclosing namespace's ReturnCode would hide.
using ReturnCode = global::Evolis.ReturnCode;

/// <summary>
/// Static and stateless, so there is nothing to create, configure or dispose before asking it for a
/// message.
/// </summary>
internal static class EvolisDirectSdk {
    /// <summary>
    /// Returns a non-null string for every ReturnCode value and never throws. SUCCESS also gets its
    /// own text, so a caller that wants to report only failures must check the code itself. Two
    /// codes, LAMINATION_REQUEST_FAILED and LAMINATION_NOT_DONE, share the same text, so logs that
    /// must tell them apart should record the code as well. The texts are fixed English strings
    /// with no localization. Several name native SDK functions such as
    /// evolis_set_session_management directly.
    /// </summary>
    public static string GetSdkStatusMessage(ReturnCode code) {
        // Each arm is a constant pattern on a distinct enum member, so reordering the arms does
        // not change any result. The discard arm catches every value that has no arm here. A
        // member the enum names but this switch lacks shows up by its name, as in Unknown error
        // (NAME). A raw number with no enum name shows up as digits, so 9999 gives Unknown error
        // (9999). A code added to the SDK therefore needs its own arm here to get a real message.
        return code switch {
            ReturnCode.NETWORK_ERROR => "An error occured during network operation",
            ReturnCode.INVALID_CERTIFICATE => "The certificate is invalid",

            ReturnCode.CARD_MOVEMENT_FAILED => "An error occured during card movement",
            ReturnCode.CARD_INSERTION_FAILED => "An error occured during card insertion",
            ReturnCode.SMART_OPERATION_FAILED => "An error occured during a smart operation",

            ReturnCode.PCSC_COMM_ERROR => "Failed to communicate with the PCSC reader",
            ReturnCode.NO_SMART_CARD => "No smart card present to perform the reading / encoding operations",
            ReturnCode.SMART_CARD_ALREADY_CONNECTED => "The card is already connected to a PCSC encoder",

            ReturnCode.OS_ERROR => "An error occured during an internal OS process",
            ReturnCode.OS_BUSY => "The OS is currently busy",
            ReturnCode.OS_FS_ERROR => "An error occured during a filesystem operation",
            ReturnCode.OS_NETWORK_ERROR => "An error occured during a network operation",

            ReturnCode.AUTHENTICATION_FAILED => "Authentication failure",
            ReturnCode.NOT_LOGGED_IN => "No user currently logged in, authentication required",
            ReturnCode.NOT_AUTHORIZED => "The user is not authorized to perform this action",
            ReturnCode.AUTHENTICATION_TIMEOUT => "The login session expired",
            ReturnCode.INVALID_LOGIN_DATA => "Invalid login data was provided",

            ReturnCode.SANDBOX_ERROR => "An error occured during sandbox operation",
            ReturnCode.SANDBOX_BUSY => "The sandbox is currently busy",

            ReturnCode.SERVICE_COMM_ERROR => "Failed to communicate with the service",
            ReturnCode.INVALID_SERVICE_REPLY => "Invalid service reply",
            ReturnCode.SERVICE_ERROR => "The service indicated an error",
            ReturnCode.SERVICE_INVALID_INPUT => "The input data could not be send to the service",
            ReturnCode.UNKNOWN_EVENT => "No active event available for the printer",
            ReturnCode.NOT_ACTIVE_EVENT => "The selected event is not active for the printer",
            ReturnCode.NOT_ACTIVE_ACTION => "The selected action is not active for current printer event",

            ReturnCode.HTTP_INVALID_REQUEST => "The HTTP request is invalid",
            ReturnCode.HTTP_INVALID_REPLY => "The received data didn't match the expected format",
            ReturnCode.HTTP_CLIENT_ERROR => "An unexpected HTTP communication error occured",
            ReturnCode.HTTP_ERROR => "A reply was received with an HTTP error code (internal usage)",

            ReturnCode.MODEL_INVALID => "The printer model is invalid",
            ReturnCode.RESULT => "Statuses are disabled on the printer",
            ReturnCode.CUPS_BLOCKED => "macOS only. CUPS is printing",
            ReturnCode.USB_IN_USE => "macOS only. USB printer in use by other software",
            ReturnCode.ERR => "The printer reply contains 'ERR'",
            ReturnCode.OFFLINE => "The printer is offline",
            ReturnCode.MAGNETIC_TRACK_IS_BLANK => "The magnetic track is blank",
            ReturnCode.MAGNETIC_INVALID_DATA => "The data intended to be written to the magnetic track is not valid",
            ReturnCode.MAGNETIC_ERROR => "Error reading or writing magnetic data",
            ReturnCode.LAM_INVALID_DATA => "The value used or returned by the lamination module doesn't match the expected format",
            ReturnCode.LAM_ERROR => "The lamination module indicated an error",
            ReturnCode.LAM_NOT_LAMINATING_MODULE => "The device is not a lamination module",
            ReturnCode.LAM_MODULE_ERROR => "The lamination module is missing or can't communicate with the printer",
            ReturnCode.NO_SESSION => "No session currently available",
            ReturnCode.EXPIRED_PRINT_JOB => "A print job was not created or has expired",
            ReturnCode.INVALID_DRIVER_DATA => "The settings were imported from the driver and at least one could not be read",
            ReturnCode.NO_IMAGE => "No image was provided",
            ReturnCode.GRIBBONTYPE_MISSING => "The GRibbonType setting missing",
            ReturnCode.LAMINATION_REQUEST_FAILED => "Avansia only",
            ReturnCode.LAMINATION_NOT_DONE => "Avansia only",
            ReturnCode.PRINTING_MECHANICAL_ERROR => "A mechanical error happened during printing",
            ReturnCode.PRINTING_PRINTER_NOT_READY => "The printer is not ready to print.Check ribbon, cover, feeder, etc",
            ReturnCode.PRINTING_INVALID_INPUT => "Invalid input data, check images and settings",
            ReturnCode.NOT_ALLOWED => "The operation is not available when the session management is on.See evolis_set_session_management()",
            ReturnCode.NOT_RESERVED => "An error occured while trying to reserve the printer",
            ReturnCode.NEED_SESSION_MANAGER => "The session management is disabled. See evolis_set_session_management()",
            ReturnCode.IN_USE => "The printer is in use, session detected",
            ReturnCode.RESERVATION_EXPIRED => "The printer reservation has expired",
            ReturnCode.END_SESSION => "End of session",
            ReturnCode.NO_END_SESSION => "Cannot end session",
            ReturnCode.TIMEOUT => "A timeout occured during function call",

            ReturnCode.INVALID => "Some invalid parameters were provided to the API",
            ReturnCode.UNSUPPORTED => "The requested feature is not supported by the library or the printer",
            ReturnCode.DISABLED => "The requested feature is currently disabled",
            ReturnCode.CANCELLED => "The operation was cancelled before completion",
            ReturnCode.NO_LOGIC => "An internal logic error occured",
            ReturnCode.UNDEFINED => "An undefined error occured",
            ReturnCode.SUCCESS => "Everything is good",
            _ => $"Unknown error ({code.ToString()})"
        };
    }
}
