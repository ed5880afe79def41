using System;
using libPCSC;

namespace PrintCode.encoder
{
    public abstract class SmartCardEncoder : IDisposable
    {
        protected readonly System.Collections.Generic.List<SCardKey> Keys;
        private String _reader;

        protected SmartCard Card;

        protected SmartCardEncoder(string reader, System.Collections.Generic.List<SCardKey> keys)
        {
            Keys = keys;
            this._reader = reader;
        }

        public byte[] GetUID()
        {
            return Card.GetUID();
        }

        public static byte[] StringToByteArray(string hex)
        {
            // An odd digit count throws a plain Exception, which the callers report as
            // DataMalformed.
            if (hex.Length % 2 == 1)
                throw new Exception("The binary key cannot have an odd number of digits");

            var arr = new byte[hex.Length >> 1];

            for (var i = 0; i < hex.Length >> 1; ++i)
            {
                arr[i] = (byte)((GetHexVal(hex[i << 1]) << 4) + (GetHexVal(hex[(i << 1) + 1])));
            }

            return arr;
        }

        private static int GetHexVal(char hex)
        {
            var val = (int)hex;
            // Digits, A-F and a-f map to their values; for example, 'A' (65) and 'a' (97) give 10.
            return val - (val < 58 ? 48 : val < 97 ? 55 : 87);
        }


        public abstract ErrorCode SaltoEncode(System.Xml.XmlDocument doc);
        public void Dispose()
        {
            Card?.Dispose();
        }
    }
}
