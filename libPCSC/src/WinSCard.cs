/*
 * Declares the PC/SC calls in winscard.dll together with the constants and structures they
 * exchange. SCardEstablishContext yields the context handle that SCardListReadersA,
 * SCardGetStatusChangeA and SCardConnectA take. SCardConnectA yields the card handle and the
 * active protocol, which SCardTransmit and SCardDisconnect then use. SCardReleaseContext ends the
 * context.
 */
using System;
using System.Runtime.InteropServices;

namespace libPCSC
{
    /// <summary>
    /// The PC/SC functions of winscard.dll that this library uses (Windows types: DWORD = uint,
    /// LONG = int, handles = nint).
    /// </summary>
    internal static class WinSCard
    {
        /// <summary>
        /// Every import in this class binds to this library name.
        /// </summary>
        private const string DLL_NAME = "winscard.dll";

        /// <summary>
        /// Every PC/SC call returns a LONG; zero means success and any other value is an error
        /// code.
        /// </summary>
        public const int SCARD_S_SUCCESS = 0;

        public const uint SCARD_SCOPE_USER = 0;
        /// <summary>
        /// Shared mode lets other applications connect to the same reader while this one is
        /// connected.
        /// </summary>
        public const uint SCARD_SHARE_SHARED = 2;
        /// <summary>
        /// The protocol values are bits, so T0 | T1 = 3 offers both and lets the card choose.
        /// </summary>
        public const uint SCARD_PROTOCOL_T0 = 1;
        public const uint SCARD_PROTOCOL_T1 = 2;
        public const uint SCARD_LEAVE_CARD = 0;

        /// <summary>
        /// Passed as dwCurrentState, it makes SCardGetStatusChangeA report the reader's actual
        /// state instead of waiting for a change.
        /// </summary>
        public const uint SCARD_STATE_UNAWARE = 0x0000;
        /// <summary>
        /// Tested with a bitwise AND against dwEventState, because that field carries several state
        /// bits at once.
        /// </summary>
        public const uint SCARD_STATE_PRESENT = 0x0020;

        /// <summary>
        /// SCARD_READERSTATEA; rgbAtr holds up to 36 bytes, cbAtr of them valid.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        public struct SCARD_READERSTATE
        {
            [MarshalAs(UnmanagedType.LPStr)] public string szReader;
            public nint pvUserData;
            public uint dwCurrentState;
            public uint dwEventState;
            public uint cbAtr;
            /// <summary>
            /// The marshaller copies exactly 36 bytes in each direction; only the first cbAtr of
            /// them hold the ATR.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 36)] public byte[] rgbAtr;
        }

        /// <summary>
        /// The PCI header passed to SCardTransmit: the protocol in use and the size of this header.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SCARD_IO_REQUEST
        {
            public uint dwProtocol;
            public uint cbPciLength;
        }

        [DllImport(DLL_NAME)]
        public static extern int SCardEstablishContext(uint dwScope, nint pvReserved1, nint pvReserved2, out nint phContext);

        [DllImport(DLL_NAME)]
        public static extern int SCardReleaseContext(nint hContext);

        /// <summary>
        /// The readers come back as a multi-string: names ended by NUL, the list by a second NUL.
        /// </summary>
        [DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
        public static extern int SCardListReadersA(nint hContext, string mszGroups, byte[] mszReaders, ref uint pcchReaders);

        /// <summary>
        /// The [In, Out] attribute makes the call copy dwEventState, cbAtr and rgbAtr back into the
        /// caller's array elements.
        /// </summary>
        [DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
        public static extern int SCardGetStatusChangeA(nint hContext, uint dwTimeout,
            [In, Out] SCARD_READERSTATE[] rgReaderStates, uint cReaders);

        /// <summary>
        /// The active protocol returned here is one of the bits offered in dwPreferredProtocols,
        /// and it becomes the dwProtocol of the send PCI.
        /// </summary>
        [DllImport(DLL_NAME, CharSet = CharSet.Ansi)]
        public static extern int SCardConnectA(nint hContext, string szReader, uint dwShareMode,
            uint dwPreferredProtocols, out nint phCard, out uint pdwActiveProtocol);

        [DllImport(DLL_NAME)]
        public static extern int SCardDisconnect(nint hCard, uint dwDisposition);

        /// <summary>
        /// pcbRecvLength goes in as the capacity of pbRecvBuffer and comes back as the number of
        /// bytes the card returned.
        /// </summary>
        [DllImport(DLL_NAME)]
        public static extern int SCardTransmit(nint hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer,
            uint cbSendLength, nint pioRecvPci, byte[] pbRecvBuffer, ref uint pcbRecvLength);
    }
}
