namespace libPCSC.DesFire
{
    /// <summary>
    /// Cipher of a DESFire key: 2K3DES (a DES key is one whose halves are equal) or AES-128.
    /// </summary>
    public enum KeyType
    {
        TripleDes,
        Aes
    }

    /// <summary>
    /// Communication settings byte of a file.
    /// </summary>
    public enum Communication : byte
    {
        Plain = 0x00
    }

    public enum FileType
    {
        Standard
    }

    /// <summary>
    /// The two access-rights bytes of a file: read, write, read&amp;write and change key numbers,
    /// one nibble each from the high one down (0xE free, 0xF never).
    /// </summary>
    public struct AccessRights
    {
        public ushort Value { get; private set; }

        public static AccessRights GetFromValue(int value)
        {
            return new AccessRights { Value = (ushort)value };
        }
    }

    /// <summary>
    /// The settings CreateStdDataFile sends for a new file.
    /// </summary>
    public class DataFile
    {
        public DataFile(byte fileId, FileType type)
        {
            FileId = fileId;
            Type = type;
        }

        public byte FileId { get; }
        public FileType Type { get; }
        public int FileSize { get; set; }
        public Communication Communication { get; set; }
        public AccessRights AccessRights { get; set; }
    }
}
