/*
 * Adapts the Seaory SDK to the CardPrinter base class. Each card-handling call picks one SDK
 * command for the requested destination, runs it against the printer by name and turns the
 * returned code into a Response through Helpers.MapResponseCode. Connect and Disconnect do no
 * device work and only report success.
 */
using System;
using libCardPrinter.Enums;
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Seaory;

internal class Seaory : CardPrinter
{
    private readonly string _sdkVersion;
    private readonly SeaorySdk _sdk;

    public Seaory(string printerName, string driverName) : base(driverName, printerName, true, true)
    {
        IsConnected = true;
        // A driver name that does not start with Seaory, compared without case, makes construction
        // fail, so no instance exists for other drivers.
        if (!driverName.StartsWith("Seaory", StringComparison.CurrentCultureIgnoreCase))
            throw new InvalidOperationException($"The Seaory SDK is incompatible with '{DriverName}' devices.");

        _sdk = new SeaorySdk();
        // The version is read once here and cached in the readonly field that GetSdkVersion
        // returns without another SDK call.
        _sdk.GetSdkVersion(out _sdkVersion);
    }

    public override Response Connect()
    {
        return Response.Info("The device was connected.");
    }

    public override Response Disconnect()
    {
        return Response.Info("The device was disconnected.");
    }

    public override Response EjectCard(EjectDestination dest = EjectDestination.Eject)
    {
        var command = dest switch
        {
            EjectDestination.Eject => (uint)Command.MoveRejectToMediaOutputAndMediaOutput,
            EjectDestination.Reject => (uint)Command.MoveRejectToMediaOutputAndRejectCardBox,
            _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, message: null)
        };

        return Helpers.MapResponseCode(_sdk.ExecCommand(PrinterName, command));
    }

    public override string GetSdkVersion()
    {
        return _sdkVersion;
    }

    public override Response MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding)
    {
        // Chip and magnetic encoding send the same command, so both leave the card at the shared
        // read/write encoding position.
        var command = dest switch
        {
            MoveDestination.ChipEncoding => (uint)Command.MoveFeedHopperToMediaInputToEncodingPositionToReadAndWrite,
            MoveDestination.ContactlessEncoding => (uint)Command.MoveFeedHopperToMediaInputToRfAntenna,
            MoveDestination.MagneticEncoding => (uint)Command.MoveFeedHopperToMediaInputToEncodingPositionToReadAndWrite,
            _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, message: null)
        };

        return Helpers.MapResponseCode(_sdk.ExecCommand(PrinterName, command));
    }

    public override Response MoveCard(string source, string target)
    {
        // Always throws, so callers must use the destination-based overload.
        throw new NotSupportedException("This printer model does not support the generic move command.");
    }

    public override Response GetPrinterStatus()
    {
        uint status = 0;
        // The Response is built from the call's return code, or when the call succeeds, from the
        // status it reports, which uses the same codes.
        var result = _sdk.GetPrinterStatus(PrinterName, ref status);
        // For example, a successful call that reports status 0x2_0001 gives a Warning with
        // RibbonLow, while a non-zero return code is mapped in its place and the reported status
        // is ignored.
        return Helpers.MapResponseCode(result != 0 ? result : status);
    }
}
