/*
 * Holds a card key's bytes with its key number and version. Equality and hashing look only at the
 * Key array, compared by reference, so two keys with equal bytes in separate arrays are unequal.
 */
using System;
using libPCSC;

namespace PrintCode.encoder
{
    public struct SCardKey : IEquatable<SCardKey>
    {
        public byte[] Key { get; set; }
        public int KeyNo { get; set; }
        public int KeyVersion { get; set; }

        /// <summary>
        /// Length and the indexer read straight through to Key, so Key must be set before either is
        /// used.
        /// </summary>
        public int Length => Key.Length;
        public byte this[int i] => Key[i];

        public override string ToString()
        {
            // Renders the key bytes as hex digits with an empty separator.
            return ByteBuffer.HexStringFromBytes(Key, "");
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;
            var other = obj as SCardKey?;
            return other?.Key == Key;
        }

        public override int GetHashCode()
        {
            // Only Key is hashed, as only Key takes part in equality.
            return Key != null ? Key.GetHashCode() : 0;
        }

        public static bool operator ==(SCardKey left, SCardKey right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(SCardKey left, SCardKey right)
        {
            return !(left == right);
        }

        public bool Equals(SCardKey other)
        {
            return other.Key == Key;
        }
    }
}
