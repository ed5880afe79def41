/*
 * Binds the printer's native SDK entry points through P/Invoke and turns the SDK's uint return
 * codes into text. Every import returns a code in which 0 (SM_SUCCESS) means success, and results
 * come back through out or ref parameters that the runtime marshals into the managed structs and
 * handles. GetErrorMessage maps the known codes to message strings; every listed code other than 0
 * has the 0x8000_0000 bit set, and any other code is formatted in hex. GetSdkVersion does not call
 * the SDK but reads the version resource of the same DLL file.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using libCardPrinter.PrinterAPI.Idp.Data;

namespace libCardPrinter.PrinterAPI.Idp
{
    internal sealed class IdpS70Sdk
    {
        /// <summary>
        /// A bare file name, so the native loader searches its usual paths; GetSdkVersion resolves
        /// the same name as a path relative to the current directory.
        /// </summary>
        private const string DLL_NAME = "SmartComm70.dll";

        /// <summary>
        /// Compared against the uint return codes; C# widens both sides to long for that
        /// comparison, so only a return of exactly 0 matches.
        /// </summary>
        public const int SM_SUCCESS = 0;

        /// <summary>
        /// The SDK fills the whole S70PrinterList struct, and callers read only its first Count
        /// items.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_GetDeviceList")]
        public static extern uint GetDeviceList(out S70PrinterList devList);

        /// <summary>
        /// The device id is marshaled as a null-terminated UTF-16 string, as in OpenDevice.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_GetDeviceInfo")]
        public static extern uint GetDeviceInfo(out S70PrinterInfo devInfo,
                                                [MarshalAs(UnmanagedType.LPWStr)] string device,
                                                int type);

        /// <summary>
        /// On success the out handle is the value that every later import takes as its first
        /// argument; IdpS70 keeps it in _handle until CloseDevice.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_OpenDevice")]
        public static extern uint OpenDevice(out nint handle,
                                             [MarshalAs(UnmanagedType.LPWStr)] string device,
                                             int type);

        /// <summary>
        /// IdpS70.CloseDevice ignores this return code and clears its handle regardless.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_CloseDevice")]
        public static extern uint CloseDevice(nint handle);

        [DllImport(DLL_NAME, EntryPoint = "Smart70_GetConnectedModules")]
        public static extern uint GetConnectedModules(nint handle, out S70DevConnList list);

        /// <summary>
        /// Readiness comes back as an int, and IdpS70 treats only 0 as ready.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_IsModuleReady")]
        public static extern uint IsModuleReady(nint handle, byte module, out int ready);

        /// <summary>
        /// The status is a 64-bit value that IdpS70SdkConsts.ParseStatus decodes per module.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_GetStatus")]
        public static extern uint GetStatus(nint handle, byte module, out long status);

        /// <summary>
        /// ref lets the SDK write the preemption id into the caller's variable; IdpS70 passes its
        /// _preemption field directly, so the field changes even when the call fails.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_RequestPreemption")]
        public static extern uint RequestPreemption(nint handle, ref nint prmtId);

        /// <summary>
        /// Takes by value the id that RequestPreemption produced.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_ReleasePreemption")]
        public static extern uint ReleasePreemption(nint handle, nint prmtId);

        /// <summary>
        /// The side is an enum value, so its underlying type sets the width marshaled to the native
        /// call.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_CardIn")]
        public static extern uint CardIn(nint handle, byte fromModule, CardInsertionSide side, int options);

        [DllImport(DLL_NAME, EntryPoint = "Smart70_CardOut")]
        public static extern uint CardOut(nint handle, byte fromModule, CardInsertionSide side, int options);

        /// <summary>
        /// Moves between two modules without per-module options.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_CardMove")]
        public static extern uint CardMove(nint handle, byte fromModule, byte toModule, int options);

        /// <summary>
        /// The variant IdpS70 uses for module-to-module moves; it adds an option byte for each end,
        /// and the final int carries call options, passed as 0.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_CardMove2")]
        public static extern uint CardMove2(nint handle, byte fromModule, byte fromOptions, byte toModule,
                                            byte toOptions, int options);

        /// <summary>
        /// IdpS70.MoveCard picks the position 1, 2 or 3 from a MoveDestination value and passes its
        /// stored card position as the module.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_CardMovePosition")]
        public static extern uint CardMovePosition(nint handle, byte module, int position);

        /// <summary>
        /// IdpS70 resets its stored card position to 0 only after this returns success.
        /// </summary>
        [DllImport(DLL_NAME, EntryPoint = "Smart70_CardEject")]
        public static extern uint CardEject(nint handle, byte module);

        /// <summary>
        /// Codes come in blocks: general, transport and protocol errors from 0x8000_0000, serial
        /// port codes from 0x8000_0051, RF codes from 0x8000_0150, library and version errors from
        /// 0x8000_0200, network administration from 0x8000_0300, and preemption and module job
        /// codes from 0x8000_0350. Codes in the gaps between blocks, such as 0x8000_004C to
        /// 0x8000_0050, fall through to default.
        /// </summary>
        public static string GetErrorMessage(uint errorCode)
        {
            switch (errorCode)
            {
                // The only non-error value, equal to SM_SUCCESS.
                case 0x0000_0000:
                {
                    return "Success";
                }

                // The first block covers device discovery, bounds, buffer, parameter and open
                // failures.
                case 0x8000_0000:
                {
                    return "there is no device to use.";
                }

                case 0x8000_0001:
                {
                    return "index of device is out of bound.";
                }

                case 0x8000_0002:
                {
                    return "invalid buffer pointer. (may be null)";
                }

                case 0x8000_0003:
                {
                    return "not exist device. (not connected device)";
                }

                case 0x8000_0004:
                {
                    return "invalid parameter value.";
                }

                // This and the next message name the Win32 GetLastError API as the source of
                // details; this method only returns the text and reads no further error state.
                case 0x8000_0005:
                {
                    return "device open failed. for more information, use GetLastError API.";
                }

                case 0x8000_0006:
                {
                    return "device io operation is failed. for more information, use GetLastError API.";
                }

                case 0x8000_0007:
                {
                    return "not found driver or cannot acquire DEVMODE from driver.";
                }

                case 0x8000_0008:
                {
                    return "invalid handle value.";
                }

                // Codes 0x9 to 0xF describe a device state rather than a failed action: card
                // presence, a timeout, an open case or an error flag.
                case 0x8000_0009:
                {
                    return "card is already inside of device.";
                }

                case 0x8000_000A:
                {
                    return "no card is inside of device.";
                }

                case 0x8000_000B:
                {
                    return "no cards are in hopper.";
                }

                case 0x8000_000C:
                {
                    return "no card both hopper and inside of printer.";
                }

                case 0x8000_000D:
                {
                    return "timeout occured while wait...";
                }

                case 0x8000_000E:
                {
                    return "case is opened.";
                }

                case 0x8000_000F:
                {
                    return "current status has error flag.";
                }

                // Codes 0x10 to 0x17 each name the transfer step that failed, so the text shows
                // which part of a card path broke.
                case 0x8000_0010:
                {
                    return "card-in action is failed.";
                }

                case 0x8000_0011:
                {
                    return "card-out action is failed.";
                }

                case 0x8000_0012:
                {
                    return "card-back-out action is failed.";
                }

                case 0x8000_0013:
                {
                    return "card move (to magnetic) is failed.";
                }

                case 0x8000_0014:
                {
                    return "card move (to IC) is failed.";
                }

                case 0x8000_0015:
                {
                    return "card move (to RF) is failed.";
                }

                case 0x8000_0016:
                {
                    return "card move (to Rotator) is failed.";
                }

                case 0x8000_0017:
                {
                    return "card move (from Rotator) is failed.";
                }

                case 0x8000_0018:
                {
                    return "magnetic read/write is failed,";
                }

                // Print data, printing and ribbon failures run up to 0x8000_001D.
                case 0x8000_0019:
                {
                    return "printer failed to receive print data.";
                }

                case 0x8000_001A:
                {
                    return "print failed.";
                }

                case 0x8000_001B:
                {
                    return "seek-ribbon is failed.";
                }

                case 0x8000_001C:
                {
                    return "move-ribbon is failed.";
                }

                case 0x8000_001D:
                {
                    return "ribbon is empty.";
                }

                // IC head and rotator movement failures come next, followed by magnetic track
                // request errors.
                case 0x8000_001E:
                {
                    return "ic-head up failed.";
                }

                case 0x8000_001F:
                {
                    return "ic-head down failed.";
                }

                case 0x8000_0020:
                {
                    return "rotate to top is failed.";
                }

                case 0x8000_0021:
                {
                    return "rotate to bottom is failed.";
                }

                case 0x8000_0022:
                {
                    return "requested no magnetic track.";
                }

                case 0x8000_0023:
                {
                    return "requested two or more magnetic tracks in XXXGetBuffer function.";
                }

                // File, field, image, device-context, driver-check and spool errors run up to
                // 0x8000_0029.
                case 0x8000_0024:
                {
                    return "file not found.";
                }

                case 0x8000_0025:
                {
                    return "field is not exist.";
                }

                case 0x8000_0026:
                {
                    return "failed to load image.";
                }

                case 0x8000_0027:
                {
                    return "dc creation is failed.";
                }

                case 0x8000_0028:
                {
                    return "driver verification is failed. may the driver is not ours.";
                }

                case 0x8000_0029:
                {
                    return "failed to make spool data. (includes StartDoc, StartPage, EndPage and EndDoc)";
                }

                // The text describes IC/RF access before the printer is opened; IdpS70.CheckHandle
                // refuses calls without a handle before they reach the SDK.
                case 0x8000_002A:
                {
                    return "request access to ic/rf module without opening the printer device.";
                }

                case 0x8000_002B:
                {
                    return "usb is temporarily blocked by other. ";
                }

                // Socket and SSL setup failures run up to 0x8000_0030.
                case 0x8000_002C:
                {
                    return "socket creation failed.";
                }

                case 0x8000_002D:
                {
                    return "socket connection failed.";
                }

                case 0x8000_002E:
                {
                    return "SSL initialization failed.";
                }

                case 0x8000_002F:
                {
                    return "SSL creation failed.";
                }

                case 0x8000_0030:
                {
                    return "SSL connection is failed.";
                }

                // Codes 0x31 to 0x3C describe problems with the host state, the socket or the
                // packets exchanged after a connection exists.
                case 0x8000_0031:
                {
                    return "host is already reserved status.";
                }

                case 0x8000_0032:
                {
                    return "socket fd is invalid.";
                }

                case 0x8000_0033:
                {
                    return "packet is send less than requested.";
                }

                case 0x8000_0034:
                {
                    return "packet is received less than requested.";
                }

                // This text points to WSAGetLastError, the Winsock error API, for details.
                case 0x8000_0035:
                {
                    return "socket error occured. for more information, use WSAGetLastError API.";
                }

                case 0x8000_0036:
                {
                    return "packet is not valid. (include signature is not matched or else ...)";
                }

                case 0x8000_0037:
                {
                    return "packet sequence/id is not equaled when receive.";
                }

                case 0x8000_0038:
                {
                    return "reply flag is not set on received packet.";
                }

                case 0x8000_0039:
                {
                    return "sent packet header is incorrect.";
                }

                case 0x8000_003A:
                {
                    return "argument is not valid on sent packet.";
                }

                case 0x8000_003B:
                {
                    return "execution error flag is set.";
                }

                case 0x8000_003C:
                {
                    return "bad command flag is set.";
                }

                case 0x8000_003D:
                {
                    return "...";
                }

                // Has the same meaning as 0x8000_0008 but different wording, so both texts can
                // appear for a bad handle.
                case 0x8000_003E:
                {
                    return "invalid handle is given.";
                }

                case 0x8000_003F:
                {
                    return "file open failed...";
                }

                case 0x8000_0040:
                {
                    return "read from file is failed.";
                }

                case 0x8000_0041:
                {
                    return "not support yet...";
                }

                case 0x8000_0042:
                {
                    return "insufficient buffer.";
                }

                // Codes 0x43 to 0x48 each name the PC/SC SCard call that failed; the text points
                // to GetLastError for the details.
                case 0x8000_0043:
                {
                    return "SCardEstablish failed. for more information, use GetLastError.";
                }

                case 0x8000_0044:
                {
                    return "SCardListReaders failed. for more information, use GetLastError.";
                }

                case 0x8000_0045:
                {
                    return "SCardConnect failed. for more information, use GetLastError.";
                }

                case 0x8000_0046:
                {
                    return "SCardStatus failed. for more information, use GetLastError.";
                }

                case 0x8000_0047:
                {
                    return "SCardDisconnect failed. for more information, use GetLastError.";
                }

                case 0x8000_0048:
                {
                    return "SCardReleaseContext failed. for more information, use GetLastError.";
                }

                case 0x8000_0049:
                {
                    return "setting value is incorrect. (i.e., RF Port, ...)";
                }

                // 0x8000_004A and 0x8000_0052 share the text "port open failed.", and 0x54 to 0x56
                // share one text too, so the returned string alone cannot tell those codes apart.
                case 0x8000_004A:
                {
                    return "port open failed.";
                }

                case 0x8000_004B:
                {
                    return "connect failed.";
                }

                // The serial port block starts at 0x51, after the unlisted gap.
                case 0x8000_0051:
                {
                    return "open the port that already opened.";
                }

                case 0x8000_0052:
                {
                    return "port open failed.";
                }

                case 0x8000_0053:
                {
                    return "invalid COM port number.";
                }

                case 0x8000_0054:
                {
                    return "error of communication setting.";
                }

                case 0x8000_0055:
                {
                    return "error of communication setting.";
                }

                case 0x8000_0056:
                {
                    return "error of communication setting.";
                }

                case 0x8000_0057:
                {
                    return "incorrect function parameter.";
                }

                // The RF block starts here.
                case 0x8000_0150:
                {
                    return "RF comm state.";
                }

                // This code and 0x8000_015F report the progress of non-blocking work rather than a
                // failure, yet they still differ from SM_SUCCESS, so a check against 0 treats them
                // as errors.
                case 0x8000_0151:
                {
                    return "running non-blocking mode works.";
                }

                case 0x8000_015F:
                {
                    return "finished non-blocking mode works.";
                }

                // RF receive errors cover transmission, format, length, the LRC checksum of
                // received data, and the receive timeout.
                case 0x8000_01D0:
                {
                    return "RF state error.";
                }

                case 0x8000_01D1:
                {
                    return "data transmission error.";
                }

                case 0x8000_01D2:
                {
                    return "invalid received data format.";
                }

                case 0x8000_01D3:
                {
                    return "incorrect data length of received data length.";
                }

                case 0x8000_01D4:
                {
                    return "error of received data's LRC.";
                }

                case 0x8000_01D5:
                {
                    return "receiving timeout.";
                }

                // Library-level errors from 0x8000_0200 cover barcode names, IC/RF and sub-DLL
                // loading, missing objects and configuration files.
                case 0x8000_0200:
                {
                    return "invalid or not supporting barcode name is given.";
                }

                case 0x8000_0201:
                {
                    return "ic(contact smartcard) dll load failed. \"DEPRECATED.\"";
                }

                case 0x8000_0202:
                {
                    return "rf(contactless smartcard) dll load failed. \"DEPRECATED.\"";
                }

                case 0x8000_0203:
                {
                    return "object is not exist.";
                }

                case 0x8000_0204:
                {
                    return "sub-dll load failed... (ie., devconlib.dll, PIR_D02B.dll, ...)";
                }

                case 0x8000_0205:
                {
                    return "configuration file load/save failed...";
                }

                // Thermal-head codes come first, then component version mismatches from
                // 0x8000_0208.
                case 0x8000_0206:
                {
                    return "thermal-head is overheated...";
                }

                case 0x8000_0207:
                {
                    return "no thermal-head";
                }

                case 0x8000_0208:
                {
                    return "SmartCommCl is lower than SmartCommon";
                }

                case 0x8000_0209:
                {
                    return "SmartCommCl is higher than SmartCommon";
                }

                case 0x8000_020A:
                {
                    return "SmartCommonService is old.";
                }

                case 0x8000_020B:
                {
                    return "version is not matched.";
                }

                // Password and lock operations come next, then 0x8000_0220 to 0x8000_0222 for
                // zero-size files, deprecated functions and an unanswered serial command.
                case 0x8000_020C:
                {
                    return "changing root/user password is failed.";
                }

                case 0x8000_020D:
                {
                    return "unlock is failed.";
                }

                case 0x8000_020E:
                {
                    return "lock is failed.";
                }

                case 0x8000_020F:
                {
                    return "failed to printer set....";
                }

                case 0x8000_0220:
                {
                    return "required file size is 0.";
                }

                case 0x8000_0221:
                {
                    return "that function is deprecated.";
                }

                case 0x8000_0222:
                {
                    return "not responding for serial command...";
                }

                // Network administration uses one code per command, from 0x8000_0300 to
                // 0x8000_030C.
                case 0x8000_0300:
                {
                    return "Network Authentification failed.";
                }

                case 0x8000_0301:
                {
                    return "Network Reboot command failed.";
                }

                case 0x8000_0302:
                {
                    return "Network Reload command failed.";
                }

                case 0x8000_0303:
                {
                    return "Network Reset command failed.";
                }

                case 0x8000_0304:
                {
                    return "Network upgrade command failed.";
                }

                case 0x8000_0305:
                {
                    return "Network Get System Config command failed.";
                }

                case 0x8000_0306:
                {
                    return "Network Set System Config command failed.";
                }

                case 0x8000_0307:
                {
                    return "Network Get Service Config command failed.";
                }

                case 0x8000_0308:
                {
                    return "Network Set Service Config command failed.";
                }

                case 0x8000_0309:
                {
                    return "Network List User command failed.";
                }

                case 0x8000_030A:
                {
                    return "Network Add User command failed.";
                }

                case 0x8000_030B:
                {
                    return "Network Delete User command failed.";
                }

                case 0x8000_030C:
                {
                    return "Network Change User Password command failed.";
                }

                // Preemption and module job codes start here. This text describes the case where
                // another program already holds the preemption that IdpS70.RequestPreemption asks
                // for.
                case 0x8000_0350:
                {
                    return "Preemption Failed. Other Program Already have the Preemption.";
                }

                case 0x8000_0351:
                {
                    return "Card Move (among the Modules) is failed.";
                }

                case 0x8000_0352:
                {
                    return "Card Positioning Move is failed.";
                }

                case 0x8000_0353:
                {
                    return "Change Encoder Config is failed.";
                }

                case 0x8000_0354:
                {
                    return "Encoding failed.";
                }

                case 0x8000_0355:
                {
                    return "Module does not exist.";
                }

                case 0x8000_0356:
                {
                    return "Module is reserved by other job.";
                }

                case 0x8000_0357:
                {
                    return "Module is occupied by other job.";
                }

                case 0x8000_0358:
                {
                    return "Specified Job Id does not exit. Maybe Wrong Job id or finished already.";
                }

                case 0x8000_0359:
                {
                    return "Module is busy";
                }

                case 0x8000_035A:
                {
                    return "Module has error";
                }

                case 0x8000_035B:
                {
                    return "Printing Job is Canceled by User.";
                }

                case 0x8000_035C:
                {
                    return "There is No Encoded Data.";
                }

                // Unlisted codes are formatted as eight lowercase hex digits; for example,
                // 0x8000_004C gives "UNKNOWN ERROR (8000004c)".
                default:
                {
                    return $"UNKNOWN ERROR ({errorCode:x8})";
                }
            }
        }

        /// <summary>
        /// Reads the FileVersion resource from the DLL file on disk. FileVersionInfo throws
        /// FileNotFoundException when no file exists at the resolved path, and FileVersion is null
        /// when the resource lacks that field.
        /// </summary>
        public static string GetSdkVersion()
        {
            return FileVersionInfo.GetVersionInfo(DLL_NAME).FileVersion;
        }
    }
}
