/*
 * Writes one block of data from an XML document onto a DESFire card in a fixed sequence of card
 * commands. SaltoEncode checks the XML and key, then parses the first file entry. It then
 * authenticates to the card with the zero key and, if enabled, formats the card. It then creates
 * or reuses the application AID, selects it, authenticates inside it, creates or reuses the target
 * file, writes the data and finally sets key 0 to the supplied AMK. All steps share the card
 * session held in Card, so each depends on the authentication and selection left by the one
 * before, and the first failure ends the run.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Xml;
using libPCSC;
using libPCSC.DesFire;

namespace PrintCode.encoder
{
    /// <summary>
    /// Card is created in the constructor as a MifareDesFire, and every card command goes through
    /// the DesfireCard cast of it.
    /// </summary>
    public class DesFireEncoder : SmartCardEncoder
    {
        /// <summary>
        /// The application ID is fixed, and both logs print it with six hex digits.
        /// </summary>
        private const uint AID = 16027377;
        
        /// <summary>
        /// These two values are passed to CreateApplication only, so they take effect when the
        /// application is created here and not when it already exists.
        /// </summary>
        private const byte KEY_SETTINGS = 0x0B;
        private const byte KEY_SETTINGS2 = 0x81;

        private const byte AES_KEY_VERSION = 0x26;
        /// <summary>
        /// Converted by AccessRights.GetFromValue for each file this class creates; a file already
        /// on the card keeps its own rights.
        /// </summary>
        private const int FILE_ACCESS = 0x00;

        private const Communication FILE_MODE = Communication.Plain;

        /// <summary>
        /// SelectSingleNode takes the first matching FileBinaryData element, and the three child
        /// names below are looked up inside that element.
        /// </summary>
        private const string XML_ROOT_NODE = "/DesfireBinaryData/FileBinaryDataList/FileBinaryData";
        private const string XML_DATA_NODE = "BinaryData";
        private const string XML_ADDRESS_NODE = "StartAddress";
        private const string XML_ID_NODE = "FileID";

        /// <summary>
        /// Used only when a new file is created; WriteData does not compare its offset or length
        /// against it.
        /// </summary>
        private readonly int _fileSize;
        /// <summary>
        /// When true, every encode formats the card with FormatPicc before the application is
        /// created.
        /// </summary>
        private readonly bool _format;
        /// <summary>
        /// Sixteen zero bytes are used as the default key for both PICC and application
        /// authentication.
        /// </summary>
        private readonly byte[] _defaultKey = new byte[16];

        /// <summary>
        /// Keys[0] serves as the AMK; SaltoEncode checks its presence and length before any card
        /// command.
        /// </summary>
        public DesFireEncoder(string reader, System.Collections.Generic.List<SCardKey> keys, int fileSize = 1184, bool format = true) : base(reader, keys)
        {
            _fileSize = fileSize;
            _format = format;
            Card = new MifareDesFire(reader);
        }

        /// <summary>
        /// The constructor assigns a MifareDesFire, so the cast yields the card created there.
        /// </summary>
        private MifareDesFire DesfireCard => Card as MifareDesFire;

        public override ErrorCode SaltoEncode(XmlDocument doc)
        {
            if (doc == null)
            {
                Logger.Error("#XML: Null-Pointer at SaltoEncode; No XML DOC was given.");
                return ErrorCode.DataMalformed;
            }

            // The checks run in order. A missing or empty first key gives KeyNotFound, and any
            // other length but 16 gives KeyAWrongLen, so a 24-byte key returns KeyAWrongLen.
            if (Keys.Count < 1 || Keys[0].Key.Length < 1)
            {
                Logger.Error("#PCSC: AMK was empty!");
                return ErrorCode.KeyNotFound;
            }
            if (Keys[0].Key.Length != 16)
            {
                Logger.Error($"#PCSC: AMK has invalid length ({Keys[0].Key.Length})");
                return ErrorCode.KeyAWrongLen;
            }

            // Parsing happens before any card command, so malformed XML returns without touching
            // the card.
            if (!ParseData(doc, out byte fileId, out int fileOffset, out byte[] data))
                return ErrorCode.DataMalformed;

            // The PICC authentication must be repeated after FormatPicc before the application is
            // created.
            if (!Authenticate_Picc())
                return ErrorCode.EncoderWriteError;

            // Without formatting, applications already on the card remain, and
            // CreateAppIfNotExists may find AID present and reuse it.
            if (_format)
            {
                if (!DesfireCard.FormatPicc())
                    return ErrorCode.EncoderWriteError;
                Logger.Info("#PCSC: Format PICC     -> SUCCESS");

                if (!Authenticate_Picc())
                    return ErrorCode.EncoderWriteError;
            }

            if (!CreateAppIfNotExists(AID))
                return ErrorCode.EncoderWriteError;

            // Selection is needed even for a freshly created application, because the later
            // authentication, file listing and write act on the selected application.
            if (!DesfireCard.SelectApplication(AID))
                return ErrorCode.EncoderWriteError;
            
            Logger.Info($"#PCSC: Select APP      -> SUCCESS [{AID:X6}]");

            // A new application accepts the default key; one already on the card may accept only
            // the supplied AMK instead, so both are tried.
            if (!Authenticate())
                return ErrorCode.EncoderWriteError;

            if (!CreateFileIfNotExists(fileId, _fileSize))
                return ErrorCode.EncoderWriteError;

            if (!WriteData(data, fileOffset, fileId))
                return ErrorCode.EncoderWriteError;

            // Changing key 0 comes last, so an aborted run leaves a new application still on the
            // default key and able to be retried.
            if (!ChangeKey(0))
                return ErrorCode.EncoderWriteError;

            return ErrorCode.Success;
        }

        /// <summary>
        /// Only the first FileBinaryData entry is read; any further entries are ignored.
        /// </summary>
        private bool ParseData(XmlNode node, out byte fileId, out int fileOffset, out byte[] data)
        {
            XmlNode rootNode = node.SelectSingleNode(XML_ROOT_NODE);
            // The out values are set to sentinels first so that every return path assigns them;
            // the caller uses them only after a true result.
            fileId = 0xff;
            fileOffset = -1;
            data = null;

            if (rootNode == null)
            {
                Logger.Error("#XML: Root-Node not found");
                return false;
            }

            // The element indexer returns the first child element with that name, or null when
            // there is none.
            XmlNode dataNode = rootNode[XML_DATA_NODE];
            XmlNode addrNode = rootNode[XML_ADDRESS_NODE];
            XmlNode idNode = rootNode[XML_ID_NODE];

            if (dataNode == null)
            {
                Logger.Error("#XML: <" + XML_DATA_NODE + ">-Node not found");
                return false;
            }
            if (addrNode == null)
            {
                Logger.Error("#XML: <" + XML_ADDRESS_NODE + ">-Node not found");
                return false;
            }
            if (idNode == null)
            {
                Logger.Error("#XML: <" + XML_ID_NODE + ">-Node not found");
                return false;
            }

            try
            {
                // Any exception from the three conversions is caught and turned into false,
                // including an overflow such as a FileID of 256, which does not fit in a byte.
                data = StringToByteArray(dataNode.InnerText);
                fileOffset = int.Parse(addrNode.InnerText, CultureInfo.InvariantCulture);
                fileId = byte.Parse(idNode.InnerText, CultureInfo.InvariantCulture);
            }
            catch (Exception e)
            {
                Logger.Error("#XML: Parse-Exception: " + e.Message);
                return false;
            }

            Logger.Info($"#XML: Address: {fileOffset}, File-ID: {fileId}");
            return true;
        }

        /// <summary>
        /// Uses key number 0 and key version 0 at card level, before or after formatting.
        /// </summary>
        private bool Authenticate_Picc()
        {
            // A blank PICC master key may be DES or AES, so both ciphers are tried with the same
            // zero key.
            if (DesfireCard.Authenticate(_defaultKey, 0, 0, KeyType.TripleDes))
            {
                Logger.Info("#PCSC: AuthPicc        -> SUCCESS (TDEA)");
                return true;
            }
            if (DesfireCard.Authenticate(_defaultKey, 0, 0, KeyType.Aes))
            {
                Logger.Info("#PCSC: AuthPicc        -> SUCCESS (AES)");
                return true;
            }

            Logger.Error($"#PCSC: AuthPicc        -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
            return false;
        }

        private bool Authenticate()
        {
            // Only ArgumentException is caught here; any other exception from the card calls
            // propagates to the caller of SaltoEncode.
            try
            {
                
                if (DesfireCard.Authenticate(_defaultKey, 0, 0, KeyType.Aes))
                {
                    Logger.Info("#PCSC: Authenticate    -> SUCCESS [DEFAULT_KEY, AES]");
                }
                else
                {
                    Logger.Warning($"#PCSC: Authenticate    -> FAILED [{DesfireCard.LastResponse.ErrorNo:X}]");

                    // The AMK must carry key version AES_KEY_VERSION, the version ChangeKey sets.
                    if (DesfireCard.Authenticate(Keys[0].Key, 0, AES_KEY_VERSION, KeyType.Aes))
                    {
                        Logger.Info("#PCSC: Authenticate    -> SUCCESS [AMK, AES]");
                    }
                    else
                    {
                        Logger.Warning($"#PCSC: Authenticate    -> FAILED [{DesfireCard.LastResponse.ErrorNo:X}]");
                        return false;
                    }
                }
            }
            catch (ArgumentException e)
            {
                Logger.Error($"#PCSC: Authenticate    -> EXCEPTION [" + e.Message + "]");
                Logger.Error($"#PCSC: Authenticate    -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                return false;
            }

            return true;
        }

        private bool CreateAppIfNotExists(uint aid)
        {
            // Both "create if missing" helpers leave an existing application or file as it is,
            // including its settings and size.
            if (!DesfireCard.GetApplicationIDs().Contains(aid))
            {
                // The two key-settings constants are applied only on this path, when the
                // application is new.
                if (!DesfireCard.CreateApplication(aid, KEY_SETTINGS, KEY_SETTINGS2))
                {
                    Logger.Error($"#PCSC: CreateApp       -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                    return false;
                }
                
                Logger.Info($"#PCSC: CreateApp       -> SUCCESS [{aid:X6}]");
            }
            else
            {
                Logger.Warning("#PCSC: CreateApp       -> WARNING [Application already present]");
            }

            return true;
        }

        private bool ChangeKey(int keyNo)
        {
            // Only key 0 is supported; any other number returns false without a card command or
            // log entry.
            if (keyNo != 0)
            {
                return false;
            }

            // After this succeeds the zero key no longer opens key 0, so a later run on the same
            // card takes the AMK branch of Authenticate.
            bool result = DesfireCard.ChangeKey(0, Keys[0].Key, AES_KEY_VERSION, KeyType.Aes, null);
            if (!result)
            {
                Logger.Error($"#PCSC: ChangeKey       -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                return false;
            }

            Logger.Info("#PCSC: ChangeKey       -> SUCCESS");
            return true;
        }

        private bool WriteData(byte[] data, int offset, int fileId)
        {
            // Callers pass a byte file ID, so the cast back to byte keeps the value unchanged.
            byte id = (byte)fileId;
            // The card rejects a write where offset plus data length is beyond _fileSize (1184
            // bytes by default) when the file was created here.
            if (DesfireCard.WriteData(id, offset, data.Length, data))
            {
                Logger.Info($"#PCSC: WriteData       -> SUCCESS [{data.Length} bytes written]");
            }
            else
            {
                Logger.Error($"#PCSC: WriteData       -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                return false;
            }

            return true;
        }

        private bool CreateFileIfNotExists(byte fileId, int fileSize)
        {
            // GetFileIDs lists the files of the selected application, so selection and
            // authentication must already have happened.
            if (!DesfireCard.GetFileIDs().Contains(fileId))
            {
                // FileSize applies only when the file is created here; an existing file keeps its
                // own size.
                var file = new DataFile(fileId, FileType.Standard) { FileSize = fileSize };

                // Plain mode sends the file data without MAC or encryption.
                file.Communication = FILE_MODE;
                file.AccessRights = AccessRights.GetFromValue(FILE_ACCESS);

                if (DesfireCard.CreateStdDataFile(file))
                {
                    Logger.Info($"#PCSC: CreateFile      -> SUCCESS [ID: 0x{fileId:X2}, Size: {fileSize} bytes]");
                }
                else
                {
                    Logger.Error($"#PCSC: CreateFile      -> ERROR [{DesfireCard.LastResponse.ErrorNo:X}]");
                    return false;
                }
            }
            else
            {
                Logger.Warning("#PCSC: CreateFile      -> WARNING [File was already on card]");
            }

            return true;
        }
    }
}
