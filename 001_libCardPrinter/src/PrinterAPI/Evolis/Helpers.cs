namespace libCardPrinter.PrinterAPI.Evolis;
using System;
using libCardPrinter.Printer;

/// <summary>
/// Translates Evolis SDK return codes and printer states into the library's common ResponseKind and
/// DeviceStatus values.
/// </summary>
internal static class Helpers
{
    /// <summary>
    /// Accepts the raw integer from the SDK, so codes that ReturnCode does not define must still
    /// produce a response.
    /// </summary>
    public static Response MapReturnCode(int code)
    {
            /* Translate Evolis ReturnCode to libCardPrinter Response*/
            ReturnCode returnCode = ReturnCode.Eundefined;
            // A code that ReturnCode does not define falls back to Eundefined, so the status
            // message and the switch below still get a known value.
            if (Enum.IsDefined(typeof(ReturnCode), code))
            {
                returnCode = (ReturnCode)code;
            }
            
            // Only zero is Info. Every other code is an Error, including codes that ReturnCode
            // does not define.
            var type = (ResponseKind)(code == 0 ? ResponseKind.Info : ResponseKind.Error);
            // The message is looked up from the mapped enum, so an undefined code such as -9999
            // gets the Eundefined message, not one for -9999.
            var message = EvolisSdk.GetSdkStatusMessage(returnCode);
            // Codes not listed here give Unknown, which is zero, so the response carries no status
            // bit for them.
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
            // Starts at Unknown, which is zero, so each matching state below adds its bit and
            // several statuses can be reported together.
            DeviceStatus status = DeviceStatus.Unknown;
            if (minorState.HasFlag(MinorState.PrinterUnknown))
            {
                status |= DeviceStatus.UnsupportedDevice;
            }

            if (minorState.HasFlag(MinorState.PrinterUnknown))
            {
                status |= DeviceStatus.UnsupportedDevice;
            }

            // Both an offline printer and disabled status supervision are reported as Offline.
            if (minorState.HasFlag(MinorState.PrinterOffline))
            {
                status |= DeviceStatus.Offline;
            }

            if (minorState.HasFlag(MinorState.PrinterStatusDisabled))
            {
                status |= DeviceStatus.Offline;
            }

            if (minorState.HasFlag(MinorState.PrinterReady))
            {
                status |= DeviceStatus.Ready;
            }

            if (minorState.HasFlag(MinorState.Busy))
            {
                status |= DeviceStatus.Busy;
            }

            // Laminator cleaning counts as Busy, but the cleaning states further down are reported
            // as Error.
            if (minorState.HasFlag(MinorState.InfLamiCleaning))
            {
                status |= DeviceStatus.Busy;
            }

            // Every cover, receptacle, reject box and feeder opening state collapses into the
            // single DoorOpen bit.
            if (minorState.HasFlag(MinorState.DefLamiCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.ErrLamiCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.DefCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.DefReceptacleOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.ErrRejectBoxCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.AvansiaDefCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.AvansiaErrCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.DefFeederOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.ErrFeederOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.ErrCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            if (minorState.HasFlag(MinorState.DefRejectBoxCoverOpen))
            {
                status |= DeviceStatus.DoorOpen;
            }

            // These cleaning states add Error, not Busy.
            if (minorState.HasFlag(MinorState.InfLamiCleaningRunning))
            {
                status |= DeviceStatus.Error;
            }

            if (minorState.HasFlag(MinorState.InfCleaning))
            {
                status |= DeviceStatus.Error;
            }

            if (minorState.HasFlag(MinorState.InfCleaningAdvanced))
            {
                status |= DeviceStatus.Error;
            }

            if (minorState.HasFlag(MinorState.InfCleaningRunning))
            {
                status |= DeviceStatus.Error;
            }

            // A near-empty feeder is InputLow. The empty-feeder states below are InputEmpty.
            if (minorState.HasFlag(MinorState.InfFeederNearEmpty))
            {
                status |= DeviceStatus.InputLow;
            }

            if (minorState.HasFlag(MinorState.DefFeederEmpty))
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState.HasFlag(MinorState.ErrFeederEmpty))
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState.HasFlag(MinorState.AvansiaDefFeederEmpty))
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState.HasFlag(MinorState.AvansiaErrFeederEmpty))
            {
                status |= DeviceStatus.InputEmpty;
            }


            // Printing, retransfer and laminating runs are all reported as Printing.
            if (minorState.HasFlag(MinorState.InfPrintingRunning))
            {
                status |= DeviceStatus.Printing;
            }


            if (minorState.HasFlag(MinorState.InfRetransferRunning))
            {
                status |= DeviceStatus.Printing;
            }

            if (minorState.HasFlag(MinorState.InfLaminatingRunning))
            {
                status |= DeviceStatus.Printing;
            }

            if (minorState.HasFlag(MinorState.InfSleepMode))
            {
                status |= DeviceStatus.PowerSave;
            }

            if (minorState.HasFlag(MinorState.InfSleepModeFull))
            {
                status |= DeviceStatus.PowerSave;
            }

            if (minorState.HasFlag(MinorState.InfHeating))
            {
                status |= DeviceStatus.WarmingUp;
            }

            if (minorState.HasFlag(MinorState.DefCooling))
            {
                status |= DeviceStatus.CoolingDown;
            }

            if (minorState.HasFlag(MinorState.ErrClearEnded))
            {
                status |= DeviceStatus.Error;
            }

            // A low ribbon is RibbonLow. Every ended or missing ribbon state is RibbonEmpty.
            if (minorState.HasFlag(MinorState.InfRibbonLow))
            {
                status |= DeviceStatus.RibbonLow;
            }
            if (minorState.HasFlag(MinorState.DefNoRibbon))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState.HasFlag(MinorState.DefRibbonEnded))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState.HasFlag(MinorState.ErrRibbonEnded))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState.HasFlag(MinorState.AvansiaDefRibbonEnded))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState.HasFlag(MinorState.AvansiaErrRibbonEnded))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState.HasFlag(MinorState.AvansiaDefRibbonFilmEnded))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            if (minorState.HasFlag(MinorState.AvansiaErrRibbonFilmEnded))
            {
                status |= DeviceStatus.RibbonEmpty;
            }
            // Bad, unknown, wrong-zone, removed and unsupported ribbons all become RibbonError.
            if (minorState.HasFlag(MinorState.ErrBadRibbon))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.InfUnknownRibbon1))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.InfUnknownRibbon2))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.InfWrongZoneRibbon))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.DefRemoveRibbon))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.ErrRibbonError))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.AvansiaDefRibbonError))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.AvansiaErrRibbonError))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.AvansiaInfUnknownRibbon))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.DefUnsupportedRibbon))
            {
                status |= DeviceStatus.RibbonError;
            }

            if (minorState.HasFlag(MinorState.InfLaminateLow))
            {
                status |= DeviceStatus.FilmLow;
            }

            if (minorState.HasFlag(MinorState.AvansiaDefFilmEnded))
            {
                status |= DeviceStatus.FilmEmpty;
            }

            if (minorState.HasFlag(MinorState.AvansiaErrFilmEnded))
            {
                status |= DeviceStatus.FilmEmpty;
            }

            if (minorState.HasFlag(MinorState.AvansiaDefFilmError))
            {
                status |= DeviceStatus.FilmError;
            }

            if (minorState.HasFlag(MinorState.AvansiaErrFilmError))
            {
                status |= DeviceStatus.FilmError;
            }

            // Mechanical, clear, track, eject, head and magnetic write faults are grouped as
            // HardwareProblem.
            if (minorState.HasFlag(MinorState.ErrFeederError))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.AvansiaErrCardJam))
            {
                status |= DeviceStatus.MediaJam;
            }

            if (minorState.HasFlag(MinorState.ErrClearError))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.Internalerror))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.ErrMechanical))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.ErrBadClear))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.ErrBlankTrack))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.ErrFeature))
            {
                status |= DeviceStatus.NotAvailable;
            }

            if (minorState.HasFlag(MinorState.ErrCardOnEject))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.ErrHeadTemp))
            {
                status |= DeviceStatus.HardwareProblem;
            }

            if (minorState.HasFlag(MinorState.ErrHopperFull))
            {
                status |= DeviceStatus.OutputFull;
            }

            if (minorState.HasFlag(MinorState.ErrMagneticData))
            {
                status |= DeviceStatus.Error;
            }

            // A missing inserted card is reported like an empty feeder, as InputEmpty.
            if (minorState.HasFlag(MinorState.ErrNoCardInserted))
            {
                status |= DeviceStatus.InputEmpty;
            }

            if (minorState.HasFlag(MinorState.ErrNoOption))
            {
                status |= DeviceStatus.Error;
            }

            if (minorState.HasFlag(MinorState.ErrReadMagnetic))
            {
                status |= DeviceStatus.Error;
            }

            if (minorState.HasFlag(MinorState.ErrRejectBoxFull))
            {
                status |= DeviceStatus.RejectFull;
            }

            if (minorState.HasFlag(MinorState.ErrRetTemperature))
            {
                status |= DeviceStatus.Temperature;
            }

            if (minorState.HasFlag(MinorState.ErrWriteMagnetic))
            {
                status |= DeviceStatus.HardwareProblem;
            }


            // An unsupported laminate marks the device as UnsupportedDevice, the same as an
            // unknown printer.
            if (minorState.HasFlag(MinorState.DefLaminateUnsupported))
            {
                status |= DeviceStatus.UnsupportedDevice;
            }

            if (minorState.HasFlag(MinorState.InfEncodingRunning))
            {
                status |= DeviceStatus.Encoding;
            }

            // The result may combine several bits, for example Busy | DoorOpen.
            return status;
        }

}
