/*
 * Drives a Magicard or PriceCardPro card printer through the native Magicard SDK as a CardPrinter.
 * Construction only checks the driver name. Connect must run first: it opens an SDK session,
 * stores its handle and reads the printer type, and every card command needs these. EjectCard and
 * MoveCard choose a different SDK call per printer type. Result codes from opening, closing,
 * status and card-movement calls become a Response through Helpers.MapResponse. Disconnect closes
 * the session and resets the handle and connection flag, so Connect can be called again.
 */
using System;
using libCardPrinter.Enums;
using libCardPrinter.Printer;

namespace libCardPrinter.PrinterAPI.Magicard
{
    #nullable disable

    internal class Magicard : CardPrinter
    {
        /// <summary>
        /// Model read during Connect. It selects the SDK call used by EjectCard and MoveCard and
        /// keeps its default until a Connect gets past the USB check.
        /// </summary>
        private PrinterType _printerType;
        /// <summary>
        /// SDK session handle written by OpenSession. IntPtr.Zero means no open session, which
        /// Disconnect uses to decide whether to call CloseSession.
        /// </summary>
        private IntPtr _handle;

        public Magicard(string printerName, string driverName) 
            : base(driverName, printerName, true, true)
        {
            // The prefix test ignores case under the current culture, so a driver named "magicard
            // ..." or "PRICECARDPRO ..." passes. Any other driver name makes construction throw.
            var driverIsCompatible = driverName.StartsWith("Magicard", StringComparison.CurrentCultureIgnoreCase) ||
                                     driverName.StartsWith("PriceCardPro", StringComparison.CurrentCultureIgnoreCase);

            if (!driverIsCompatible)
            {
                throw new InvalidOperationException("The Magicard SDK is incompatible with '" + DriverName + "' devices.");
            }
        }

        public override Response Connect()
        {
            // The Windows spooler status is checked first, so an offline printer gets Offline
            // without an SDK session being opened.
            var status = Win32Printer.GetPrinterStatus(PrinterName);
            if (status == Win32PrinterStatus.Offline)
            {
                return Response.Offline();
            }

            var code = MagicardSdk.OpenSession(PrinterName, out _handle);
            // The connection flag follows the OpenSession result alone; a failed open returns its
            // mapped error at once and leaves IsConnected false.
            IsConnected = code == MagicardSdk.RETURN_SUCCESS;

            if (code != MagicardSdk.RETURN_SUCCESS)
            {
                return Helpers.MapResponse(code);
            }

            // A session on any port other than USB is closed again at once, so _handle is cleared
            // and IsConnected is false before the error is returned.
            var connectionType = MagicardSdk.ConnectionType(_handle);
            if (connectionType != MagicardSdk.PORT_USB)
            {
                Disconnect();
                return Response.Error("The device is not connected via USB.", DeviceStatus.UnsupportedDevice);
            }

            // A type of None means the SDK reported no known model; the session is closed and the
            // call reports Offline rather than an error.
            _printerType = IsConnected ? MagicardSdk.GetPrinterType(_handle) : PrinterType.None;
            if (_printerType == PrinterType.None)
            {
                Disconnect();
                return Response.Offline();
            }

            // Here code is RETURN_SUCCESS, so the response kind is Info.
            return Helpers.MapResponse(code);
        }


        public override Response Disconnect()
        {
            // With no open handle nothing is sent to the SDK and success is reported, so a second
            // Disconnect call also returns Info.
            var status = (_handle != IntPtr.Zero)
                ? MagicardSdk.CloseSession(_handle)
                : MagicardSdk.RETURN_SUCCESS;

            // The handle and flag are cleared even when CloseSession returns an error, so that
            // handle is not used again.
            _handle = IntPtr.Zero;
            IsConnected = false;

            return Helpers.MapResponse(status);
        }

        
        public override Response GetPrinterStatus()
        {
            if (!IsConnected)
            {
                return Response.Offline();
            }

            // The raw SDK value goes through MapResponse: the kind is Info only if it equals
            // RETURN_SUCCESS, while the device status comes from the STATUS_* mapping.
            var status = MagicardSdk.PrinterStatus(_handle);
            return Helpers.MapResponse(status);
        }

        public override string GetSdkVersion()
        {
            var version = new SdkVersion();
            MagicardSdk.GetVersion(_handle, ref version);

            return $"{version.Major}.{version.Minor}.{version.Build}.{version.Private}";
        }
        
        public override Response EjectCard(EjectDestination dest = EjectDestination.Eject)
        {
            if (!IsConnected)
            {
                return Response.Offline();
            }

            int code;
            // Aota and None throw NotSupportedException instead of returning a Response, so
            // callers must be ready to catch.
            switch (_printerType)
            {
                case PrinterType.Aota:
                    throw new NotSupportedException("The printer driver '" + DriverName + "' is deprecated.");
                
                case PrinterType.None:
                    throw new NotSupportedException("The printer driver '" + DriverName + "' is unknown.");

                case PrinterType.Rio:
                case PrinterType.Enduro:
                    // Rio and Enduro use the dedicated eject call, so dest is not consulted and
                    // Reject acts like Eject.
                    code = MagicardSdk.EjectCard(_handle);
                    break;

                default: //PrinterType.RioPro360
                    // Only Reject and Eject map to a card position; any other enum value throws
                    // ArgumentOutOfRangeException before the SDK is called.
                    var position = dest switch
                    {
                        EjectDestination.Reject => CardPosition.Reject,
                        EjectDestination.Eject  => CardPosition.Eject,
                        _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, null)
                    };
                    
                    code = MagicardSdk.MoveCard(_handle, position);
                    break;
            }
            
            return Helpers.MapResponse(code);
        }
        
        public override Response MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding)
        {
            if (!IsConnected)
            {
                return Response.Offline();
            }

            int code;
            switch (_printerType)
            {
                case PrinterType.Aota:
                    throw new NotSupportedException("The printer driver '" + DriverName + "' is deprecated.");
                
                case PrinterType.None:
                    throw new NotSupportedException("The printer driver '" + DriverName + "' is unknown.");

                case PrinterType.Rio:
                case PrinterType.Enduro:
                {
                    // Rio and Enduro feed the card with a byte mode. Magnetic encoding has no mode
                    // here and throws NotSupportedException, while an undefined value throws
                    // ArgumentOutOfRangeException.
                    var mode = dest switch
                    {
                        MoveDestination.ContactlessEncoding => (byte)MagicardSdk.POS_CONTACTLESS_ENCODE,
                        MoveDestination.ChipEncoding        => (byte)MagicardSdk.POS_CHIP_ENCODE,
                        MoveDestination.MagneticEncoding    => throw new NotSupportedException(),
                        _ => throw new ArgumentOutOfRangeException(nameof(dest))
                    };
                    code = MagicardSdk.FeedCard(_handle, mode, 0x00);
                    break;
                }
                default:  //PrinterType.RioPro360
                {
                    // Other printer types take a CardPosition for each destination, including the
                    // magnetic encoder.
                    var position = dest switch
                    {
                        MoveDestination.ChipEncoding        => CardPosition.ContactEncoder,
                        MoveDestination.ContactlessEncoding => CardPosition.ContactlessEncoder,
                        MoveDestination.MagneticEncoding    => CardPosition.MagEncoder,
                        _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, null)
                    };
                    code = MagicardSdk.MoveCard(_handle, position);
                    break;
                }
            }
            
            return Helpers.MapResponse(code);
        }

        
        /// <summary>
        /// Refuses at once without contacting the device, whether or not a session is open.
        /// </summary>
        public override Response MoveCard(string source, string target)
        {
            return Response.InvalidCmd("The MoveCard command with 'source' & 'target' is not supported for "+
                                       "Magicard devices.");
        }
    }
}
