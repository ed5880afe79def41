/*
 * Drives an Evolis printer through the vendor SDK's Connection object, behind the ICardPrinter
 * interface. Connect opens the connection that every other call reads, and Disconnect closes and
 * clears it. Calls made without a connection return an SDK error response rather than throwing.
 * After each command, SetLastResponse reads the SDK's last error and then the printer state and
 * stores the outcome in LastResponse, which each public method also returns. Card moves map the
 * library's destination enums to SDK card positions, and the wait methods poll the printer state
 * once a second.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Evolis;
using libCardPrinter.Enums;
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Evolis.Direct
{
    // The SDK's own types, which the enclosing namespace's enums of the same names would hide.
    using CardPos = global::Evolis.CardPos;
    using OpenMode = global::Evolis.OpenMode;
    using ReturnCode = global::Evolis.ReturnCode;

    internal class EvolisDirect : ICardPrinter
    {
        private Connection _connection;
        /// <summary>
        /// Holds the Unknown error response until the first call that sets it.
        /// </summary>
        public PrinterResponse LastResponse { get; private set; } = PrinterResponse.Unknown();

        public EvolisDirect(string printerName, string driverName)
        {
            DriverName = driverName;
            PrinterName = printerName;

            // The check ignores case, so a driver named "evolis printer" passes; both name
            // properties are already set when the exception is thrown.
            if (!driverName.StartsWith("Evolis", StringComparison.CurrentCultureIgnoreCase))
                throw new InvalidOperationException("The Evolis SDK is incompatible with '" + DriverName + "' devices.");
        }

        public string DriverName { get; }
        public string PrinterName { get; }

        public bool SdkSupports32Bits => true;
        public bool SdkSupports64Bits => true;
        public bool IsConnected => true;

        /// <summary>
        /// Builds LastResponse in three steps and stops at the first failure. No connection gives a
        /// fixed SDK error code, a pending SDK error is reported next, and otherwise the printer
        /// state decides. READY with any minor state counts as success, with the major state as the
        /// code and the minor state as the message; every other major state is an error.
        /// </summary>
        private void SetLastResponse()
        {
            if (_connection == null)
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return;
            }

            var res = _connection.GetLastError();
            if (res != ReturnCode.OK)
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage(res));
                return;
            }

            if (!_connection.GetState(out State state))
            {
                // The error is read again, since the failed state read sets its own.
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage(_connection.GetLastError()));
                return;
            }

            var major = state.GetMajorState();
            var minor = state.GetMinorState();

            if (major == State.MajorState.READY)
            {
                LastResponse = PrinterResponse.Success(major.ToString(), minor.ToString());
                return;
            }

            LastResponse = PrinterResponse.Error(major.ToString(), minor.ToString());
        }

        public PrinterResponse Connect()
        {
            // An earlier connection is closed before the new one replaces it.
            _connection?.Close();
            _connection = new Connection(PrinterName, OpenMode.NORMAL);
            SetLastResponse();
            return LastResponse;
        }

        public PrinterResponse Disconnect()
        {
            // The closed connection is dropped after its last status read, so later calls report no
            // connection.
            _connection?.Close();
            SetLastResponse();
            _connection = null;
            return LastResponse;
        }

        /// <summary>
        /// Returns the code, message and level of LastResponse wrapped in a PrinterStatus whose
        /// Values dictionary is empty.
        /// </summary>
        public PrinterStatus GetPrinterStatus()
        {
            SetLastResponse();
            return new PrinterStatus(LastResponse.Code, LastResponse.Message, LastResponse.Level);
        }

        public string GetSdkVersion()
        {
            return global::Evolis.Evolis.GetVersion();
        }

        /// <summary>
        /// The connection check comes before the switch, so without a connection even the magnetic
        /// destination returns the error response instead of throwing NotSupportedException.
        /// </summary>
        public PrinterResponse MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding)
        {
            if (_connection == null)
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return LastResponse;
            }

            CardPos result;
            switch (dest)
            {
                case MoveDestination.ContactlessEncoding:
                    result = CardPos.AT_RF_ENC_POS;
                    break;
                case MoveDestination.ChipEncoding:
                    result = CardPos.AT_CONTACT_ENC_POS;
                    break;
                case MoveDestination.MagneticEncoding:
                    throw new NotSupportedException();
                default:
                    throw new ArgumentOutOfRangeException(nameof(dest));
            }

            // A refused move reports the same fixed SDK code used when no connection exists; a
            // successful move is followed by the full status read.
            if (!_connection.SetCardPos(result))
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return LastResponse;
            }

            SetLastResponse();
            return LastResponse;
        }

        public PrinterResponse MoveCard(string source, string target)
        {
            throw new NotSupportedException("This printer model does not support the generic move command.");
        }

        /// <summary>
        /// Follows the same flow as MoveCard: connection check, enum to card position, SDK move,
        /// then a status read.
        /// </summary>
        public PrinterResponse EjectCard(EjectDestination dest = EjectDestination.Eject)
        {
            if (_connection == null)
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return LastResponse;
            }

            CardPos result;
            switch (dest)
            {
                case EjectDestination.Eject:
                    result = CardPos.AT_EJECT_POS;
                    break;
                case EjectDestination.Reject:
                    result = CardPos.AT_REJECT_POS;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(dest));
            }

            if (!_connection.SetCardPos(result))
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return LastResponse;
            }

            SetLastResponse();
            return LastResponse;
        }
        
        /// <summary>
        /// Polls at most timeout times with a one-second sleep after each poll, so timeout is
        /// roughly a number of seconds. With timeout 3 and a printer that never becomes ready,
        /// three state reads and three sleeps happen before the final status read. A zero or
        /// negative timeout skips polling and returns the plain status. Success here needs READY
        /// together with the SUBMINOR_READY minor state, which is stricter than SetLastResponse.
        /// </summary>
        public PrinterResponse WaitPrinterReady(int timeout)
        {
            if (_connection == null)
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return LastResponse;
            }

            for (var i = 0; i < timeout; i++)
            {
                if (!_connection.GetState(out State state))
                {
                    var res = _connection.GetLastError();
                    LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage(res));
                    return LastResponse;
                }

                var major = state.GetMajorState();
                var minor = state.GetMinorState();

                if (major == State.MajorState.READY && minor == State.MinorState.SUBMINOR_READY)
                {
                    LastResponse = PrinterResponse.Success(major.ToString(), minor.ToString());
                    return LastResponse;
                }

                Thread.Sleep(1000);
            }

            // Reached when the loop runs out; the result then comes from the state read and can
            // still be success when the printer is READY with another minor state.
            SetLastResponse();
            return LastResponse;
        }

        /// <summary>
        /// Polls like WaitPrinterReady. Cancellation seen before a poll ends the loop and returns
        /// the current status, while cancellation during the delay makes Task.Delay throw
        /// TaskCanceledException to the caller.
        /// </summary>
        public async Task<PrinterResponse> WaitPrinterReadyAsync(int timeout, CancellationToken ct)
        {
            if (_connection == null)
            {
                LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage((ReturnCode)(-60)));
                return LastResponse;
            }

            for (var i = 0; i < timeout; i++)
            {
                if (ct.IsCancellationRequested) break;

                if (!_connection.GetState(out State state))
                {
                    var res = _connection.GetLastError();
                    LastResponse = PrinterResponse.Error("SDK-Error", EvolisDirectSdk.GetSdkStatusMessage(res));
                    return LastResponse;
                }

                var major = state.GetMajorState();
                var minor = state.GetMinorState();

                if (major == State.MajorState.READY && minor == State.MinorState.SUBMINOR_READY)
                {
                    LastResponse = PrinterResponse.Success(major.ToString(), minor.ToString());
                    return LastResponse;
                }

                if (!ct.IsCancellationRequested)
                    await Task.Delay(1000, ct);
            }
            
            SetLastResponse();
            return LastResponse;
        }
    }
}
