/*
 * Drives a card printer through the native Evolis SDK using one open device handle, which Connect
 * opens, Disconnect closes and every device call checks first. Connect sets IsConnected from a
 * status query. Each SDK return code or state becomes a Response through Helpers, so callers get
 * Offline instead of an SDK call when no handle is open.
 */
using System;
using libCardPrinter.Enums;
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Evolis
{
    internal class Evolis : CardPrinter
    {
        /// <summary>
        /// IntPtr.Zero means no open device; Disconnect puts it back to zero so that later calls
        /// report offline.
        /// </summary>
        private IntPtr _handle = IntPtr.Zero;

        /// <summary>
        /// Only driver names that start with "Evolis", ignoring case, are accepted; any other name
        /// throws before a handle can be opened.
        /// </summary>
        public Evolis(string printerName, string driverName) : base(driverName, printerName, true, true)
        {
            if (!driverName.StartsWith("Evolis", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new InvalidOperationException(
                    "The Evolis SDK is incompatible with '" + DriverName + "' devices.");
            }
        }

        public override Response Connect()
        {
            // A handle from an earlier Connect is closed first, so it is not lost.
            Disconnect();
            _handle = EvolisSdk.OpenWithMode(PrinterName, OpenMode.Direct);
            // If the open gave back a zero handle, the status query returns Offline without
            // calling the SDK. IsConnected is true for any result kind other than Error.
            var res = GetPrinterStatus();
            IsConnected = res.Kind != ResponseKind.Error;
            return res;
        }

        public override Response Disconnect()
        {
            if (_handle != IntPtr.Zero)
            {
                EvolisSdk.Close(_handle);
                _handle = IntPtr.Zero;
            }
            // Returns Info with Unknown status even when no handle was open.
            return Response.Info("The device was disconnected.", DeviceStatus.Unknown);
        }

        public override Response GetPrinterStatus()
        {
            if (_handle == IntPtr.Zero) return Response.Offline();
            var major = MajorState.Off;
            var minor = MinorState.PrinterUnknown;
            var res = Helpers.MapReturnCode(EvolisSdk.GetState(_handle, ref major, ref minor));
            if (res.IsSuccess())
            {
                res.Kind = Helpers.MapMajorState(major);
                res.DeviceStatus = Helpers.MapMinorState(minor);
            }

            return res;
        }

        public override string GetSdkVersion() => EvolisSdk.GetVersion();

        public override Response MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding)
        {
            // The handle is checked first, so with no open device even MagneticEncoding returns
            // Offline instead of throwing.
            if (_handle == IntPtr.Zero) return Response.Offline();
            var destination = dest switch
            {
                MoveDestination.ContactlessEncoding => CardPos.Contactless,
                MoveDestination.ChipEncoding => CardPos.Contact,
                MoveDestination.MagneticEncoding => throw new NotSupportedException(),
                _ => throw new ArgumentOutOfRangeException(nameof(dest))
            };
            return Helpers.MapReturnCode(EvolisSdk.SetCardPos(_handle, destination));
        }

        public override Response MoveCard(string source, string target) =>
            throw new NotSupportedException("This printer model does not support the generic move command.");

        public override Response EjectCard(EjectDestination dest = EjectDestination.Eject)
        {
            if (_handle == IntPtr.Zero) return Response.Offline();
            var destination = dest switch
            {
                EjectDestination.Reject => CardPos.Reject,
                EjectDestination.Eject => CardPos.Eject,
                _ => throw new ArgumentOutOfRangeException(nameof(dest))
            };
            return Helpers.MapReturnCode(EvolisSdk.SetCardPos(_handle, destination));
        }
    }
}
