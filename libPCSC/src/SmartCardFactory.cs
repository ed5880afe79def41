using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace libPCSC
{
    /// <summary>
    /// Looks up readers and the state of the card on them. Each call opens and releases its own
    /// PC/SC context, so the answers are always current.
    /// </summary>
    public class SmartCardFactory
    {
        /// <summary>
        /// The names of all readers; empty when there are none or PC/SC is not available.
        /// </summary>
        public string[] GetReaders()
        {
            return WithContext(context =>
            {
                uint length = 0;
                if (WinSCard.SCardListReadersA(context, null, null, ref length) != WinSCard.SCARD_S_SUCCESS || length == 0)
                    return Array.Empty<string>();

                var buffer = new byte[length];
                if (WinSCard.SCardListReadersA(context, null, buffer, ref length) != WinSCard.SCARD_S_SUCCESS)
                    return Array.Empty<string>();

                return Encoding.UTF8.GetString(buffer, 0, (int)length)
                    .Split('\0', StringSplitOptions.RemoveEmptyEntries);
            }, Array.Empty<string>());
        }

        public bool ValidReader(string readerName)
        {
            return GetReaders().Contains(readerName);
        }

        public bool CardPresent(string readerName)
        {
            var state = GetReaderState(readerName);
            return state.HasValue && (state.Value.dwEventState & WinSCard.SCARD_STATE_PRESENT) != 0;
        }

        /// <summary>
        /// The ATR of the card on the reader, or null when there is no card or no such reader.
        /// </summary>
        public byte[] GetAtr(string readerName)
        {
            var state = GetReaderState(readerName);
            if (!state.HasValue || (state.Value.dwEventState & WinSCard.SCARD_STATE_PRESENT) == 0)
                return null;

            return state.Value.rgbAtr.Take((int)state.Value.cbAtr).ToArray();
        }

        private static WinSCard.SCARD_READERSTATE? GetReaderState(string readerName)
        {
            return WithContext<WinSCard.SCARD_READERSTATE?>(context =>
            {
                var states = new[]
                {
                    new WinSCard.SCARD_READERSTATE
                    {
                        szReader = readerName,
                        dwCurrentState = WinSCard.SCARD_STATE_UNAWARE,
                        rgbAtr = new byte[36]
                    }
                };

                // A zero timeout only reads the state; it does not wait for a change.
                var result = WinSCard.SCardGetStatusChangeA(context, 0, states, 1);
                return result == WinSCard.SCARD_S_SUCCESS ? states[0] : null;
            }, null);
        }

        private static T WithContext<T>(Func<nint, T> action, T fallback)
        {
            if (WinSCard.SCardEstablishContext(WinSCard.SCARD_SCOPE_USER, 0, 0, out var context) != WinSCard.SCARD_S_SUCCESS)
                return fallback;

            try
            {
                return action(context);
            }
            finally
            {
                WinSCard.SCardReleaseContext(context);
            }
        }
    }
}
