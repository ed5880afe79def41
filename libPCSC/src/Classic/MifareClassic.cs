using System;

namespace libPCSC.Classic
{
    /// <summary>
    /// Where LoadKey stores a key in the reader: P1 of the PC/SC Load Keys command.
    /// </summary>
    public enum KeyStructure : byte
    {
        Volatile = 0x00,
        NonVolatile = 0x20
    }

    /// <summary>
    /// The key a block is authenticated with, as the General Authenticate command codes it.
    /// </summary>
    public enum ClassicKeyType : byte
    {
        KeyA = 0x60,
        KeyB = 0x61
    }

    /// <summary>
    /// MIFARE Classic through the PC/SC storage-card pseudo-APDUs (class FF).
    /// </summary>
    public class MifareClassic : SmartCard
    {
        public MifareClassic(string readerName) : base(readerName)
        {
        }

        /// <summary>
        /// Load Keys: FF 82 structure slot 06 key.
        /// </summary>
        public bool LoadKey(KeyStructure structure, byte keyNo, byte[] key)
        {
            if (key == null || key.Length != 6)
                return false;

            var apdu = new byte[11];
            apdu[0] = 0xFF;
            apdu[1] = 0x82;
            apdu[2] = (byte)structure;
            apdu[3] = keyNo;
            apdu[4] = 0x06;
            Array.Copy(key, 0, apdu, 5, 6);
            return Transmit(apdu).ErrorNo == 0;
        }

        /// <summary>
        /// General Authenticate of the block's sector with the key in the reader slot keyNo.
        /// </summary>
        public bool Authenticate(byte block, ClassicKeyType keyType, byte keyNo)
        {
            return Transmit(new byte[] { 0xFF, 0x86, 0x00, 0x00, 0x05, 0x01, 0x00, block, (byte)keyType, keyNo })
                .ErrorNo == 0;
        }

        /// <summary>
        /// Read Binary of one 16-byte block, or null when the card refuses it.
        /// </summary>
        public byte[] Read(byte block)
        {
            var response = Transmit(new byte[] { 0xFF, 0xB0, 0x00, block, 0x10 });
            return response.ErrorNo == 0 ? response.Data : null;
        }

        /// <summary>
        /// Update Binary of one 16-byte block.
        /// </summary>
        public bool Write(byte block, byte[] data)
        {
            if (data == null || data.Length != 16)
                return false;

            var apdu = new byte[21];
            apdu[0] = 0xFF;
            apdu[1] = 0xD6;
            apdu[3] = block;
            apdu[4] = 0x10;
            Array.Copy(data, 0, apdu, 5, 16);
            return Transmit(apdu).ErrorNo == 0;
        }
    }
}
