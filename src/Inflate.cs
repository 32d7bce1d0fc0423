/*
 * Inflates a picture's joined IDAT bodies with the same ZLibStream that MngCodec writes with.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace DalraTec.Mng;

internal static class Inflate
{
    /// <summary>
    /// Reads exactly expected bytes and no further, so trailing data is ignored. Data that is not
    /// zlib, or ends early, throws MngException, so Unfilter never reads past the buffer.
    /// </summary>
    public static byte[] Run(byte[] zlib, long expected)
    {
        var raw = new byte[expected];
        try
        {
            using var z = new ZLibStream(new MemoryStream(zlib), CompressionMode.Decompress);
            z.ReadExactly(raw);
        }
        catch (Exception e) when (e is InvalidDataException or EndOfStreamException)
        {
            throw new MngException("bad image data");
        }

        return raw;
    }
}
