using System;
using System.Linq;

namespace libPCSC
{
    public static class ByteBuffer
    {
        /// <summary>
        /// Two uppercase hex digits a byte, joined by the separator; null gives an empty string.
        /// </summary>
        public static string HexStringFromBytes(byte[] data, string separator)
        {
            return data == null ? "" : string.Join(separator, data.Select(b => b.ToString("X2")));
        }
    }
}
