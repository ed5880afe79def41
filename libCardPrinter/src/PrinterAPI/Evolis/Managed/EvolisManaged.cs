/*
 * Serves ICardPrinter for Evolis printers by sending text commands and status queries through
 * EvolisManagedSdk, which talks to a local service over a named pipe. Connect and Disconnect open
 * nothing and return fixed success responses; each real call is a separate request. After a
 * request, GetPrinterResponse turns the error message of the SDK's last reply into LastResponse,
 * so it must run after the request it reports on. The wait methods poll the status once a second
 * until the reply reads as success.
 */
using System.Threading;
using System.Threading.Tasks;
using libCardPrinter.Enums;
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Evolis.Managed
{
    internal class EvolisManaged : ICardPrinter
    {
        public PrinterResponse LastResponse { get; private set; } = PrinterResponse.Unknown();

        private readonly EvolisManagedSdk _sdk;

        /// <summary>
        /// Passed to the service as a string with each command; status queries do not send it.
        /// </summary>
        private const string TIMEOUT = "5000";

        public EvolisManaged(string printerName, string driverName)
        {
            DriverName = driverName;
            PrinterName = printerName;

            if (!driverName.StartsWith("Evolis", System.StringComparison.CurrentCultureIgnoreCase))
                throw new System.InvalidOperationException("The Evolis SDK is incompatible with '" + DriverName + "' devices.");

            _sdk = new EvolisManagedSdk();
        }

        /// <summary>
        /// Only the exact message "OK" is success, reported with code "0". Any other text becomes
        /// an error whose code and message are both that text, and that includes the empty message
        /// held before any request is sent.
        /// </summary>
        private PrinterResponse GetPrinterResponse()
        {
            var result = _sdk.LastResponse.Error.Message;

            LastResponse = (result == EvolisManagedSdk.RETURN_OK ?
                PrinterResponse.Success("0", result) :
                PrinterResponse.Error(result, result));

            return LastResponse;
        }

        private PrinterResponse SendCmd(string cmd)
        {
            _sdk.SendCommand(PrinterName, cmd, TIMEOUT);
            return GetPrinterResponse();
        }


        public string DriverName { get; }
        public string PrinterName { get; }


        public bool SdkSupports32Bits => true;
        public bool SdkSupports64Bits => true;
        public bool IsConnected => true;
        

        public PrinterResponse Connect()
        {
            return PrinterResponse.Success("0", "Printer connected");
        }

        public PrinterResponse Disconnect()
        {
            return PrinterResponse.Success("0", "Printer disconnected");
        }

        /// <summary>
        /// A positive reply error code becomes an Error status with the code as four lowercase hex
        /// digits, so 26 gives "001a". Otherwise ParseStatus turns the raw result into a warning or
        /// error number, also in hex, so WARN_COVER_OPEN gives "0009" and no flags give "0000".
        /// This branch returns the Success level, and a result without exactly one colon makes
        /// ParseStatus throw.
        /// </summary>
        public PrinterStatus GetPrinterStatus()
        {
            string result = _sdk.GetStatus(PrinterName);
            GetPrinterResponse();

            if (_sdk.LastResponse.Error.Code > 0)
                return PrinterStatus.Error(_sdk.LastResponse.Error.Code.ToString("x4"), _sdk.LastResponse.Error.Message);
         
            return PrinterStatus.Success(
                EvolisManagedSdk.ParseStatus(result).ToString("x4"),
                result);
        }


        public string GetSdkVersion()
        {
            return "1.3.0-ESPF";
        }

        public PrinterResponse MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding)
        {
            string command;

            switch (dest)
            {
                case MoveDestination.ContactlessEncoding:
                    command = EvolisManagedSdk.CMD_MOVE_CARD_CONTACTLESS;
                    break;
                case MoveDestination.ChipEncoding:
                    command = EvolisManagedSdk.CMD_MOVE_CARD_CHIP;
                    break;
                case MoveDestination.MagneticEncoding:
                    throw new System.NotSupportedException();
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(dest));
            }

            return SendCmd(command);
        }

        public PrinterResponse MoveCard(string source, string target)
        {
            throw new System.NotSupportedException("This printer model does not support the generic move command.");
        }

        public PrinterResponse EjectCard(EjectDestination dest = EjectDestination.Eject)
        {
            string command;
            switch (dest)
            {
                case EjectDestination.Eject:
                    command = EvolisManagedSdk.CMD_MOVE_CARD_EJECT;
                    break;
                case EjectDestination.Reject:
                    command = EvolisManagedSdk.CMD_MOVE_CARD_REJECT;
                    break;
                default:
                    throw new System.ArgumentOutOfRangeException(nameof(dest));
            }

            return SendCmd(command);
        }
        /// <summary>
        /// The first GetPrinterResponse reports the reply to whatever request came before, and it
        /// is the result when timeout is zero or negative. Each pass queries the status and stops
        /// on an Info-level response, which means the reply error message was "OK". Otherwise it
        /// sleeps one second, so a printer that never answers OK costs about timeout seconds.
        /// </summary>
        public PrinterResponse WaitPrinterReady(int timeout)
        {
            var result = GetPrinterResponse();

            for (var i = 0; i < timeout; i++)
            {
                _sdk.GetStatus(PrinterName);
                result = GetPrinterResponse();

                if (result.Level == ResponseLevel.Info) break;
                Thread.Sleep(1000);
            }

            return result;
        }

        /// <summary>
        /// The loop also stops once cancellation is seen after a poll; cancellation during the
        /// delay makes Task.Delay throw TaskCanceledException instead of returning.
        /// </summary>
        public async Task<PrinterResponse> WaitPrinterReadyAsync(int timeout, CancellationToken ct)
        {
            var result = GetPrinterResponse();
            for (var i = 0; i < timeout; i++)
            {
                _sdk.GetStatus(PrinterName);
                result = GetPrinterResponse();
                if (result.Level == ResponseLevel.Info || ct.IsCancellationRequested) break;
                await Task.Delay(1000, ct);
            }

            return result;
        }
    }
}
