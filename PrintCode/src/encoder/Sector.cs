/*
 * Models one card sector for encoding: its ID, up to three data blocks and four access conditions,
 * where block 3 is the trailer. Copies of this struct share the Data and AccessConditions arrays.
 */
using libPCSC.Classic;

namespace PrintCode.encoder
{
    internal struct Sector
    {
        public readonly byte SectorId;
        public KeyOrigin KeyOrigin;
        public readonly byte[][] Data;
        public readonly AccessCondition[] AccessConditions;

        public Sector(byte sectorId)
        {
            // Only data blocks 0 to 2 get a slot, and an entry stays null unless the XML supplies
            // that block.
            Data = new byte[3][];
            SectorId = sectorId;
            AccessConditions = new AccessCondition[4];
            AccessConditions[0].Block = 0;
            AccessConditions[1].Block = 1;
            AccessConditions[2].Block = 2;
            AccessConditions[3].Block = 3;

            AccessConditions[0].WriteAccess = Access.Unknown;
            AccessConditions[1].WriteAccess = Access.Unknown;
            AccessConditions[2].WriteAccess = Access.Unknown;
            AccessConditions[3].WriteAccess = Access.Unknown;

            KeyOrigin = KeyOrigin.Unknown;
        }
    }

    enum Access
    {
        Unknown,
        Allow,
        Deny
    }

    enum KeyOrigin
    {
        Unknown,
        Default,
        SAM
    }


    struct AccessCondition
    {
        public byte Block;
        public ClassicKeyType WriteKey;
        public ClassicKeyType ReadKey;
        public Access WriteAccess;
        public Access ReadAccess;
        /// <summary>
        /// Reader key slot picked by GetKeyNumber: 0 or 1 for default A or B, 2 or 3 for SAM A or
        /// B.
        /// </summary>
        public byte KeyNum;
    }
}
