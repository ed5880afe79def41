/*
 * Wraps a vendor native library for JVC CX-series card printers, loading it through ExtLibrary and
 * exposing its CXCMD_ exports as typed methods. The constructor derives a device name from the
 * driver name and picks the DLL for that device unless one is given. It then loads the library and
 * checks the library's product name against the device. Each command method fetches its delegate
 * by export name, passes slot, id and its arguments, and returns the raw integer result.
 * ReadPosition and StandardInquiry also decode the byte buffer they pass in, and GetErrorMessage
 * turns results into text for Helpers.MapResponse.
 */
namespace libCardPrinter.PrinterAPI.Jvc;

using System;
using System.Collections.Generic;

using Printer;

internal sealed class Cx7000Sdk : ExtLibrary
    {
        /// <summary>
        /// Comunicação com o bezel.
        /// </summary>
        public const int POS_RETRANSFER = 0;

        /// <summary>
        /// Comunicação com o contato do chip.
        /// </summary>
        public const int POS_CONTACT_IC = 1;

        /// <summary>
        /// Comunicação com o chip sem contato.
        /// </summary>
        public const int POS_CONTACTLESS_IC = 2;

        /// <summary>
        /// Comunicação com a trilha magnética.
        /// </summary>
        public const int POS_MAGNET = 3;

        /// <summary>
        /// Ejeta o cartão na dianteira da impressora
        /// </summary>
        public const int POS_CARD_OUTLET = 4;

        /// <summary>
        /// NO_FLIP_CARD - Impressão na frente do cartão.
        /// </summary>
        public const int NO_FLIP_CARD = 0;

        /// <summary>
        /// FLIP_CARD - Impressão no verso do cartão.
        /// </summary>
        public const int FLIP_CARD = 1;

        /// <summary>
        /// NO_FILM_INIT - Filme não é inicializado após a impressão.
        /// </summary>
        public const int NO_FILM_INIT = 0;

        /// <summary>
        /// FILM_INIT - Filme será inicializado após a impressão.
        /// </summary>
        public const int FILM_INIT = 1;

        /// <summary>
        /// Printer error texts keyed by the positive form of a code. GetErrorMessage negates a
        /// result before looking it up here, so a result of -0x102_D000 finds "No card".
        /// </summary>
        static readonly Dictionary<int, string> Messages = new()
        {
            { 0x102_D000, "No card" },
            { 0x102_D100, "Door Open" },
            { 0x102_D300, "Busy of Transporting" },
            { 0x102_D400, "Busy of Printing" },
            { 0x102_D500, "Busy of Transporting and Printing" },
            { 0x102_D600, "No Cassette" },
            { 0x102_D700, "No Cleaning Ro." },
            { 0x102_DA00, "Preheating" },
            { 0x102_DB00, "Initializing" },
            { 0x102_DC00, "Testing or Cleaning" },
            { 0x102_DD00, "On Setting or Transport Mode" },
            { 0x102_DE00,  "Not Ready for Download" },
            { 0x102_FD00, "Sleeping" },
            { 0x102_FE00, "Password Error" },
            { 0x103_9000, "Jam(Hopper)" },
            { 0x103_9100, "Jam(TurnOver)" },
            { 0x103_9200, "Jam(MG)" },
            { 0x103_9300, "Jam(Transfer)" },
            { 0x103_9400, "Jam(Discharge)" },
            { 0x103_9500, "Load Failure" },
            { 0x103_A000, "Media Broken" },
            { 0x103_A100, "Media Search" },
            { 0x103_AD00, "MG Write Error" },
            { 0x103_AE00, "MG Read Error" },
            { 0x103_B000, "Ink Error" },
            { 0x103_B100, "Ink Search" },
            { 0x103_BB00, "EXT: Jam" },
            { 0x104_4400, "Hardware" },
            { 0x104_A900, "MG Unconnected" },
            { 0x104_AB00, "MG Mechanical" },
            { 0x104_AC00, "MG Hardware" },
            { 0x104_AF00, "MG Communicate" },
            { 0x104_B900, "EXT. Unconnected" },
            { 0x104_BA00, "EXT. SW Setting" },
            { 0x104_BE00, "EXT. Communicate" },
            { 0x104_BF00, "EXT2. Communicate" },
            { 0x104_C000, "Turn Over Unit" },
            { 0x104_C100, "Heater Cam" },
            { 0x104_D800, "Hardware" },
            { 0x104_F000, "TR Overheat" },
            { 0x104_F100, "TR Broken" },
            { 0x104_F200, "TR Sensor Broken" },
            { 0x104_F300, "RR Overheat" },
            { 0x104_F400, "RR Broken" },
            { 0x104_F500, "RR Sensor Broken" },
            { 0x104_F600, "Overcool" },
            { 0x104_F800, "Head Overheat" },
            { 0x104_FA00, "EEPROM Broken" },
            { 0x105_1A00, "Parameter List Length Error" },
            { 0x105_2000, "Invalid Command Operation Code" },
            { 0x105_2400, "Illegal Field in CDB" },
            { 0x105_2500, "Invalid LUN" },
            { 0x105_2600, "Invalid Field in Parameter List" },
            { 0x105_2700, "Invalid Color Code in CDB" },
            { 0x105_2A00, "Command Sequence Error" },
            { 0x105_2B00, "MG Data Error" },
            { 0x105_2C00, "IC Encoder not installed" },
            { 0x105_2D00, "MG Encoder not installed" },
            { 0x105_FB00, "Invalid Download Data" },
            { 0x106_2800, "Medium Changed" },
            { 0x106_2900, "Power On or Bus Device Reset Occured" },
            { 0x142_A200, "Media Run Out" },
            { 0x142_B200, "Ink Run Out" },

            // ProCardXDriver Custom errors
            { 0x2000001, "Not enough memory" },
            { 0x2000002, "Manager is busy" },
            { 0x2000003, "Command was aborted" },
            { 0x2000004, "Timeout" },
            { 0x2000005, "No SCSI card" },
            { 0x2000006, "DLL could not be loaded, Printer offline?" },
            { 0x9000001, "Invalid parameter, such as NULL pointer" },
            { 0x9000002, "No printer found" },
            { 0x9000003, "Not enough memory" },
            { 0x9000004, "File Operator Error: fail to read file, or file content is wrong" },
            { 0x9000005, "Content of the DC is invalid: fail to get image from DC" },
        };

        /// <summary>
        /// Maps a device name built by GetDeviceName (model plus "USB" or "NET") to the base name
        /// of its DLL. Several models share one DLL: the XID8100 USB and XID8300 USB entries both
        /// use PCP23CT.
        /// </summary>
        private static readonly Dictionary<string, string> Devices = new()
        {
            { "CX-7000 USB", "PCP21CT" },
            { "CX-7000 NET", "PCP22CT" },
            { "CX 7600 USB", "PCP25CT" },
            { "CX 7600 NET", "PCP26CT" },
            { "CX 7650 USB", "PDR43CX" },
            { "CX 7650 NET", "PDR44CX" },
            { "XID8600 USB", "PCP27CT" },
            { "XID8600 NET", "PCP28CT" },
            { "XID8100 USB", "PCP23CT" },
            { "XID8100 NET", "PCP24CT" },
            { "XID8300 USB", "PCP23CT" },
            { "XID8300 NET", "PCP24CT" },
            { "CX-D80 USB", "PCP21CT" },
            { "CX-D80 NET", "PCP22CT" },
            { "CX-D80H USB", "PCP25CT" },
            { "CX-D80H NET", "PCP26CT" },
            { "K30 Card Printer USB", "PDR21CX4" },
            { "K30 Card Printer NET", "PDR22CX4" },
            { "K60 Card Printer USB", "PDR25CX4" },
            { "K60 Card Printer NET", "PDR26CX4" },
            { "K65 Card Printer USB", "PDR43CX4" },
            { "K65 Card Printer NET", "PDR44CX4" },
            { "SR-CP USB", "PCP21CT" },
            { "SR-CP NET", "PCP22CT" },
        };

        /// <summary>
        /// Native signatures of the exports called below. Each takes the slot and id address first,
        /// and the ref forms let the library write an address back.
        /// </summary>
        private delegate bool DCheckIfConnected(ref int slot, ref int id);
        /// <summary>
        /// The last three int parameters receive the flip, film init and blocking flags as 0/1
        /// values converted by LoadCard and MoveCard.
        /// </summary>
        private delegate int DLoadCard(int slot, int id, int dest,
            int flip, int filmInit, int imFlag);
        private delegate int DModeSelect(int slot, int id, int pc, int page, byte[] modeSelectBuffer);
        private delegate int DModeSense(int slot, int id, int pc, int page, byte[] modeSenseBuffer);
        private delegate int DMoveCard(int slot, int id, int dest,
            int flip, int filmInit, int imFlag);
        private delegate int DReadPosition(int slot, int id, byte[] posBuffer);
        private delegate int DScanPrinter(ref int slot, ref int id);
        private delegate int DStandardInquiry(int slot, int id, byte[] inquiryBuffer);
        private delegate int DTestUnitReady(int slot, int id);

        /// <summary>
        /// The explicit dll argument when it is non-blank, otherwise the name produced by
        /// GetSdkName.
        /// </summary>
        public string LoadedDll { get; }

        /// <summary>
        /// For example "CX-D80 USB"; it is also the key into Devices.
        /// </summary>
        public string DeviceName { get; }

        /// <summary>
        /// The code is negated first. Results 1 to 5 therefore land on the busy cases below, so 2
        /// gives "_TARGET_BUSY1". Any other positive result hits the &lt; 0 case and is shown with
        /// its original value. Negative results become positive codes, which are matched against
        /// the ranges and then against Messages.
        /// </summary>
        public static string? GetErrorMessage(int errorCode)
        {
            var code = -errorCode;
            string? msg;
            switch (code)
            {
                case 0x0:
                    msg = "NoError";
                    break;
                case -0x1:
                    msg = "_BUSY";
                    break;
                case -0x2:
                    msg = "_TARGET_BUSY1";
                    break;
                case -0x3:
                    msg = "_BUS_BUSY";
                    break;
                case -0x4:
                    msg = "_TARGET_BUSY2";
                    break;
                case -0x5:
                    msg = "_TARGET_BUSY3";
                    break;
                case < 0:
                    msg = $"Unknown API error: 0x{errorCode:x}";
                    break;
                // The three ranges keep only the low 16 bits for the text. A result of -0x201_0005
                // gives code 0x201_0005 and the text "0x5 is an Invalid SRB status value...".
                case >= 0x201_0000 and <= 0x201_FFFF:
                    msg = $"0x{code & 0xFFFF:x} is an Invalid SRB status value from the CX Port Manager.";
                    break;
                case >= 0x202_0000 and <= 0x202_FFFF:
                    msg = $"0x{code & 0xFFFF:x} is an Invalid HA status value from CX Port Manager.";
                    break;
                case >= 0x203_0000 and <= 0x203_FFFF:
                    msg = $"0x{code & 0xFFFF:x} is an Invalid Target status value from CX Port Manager.";
                    break;
                default:
                    // Known codes are prefixed with their hex value without "0x", as in "102d100 -
                    // Door Open".
                    msg = Messages.ContainsKey(code) ?
                        $"{code:x} - " + Messages[code] : $"Unknown Printer Error '0x{code:x}'";
                    break;
            }

            return msg;
        }

        /// <summary>
        /// DeviceName must be set before GetSdkName can look it up, and LibInfo is read only after
        /// LoadLibrary. An unknown driver or device name throws NotSupportedException.
        /// </summary>
        public Cx7000Sdk(string driverName, string dll = "")
        {
            this.DeviceName = GetDeviceName(driverName);
            this.LoadedDll = !string.IsNullOrWhiteSpace(dll) ? dll : GetSdkName(this.DeviceName);
            this.LoadLibrary(this.LoadedDll);

            var actualDevice = this.LibInfo.ProductName;
            // "CX 7650 NET" becomes "CX 7650". The loaded library's product name must start with
            // that text, case-sensitively, or construction throws, even when a DLL was given
            // explicitly.
            var expectedDevice = this.DeviceName[..^4]; // Removing USB or NET

            if (!actualDevice.StartsWith(expectedDevice))
            {
                throw new InvalidOperationException(
                    $"The loaded DLL '{this.LoadedDll}' is not compatible with the device '{this.DeviceName}'.");
            }
        }

        /// <summary>
        /// Unknown device names throw. In a 64-bit process, names starting with "PCP" get a "64"
        /// suffix: "CX-D80 USB" maps to PCP21CT64.dll there and to PCP21CT.dll in a 32-bit process.
        /// "K30 Card Printer USB" gives PDR21CX4.dll in both.
        /// </summary>
        private static string GetSdkName(string deviceName)
        {
            if (!Devices.TryGetValue(deviceName, out var dllName))
            {
                throw new NotSupportedException($"The device '{deviceName}' is not supported.");
            }

            var is64Bits = IntPtr.Size == 8;

            return dllName + ((is64Bits && dllName.StartsWith("PCP") ? "64" : "") + ".dll");
        }

        /// <summary>
        /// Cuts the driver name at the first uppercase 'U' and appends "USB", so "CX-D80 USB" stays
        /// "CX-D80 USB". If the first 'U' is missing or at position 0, it cuts at "LAN" in any case
        /// and appends "NET", so "CX-D80 LAN" gives "CX-D80 NET". A name with neither throws.
        /// </summary>
        private static string GetDeviceName(string driverName)
        {
            var index = driverName.IndexOf('U');
            if (index > 0)
            {
                return driverName[..index] + "USB";
            }

            index = driverName.IndexOf("LAN", StringComparison.InvariantCultureIgnoreCase);
            if (index > 0)
            {
                return driverName[..index] + "NET";
            }

            throw new NotSupportedException($"The driver '{driverName}' is not supported.");
        }

        /// <summary>
        /// dest is one of the POS_ constants. flip selects FLIP_CARD, filmInit selects FILM_INIT,
        /// and block true is sent as 0 while false is sent as 1.
        /// </summary>
        public int LoadCard(
            int slot,
            int id,
            int dest,
            bool flip = false,
            bool filmInit = false,
            bool block = true)
        {
            const string funcName = "CXCMD_LoadCard";
            var func = this.GetFunc<DLoadCard>(funcName);
            return func(slot, id, dest, flip ? FLIP_CARD : NO_FLIP_CARD, filmInit ? FILM_INIT : NO_FILM_INIT, block ? 0 : 1);
        }

        /// <summary>
        /// Same flag conversion as LoadCard; Cx7000 calls this for a card already inside the
        /// printer.
        /// </summary>
        public int MoveCard(
            int slot,
            int id,
            int dest,
            bool flip = false,
            bool filmInit = false,
            bool block = true)
        {
            const string funcName = "CXCMD_MoveCard";
            var func = this.GetFunc<DMoveCard>(funcName);
            return func(slot, id, dest, flip ? FLIP_CARD : NO_FLIP_CARD, filmInit ? FILM_INIT : NO_FILM_INIT, block ? 0 : 1);
        }

        /// <summary>
        /// The library may write the found address into slot and id; Cx7000.Connect passes its own
        /// fields, so they are updated in place.
        /// </summary>
        public int ScanPrinter(ref int slot, ref int id)
        {
            var funcName = "CXCMD_ScanPrinter";
            var func = this.GetFunc<DScanPrinter>(funcName);
            return func(ref slot, ref id);
        }

        /// <summary>
        /// Returns the library's bool directly rather than an error code, and may also update slot
        /// and id.
        /// </summary>
        public bool CheckIfConnected(ref int slot, ref int id)
        {
            var funcName = "CXCMD_CheckIfConnected";
            var func = this.GetFunc<DCheckIfConnected>(funcName);
            return func(ref slot, ref id);
        }

        public int TestUnitReady(int slot, int id)
        {
            var funcName = "CXCMD_TestUnitReady";
            var func = this.GetFunc<DTestUnitReady>(funcName);
            return func(slot, id);
        }

        /// <summary>
        /// Decodes an 8-byte buffer: byte 0 is compared with POS_CARD_OUTLET, byte 7 is the card
        /// position and the low bit of byte 1 is the load mode. The status is built even when
        /// result is non-zero, and a zero-filled buffer reads as CardPresent true, so callers check
        /// result first.
        /// </summary>
        public int ReadPosition(int slot, int id, out JvcPrinterStatus status)
        {
            var funcName = "CXCMD_ReadPosition";
            var func = this.GetFunc<DReadPosition>(funcName);

            var data = new byte[8];
            var result = func(slot, id, data);

            status = new JvcPrinterStatus
            {
                CardPresent = data[0] != POS_CARD_OUTLET, // the sensor does not detect a card at the outlet
                CardPosition = (JvcCardPosition)data[7],
                LoadMode = (JvcLoadMode)(data[1] & 1),
            };

            return result;
        }

        /// <summary>
        /// Decodes a 96-byte reply at fixed offsets. Option bytes are 40 to 47, and bytes 42 to 47
        /// count as true only when exactly 1. ASCII text fields start at 16, 32, 50, 58, 71 and 79,
        /// and each is trimmed. data is filled whatever the result.
        /// </summary>
        public int StandardInquiry(int slot, int id, out JvcInquiryData data)
        {
            var funcName = "CXCMD_StandardInquiry";
            var func = this.GetFunc<DStandardInquiry>(funcName);

            var buffer = new byte[96];
            var result = func(slot, id, buffer);

            data = new JvcInquiryData
            {
                MgOption = (ContactOption)buffer[40],
                IcContactOption = (ContactOption)buffer[41],
                IcContactRWOption = buffer[42] == 1,
                IcAntenna = buffer[43] == 1,
                TurnOverUnitOption = buffer[44] == 1,
                BendRemedyHeatRollerOption = buffer[45] == 1,
                SecurityLockOption = buffer[46] == 1,
                Laminator = buffer[47] == 1,
                ProductId = System.Text.Encoding.ASCII.GetString(buffer, 16, 16).Trim(),
                FirmwareVersion = System.Text.Encoding.ASCII.GetString(buffer, 32, 8).Trim(),
                LaminatorVersion = System.Text.Encoding.ASCII.GetString(buffer, 50, 8).Trim(),
                ThermalHeadInfo = System.Text.Encoding.ASCII.GetString(buffer, 58, 13).Trim(),
                ConfigVersion = System.Text.Encoding.ASCII.GetString(buffer, 71, 8).Trim(),
                TableVersion = System.Text.Encoding.ASCII.GetString(buffer, 79, 8).Trim(),
            };

            return result;
        }

        public int ModeSense(int slot, int id, int page, out byte[] data)
        {
            // Insert here the length of the array for each page
            data = page switch
            {
                0x23 /* PAGE_ENCODERSETTING */ => new byte[0x2C],
                0x28 /* PAGE_PANELINFO */ => new byte[0x40],
                0x2A /* PAGE_PARAMMEMORY */ => new byte[0x0E],
                0x2C /* PAGE_EXT_PORTS */ => new byte[0x1C],
                0x2D /* PAGE_ADVANCED_SETTING */ => new byte[0x68],
                0x18 /* PAGE_CARD_FEEDER */ => new byte[0x18],
                0x19 /* PAGE_HOPPER */ => new byte[0x1E],
                _ => new byte[10],
            };

            const string funcName = "CXCMD_ModeSense";
            var func = this.GetFunc<DModeSense>(funcName);
            const int pc = 0x1; // 1 mean: current value
            return func(slot, id, pc, page, data);
        }

        /// <summary>
        /// Sends the caller's buffer for the given page with page control 0; its length is not
        /// checked here.
        /// </summary>
        public int ModeSelect(int slot, int id, int page, byte[] modeSelectBuffer)
        {
            const string funcName = "CXCMD_ModeSelect";
            var func = this.GetFunc<DModeSelect>(funcName);
            const int pc = 0x0;
            return func(slot, id, pc, page, modeSelectBuffer);
        }
    }
