/*
 * Translates Evolis SDK results into this library's types. MapReturnCode turns a raw integer
 * return code into a Response holding a severity, a message and a DeviceStatus. MapMajorState and
 * MapMinorState turn the two parts of a device state into a ResponseKind and a DeviceStatus flag.
 * The methods share no state and can be called in any order. Each mapping is many-to-one, so
 * several Evolis values collapse onto the same status, and any value not listed falls back to
 * DeviceStatus.Unknown or ResponseKind.Error.
 */
namespace libCardPrinter.PrinterAPI.Evolis;
using System;
using libCardPrinter.Printer;

internal static class Helpers
{
    /// <summary>
    /// Builds the Response for one SDK call result. For example, code 0 gives Info, the Ok message
    /// and Ready, while code -22 gives Error, the PrintEmechanical message and Unknown, because
    /// that code has no entry in the status switch below.
    /// </summary>
    public static Response MapReturnCode(int code)
    {
            /* Translate Evolis ReturnCode to libCardPrinter Response*/
            ReturnCode returnCode = ReturnCode.Eundefined;
            // Codes that are not members of ReturnCode, such as -8 or any positive value, stay
            // Eundefined, so their message and status come from Eundefined while the kind below
            // still uses the raw code.
            if (Enum.IsDefined(typeof(ReturnCode), code))
            {
                returnCode = (ReturnCode)code;
            }
            
            // Severity depends only on the raw integer: zero is Info and every other value,
            // defined or not, is Error; this method never produces Warning.
            var type = code == 0 ? ResponseKind.Info : ResponseKind.Error;
            // The message is looked up from the normalised ReturnCode rather than the raw integer,
            // so all undefined codes share one message.
            var message = EvolisSdk.GetSdkStatusMessage(returnCode);
            // Groups related codes: the unsupported and laminator-device codes give
            // UnsupportedDevice, the three no-communication codes give Offline, the two timeout
            // codes give Timeout and the five busy codes give Busy. SessionEtimeout is not listed
            // and yields Unknown.
            var deviceStatus = returnCode switch
            {
                ReturnCode.Ok => DeviceStatus.Ready,
                ReturnCode.Eunsupported => DeviceStatus.UnsupportedDevice,
                ReturnCode.LamEdevice => DeviceStatus.UnsupportedDevice,
                ReturnCode.LamEnocom => DeviceStatus.Offline,
                ReturnCode.PrinterEnocom => DeviceStatus.Offline,
                ReturnCode.SvcEnocom => DeviceStatus.Offline,
                ReturnCode.Etimeout => DeviceStatus.Timeout,
                ReturnCode.UserEtimeout => DeviceStatus.Timeout,
                ReturnCode.SessionEbusy => DeviceStatus.Busy,
                ReturnCode.PrinterEbusy => DeviceStatus.Busy,
                ReturnCode.SmartEbusy => DeviceStatus.Busy,
                ReturnCode.SystemEbusy => DeviceStatus.Busy,
                ReturnCode.SandboxEbusy => DeviceStatus.Busy,
                _ => DeviceStatus.Unknown
            };
            // The target-typed new builds the Response from the kind, message and status, in that
            // order.
            return new(type, message, deviceStatus);
    }

    /// <summary>
    /// Maps the MajorState to a ResponseKind.
    /// </summary>
    /// <param name="majorState">MajorState after rebuild</param>
    /// <returns></returns>
    public static ResponseKind MapMajorState(MajorState majorState) =>
        majorState switch
        {
            MajorState.Ready => ResponseKind.Info,
            MajorState.Warning => ResponseKind.Warning,
            _ => ResponseKind.Error
        };

    /// <summary>
    /// Maps the MinorState to Device statuses 
    /// </summary>
    /// <param name="minorState">MinorState after rebuild</param>
    /// <returns></returns>
    public static DeviceStatus MapMinorState(MinorState minorState)
        {
            // Starts at Unknown, which is zero, and the check that equals the state adds its status.
            DeviceStatus status = DeviceStatus.Unknown;
            // Every check tests for equality, so for a single MinorState only the checks that name
            // it run, and the result carries at most one flag. PrinterUnknown is zero, so a
            // default or cleared MinorState reports UnsupportedDevice.
            if (minorState == MinorState.PrinterUnknown)
            {
                status |= DeviceStatus.UnsupportedDevice;
            }

            if (minorState == MinorState.PrinterUnknown)
            {
                status |= DeviceStatus.UnsupportedDevice;
            }

            // An offline printer and a disabled status both report Offline.
            if (minorState == MinorState.PrinterOffline)
            {
                status |= DeviceStatus.Offline;
            }

            if (minorState == MinorState.PrinterStatusDisabled)
            {
                status |= DeviceStatus.Offline;
            }

            // Only PrinterReady yields Ready; supervision states such as
            // PrinterSupervisionInitializing match no check and give Unknown.
            if (minorState == MinorState.PrinterReady)
            {
                status |= DeviceStatus.Ready;
            }

            if (minorState == MinorState.Busy)
            {
                status |= DeviceStatus.Busy;
            }

            // InfLamiCleaning counts as Busy, whereas the cleaning states further down report
            // Error.
            if (minorState == MinorState.InfLamiCleaning)
            {
                status |= DeviceStatus.Busy;
            }

            // The laminator, main cover, receptacle, reject box, feeder and Avansia cover states,
            // in both Def and Err forms, all give DoorOpen, so the caller cannot tell which cover
            // is open.
            if (minorState == MinorState.DefLamiCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.ErrLamiCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.DefCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.DefReceptacleOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.ErrRejectBoxCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.AvansiaDefCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.AvansiaErrCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.DefFeederOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.ErrFeederOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.ErrCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState == MinorState.DefRejectBoxCoverOpen)
            {
                status |= DeviceStatus.DoorOpen;
            }

            // InfLamiCleaningRunning and the three InfCleaning states add Error, not the Cleaning
            // flag; this method never sets Cleaning.
            if (minorState == MinorState.InfLamiCleaningRunning)
            {
                status |= DeviceStatus.Error;
            }

            if (minorState == MinorState.InfCleaning)
            {
                status |= DeviceStatus.Error;
            }

            if (minorState == MinorState.InfCleaningAdvanced)
            {
                status |= DeviceStatus.Error;
            }

            if (minorState == MinorState.InfCleaningRunning)
            {
                status |= DeviceStatus.Error;
            }

            // Feeder near empty gives InputLow, while the four empty-feeder states and
            // ErrNoCardInserted further down give InputEmpty.
            if (minorState == MinorState.InfFeederNearEmpty)
            {
                status |= DeviceStatus.InputLow;
            }

            if (minorState == MinorState.DefFeederEmpty)
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState == MinorState.ErrFeederEmpty)
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState == MinorState.AvansiaDefFeederEmpty)
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState == MinorState.AvansiaErrFeederEmpty)
            {
                status |= DeviceStatus.InputEmpty;
            }


            // Printing, retransfer and laminating in progress all report Printing; encoding in
            // progress is checked last and reports Encoding.
            if (minorState == MinorState.InfPrintingRunning)
            {
                status |= DeviceStatus.Printing;
            }


            if (minorState == MinorState.InfRetransferRunning)
            {
                status |= DeviceStatus.Printing;
            }

            if (minorState == MinorState.InfLaminatingRunning)
            {
                status |= DeviceStatus.Printing;
            }

            // Both sleep modes report PowerSave, and the heating and cooling states below map to
            // WarmingUp and CoolingDown.
            if (minorState == MinorState.InfSleepMode)
            {
                status |= DeviceStatus.PowerSave;
            }

            if (minorState == MinorState.InfSleepModeFull)
            {
                status |= DeviceStatus.PowerSave;
            }

            if (minorState == MinorState.InfHeating)
            {
                status |= DeviceStatus.WarmingUp;
            }

            if (minorState == MinorState.DefCooling)
            {
                status |= DeviceStatus.CoolingDown;
            }

            // ErrClearEnded reports a generic Error, whereas DefClearEnded has no check and yields
            // Unknown.
            if (minorState == MinorState.ErrClearEnded)
            {
                status |= DeviceStatus.Error;
            }

            // A low ribbon gives RibbonLow; the no-ribbon and ribbon-ended states, including the
            // Avansia ribbon-and-film-ended pair, give RibbonEmpty.
            if (minorState == MinorState.InfRibbonLow)
            {
                status |= DeviceStatus.RibbonLow;
            }
            if (minorState == MinorState.DefNoRibbon)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState == MinorState.DefRibbonEnded)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState == MinorState.ErrRibbonEnded)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState == MinorState.AvansiaDefRibbonEnded)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState == MinorState.AvansiaErrRibbonEnded)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState == MinorState.AvansiaDefRibbonFilmEnded)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState == MinorState.AvansiaErrRibbonFilmEnded)
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            // The bad, unknown, wrong-zone, removed, unsupported and ribbon-error states all
            // report RibbonError.
            if (minorState == MinorState.ErrBadRibbon)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.InfUnknownRibbon1)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.InfUnknownRibbon2)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.InfWrongZoneRibbon)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.DefRemoveRibbon)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.ErrRibbonError)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.AvansiaDefRibbonError)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.AvansiaErrRibbonError)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.AvansiaInfUnknownRibbon)
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState == MinorState.DefUnsupportedRibbon)
            {
                status |= DeviceStatus.RibbonError;
            }

            // Film states: low laminate gives FilmLow, Avansia film ended gives FilmEmpty and
            // Avansia film error gives FilmError.
            if (minorState == MinorState.InfLaminateLow)
            {
                status |= DeviceStatus.FilmLow;
            }

            if (minorState == MinorState.AvansiaDefFilmEnded)
            {
                status |= DeviceStatus.FilmEmpty;
            }

            if (minorState == MinorState.AvansiaErrFilmEnded)
            {
                status |= DeviceStatus.FilmEmpty;
            }

            if (minorState == MinorState.AvansiaDefFilmError)
            {
                status |= DeviceStatus.FilmError;
            }

            if (minorState == MinorState.AvansiaErrFilmError)
            {
                status |= DeviceStatus.FilmError;
            }

            // Feeder, clear, internal, mechanical, blank-track, card-on-eject, head-temperature
            // and magnetic-write faults all report HardwareProblem; AvansiaErrCardJam is the only
            // state that sets MediaJam.
            if (minorState == MinorState.ErrFeederError)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState == MinorState.AvansiaErrCardJam)
            {
                status |= DeviceStatus.MediaJam;
            }

            if (minorState == MinorState.ErrClearError)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState == MinorState.Internalerror)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState == MinorState.ErrMechanical)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState == MinorState.ErrBadClear)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState == MinorState.ErrBlankTrack)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            // ErrFeature is the only state mapped to NotAvailable.
            if (minorState == MinorState.ErrFeature)
            {
                status |= DeviceStatus.NotAvailable;
            }

            if (minorState == MinorState.ErrCardOnEject)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState == MinorState.ErrHeadTemp)
            {
                status |= DeviceStatus.HardwareProblem;
            }

            // The Err forms of a full hopper and a full reject box give OutputFull and RejectFull;
            // DefHopperFull and DefRejectBoxFull have no check and give Unknown.
            if (minorState == MinorState.ErrHopperFull)
            {
                status |= DeviceStatus.OutputFull;
            }

            // Magnetic data errors, magnetic read errors and a missing option give a generic
            // Error, unlike ErrWriteMagnetic below, which gives HardwareProblem.
            if (minorState == MinorState.ErrMagneticData)
            {
                status |= DeviceStatus.Error;
            }

            if (minorState == MinorState.ErrNoCardInserted)
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState == MinorState.ErrNoOption)
            {
                status |= DeviceStatus.Error;
            }

            if (minorState == MinorState.ErrReadMagnetic)
            {
                status |= DeviceStatus.Error;
            }

            if (minorState == MinorState.ErrRejectBoxFull)
            {
                status |= DeviceStatus.RejectFull;
            }

            // A retransfer temperature error reports Temperature, while ErrHeadTemp above reports
            // HardwareProblem.
            if (minorState == MinorState.ErrRetTemperature)
            {
                status |= DeviceStatus.Temperature;
            }

            if (minorState == MinorState.ErrWriteMagnetic)
            {
                status |= DeviceStatus.HardwareProblem;
            }


            // An unsupported laminate reports UnsupportedDevice, the same status as an unknown
            // printer.
            if (minorState == MinorState.DefLaminateUnsupported)
            {
                status |= DeviceStatus.UnsupportedDevice;
            }

            if (minorState == MinorState.InfEncodingRunning)
            {
                status |= DeviceStatus.Encoding;
            }

            // Unmatched states such as DefWaitCard or AvansiaErrServiceCall return Unknown, which
            // is zero.
            return status;
        }

}
