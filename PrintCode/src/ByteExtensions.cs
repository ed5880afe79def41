using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using System.Text;
using JetBrains.Annotations;

namespace PrintCode;

/// <summary>
/// Extension helpers for converting between byte arrays, hex strings and string arrays.
/// </summary>
public static class ByteExtensions
{
    [PublicAPI]
    public static string ToHexString(this byte[] data)
    {
        // Each byte becomes two uppercase hex digits, e.g. { 0x0A, 0xFF } gives "0AFF"; null or
        // an empty array yields an empty string.
        return data != null
            ? data.Select(b => b.ToString("X2", CultureInfo.InvariantCulture)).Aggregate("", (s1, s2) => s1 + s2)
            : "";
    }

    [PublicAPI]
    public static string ToString(this byte[] data)
    {
        return data != null ? Encoding.Default.GetString(data) : "";
    }

    /// <summary>
    ///     Converts a HEX-String into a byte[].
    /// </summary>
    [PublicAPI]
    public static byte[] ToHexByteArray(this string hex)
    {
        // Reads two characters at every even index, so "0AFF" gives { 0x0A, 0xFF }; an odd length
        // makes the last Substring throw, and null throws.
        return Enumerable.Range(0, hex.Length).Where(x => x % 2 == 0)
            .Select(x => System.Convert.ToByte(hex.Substring(x, 2), 16)).ToArray();
    }

    [PublicAPI]
    public static string[] ToArray(this StringCollection collection)
    {
        if (collection == null) return null;

        // Create new array with the same size as the one in the string collection.
        var destination = new string[collection.Count];

        // Loop through all strings in the string list
        // and add them to the string array
        for (var i = 0; i < collection.Count; i++) destination[i] = collection[i];

        return destination;
    }

    [PublicAPI]
    public static byte[] Flip(this byte[] data)
    {
        if (data == null)
            return null;

        var destination = new byte[data.Length];

        // Reverses byte order, e.g. { 1, 2, 3 } becomes { 3, 2, 1 }; the input array is left
        // unchanged.
        for (var i = 0; i < data.Length; i++) destination[i] = data[data.Length - 1 - i];

        return destination;
    }
}
