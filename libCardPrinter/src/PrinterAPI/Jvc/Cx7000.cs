/*
 * Adapts a JVC CX-series card printer to the CardPrinter base by forwarding each command to a
 * Cx7000Sdk instance, together with the printer's slot and id address. The constructor checks the
 * driver name, then either takes an explicit DLL file or parses an "id;slot" address. Connect
 * fills in a missing address by scanning and Disconnect clears it. Card moves and status queries
 * pass the address pair through and turn the SDK's integer result into a Response with
 * Helpers.MapResponse.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

using System;

using Printer;
using Enums;

internal class Cx7000 : CardPrinter
    {
        /// <summary>
        /// Printer address passed to every SDK call. Together with _slot, a 0/0 pair means no
        /// address is known yet.
        /// </summary>
        private int _id;
        private int _slot;
        /// <summary>
        /// Bound in the constructor to the native library chosen for this driver.
        /// </summary>
        private readonly Cx7000Sdk _sdk;

        public Cx7000(string printerName, string driverName, string additionalId)
            : base(driverName, printerName, true, true)
        {
            // Only driver names that begin with one of these prefixes, ignoring case, are
            // accepted. Any other name throws before a library is loaded.
            if (
                !driverName.StartsWith("CX-D80", StringComparison.CurrentCultureIgnoreCase) &&
                !driverName.StartsWith("CX 7", StringComparison.CurrentCultureIgnoreCase) &&
                !driverName.StartsWith("K30", StringComparison.CurrentCultureIgnoreCase) &&
                !driverName.StartsWith("K60", StringComparison.CurrentCultureIgnoreCase) &&
                !driverName.StartsWith("K65", StringComparison.CurrentCultureIgnoreCase) &&
                !driverName.StartsWith("XID 8", StringComparison.CurrentCultureIgnoreCase) &&
                !driverName.StartsWith("SR-CP", StringComparison.CurrentCultureIgnoreCase))
            {
                throw new InvalidOperationException(
                    $"The Cx7000 SDK is incompatible with '{DriverName}' devices.");
            }

            // A value ending in ".dll" names the library to load and leaves the address at 0/0, so
            // Connect will scan.
            if (additionalId.EndsWith(".dll"))
            {
                this._sdk = new Cx7000Sdk(DriverName, additionalId);
            }
            else
            {
                // Otherwise the value is read as "id;slot", so "3;1" gives _id 3 and _slot 1. A
                // wrong part count or a non-number in either part leaves both at 0.
                var parameters = additionalId.Split(';');

                if (parameters.Length == 2)
                {
                    var isIdNumber = int.TryParse(parameters[0], out var idNumber);
                    var isSlotNumber = int.TryParse(parameters[1], out var slotNumber);

                    if (isSlotNumber && isIdNumber)
                    {
                        this._slot = slotNumber;
                        this._id = idNumber;
                    }
                }

                this._sdk = new Cx7000Sdk(DriverName);
            }
        }

        public override Printer.Response Connect()
        {
            var result = 0;

            // A 0/0 pair means no address was given, so the driver searches for one and writes it
            // back through the refs. Disconnect resets the pair to 0/0, so a new Connect scans
            // again.
            if (this._slot == 0 && this._id == 0)
            {
                result = this._sdk.ScanPrinter(ref this._slot, ref this._id);
            }

            // Connection state comes from this check, not from the scan. The returned Response
            // reflects only the scan result, which stays 0 when an address was already set.
            this.IsConnected = this._sdk.CheckIfConnected(ref this._slot, ref this._id);

            return Helpers.MapResponse(result);
        }

        public override Printer.Response Disconnect()
        {
            // 0/0 makes the next Connect scan for the printer again.
            this._slot = 0;
            this._id = 0;
            this.IsConnected = false;

            return Printer.Response.Info("The device was disconnected.", DeviceStatus.Unknown);
        }

        public override Printer.Response EjectCard(EjectDestination dest = EjectDestination.Eject)
        {
            // Both Reject and Eject send the card to the front outlet; any other value throws.
            var jvcDest = dest switch
            {
                EjectDestination.Reject => Cx7000Sdk.POS_CARD_OUTLET,
                EjectDestination.Eject => Cx7000Sdk.POS_CARD_OUTLET,
                _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, null),
            };

            // Uses the SDK's MoveCard defaults: no flip, no film init, blocking call.
            var result = this._sdk.MoveCard(this._slot, this._id, jvcDest);

            return Helpers.MapResponse(result);
        }

        public override string? GetSdkVersion()
        {
            return $"{this._sdk.LibVersion} - {this._sdk.LoadedDll}";
        }

        public override Printer.Response MoveCard(
            MoveDestination dest = MoveDestination.ContactlessEncoding)
        {
            if (!this.IsConnected)
            {
                return Printer.Response.Offline();
            }

            // If the position read fails, its code is returned and no move is attempted.
            var result = this._sdk.ReadPosition(this._slot, this._id, out var status);

            if (result != 0)
            {
                return Helpers.MapResponse(result);
            }

            // An unmapped destination throws here, after the position read has already run.
            var jvcDest = dest switch
            {
                MoveDestination.ChipEncoding => Cx7000Sdk.POS_CONTACT_IC,
                MoveDestination.ContactlessEncoding => Cx7000Sdk.POS_CONTACTLESS_IC,
                MoveDestination.MagneticEncoding => Cx7000Sdk.POS_MAGNET,
                _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, null),
            };

            var moveResult = 0;

            // A card already inside is moved; otherwise LoadCard feeds a new one to the
            // destination.
            if (status.CardPresent)
            {
                moveResult = this._sdk.MoveCard(this._slot, this._id, jvcDest);
            }
            else
            {
                moveResult = this._sdk.LoadCard(this._slot, this._id, jvcDest);
            }

            return Helpers.MapResponse(moveResult);
        }

        public override Printer.Response MoveCard(string source, string target)
        {
            throw new NotSupportedException(
                "This printer model does not support the generic move command.");
        }

        public override Printer.Response GetPrinterStatus()
        {
            // Unlike MoveCard, this does not check IsConnected first.
            var result = this._sdk.TestUnitReady(this._slot, this._id);

            return Helpers.MapResponse(result);
        }
    }
