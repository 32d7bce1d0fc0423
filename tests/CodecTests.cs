/*
 * The codec's jobs through MngCodec and LayerTiming, on files written byte by byte here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace DalraTec.Mng.Tests;

public class CodecTests
{
    // The reader checks no CRC, so every chunk here carries zeros.
    internal static byte[] Chunk(string kind, params byte[] body) =>
        [.. U32(body.Length), .. Encoding.Latin1.GetBytes(kind), .. body, 0, 0, 0, 0];

    /// <summary>
    /// Big-endian, the byte order of MNG chunk lengths and fields. For example, 100 becomes 0, 0,
    /// 0, 100.
    /// </summary>
    internal static byte[] U32(long v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    internal static byte[] File(byte[] signature, params byte[][] chunks) => [.. signature, .. chunks.SelectMany(c => c)];

    /// <summary>
    /// Prefixes the eight-byte MNG signature.
    /// </summary>
    internal static byte[] Mng(params byte[][] chunks) => File([138, 77, 78, 71, 13, 10, 26, 10], chunks);

    internal static byte[] Zlib(params byte[] raw)
    {
        var o = new MemoryStream();
        // The ZLibStream is closed before ToArray so its final block is written. leaveOpen keeps
        // the MemoryStream readable after that.
        using (var z = new ZLibStream(o, CompressionLevel.Fastest, true)) z.Write(raw);
        return o.ToArray();
    }

    // IHDR, IDAT and IEND of one picture whose filtered rows are given.
    internal static byte[] Picture(int w, int h, int depth, int type, params byte[] rows) =>
        [.. Chunk("IHDR", [.. U32(w), .. U32(h), (byte)depth, (byte)type, 0, 0, 0]),
         .. Chunk("IDAT", Zlib(rows)), .. Chunk("IEND")];

    /// <summary>
    /// Width, height and ticks per second, in that order. With 100 ticks per second, 10 ticks is
    /// 100 ms.
    /// </summary>
    internal static byte[] Mhdr(int w, int h, int ticks) => Chunk("MHDR", [.. U32(w), .. U32(h), .. U32(ticks)]);

    /// <summary>
    /// The short form carries only the mode byte. The long form adds the change byte at offset 2
    /// and the delay in ticks at offset 6.
    /// </summary>
    private static byte[] Fram(int mode, int change = 0, int ticks = 0) =>
        change == 0 ? Chunk("FRAM", (byte)mode) : Chunk("FRAM", [(byte)mode, 0, (byte)change, 0, 0, 0, .. U32(ticks)]);

    [Fact]
    public void DecodeFollowsFramingModesDelaysAndPalette()
    {
        byte[] red = Picture(2, 1, 8, 3, 0, 1, 2);                               // palette indices 1, 2
        byte[] file = Mng(
            Mhdr(2, 1, 100),
            Chunk("PLTE", 9, 9, 9, 255, 0, 0, 0, 0, 255), Chunk("tRNS", 0),
            Fram(1, 2, 10),                                                       // 100 ms from now on
            red,
            Picture(2, 1, 8, 2, 1, 10, 20, 30, 5, 5, 5),                          // Sub
            Fram(2, 1, 3),                                                        // 30 ms, this group only
            Picture(2, 1, 8, 3, 0, 0, 0),
            Picture(2, 1, 8, 6, 4, 1, 2, 3, 4, 1, 1, 1, 1),                       // Paeth on the first row
            Fram(4), Chunk("FRAM"), red,                                         // an empty group, then one more
            Chunk("MEND"));

        MngImage image = MngCodec.Decode(file);

        Assert.Equal((2, 1), (image.Width, image.Height));
        // Five pictures give five frames: red, the Sub picture, the mode-2 group as one frame, the
        // empty group, and red again.
        Assert.Equal(new long[] { 100, 100, 50, 100, 100 }, image.Frames.Select(f => f.Ms));
        // Indices 1 and 2 map to palette entries 255, 0, 0 and 0, 0, 255. tRNS gives alpha only to
        // index 0, so both pixels stay opaque.
        Assert.Equal(new byte[] { 255, 0, 0, 255, 0, 0, 255, 255 }, image.Frames[0].Rgba);
        // Sub adds the pixel to the left: 5 + 10, 5 + 20 and 5 + 30 give 15, 25 and 35. Colour
        // type 2 has no alpha, so alpha is 255.
        Assert.Equal(new byte[] { 10, 20, 30, 255, 15, 25, 35, 255 }, image.Frames[1].Rgba);
        // On the first row there is no row above, so Paeth uses the left byte: 1, 1, 1, 1 plus 1,
        // 2, 3, 4 gives 2, 3, 4, 5.
        Assert.Equal(new byte[] { 1, 2, 3, 4, 2, 3, 4, 5 }, image.Frames[2].Rgba);  // the group's last picture
        Assert.Equal(new byte[8], image.Frames[3].Rgba);                            // an empty mode-4 group
        Assert.Equal(image.Frames[0].Rgba, image.Frames[4].Rgba);
    }

    [Fact]
    public void DecodeRejectsBrokenFiles()
    {
        // A valid file that the truncation case cuts to its first 60 bytes.
        byte[] good = MngCodec.Encode(1, 1, [new MngFrame([1, 2, 3, 255], 100)]);
        string Error(byte[] s) => Assert.Throws<MngException>(() => MngCodec.Decode(s)).Message;

        // A PNG signature where the MNG one is expected.
        Assert.Equal("not an MNG file", Error(File([137, 80, 78, 71, 13, 10, 26, 10], Chunk("IEND"))));
        Assert.Equal("the file is cut short", Error(good[..60]));
        Assert.Equal("unsupported MNG chunk ABCD", Error(Mng(Mhdr(1, 1, 1000), Chunk("ABCD"), Chunk("MEND"))));
        // A 1 x 1 RGBA row needs a filter byte plus 4 sample bytes, but only 3 bytes are given, so
        // inflating runs out.
        Assert.Equal("bad image data", Error(Mng(Mhdr(1, 1, 1000), Picture(1, 1, 8, 6, 0, 1, 2), Chunk("MEND"))));  // ends early
        // The IDAT bytes 1, 2, 3 are not zlib data at all.
        Assert.Equal("bad image data", Error(Mng(Mhdr(1, 1, 1000),
            Chunk("IHDR", [.. U32(1), .. U32(1), 8, 6, 0, 0, 0]), Chunk("IDAT", 1, 2, 3), Chunk("IEND"), Chunk("MEND"))));
    }

    [Fact]
    public void DecodePngReadsPackedGreyWithItsKey()
    {
        // 2-bit grey: samples 3 1 0, then 2 1 3 stored with the Up filter; sample 1 is the key.
        byte[] png = File([137, 80, 78, 71, 13, 10, 26, 10],
            Chunk("IHDR", [.. U32(3), .. U32(2), 2, 0, 0, 0, 0]), Chunk("tRNS", 0, 1),
            Chunk("IDAT", Zlib(0, 0xD0, 2, 0xCC)), Chunk("IEND"));

        // Two-bit grey is scaled by 85: 3, 1, 0 and 2 become 255, 85, 0 and 170. The Up row is
        // 0xCC + 0xD0, which wraps to 0x9C and unpacks to 2, 1, 3. Each sample 1 gets alpha 0.
        MngImage image = MngCodec.DecodePng(png);

        // A PNG decodes as one frame with a delay of 0.
        Assert.Equal((3, 2, 0L), (image.Width, image.Height, image.Frames.Single().Ms));
        Assert.Equal(new byte[] { 255, 255, 255, 255, 85, 85, 85, 0, 0, 0, 0, 255,
                                  170, 170, 170, 255, 85, 85, 85, 0, 255, 255, 255, 255 }, image.Frames[0].Rgba);
    }

    [Fact]
    public void EncodeWritesWhatDecodeReadsBack()
    {
        byte[] few = [255, 0, 0, 255, 0, 255, 0, 255, 0, 0, 0, 0, 0, 255, 0, 255, 255, 0, 0, 255, 0, 0, 0, 0];
        byte[] soft = [10, 20, 30, 128, 40, 50, 60, 200, 70, 80, 90, 1, 1, 2, 3, 4, 5, 6, 7, 255, 200, 100, 0, 9];
        var progress = new List<int>();

        // The progress list receives 1 and then 2, one call per encoded frame.
        byte[] file = MngCodec.Encode(3, 2, [new MngFrame(few, 70), new MngFrame(soft, 250)], progress.Add);
        MngImage image = MngCodec.Decode(file);

        // Counting the pieces that Split makes counts the PLTE chunks in the file.
        Assert.Equal(1, Encoding.Latin1.GetString(file).Split("PLTE").Length - 1);  // the first frame only
        Assert.Equal(new[] { few, soft }, image.Frames.Select(f => f.Rgba));
        Assert.Equal(new long[] { 70, 250 }, image.Frames.Select(f => f.Ms));
        Assert.Equal(new[] { 1, 2 }, progress);

        // The low and high bytes of i make all 257 pixels distinct, one more than a 256-entry
        // palette holds. The file is still read back losslessly.
        byte[] many = [.. Enumerable.Range(0, 257).SelectMany(i => new byte[] { (byte)i, (byte)(i >> 8), 7, 255 })];
        file = MngCodec.Encode(257, 1, [new MngFrame(many, 100)]);
        Assert.DoesNotContain("PLTE", Encoding.Latin1.GetString(file));                  // too many colours
        Assert.Equal(many, MngCodec.Decode(file).Frames[0].Rgba);
    }

    [Fact]
    public void SaveLimitsRefuseNoFramesAndTooMany()
    {
        // SaveLimits takes width, height and frame count. Zero frames and 1025 frames both throw.
        Assert.Equal("there are no layers to save",
            Assert.Throws<MngException>(() => MngCodec.SaveLimits(1, 1, 0)).Message);
        Assert.Equal("too many frames for an MNG (1025, 1024 at most)",
            Assert.Throws<MngException>(() => MngCodec.SaveLimits(1, 1, 1025)).Message);
    }

    [Fact]
    public void OverBlendsHalfTransparentPixels()
    {
        // The second argument is drawn over the first. Half-red (alpha 128) over opaque blue gives
        // red 128, blue 127 and alpha 255. Over full transparency it stays 255, 0, 0, 128 in
        // straight alpha.
        byte[] result = MngCodec.Over([0, 0, 255, 255, 0, 0, 0, 0], [255, 0, 0, 128, 255, 0, 0, 128]);

        Assert.Equal(new byte[] { 128, 0, 127, 255, 255, 0, 0, 128 }, result);
    }

    [Fact]
    public void LayerTimingReadsNamesUnderTheOptions()
    {
        // The words after "//" set the delay and the combine flag. Without them, the defaults are
        // 100 ms and false.
        Assert.Equal((40L, true), LayerTiming.Read("Sky // 40 ms combine"));
        Assert.Equal((100L, false), LayerTiming.Read("Sky 40 ms"));                // no `//`
        // A delay that is not a whole number is ignored, and the default 100 is kept.
        Assert.Equal((100L, false), LayerTiming.Read("Sky // 1.5 ms"));
        // "replace" overrides a default of combine.
        Assert.Equal((70L, false), LayerTiming.Read("Sky // replace", 70, combine: true));
        // With both words present, the result is combine.
        Assert.Equal((100L, true), LayerTiming.Read("Sky // replace combine"));
        // With the last two arguments true, the name's 40 ms and combine give way to the 70 and
        // false that are passed in.
        Assert.Equal((70L, false), LayerTiming.Read("Sky // 40 ms combine", 70, false, true, true));
        // A delay of 0 is raised to 1, and one too large for int is held at int.MaxValue.
        Assert.Equal(1L, LayerTiming.Read("Sky // 0 ms").Ms);
        Assert.Equal(int.MaxValue, LayerTiming.Read("Sky // 9999999999 ms").Ms);
        // Name builds a name that Read parses back to the same delay.
        Assert.Equal(250L, LayerTiming.Read(LayerTiming.Name(3, 250)).Ms);
    }
}
