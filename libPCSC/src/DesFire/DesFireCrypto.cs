using System;
using System.Security.Cryptography;

namespace libPCSC.DesFire
{
    /// <summary>
    /// Block operations of the DESFire protocol. The transforms are made with CreateEncryptor and
    /// CreateDecryptor, which take the all-zero key of a blank card that the Key property refuses
    /// as weak.
    /// </summary>
    internal static class DesFireCrypto
    {
        public static byte[] AesEncrypt(byte[] key, byte[] iv, byte[] data) => Aes(key, iv, data, true);

        public static byte[] AesDecrypt(byte[] key, byte[] iv, byte[] data) => Aes(key, iv, data, false);

        /// <summary>
        /// One 2K3DES ECB block operation; DES keys are 2K3DES keys with equal halves.
        /// </summary>
        public static byte[] TripleDesBlock(byte[] key, byte[] block, bool encrypt)
        {
            using var des = TripleDES.Create();
            des.Mode = CipherMode.ECB;
            des.Padding = PaddingMode.None;
            using var transform = encrypt ? des.CreateEncryptor(key, new byte[8]) : des.CreateDecryptor(key, new byte[8]);
            return transform.TransformFinalBlock(block, 0, block.Length);
        }

        /// <summary>
        /// AES-CMAC (NIST SP 800-38B) with the chaining value iv as the CBC start, as DESFire EV1
        /// chains it through a session.
        /// </summary>
        public static byte[] Cmac(byte[] key, byte[] iv, byte[] message)
        {
            var l = AesEncrypt(key, new byte[16], new byte[16]);
            var k1 = ShiftLeftXor(l);
            var k2 = ShiftLeftXor(k1);

            var blocks = Math.Max(1, (message.Length + 15) / 16);
            var padded = new byte[blocks * 16];
            Array.Copy(message, padded, message.Length);
            var complete = message.Length > 0 && message.Length % 16 == 0;
            if (!complete)
                padded[message.Length] = 0x80;

            var subkey = complete ? k1 : k2;
            for (var i = 0; i < 16; i++)
                padded[padded.Length - 16 + i] ^= subkey[i];

            var cipher = AesEncrypt(key, iv, padded);
            return cipher.AsSpan(cipher.Length - 16).ToArray();
        }

        /// <summary>
        /// CRC32 of DESFire EV1: polynomial 0xEDB88320, preset 0xFFFFFFFF, no final inversion.
        /// </summary>
        public static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFF;
            foreach (var b in data)
            {
                crc ^= b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
            }

            return crc;
        }

        public static byte[] RotateLeft(byte[] data)
        {
            var result = new byte[data.Length];
            Array.Copy(data, 1, result, 0, data.Length - 1);
            result[^1] = data[0];
            return result;
        }

        private static byte[] Aes(byte[] key, byte[] iv, byte[] data, bool encrypt)
        {
            using var aes = System.Security.Cryptography.Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.None;
            using var transform = encrypt ? aes.CreateEncryptor(key, iv) : aes.CreateDecryptor(key, iv);
            return transform.TransformFinalBlock(data, 0, data.Length);
        }

        private static byte[] ShiftLeftXor(byte[] value)
        {
            var result = new byte[16];
            for (var i = 0; i < 16; i++)
                result[i] = (byte)((value[i] << 1) | (i < 15 ? value[i + 1] >> 7 : 0));
            if ((value[0] & 0x80) != 0)
                result[15] ^= 0x87;
            return result;
        }
    }
}
