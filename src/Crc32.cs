/*
 * Builds the 256-entry CRC-32 lookup table once, then folds bytes into a running CRC with it.
 */
using System;

namespace DalraTec.Mng;

// The standard CRC-32 (polynomial 0xEDB88320) that every MNG chunk carries.
internal static class Crc32
{
    private static readonly uint[] Table = Make();

    private static uint[] Make()
    {
        var table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            for (var k = 0; k < 8; k++)
            {
                c = (c & 1u) != 0u ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            }

            table[n] = c;
        }

        return table;
    }

    /// <summary>
    /// Neither seeds nor inverts the value, so a standard CRC-32 needs the caller to start at
    /// 0xFFFFFFFF and invert the result; chained calls can cover data split across spans.
    /// </summary>
    public static uint Update(uint crc, ReadOnlySpan<byte> data)
    {
        foreach (var b in data)
        {
            crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
        }

        return crc;
    }
}
