/*
 * Turns a string into an array with one byte per character, each byte being that character's
 * position (0 to 31) in a 32-symbol alphabet, with no bit packing.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class HexDecoder
{
	private static readonly Dictionary<char, byte> _base32Chars;

	static HexDecoder()
	{
		string base32Alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUV";
		_base32Chars = base32Alphabet.Select((c, i) => new { Char = c, Value = (byte)i }).ToDictionary(p => p.Char, p => p.Value);
	}

	public static byte[] DecodeHex(string str)
	{
		if (str == null)
			return null;
		var numBytes = str.Length;
		// Null input gives null and empty input gives an empty array; for example, "1f" gives {1,
		// 15}.
		var bytes = new byte[numBytes];
		for (int i = 0; i < bytes.Length; i++)
		{
			bytes[i] = FromBase32Char(str[i]);
		}
		return bytes;
	}
	
	private static byte FromBase32Char(char x)
	{
		byte value;
		// ToUpper lets lowercase letters match, and any character outside the alphabet throws.
		if (!_base32Chars.TryGetValue(Char.ToUpper(x), out value))
		{
			throw new ArgumentException(string.Format("Character '{0}' is not a valid Base32 character", x), "x");
		}
		return value;
	}
}
