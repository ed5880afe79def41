using System;

namespace libCardPrinter;
internal static class Helpers {

	/// <summary>
	/// The even-length check runs before the optional "0x" prefix is removed, and removing the
	/// prefix keeps parity. "0x1A2B" gives { 0x1A, 0x2B }, and "0x" gives an empty array.
	/// </summary>
	public static byte[] ConvertToBytes(ReadOnlySpan<char> input) {
		if (input.Length % 2 != 0)
			throw new ArgumentException("Input has invalid length", nameof(input));

		if (input.StartsWith("0x".AsSpan()))
			input = input[2..];

		if (input.IsEmpty)
			return [];

		var retVal = new byte[input.Length >> 1];
		var j = 0;
		for (var i = 0; i < retVal.Length; i++) {
			retVal[i] = unchecked((byte)((HexNibbleToDec(input[j++]) << 4) + HexNibbleToDec(input[j++])));
		}
		return retVal;
	}

	private static int HexNibbleToDec(char value) {
		// Input: lower 4 bits are nibble, higher 4 bits are type (type: 3=dec, 4=alpha)
		// Output: Converter lower 4 bits to decimal number
		return (((value % 32) + 9) % 25);
	}

	public static bool IsBitSet(this byte b, int mask) => (b & mask) > 0;
}
