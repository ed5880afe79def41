using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;
using libPCSC;
using libPCSC.Classic;

namespace PrintCode.encoder
{
    /// <summary>
    /// Encodes MIFARE Classic cards: Keys[0] is used as key A and Keys[1] as key B, and both must
    /// be exactly 6 bytes.
    /// </summary>
    public class ClassicEncoder : SmartCardEncoder
    {
        private const byte KEY_DFL = 0x00;
        private const byte KEY_SAM = 0x02;
        private const byte CONDI_UNK = 0xA0;

        private const byte KEY_A = 0x00;
        private const byte KEY_B = 0x01;

        private const byte KEY_A_DFL = 0x00;
        private const byte KEY_B_DFL = 0x01;
        private const byte KEY_A_SAM = 0x02;
        private const byte KEY_B_SAM = 0x03;

        private const string XML_ROOT_NODE = "/MifareBinaryData/BlockBinaryDataList";
        private const string XML_LIST_NODE = "BlockBinaryData";

        private const string XML_SECTOR_NODE = "SectorID";
        private const string XML_BLOCK_NODE = "BlockID";
        private const string XML_DATA_NODE = "BinaryData";

        private readonly byte[] _classicDefaultKey = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
        private readonly byte[] CLASSIC_ACCESS_BITS = { 0xF7, 0x8F, 0x00, 0xC4 };

        public bool Connected { get; }
        private MifareClassic ClassicCard => Card as MifareClassic;

        public ClassicEncoder(string reader, List<SCardKey> keys) : base(reader, keys)
        {
            Card = new MifareClassic(reader);
        }

        public override ErrorCode SaltoEncode(XmlDocument doc)
        {
            // Emptiness is checked before length so that an empty key reports KeyNotFound and not
            // a wrong-length error.
            if (Keys[0].Key.Length < 1)
            {
                Logger.Error("#PCSC: KeyA was empty!");
                return ErrorCode.KeyNotFound;
            }
            if (Keys[1].Key.Length < 1)
            {
                Logger.Error("#PCSC: KeyB was empty!");
                return ErrorCode.KeyNotFound;
            }
            if (Keys[0].Key.Length != 6)
            {
                Logger.Error("#PCSC: KeyA has wrong length (" + Keys[0].Key.Length + ")");
                return ErrorCode.KeyAWrongLen;
            }
            if (Keys[1].Key.Length != 6)
            {
                Logger.Error("#PCSC: KeyB has wrong length (" + Keys[1].Key.Length + ")");
                return ErrorCode.KeyBWrongLen;
            }


            var rootNode = doc.SelectSingleNode(XML_ROOT_NODE);
            if (rootNode == null)
            {
                Logger.Error("#XML: Root-Node not found");
                return ErrorCode.DataMalformed;
            }

            // Lets parse the XML-Data and put it into a dictionary
            var dict = new Dictionary<int, Sector>();
            // Nodes with another name are skipped with a warning, but a list entry missing any
            // child node fails the whole encode.
            foreach (XmlNode child in rootNode)
            {
                if (child.Name != XML_LIST_NODE)
                {
                    Logger.Warning("#XML: Unknown node found: <" + child.Name + ">");
                    continue;
                }

                XmlNode sectorNode = child[XML_SECTOR_NODE];
                XmlNode blockNode = child[XML_BLOCK_NODE];
                XmlNode dataNode = child[XML_DATA_NODE];

                if (sectorNode == null)
                {
                    Logger.Error("#XML: <" + XML_SECTOR_NODE + ">-Node not found");
                    return ErrorCode.DataMalformed;
                }

                if (blockNode == null)
                {
                    Logger.Error("#XML: <" + XML_BLOCK_NODE + ">-Node not found");
                    return ErrorCode.DataMalformed;
                }

                if (dataNode == null)
                {
                    Logger.Error("#XML: <" + XML_DATA_NODE + ">-Node not found");
                    return ErrorCode.DataMalformed;
                }


                byte blockID;
                byte sectorID;
                byte[] dataBlock;
                try
                {
                    // Byte.Parse rejects anything outside 0..255, so an out-of-range sector or
                    // block number ends as DataMalformed here.
                    blockID = Byte.Parse(blockNode.InnerText, CultureInfo.InvariantCulture);
                    sectorID = Byte.Parse(sectorNode.InnerText, CultureInfo.InvariantCulture);
                    // Bad hex, such as an odd number of digits, ends as DataMalformed too.
                    dataBlock = StringToByteArray(dataNode.InnerText);
                }
                catch (Exception e)
                {
                    Logger.Error("#XML: Parse-Exception: " + e.Message);
                    return ErrorCode.DataMalformed;
                }

                // Entries that share a SectorID are merged into one Sector, and a repeated BlockID
                // overwrites the earlier data.
                if (!dict.TryGetValue(sectorID, out var sector))
                {
                    sector = new Sector(sectorID);
                    dict.Add(sectorID, sector);
                }

                // Data has three slots, so a BlockID of 3 or more throws IndexOutOfRangeException;
                // the trailer block cannot be supplied through the XML.
                sector.Data[blockID] = dataBlock;
            }

            // Put it into a simple list
            var sectors = new List<Sector>();
            // Dictionary order decides the write order, and every sector parsed is written.
            sectors.AddRange(dict.Values);

            // Write to card
            if (!WriteData(sectors))
            {
                // The SAM slots are reset on both paths so that later cards do not find the
                // supplied keys still in the reader.
                DisposeKeys();
                return ErrorCode.EncoderWriteError;
            }

            DisposeKeys();
            return ErrorCode.Success;
        }


        /// <summary>
        /// This function load the keys into the reader.
        /// The keys in slot index 2 and 3 are the keys handed over to this encoder.
        /// The default keys are loaded into slot index 0 and 1.
        /// </summary>
        /// <returns>true if keys were loaded, false otherwise</returns>
        /// <seealso cref="DisposeKeys"/>
        private bool LoadKeys()
        {
            // Load default keys
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatile, KEY_DFL, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not load DFL KEY A!");
                return false;
            }
            // KEY_B has the same value as KEY_B_DFL (1), so this fills slot 1, which GetKeyNumber
            // returns for default key B.
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatile, KEY_B, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not load DFL KEY B!");
                return false;
            }

            if (!ClassicCard.LoadKey(KeyStructure.NonVolatile, KEY_SAM, Keys[0].Key))
            {
                Logger.Error("#PCSC: Could not load SAM KEY A!");
                return false;
            }
            // Slot 3 holds key B and matches KEY_B_SAM, the slot GetKeyNumber picks for SAM key B.
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatile, KEY_SAM + 1, Keys[1].Key))
            {
                Logger.Error("#PCSC: Could not load SAM KEY B!");
                return false;
            }

            return true;
        }


        /// <summary>
        /// Because the SAM keys we set up doesn't get erased after the session we have to reset the keys.
        /// If we don't, you cannot write any other card after encoding a Desfire ...
        /// </summary>
        /// <returns></returns>
        private bool DisposeKeys()
        {
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatile, KEY_SAM, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not delete SAM KEY A!");
                return false;
            }
            if (!ClassicCard.LoadKey(KeyStructure.NonVolatile, KEY_SAM + 1, _classicDefaultKey))
            {
                Logger.Error("#PCSC: Could not delete SAM KEY B!");
                return false;
            }

            return true;
        }

        /// <summary>
        /// This method is used to evaluate the sectors on the card and to determine whether we can write
        /// with the default keys or with the keys we loaded before. (Keys: A2, B2)
        /// </summary>
        /// <param name="sector">a reference pointer to the actual sector</param>
        /// <returns></returns>
        private bool CheckAccessCondition(ref Sector sector)
        {
            // Just try to load the Access bits (sector trailer) with the default key. If we cannot, we assume that the card is not transport-formatted
            // and move on to the SAM key set.
            KeyOrigin keyOrigin;
            // Block address is SectorId*4+3, the trailer of a four-block sector; for example,
            // sector 5 gives block 23. The default key is tried first, so a blank card never uses
            // the supplied keys to authenticate.
            if (ClassicCard.Authenticate((byte)(sector.SectorId * 4 + 3), ClassicKeyType.KeyA, KEY_DFL))
                keyOrigin = KeyOrigin.Default;
            else if (ClassicCard.Authenticate((byte)(sector.SectorId * 4 + 3), ClassicKeyType.KeyA, KEY_SAM))
                keyOrigin = KeyOrigin.SAM;
            else
                return false; // we cannot use this card

            sector.KeyOrigin = keyOrigin;


            // the card knows which keys are needed to modify the data blocks, so we just read the sector trailer (block 3)
            // and isolate the condition bits.

            var trailerData = ClassicCard.Read((byte)(sector.SectorId * 4 + 3));


            // Only an empty read is rejected here, yet GetConditionBytes indexes bytes 7 and 8, so
            // the read must return at least 9 bytes.
            if (trailerData == null || trailerData.Length < 1)
                return false;

            var conditionBuffer = GetConditionBytes(trailerData);
            var c0 = GetConditionBits(0, conditionBuffer);
            var c1 = GetConditionBits(1, conditionBuffer);
            var c2 = GetConditionBits(2, conditionBuffer);
            var c3 = GetConditionBits(3, conditionBuffer);

            // now evaluate the conditions and check, what key and permission is needed to write the data

            CheckWriteConditionBlock(0, c0, ref sector.AccessConditions[0]);
            CheckWriteConditionBlock(1, c1, ref sector.AccessConditions[1]);
            CheckWriteConditionBlock(2, c2, ref sector.AccessConditions[2]);
            CheckWriteConditionBlock(3, c3, ref sector.AccessConditions[3]);

            // get a key number 
            sector.AccessConditions[0].KeyNum = GetKeyNumber(sector.AccessConditions[0].WriteKey, sector.KeyOrigin);
            sector.AccessConditions[1].KeyNum = GetKeyNumber(sector.AccessConditions[1].WriteKey, sector.KeyOrigin);
            sector.AccessConditions[2].KeyNum = GetKeyNumber(sector.AccessConditions[2].WriteKey, sector.KeyOrigin);
            sector.AccessConditions[3].KeyNum = GetKeyNumber(sector.AccessConditions[3].WriteKey, sector.KeyOrigin);

            return true;
        }

        private static byte GetKeyNumber(ClassicKeyType keyType, KeyOrigin keyOrigin)
        {
            byte keyNumber;
            switch (keyOrigin)
            {
                case KeyOrigin.Default:
                keyNumber = (keyType == ClassicKeyType.KeyA) ? KEY_A_DFL : KEY_B_DFL;
                    break;
                case KeyOrigin.SAM:
                keyNumber = (keyType == ClassicKeyType.KeyA) ? KEY_A_SAM : KEY_B_SAM;
                    break;
                default:
                // This is only reached for KeyOrigin.Unknown, which CheckAccessCondition never
                // passes in, because it returns false first.
                keyNumber = CONDI_UNK;
                    break;

            }

            return keyNumber;
        }

        /// <summary>
        /// This method evaluate the conditions and fills the write conditions in the struct reference.
        /// </summary>
        /// <param name="blockNo">actual block number</param>
        /// <param name="c">condition (Cx0, Cx1, Cx2)</param>
        /// <param name="condition">struct-Ref for the actual block</param>
        private static void CheckWriteConditionBlock(byte blockNo, IReadOnlyList<bool> c, ref AccessCondition condition)
        {
            // c[0], c[1] and c[2] are the C1, C2 and C3 bits of this block. All three clear means
            // key A may write; the key B cases follow the comments below.
            if (blockNo < 3)   // Normal Data blocks (0,1,2)
            {
                if (!c[0] && !c[1] && !c[2])
                {
                    condition.WriteAccess = Access.Allow;
                    condition.WriteKey = ClassicKeyType.KeyA;
                }
                else if ((c[0] && !c[2]) ||   // (INC) write with key B if (C10 = 1 and C12 = 0) or
                         (!c[0] && c[1] && c[2]) ||  // (DEC) write with key B if (C10 = 0 and C11 = 1 and C12 = 1) or
                         (!c[1] && !c[2]))           // ANY: write with key B if (C11 = 0 and C12 = 0)
                {
                    condition.WriteAccess = Access.Allow;
                    condition.WriteKey = ClassicKeyType.KeyB;
                }
                else
                {
                    // WriteKey keeps its default value, yet WriteData still writes blocks 0-2
                    // regardless of a Deny here.
                    condition.WriteAccess = Access.Deny;
                }
            }
            else if (blockNo == 3)                // Sector trailer (3)
            {
                // For the trailer only these three bit patterns allow a write; every other pattern
                // is Deny.
                if (!c[0] && !c[1] && c[2])    // write with key A, key B: never (after writing! the data is authenticated to key A)
                {
                    condition.WriteAccess = Access.Allow;
                    condition.WriteKey = ClassicKeyType.KeyA;
                }
                else if ((!c[0] && c[1] && c[2]) || (c[0] && !c[1] && c[2]))  // write with key B, read/write Access Condition with B = NEVER
                {
                    condition.WriteAccess = Access.Allow;
                    condition.WriteKey = ClassicKeyType.KeyB;
                }
                else
                {
                    condition.WriteAccess = Access.Deny;
                }


            }
        }

        /// <summary>
        /// We extract the important bits from trailer from byte 7 and 8
        /// </summary>
        /// <param name="buffer">the original buffer in length of 16 bytes</param>
        /// <returns>A 3 byte array with the condition bits C1, C2 and C3</returns>
        private static byte[] GetConditionBytes(IReadOnlyList<byte> buffer)
        {
            // Byte 7's high nibble is C1, byte 8's low nibble is C2 and its high nibble is C3; bit
            // n of each nibble belongs to block n.
            var c = new byte[3];
            c[0] = (byte)(buffer[7] >> 4);
            c[1] = (byte)(buffer[8] & 0x0F);
            c[2] = (byte)(buffer[8] >> 4);

            // return complete 3-byte-block
            return c;
        }

        /// <summary>
        /// This is a helper function to evaluate the conditions.
        /// </summary>
        /// <param name="blockNo">block number for the sector</param>
        /// <param name="c">condition bytes</param>
        /// <returns>the three condition bits (C1, C2, C3) of the block</returns>
        private static bool[] GetConditionBits(byte blockNo, IReadOnlyList<byte> c)
        {
            var bits = new bool[3];
            // Example: block 2 uses mask 0x04, so with C1 nibble 0x4 the value of bits[0] is
            // true.
            var mask = (byte)(1 << blockNo);
            bits[0] = (c[0] & mask) > 0;
            bits[1] = (c[1] & mask) > 0;
            bits[2] = (c[2] & mask) > 0;

            return bits;
        }

        private bool WriteData(IList<Sector> sectorList)
        {
            // Trailer layout: key A in bytes 0-5, access bits in 6-9, key B in 10-15. The same
            // trailer goes to every sector.
            var trailer = new byte[16];

            //Load keys
            if (!LoadKeys())
            {
                Logger.Error("#PCSC: Not all keys could be loaded.");
                return false;
            }

            // fill the Access conditions
            for (var i = 0; i < sectorList.Count; i++)
            {
                var s = sectorList[i];
                if (!CheckAccessCondition(ref s))
                {
                    Logger.Error("#PCSC: Insufficient write condition found on ClassicCard. Card is not ready for encoding.");
                    return false;
                }

                // Sector is a struct, so the copy with its filled access conditions must be stored
                // back, or the writes would use Unknown values.
                sectorList[i] = s;
            }

            // put original Keys together with the accesss bits
            Array.Copy(Keys[0].Key, 0, trailer, 0, 6);
            Array.Copy(Keys[1].Key, 0, trailer, 10, 6);
            Array.Copy(CLASSIC_ACCESS_BITS, 0, trailer, 6, 4);

            // Lets write the actual data to the card
            foreach (var sector in sectorList)
            {
                // Only the data blocks the XML supplies are written; the others keep their data.
                for (byte b = 0; b < 3; b++)
                {
                    if (sector.Data[b] != null && !WriteBlock(sector, b, true))
                        return false;
                }

                // The trailer goes last because, once it is written, the new keys and access bits
                // apply to the whole sector.
                if (!WriteTrailer(sector, trailer))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Writes a single block to the card
        /// </summary>
        /// <param name="sector">sector information</param>
        /// <param name="block">block number (relative)</param>
        /// <param name="check">if true, it will check the block after writing.</param>
        /// <returns></returns>
        private bool WriteBlock(Sector sector, byte block, bool check = false)
        {
            var blockAddress = (byte)(sector.SectorId * 4 + block);
            var keyNum = sector.AccessConditions[block].KeyNum;
            var keyType = sector.AccessConditions[block].WriteKey;
            if (!ClassicCard.Authenticate(blockAddress, keyType, keyNum))
            {
                Logger.Error($"#PCSC: Sector [{sector.SectorId}] Block [{block}] [{blockAddress}] failed authentication");
                return false;
            }

            if (!ClassicCard.Write(blockAddress, sector.Data[block]))
            {
                Logger.Error($"#PCSC: Sector [{sector.SectorId}] Block [{block}] [{blockAddress}] unable to write!");
                Logger.Error($"#PCSC: Access condition: {sector.AccessConditions[block].WriteAccess}/{sector.KeyOrigin}");
                return false;
            }

            if (!check)
                return true;

            // The readback only logs problems: a failed read or a mismatch still returns true.
            var data = ClassicCard.Read(blockAddress);
            if (data == null)
                return true;
            
            if (data.Length < 1)
            {
                Logger.Error($"#PCSC: Could not read block {blockAddress}.");
                return true;
            }
            if (data.Length != sector.Data[block].Length)
            {
                Logger.Error($"#PCSC: Read data length from block {blockAddress} is not 16 bytes.");
                return true;
            }

            for (byte datablock = 0; datablock < sector.Data[block].Length; datablock++)
            {
                if (data[datablock] != sector.Data[block][datablock])
                {
                    Logger.Error($"#PCSC: Data mismatch on block {blockAddress}, byte {datablock}: {data[datablock]:X2} <> {sector.Data[block][datablock]:X2}");
                }
            }


            return true;
        }

        /// <summary>
        /// Write the sector-trailer to the card.
        /// </summary>
        /// <param name="sector">actual sector information</param>
        /// <param name="trailer">16 byte big array (needs a special bit combination)</param>
        /// <returns>true if writing was successfull</returns>
        private bool WriteTrailer(Sector sector, byte[] trailer)
        {
            var sectorTrailer = (byte)(sector.SectorId * 4 + 3);
            var keyNum = sector.AccessConditions[3].KeyNum;
            var keyType = sector.AccessConditions[3].WriteKey;

            if (sector.AccessConditions[3].WriteAccess == Access.Deny)
            {

                // When we have loaded keys from the SAM we just want to operate with these keys unchangeable. No keys written during the process.

                if (sector.KeyOrigin == KeyOrigin.SAM)
                {
                    // Write is optional at this point. Because we didn't check, if the keys are different.
                    return true;
                }

                Logger.Error($"#PCSC: Sector-Trailer [{sector.SectorId}] cannot be written.");
                return false;
            }
            
            if (!ClassicCard.Authenticate(sectorTrailer, keyType, keyNum))
            {
                Logger.Error($"#PCSC: Sector-Trailer [{sector.SectorId}] failed authentication.");
                return false;
            }

            if (ClassicCard.Write(sectorTrailer, trailer))
                return true;

            Logger.Error($"#PCSC: Failed writing sector-trailer [{sector.SectorId}]");
            return false;
        }
    }
}
