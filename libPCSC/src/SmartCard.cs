using System;

namespace libPCSC
{
    /// <summary>
    /// Outcome of one exchange with the card: the answer data without its status word, the status
    /// word, and ErrorNo, which is 0 on success and otherwise the card's or PC/SC's error.
    /// </summary>
    public class CardResponse
    {
        public CardResponse(byte[] data, byte sw1, byte sw2, int errorNo)
        {
            Data = data;
            SW1 = sw1;
            SW2 = sw2;
            ErrorNo = errorNo;
        }

        public byte[] Data { get; }
        public byte SW1 { get; }
        public byte SW2 { get; }
        public int ErrorNo { get; }
    }

    /// <summary>
    /// A connection to the card on one reader, held from construction until Dispose.
    /// </summary>
    public class SmartCard : IDisposable
    {
        private nint _context;
        private nint _card;
        private readonly uint _protocol;

        /// <summary>
        /// Throws InvalidOperationException when no PC/SC context can be had or the reader has no
        /// card to connect to.
        /// </summary>
        public SmartCard(string readerName)
        {
            var result = WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, 0, 0, out _context);
            if (result != WinSCard.SCARD_S_SUCCESS)
                throw new InvalidOperationException($"SCardEstablishContext failed: 0x{result:X8}");

            result = WinSCard.SCardConnectA(_context, readerName, WinSCard.SCARD_SHARE_SHARED,
                WinSCard.SCARD_PROTOCOL_T0 | WinSCard.SCARD_PROTOCOL_T1, out _card, out _protocol);
            if (result != WinSCard.SCARD_S_SUCCESS)
            {
                WinSCard.SCardReleaseContext(_context);
                _context = 0;
                throw new InvalidOperationException($"SCardConnect to '{readerName}' failed: 0x{result:X8}");
            }
        }

        public CardResponse LastResponse { get; protected set; } = new CardResponse(Array.Empty<byte>(), 0, 0, 0);

        /// <summary>
        /// The UID through the PC/SC pseudo-APDU FF CA 00 00 00, or null when the reader refuses it.
        /// </summary>
        public byte[] GetUID()
        {
            var response = Transmit(new byte[] { 0xFF, 0xCA, 0x00, 0x00, 0x00 });
            return response.ErrorNo == 0 ? response.Data : null;
        }

        /// <summary>
        /// Sends one APDU. ErrorNo is the PC/SC result when the exchange fails, otherwise 0 for
        /// 90 00 and the status word for any other answer.
        /// </summary>
        protected CardResponse Transmit(byte[] apdu)
        {
            var request = new WinSCard.SCARD_IO_REQUEST { dwProtocol = _protocol, cbPciLength = 8 };
            var buffer = new byte[258];
            var length = (uint)buffer.Length;

            var result = WinSCard.SCardTransmit(_card, ref request, apdu, (uint)apdu.Length, 0, buffer, ref length);
            if (result != WinSCard.SCARD_S_SUCCESS || length < 2)
            {
                LastResponse = new CardResponse(Array.Empty<byte>(), 0, 0, result != 0 ? result : -1);
                return LastResponse;
            }

            var data = buffer.AsSpan(0, (int)length - 2).ToArray();
            var sw1 = buffer[length - 2];
            var sw2 = buffer[length - 1];
            LastResponse = new CardResponse(data, sw1, sw2, sw1 == 0x90 && sw2 == 0x00 ? 0 : (sw1 << 8) | sw2);
            return LastResponse;
        }

        public void Dispose()
        {
            if (_card != 0)
                WinSCard.SCardDisconnect(_card, WinSCard.SCARD_LEAVE_CARD);
            if (_context != 0)
                WinSCard.SCardReleaseContext(_context);
            _card = 0;
            _context = 0;
        }
    }
}
