/*
 * Drives a card printer through its native SDK. Connect uses the device id passed in, or else the
 * first listed device, then opens a handle and loads the connected-module list; Disconnect
 * releases any preemption before it closes the device. All device calls share the _handle field,
 * which CheckHandle guards. Each card move or eject wraps its single SDK call between
 * RequestPreemption and ReleasePreemption. The module the card last went to is kept in
 * _cardPosition for the destination-based move and for eject, while GetPrinterStatus walks the
 * cached module list and appends each module's status to one response message.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using libCardPrinter.Enums;
using libCardPrinter.PrinterAPI.Idp.Data;
using libCardPrinter.Printer;
using DS = libCardPrinter.PrinterAPI.Idp.Data.S70DeviceStatus;

namespace libCardPrinter.PrinterAPI.Idp
{
    class IdpS70 : CardPrinter
    {
        /// <summary>
        /// Throws InvalidOperationException unless the driver name starts with the SMART-70 prefix,
        /// compared case-insensitively under the current culture; the id is stored before the
        /// check, and an empty or whitespace id is resolved later by Connect.
        /// </summary>
        public IdpS70(string printerName, string driverName, string additionalId) : base(driverName, printerName, true, true)
        {
            _deviceId = additionalId;
            if (!driverName.StartsWith("IDP SMART-70 Card Printer", StringComparison.CurrentCultureIgnoreCase)) {
                throw new InvalidOperationException($"The IDP-S70 SDK is incompatible with '{DriverName}' devices.");    
            }
        }

        /// <summary>
        /// Device id handed to OpenDevice; Connect fills it from the device list when it is empty
        /// or whitespace.
        /// </summary>
        private        string          _deviceId;
        /// <summary>
        /// Native device handle; IntPtr.Zero means no device is open, and CheckHandle enforces this
        /// in both directions.
        /// </summary>
        private        nint            _handle         = IntPtr.Zero;
        /// <summary>
        /// Preemption id that the SDK writes through a ref argument; zero and 0xffff are both
        /// treated as holding no valid preemption.
        /// </summary>
        private        nint            _preemption     = IntPtr.Zero;
        private        bool            _hasPreemption;
        /// <summary>
        /// Module id the card was last moved to. It is 0 after a successful eject or a failed
        /// module-to-module move, and it is the source for MoveCard(dest) and EjectCard.
        /// </summary>
        private        byte            _cardPosition;
        /// <summary>
        /// Module list cached by Connect; GetPrinterStatus reads it and does not refresh it.
        /// </summary>
        private        S70DevConnList  _modules;

        #region Device communication

        public override Response Connect()
        {
            if (string.IsNullOrWhiteSpace(_deviceId))
            {
                // With several devices attached, index 0 selects whichever device the SDK reports
                // first.
                Span<S70PrinterItem> printers = GetDeviceList();
                if (printers.Length < 1)
                {
                    return Response.Offline();
                }
                
                _deviceId = printers[0].Id;
            }
            
            // OpenDevice throws if a handle is still open, so calling Connect twice without
            // Disconnect fails at this point.
            var resp = OpenDevice(_deviceId);
            if (!resp) {
                return resp;
            }

            // A failed module query becomes the Connect result, although the handle stays open and
            // IsConnected stays true.
            return GetConnectedModules();
        }

        private Span<S70PrinterItem> GetDeviceList()
        {
            // The SDK return code is ignored; only list.Count decides, and the span covers only
            // the first Count entries of Items.
            IdpS70Sdk.GetDeviceList(out var list);
            if (list.Count == 0) {
                return Span<S70PrinterItem>.Empty;
            }
            return list.Items.AsSpan(0, list.Count);
        }

        private S70PrinterInfo GetDeviceInfo(string id)
        {
            Console.WriteLine($"GetDeviceInfo for '{id}'");
            // The info is printed and returned even when the error code is non-zero.
            uint error = IdpS70Sdk.GetDeviceInfo(out var info, id, 0);
            Console.WriteLine($" - Result: {error:x8}");
            var std = info.Standard;
            var opt = info.Options;
            var usb = std.Usb;
            var net = std.Net;
            Console.WriteLine($"    dev: {std.Device}");
            Console.WriteLine($"     id: {std.Id}");
            Console.WriteLine($"    pid: {std.Pid}");
            Console.WriteLine($"   name: {std.Name}");
            Console.WriteLine($"devtype: {std.DeviceType}");
            Console.WriteLine($" USB:");
            Console.WriteLine($"    link: {usb.Link}");
            Console.WriteLine($"    port: {usb.Port}");
            Console.WriteLine($"isBridge: {usb.IsBridge}");
            Console.WriteLine($" NET:");
            Console.WriteLine($"  ip: {net.Ip}");
            Console.WriteLine($"port: {net.Port}");
            Console.WriteLine($" ssl: {net.IsSsl}");
            Console.WriteLine($" ver: {net.ProtocolVersion}");
            Console.WriteLine($" Options:");
            Console.WriteLine($" ic1: {opt.ic1}");
            Console.WriteLine($" ic2: {opt.ic2}");
            Console.WriteLine($" rf1: {opt.rf1}");
            Console.WriteLine($" rf2: {opt.rf2}");
            
            return info;
        }

        private Response OpenDevice(string id)
        {
            CheckHandle(false);
            // The handle is stored whatever the result, and IsConnected follows the SDK code;
            // Helpers.GetResponse turns that code into the returned Response.
            var err = IdpS70Sdk.OpenDevice(out var device, id, 0);
            _handle = device;
            IsConnected = err == IdpS70Sdk.SM_SUCCESS;
            return Helpers.GetResponse(err);
        }

        private void CloseDevice()
        {
            CheckHandle();
            IdpS70Sdk.CloseDevice(_handle);
            _handle = IntPtr.Zero;
            IsConnected = false;
        }

        private Response GetConnectedModules()
        {
            CheckHandle();
            var err = IdpS70Sdk.GetConnectedModules(_handle, out var modules);
            _modules = modules;
            return Helpers.GetResponse(err); 
        }

        private Data.S70Status GetModuleStatus(byte moduleId)
        {
            CheckHandle();
            // On an SDK error it returns a status with Status -1 instead of parsing, so callers
            // still get an entry tagged with the module id.
            var err = IdpS70Sdk.GetStatus(_handle, moduleId, out var status);
            if (err != IdpS70Sdk.SM_SUCCESS)
            {
                return new Data.S70Status
                {
                    ModuleId = moduleId,
                    Status = -1
                };
            }
            return IdpS70SdkConsts.ParseStatus(moduleId, status);
        }

        private bool IsModuleReady(byte moduleId)
        {
            CheckHandle();
            var err = IdpS70Sdk.IsModuleReady(_handle, moduleId, out int ready);
            if (err != IdpS70Sdk.SM_SUCCESS)
            {
                return false; }

            // Only a ready value of 0 counts as ready; an SDK error also yields false.
            return ready == 0;
        }

        private bool RequestPreemption()
        {
            CheckHandle();
            if (!IsConnected) {
                throw new InvalidOperationException("Could not request preemption, no device connected.");    
            }

            // The SDK writes the id straight into _preemption. Success needs both SM_SUCCESS and
            // an id other than 0xffff, so a 0xffff id counts as failure even when the SDK returns
            // success.
            var err = IdpS70Sdk.RequestPreemption(_handle, ref _preemption);
            var preemptionId = _preemption.ToInt32();
            _hasPreemption = err == IdpS70Sdk.SM_SUCCESS && preemptionId != 0xffff;

            return _hasPreemption;
        }

        private void ReleasePreemption()
        {
            CheckHandle();
            
            if (!IsConnected) {
                throw new InvalidOperationException("Could not request preemption, no device connected.");    
            }

            // Rejects zero and 0xffff, the same id values RequestPreemption does not accept.
            if (_preemption == IntPtr.Zero || _preemption.ToInt32() == 0xffff) {
                throw new InvalidOperationException("Could not release preemption, the preemption is not valid.");
            }

            var err = IdpS70Sdk.ReleasePreemption(_handle, _preemption);
            // The fields are reset only after a successful release; on failure the exception
            // leaves _hasPreemption set.
            if (err != IdpS70Sdk.SM_SUCCESS) {
                throw new InvalidOperationException("Could not release preemption.");
            }

            _preemption    = IntPtr.Zero;
            _hasPreemption = false;
        }

        /// <summary>
        /// With the default true it requires an open handle. With false it requires that no handle
        /// is open, which OpenDevice uses to stop a second open over an existing handle.
        /// </summary>
        private void CheckHandle(bool shouldBePresent = true)
        {
            if (shouldBePresent && _handle == IntPtr.Zero)
            {
                throw new InvalidOperationException("No S70 device was opened. Open a device first.");
            }
            
            if (!shouldBePresent && _handle != IntPtr.Zero)
            {
                throw new InvalidOperationException("A S70 device is still opened.");
            }
        }

        private void CheckPrinter()
        {
            CheckHandle();
            if (!IsConnected) {
                throw new InvalidOperationException("No device is opened.");
            }

            if (!_hasPreemption) {
                throw new InvalidOperationException("Invalid preemption present.");
            }
        }
        
        public override Response Disconnect()
        {
            // Preemption is released first because ReleasePreemption needs the handle, and
            // CloseDevice clears it.
            if (_hasPreemption) {
                ReleasePreemption();
            }

            if (IsConnected) {
                CloseDevice();
            }
            // Also clears the handle when IsConnected is false, such as the handle left behind by
            // a failed OpenDevice.
            _handle = IntPtr.Zero;
            return Response.Info("The device was disconnected.");
        }

        public override string GetSdkVersion() => IdpS70Sdk.GetSdkVersion();

        #endregion

        #region Device specific commands

        public override Response MoveCard(MoveDestination dest = MoveDestination.ContactlessEncoding)
        {
            // For example, MagneticEncoding becomes position 1 and is passed with the module in
            // _cardPosition; unlisted destinations throw before any device call is made.
            int position = dest switch
            {
                MoveDestination.ChipEncoding  => 2,
                MoveDestination.MagneticEncoding => 1,
                MoveDestination.ContactlessEncoding => 3,
                _ => throw new ArgumentOutOfRangeException(nameof(dest), dest, null)
            };

            CheckHandle();
            // Without the preemption the card is not moved, and there is nothing to release.
            if (!RequestPreemption()) {
                return Response.Error("Could not request preemption.");
            }
            var err = IdpS70Sdk.CardMovePosition(_handle, _cardPosition, position);
            ReleasePreemption();

            return Helpers.GetResponse(err);
        }
        
        public override Response MoveCard(string source, string target)
        {
            // Helpers.ParseModuleIdentifier splits each identifier string into a module byte and
            // an option byte.
            var (moduleSource, optionSource) = Helpers.ParseModuleIdentifier(source);
            var (moduleTarget, optionTarget) = Helpers.ParseModuleIdentifier(target);
            
            return MoveCard(moduleSource, optionSource, moduleTarget, optionTarget);
        }

        private Response MoveCard(byte sourceId, byte sourceOpt, byte targetId, byte targetOpt)
        {
            CheckHandle();
            if (!RequestPreemption()) {
                return Response.Error("Could not request preemption.");
            }
            var err = IdpS70Sdk.CardMove2(_handle, sourceId, sourceOpt, targetId, targetOpt, 0);
            // For example, a successful move to module 5 sets _cardPosition to 5, and any failure
            // resets it to 0.
            _cardPosition = (byte)(err == IdpS70Sdk.SM_SUCCESS ? targetId : 0);
            // ReleasePreemption throws if the release fails, and that exception then takes the
            // place of the move's response.
            ReleasePreemption();
            return Helpers.GetResponse(err);
        }

        private Response EjectCard(byte sourceId)
        {
            CheckHandle();
            if (!RequestPreemption()) {
                return Response.Error("Could not request preemption.");
            }
            var err = IdpS70Sdk.CardEject(_handle, sourceId);
            // A successful eject resets the position to 0; a failed one keeps it, so a retry
            // targets the same module.
            _cardPosition = (byte)(err == IdpS70Sdk.SM_SUCCESS ? 0 : _cardPosition);
            ReleasePreemption();
            return Helpers.GetResponse(err);
        }
        
        /// <summary>
        /// Ejects from the module recorded in _cardPosition.
        /// </summary>
        public override Response EjectCard(EjectDestination dest = EjectDestination.Eject) =>
            EjectCard(_cardPosition);

        public override Response GetPrinterStatus()
        {
            Response re = Response.Info("The device is ready.", DeviceStatus.Ready);

            // Counts every entry of the Devices array whose Id has bit 0x20 set.
            var cntHopper =  _modules.Devices.AsQueryable().Count(d => (d.Id & 32) != 0);
            int ctr = 0;
            
            for (int i = 0; i < _modules.Count; i++)
            {
                var devn = _modules.Devices[i].Id;
                // Each module is queried twice: once for its status flags and once for readiness.
                var stat = GetModuleStatus(devn);

                // For each module the message gains the id as two hex digits in brackets, for
                // example "[05],", then the status names joined by commas, then ";".
                re.Message += $"[{devn:x2}],";
                re.Message += string.Join(',', stat.StatusNames);
                re.Message += ";";
                    
                if (!IsModuleReady(devn))
                {
                    // A not-ready MultiHopper marks an error only when the count of not-ready ones
                    // reaches cntHopper. For example, with two counted entries, one not-ready
                    // hopper leaves the status Ready and a second one flips it to Error.
                    if (stat.ModuleType == S70ModuleType.MultiHopper)
                    {
                        ctr++;
                        if (ctr == cntHopper)
                        {
                            re.DeviceStatus = Helpers.MapDeviceStatus(stat);
                            re.Kind         = ResponseKind.Error;
                        }
                    }
                    else
                    {
                        // Any other not-ready module sets the error at once; a later failing
                        // module overwrites DeviceStatus, so the last one wins.
                        re.DeviceStatus = Helpers.MapDeviceStatus(stat);
                        re.Kind         = ResponseKind.Error;
                    }
                }
            }

            return re;
        }

        #endregion
    }
}
