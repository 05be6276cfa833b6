/*
 * Converts a hex string to bytes: DecodeHex walks the string, and DecodeChar uppercases each
 * character and looks it up in a shared table, throwing ArgumentException when it is absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;

static class HexDecoder
{
    /// <summary>
    /// Maps each character of the table string to its index, so a character's position in that
    /// string is its byte value.
    /// </summary>
    static readonly Dictionary<char, byte> CharValues = StringTable.xss(33621).Select((a, c) => new CharBytePair<char, byte>(a, (byte)c)).ToDictionary(a => a.Char, a => a.Value);
    public static byte[] DecodeHex(string a)
    {
        // Null input returns null instead of throwing.
        if ((a == null ? 0 : 1) == 0)
            return null;
        var c = new byte[a.Length];
        for (int d = ConstantTable.xsy(0); d < c.Length; d += ConstantTable.xsy(2))
            c[d] = DecodeChar(a[d]);
        return c;
    }
    static byte DecodeChar(char a)
    {
        if ((!CharValues.TryGetValue(char.ToUpper(a), out byte c) ? 0 : 1) == 0)
            throw new ArgumentException($"A hex string contains an unexpected char. Expected hex chars are 0-9, A-F, a-f. Unexpected char '{a}' encountered.", StringTable.xss(33560));
        return c;
    }
}
