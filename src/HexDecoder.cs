/*
 * Converts a string to bytes, one per character, each byte being that character's index in the
 * BinaryToTextEncoding sequence; any character not in that sequence throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static partial class HexDecoder
{
    static readonly Dictionary<char, byte> CharMap = BinaryToTextEncoding
        .Select((c, i) => new { Char = c, Value = (byte)i })
        .ToDictionary(k => k.Char, k => k.Value);

    public static byte[] DecodeHex(string str)
    {
        if (str == null)
            return null;

        // Output length equals input length because characters are not packed together.
        var bytes = new byte[str.Length];

        for (int i = 0; i < bytes.Length; i++)
            bytes[i] = GetCharValue(str[i]);

        return bytes;
    }

    static byte GetCharValue(char c)
    {
        // Upper-casing lets lower-case input match upper-case entries.
        if (!CharMap.TryGetValue(Char.ToUpper(c), out var value))
            throw new ArgumentException($"Character '{c}' is invalid in a base32 string.", "str");

        return value;
    }
}
