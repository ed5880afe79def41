namespace libCardPrinter.PrinterAPI.Evolis;
using System.Linq;

/// <summary>
/// Ok (0) is the only success code. Errors are negative and grouped by subsystem: -1 to -7 general,
/// -10s session, -20s print, -40s laminator, -50s magnetic, -60s printer, -80s network, -200s card,
/// -300s smart device, -500s system, -600s user, -700s sandbox, -10000s remote control and -20000s
/// HTTP. Helpers.MapReturnCode casts raw integers to this enum, so each value must match the SDK's
/// numbering exactly. A value removed here would map to Eundefined.
/// </summary>
enum ReturnCode
{
	/// <summary>
	/// All right!
	/// </summary>
	Ok = 0,
	/// <summary>
	/// Unknown error
	/// </summary>
	Eundefined = -1,
	/// <summary>
	/// Internal software error
	/// </summary>
	Einternal = -2,
	/// <summary>
	/// Method call has been cancelled
	/// </summary>
	Ecancelled = -3,
	/// <summary>
	/// Method is disabled
	/// </summary>
	Edisabled = -4,
	/// <summary>
	/// Method is not supported with this object properties
	/// </summary>
	Eunsupported = -5,
	/// <summary>
	/// Contextual properties forbid the operation
	/// </summary>
	Eparams = -6,
	/// <summary>
	/// Method has timed out
	/// </summary>
	Etimeout = -7,

	/// <summary>
	/// Method or the session associated with the object has timed out
	/// </summary>
	SessionEtimeout = -10,
	/// <summary>
	/// Session associated with the object is busy
	/// </summary>
	SessionEbusy = -11,
	/// <summary>
	/// Session associated with the object is closed
	/// </summary>
	SessionDisabled = -12,
	/// <summary>
	/// Method has failed with session error
	/// </summary>
	SessionFailed = -13,
	/// <summary>
	/// Session associated with the object has not been setup properly
	/// </summary>
	SessionEnabled = -14,

	/// <summary>
	/// Wrong data format
	/// </summary>
	PrintEdata = -20,
	/// <summary>
	/// An action must be done to continue printing: see printer status for details
	/// </summary>
	PrintNeedaction = -21,
	/// <summary>
	/// A mechanical error (jam) has been detected by the printer
	/// </summary>
	PrintEmechanical = -22,
	/// <summary>
	/// An action waiting for a card insertion has timed out
	/// </summary>
	PrintWaitcardinsert = -23,
	/// <summary>
	/// An action waiting for a card ejection has timed out
	/// </summary>
	PrintWaitcardeject = -24,
	/// <summary>
	/// The printer encountered an unknown type or version of ribbon
	/// </summary>
	PrintEunknownribbon = -25,
	/// <summary>
	/// Monochrome printing requested but no image found
	/// </summary>
	PrintEnoimage = -26,
	/// <summary>
	/// Incorrect usage of print settings
	/// </summary>
	PrintWsetting = -27,
	/// <summary>
	/// Job operation not allowed in that context
	/// </summary>
	PrintEjob = -28,
	/// <summary>
	/// Print session operation not allowed in that context
	/// </summary>
	PrintEsession = -29,

	/// <summary>
	/// Communication problem with the laminator device
	/// </summary>
	LamEnocom = -40,
	/// <summary>
	/// The laminator device is not handled or not installed
	/// </summary>
	LamEdevice = -41,
	/// <summary>
	/// The laminator device has encountered an error
	/// </summary>
	LamError = -42,
	/// <summary>
	/// The laminator settings are incorrect
	/// </summary>
	LamEvalue = -43,

	/// <summary>
	/// Error during magnetic encoding operation
	/// </summary>
	MagError = -50,
	/// <summary>
	/// Incorrect data
	/// </summary>
	MagEdata = -51,
	/// <summary>
	/// No data on magnetic stripe: blank card?
	/// </summary>
	MagEblank = -52,

	/// <summary>
	/// Communication problem with the printer
	/// </summary>
	PrinterEnocom = -60,
	/// <summary>
	/// The printer did not reply as expected
	/// </summary>
	PrinterEreply = -61,
	/// <summary>
	/// Other errors
	/// </summary>
	PrinterEother = -62,
	/// <summary>
	/// The printer is busy (over USB for example)
	/// </summary>
	PrinterEbusy = -63,
	/// <summary>
	/// The printer did not return any status at all
	/// </summary>
	PrinterNostatus = -64,
	/// <summary>
	/// No specific setting or feature defined for this printer model
	/// </summary>
	PrinterEmodel = -65,

	/// <summary>
	/// The network printer reported an error during TCP/IP communication or an interrupted TCP/IP connection; this error can occurr with either a TLS secure or a non-secure TCP/IP connection
	/// </summary>
	PrinterNetworkError = -80,
	/// <summary>
	/// A TLS secure connection was to be established, but authentication of the network printer certificate failed
	/// </summary>
	PrinterNetworkEcert = -81,

	/// <summary>
	/// Card error as reported by the printer
	/// </summary>
	CardError = -200,
	/// <summary>
	/// The card was not inserted in the printer
	/// </summary>
	CardEinsertion = -201,

	/// <summary>
	/// Error related with external smart device
	/// </summary>
	SmartError = -300,
	/// <summary>
	/// Communication problem with Evolis Secure Data service
	/// </summary>
	SmartEnocom = -301,
	/// <summary>
	/// Data told not found in Evolis Secure Data service
	/// </summary>
	SmartEnocard = -302,
	/// <summary>
	/// External smart device is busy so the operation cannot be performed
	/// </summary>
	SmartEbusy = -303,

	/// <summary>
	/// Error related with user and runtime environment
	/// </summary>
	SystemError = -500,
	/// <summary>
	/// SDK objects busy so the intended operation cannot be performed
	/// </summary>
	SystemEbusy = -501,
	/// <summary>
	/// Access to a mandatory file or device failed
	/// </summary>
	SystemEfile = -502,
	/// <summary>
	/// Network problem occurred
	/// </summary>
	SystemEnetwork = -503,

	/// <summary>
	/// HTTP error
	/// </summary>
	UserError = -600,
	/// <summary>
	/// The user is not identified so the intended operation cannot be performed
	/// </summary>
	UserEunidentified = -601,
	/// <summary>
	/// The user is not authorized to perform the intended operation
	/// </summary>
	UserEunauthorized = -602,
	/// <summary>
	/// The intended operation could not be completed in time
	/// </summary>
	UserEtimeout = -603,
	/// <summary>
	/// The parameters values are not allowed
	/// </summary>
	UserEinvalid = -604,

	/// <summary>
	/// Error related with Evolis SDK sandbox
	/// </summary>
	SandboxError = -700,
	/// <summary>
	/// Sandbox objects are busy
	/// </summary>
	SandboxEbusy = -701,

	/// <summary>
	/// Remote control - Communication issue with cloud server
	/// </summary>
	SvcEnocom = -10000,
	/// <summary>
	/// Remote control - Error with device while processing data sent by the cloud server
	/// </summary>
	SvcEreply = -10001,
	/// <summary>
	/// Remote control - Incorrect or immediate error returned by the cloud server during data processing
	/// </summary>
	SvcError = -10002,
	/// <summary>
	/// Remote control - Incorrect data format in the command file sent to the device
	/// </summary>
	SvcEdata = -10003,
	/// <summary>
	/// Remote control - No event was received from the cloud server
	/// </summary>
	SvcNoEvent = -10004,
	/// <summary>
	/// Remote control - the event received from the cloud server has some errors (unknown type or version)
	/// </summary>
	SvcEevent = -10005,
	/// <summary>
	/// Remote control - Error during action processing
	/// </summary>
	SvcEaction = -10006,

	/// <summary>
	/// HTTP REST - Reply was not OK
	/// </summary>
	HttpReplyNotOk = -20000,
	/// <summary>
	/// HTTP REST - A flow error has been reported by libcurl
	/// </summary>
	HttpErequestError = -20001,
	/// <summary>
	/// HTTP REST - Unreadable (and invalid) JSON data in HTTP reply
	/// </summary>
	HttpEreplyFormat = -20002,
	/// <summary>
	/// HTTP REST - Other error
	/// </summary>
	HttpError = -20500
};
