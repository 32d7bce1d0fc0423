/*
 * Decodes MNG animations and single PNG images into lists of full-size RGBA frames with
 * millisecond delays, and encodes RGBA frame lists back into MNG. Decode walks the chunk stream
 * once, sorting each IHDR…IEND picture into FRAM-delimited groups and noting only where its IDAT
 * bodies lie. Only after the size limits pass for the whole file does it inflate, unfilter and
 * convert each picture and emit frames. DecodePng runs one image through the same Header, Pixels
 * and ToRgba path. Encode writes a FRAM with the delay for each frame, then either a palettised
 * image from Indexed or a filtered 32-bit image from Rgba. SaveLimits keeps what Encode writes
 * within the limits Decode enforces.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DalraTec.Mng;

public static class MngCodec
{
    /// <summary>
    /// Limits shared by the reader and SaveLimits. MaxFrames caps pictures and output frames, and
    /// MaxPixels caps W × H summed over frames. MaxImageBytes and MaxTotalBytes cap inflated
    /// scanline bytes per image and per file, MaxSide caps each side, and MaxGroups caps kept FRAM
    /// groups.
    /// </summary>
    public const int MaxFrames = 1024;
    public const long MaxPixels = 16777216L;
    public const long MaxImageBytes = 8388608L;
    public const long MaxTotalBytes = 83886080L;
    public const int MaxSide = 16384;
    public const int MaxGroups = 65536;

    /// <summary>
    /// Decode and Encode check or write Signature as the first eight bytes; DecodePng checks
    /// PngSignature instead.
    /// </summary>
    private static readonly byte[] Signature = { 138, 77, 78, 71, 13, 10, 26, 10 };
    private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Samples per pixel for a PNG colour type (grey, RGB, palette, grey+alpha, RGBA). A result of
    /// 0 marks any other type as unsupported, which Header rejects.
    /// </summary>
    private static int Channels(int ct) => ct switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };

    /// <summary>
    /// Bit depths the PNG standard allows for each colour type; any other pairing fails Header.
    /// </summary>
    private static bool DepthOk(int ct, int depth) => ct switch
    {
        0 => depth is 1 or 2 or 4 or 8 or 16,
        2 or 4 or 6 => depth is 8 or 16,
        3 => depth is 1 or 2 or 4 or 8,
        _ => false,
    };

    /// <summary>
    /// Top-level chunk types the reader accepts even though they are critical. MHDR, MEND and FRAM
    /// are handled explicitly, while TERM, BACK and DEFI fall through and are skipped.
    /// </summary>
    private static bool IsControl(string kind) => kind is "MHDR" or "MEND" or "TERM"
        or "BACK" or "FRAM" or "DEFI";

    /// <summary>
    /// Bit 5 of a chunk type's first letter (a lowercase letter) marks it as ancillary, so unknown
    /// ancillary chunks can be skipped while unknown critical ones are rejected.
    /// </summary>
    private static bool Ancillary(byte[] s, int at) => (s[at] & 32) != 0;

    /// <summary>
    /// Bytes per filtered scanline, including the leading filter-type byte. For example, 10 pixels
    /// of 8-bit RGB give (240 + 7) / 8 + 1 = 31, and 3 pixels of 1-bit grey give 1 + 1 = 2.
    /// </summary>
    private static long Stride(Png img) =>
        ((long)img.Width * Channels(img.Type) * img.Depth + 7) / 8 + 1;

    /// <summary>
    /// A parsed picture. Idat records offsets into Source rather than copies, so pixel data is only
    /// gathered once Pixels runs, after the limits have been checked.
    /// </summary>
    private sealed class Png
    {
        public int Width, Height, Depth, Type;
        public byte[]? Plte, Trns;
        public readonly List<(int offset, int length)> Idat = new();
        public byte[] Source = Array.Empty<byte>();
    }

    /// <summary>
    /// One FRAM-delimited group: its framing mode, its delay in MNG ticks, and the pictures read
    /// while it was open.
    /// </summary>
    private sealed class Group
    {
        public int Mode;
        public long Delay;
        public readonly List<Png> Images = new();
    }

    /// <summary>
    /// Parses a 13-byte IHDR body at first. Width and height are read unsigned, so values beyond
    /// int range are caught by the MaxSide check before the cast. The colour type is checked before
    /// the depth so that an unknown type gets its own message.
    /// </summary>
    private static Png Header(byte[] s, int first, long length, string what)
    {
        if (length != 13) throw new MngException($"bad {what} header");
        uint width = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(first));
        uint height = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(first + 4));
        int depth = s[first + 8], type = s[first + 9];
        int compression = s[first + 10], filter = s[first + 11], interlace = s[first + 12];
        if (Channels(type) == 0) throw new MngException($"unsupported {what} color type");
        if (!DepthOk(type, depth) || compression != 0 || filter != 0 || width == 0 || height == 0)
            throw new MngException($"bad {what} header");
        if (width > MaxSide || height > MaxSide) throw new MngException("too big to open");
        if (interlace != 0) throw new MngException($"interlaced {what}s aren't supported");
        return new Png { Width = (int)width, Height = (int)height, Depth = depth,
                         Type = type, Source = s };
    }

    /// <summary>
    /// Copies a chunk body. The cast is in range because the caller has already checked last
    /// against the file length.
    /// </summary>
    private static byte[] Slice(byte[] s, int first, long last) =>
        s.AsSpan(first, (int)(last - first)).ToArray();

    /// <summary>
    /// Joins the IDAT bodies into one zlib stream, in file order, and inflates it, expecting stride
    /// × Height bytes.
    /// </summary>
    private static byte[] Pixels(Png img, int rows)
    {
        long stride = Stride(img);
        int total = 0;
        foreach (var (offset, length) in img.Idat) total += length;
        var deflated = new byte[total];
        int at = 0;
        foreach (var (offset, length) in img.Idat)
        {
            Buffer.BlockCopy(img.Source, offset, deflated, at, length);
            at += length;
        }
        var raw = Inflate.Run(deflated, stride * img.Height);
        // Bytes per whole pixel, which the filters look back by. It is at least 1 for sub-byte
        // depths: 16-bit RGBA gives 8, and 4-bit grey gives 0, which becomes 1.
        int bpp = Math.Max(1, Channels(img.Type) * img.Depth / 8);
        // Only rows up to the requested count are unfiltered, so a picture taller than the MNG
        // canvas is reconstructed only as far as the canvas shows.
        return Unfilter(raw, Math.Min(rows, img.Height), (int)stride, bpp);
    }

    /// <summary>
    /// Reverses the PNG per-row filters into rows without filter bytes. Each row is copied first,
    /// then predicted bytes are added from its already rebuilt left neighbour and the row above,
    /// with byte additions wrapping modulo 256.
    /// </summary>
    private static byte[] Unfilter(byte[] raw, int height, int stride, int bpp)
    {
        int take = stride - 1;
        var rows = new byte[(long)take * height];
        for (int y = 0; y < height; y++)
        {
            int filter = raw[(long)y * stride];
            // For row 0, up is negative, but every use of it is guarded by y > 0.
            int at = y * stride + 1, cur = y * take, up = cur - take;
            Buffer.BlockCopy(raw, at, rows, cur, take);
            switch (filter)
            {
                case 0: break;
                case 1:
                    for (int x = bpp; x < take; x++) rows[cur + x] += rows[cur + x - bpp];
                    break;
                case 2:
                    // On the first row there is no row above, so Up leaves the bytes as stored,
                    // the same as adding zero.
                    if (y > 0) for (int x = 0; x < take; x++) rows[cur + x] += rows[up + x];
                    break;
                case 3:
                    for (int x = 0; x < take; x++)
                    {
                        int left = x < bpp ? 0 : rows[cur + x - bpp];
                        int above = y > 0 ? rows[up + x] : 0;
                        rows[cur + x] += (byte)((left + above) >> 1);
                    }
                    break;
                case 4:
                    for (int x = 0; x < take; x++)
                    {
                        int left = x < bpp ? 0 : rows[cur + x - bpp];
                        int above = y > 0 ? rows[up + x] : 0;
                        int topLeft = x >= bpp && y > 0 ? rows[up + x - bpp] : 0;
                        rows[cur + x] += (byte)Paeth(left, above, topLeft);
                    }
                    break;
                default: throw new MngException("bad image data");
            }
        }
        return rows;
    }

    /// <summary>
    /// The PNG Paeth predictor picks whichever of left (a), above (b) or upper-left (c) is nearest
    /// a + b − c, breaking ties toward a, then b. For a=10, b=20, c=15, pa=5, pb=5 and pc=0, so c
    /// (15) is returned.
    /// </summary>
    private static int Paeth(int a, int b, int c)
    {
        int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - c - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    /// <summary>
    /// Reads the i-th sample of a row starting at row. Sub-byte samples are packed from the most
    /// significant bit: at depth 2, i=5 is bit 10, so the code shifts byte 1 right by 4 and masks
    /// with 3.
    /// </summary>
    private static int Sample(byte[] px, int row, int i, int depth)
    {
        if (depth == 8) return px[row + i];
        if (depth == 16) return (px[row + 2 * i] << 8) | px[row + 2 * i + 1];
        int bit = i * depth;
        return (px[row + bit / 8] >> (8 - depth - bit % 8)) & ((1 << depth) - 1);
    }

    /// <summary>
    /// Turns unfiltered rows into a W × H RGBA buffer. Picture pixels beyond W or H are dropped,
    /// and canvas pixels the picture doesn't reach stay zero, meaning transparent black.
    /// </summary>
    private static byte[] ToRgba(Png img, byte[] px, int W, int H)
    {
        int depth = img.Depth, type = img.Type, channels = Channels(type);
        // Row length without the filter byte, matching the layout Unfilter returns.
        int stride = (int)(((long)img.Width * channels * depth + 7) / 8);
        int width = Math.Min(img.Width, W), height = Math.Min(img.Height, H);
        var result = new byte[(long)W * H * 4];
        if (type == 3)
        {
            var plte = img.Plte ?? Array.Empty<byte>();
            var trns = img.Trns ?? Array.Empty<byte>();
            // Always 256 entries, so any index a sample can hold (at most 255) stays inside the
            // table. Entries beyond PLTE are opaque black, and entries without a tRNS value are
            // opaque.
            var palette = new byte[1024];
            int colors = Math.Min(256, plte.Length / 3);
            for (int i = 0; i < 256; i++)
            {
                if (i < colors)
                {
                    palette[i * 4] = plte[i * 3]; palette[i * 4 + 1] = plte[i * 3 + 1];
                    palette[i * 4 + 2] = plte[i * 3 + 2];
                    palette[i * 4 + 3] = i < trns.Length ? trns[i] : (byte)255;
                }
                else palette[i * 4 + 3] = 255;
            }
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = Sample(px, y * stride, x, depth);
                    Buffer.BlockCopy(palette, index * 4, result, (y * W + x) * 4, 4);
                }
            return result;
        }
        int mask = (1 << Math.Min(depth, 8)) - 1;
        int[]? key = null;
        var transparent = img.Trns;
        // A tRNS key is kept as 16-bit big-endian values and compared against raw samples before
        // scaling, so it matches exactly at every depth.
        if (transparent != null && type == 0 && transparent.Length >= 2)
            key = new[] { (transparent[0] << 8) | transparent[1] };
        else if (transparent != null && type == 2 && transparent.Length >= 6)
            key = new[] { (transparent[0] << 8) | transparent[1], (transparent[2] << 8) | transparent[3],
                          (transparent[4] << 8) | transparent[5] };
        // Scales a sample to 0–255. 16-bit keeps the high byte, and lower depths stretch to 255:
        // at depth 4, sample 10 gives 10 × 255 / 15 = 170.
        int To8(int sample) => depth == 16 ? sample >> 8 :
            depth == 8 ? sample : sample * 255 / mask;
        for (int y = 0; y < height; y++)
        {
            int row = y * stride;
            for (int x = 0; x < width; x++)
            {
                int at = (y * W + x) * 4;
                int first = Sample(px, row, x * channels, depth);
                int r = To8(first), g = r, b = r, alpha = 255;
                bool keyed = key != null && first == key[0];
                if (type is 2 or 6)
                {
                    int second = Sample(px, row, x * channels + 1, depth);
                    int third = Sample(px, row, x * channels + 2, depth);
                    g = To8(second); b = To8(third);
                    keyed = keyed && second == key![1] && third == key[2];
                    if (type == 6) alpha = To8(Sample(px, row, x * channels + 3, depth));
                }
                else if (type == 4) alpha = To8(Sample(px, row, x * channels + 1, depth));
                if (keyed) alpha = 0;
                result[at] = (byte)r; result[at + 1] = (byte)g;
                result[at + 2] = (byte)b; result[at + 3] = (byte)alpha;
            }
        }
        return result;
    }

    /// <summary>
    /// Parses the whole file first, collecting groups and checking limits, and only then inflates
    /// and renders pictures in group order into frames.
    /// </summary>
    public static MngImage Decode(byte[] s)
    {
        if (s.Length < 8 || !s.AsSpan(0, 8).SequenceEqual(Signature))
            throw new MngException("not an MNG file");

        // what the whole film says, until MEND
        long width = 0, height = 0, ticksPerSecond = 0;
        var frames = new List<MngFrame>();
        // The current framing mode and delay, inherited by each new group. defaultDelay is
        // restored at the next FRAM when a delay was set for one group only, which
        // delayForOneGroup marks.
        int mode = 1;
        long frameDelay = 1, defaultDelay = 1;
        bool delayForOneGroup = false;
        // Assigned only after parsing; AddFrame is called only from the render loop, after they
        // are set.
        int W, H;
        byte[] canvas;
        byte[] blank;

        // the group being built, and the frames already finished
        var group = new Group { Mode = 1, Delay = 1 };
        var groups = new List<Group>();
        // Counts pictures across the whole file for the MaxFrames and MaxPixels checks.
        int images = 0;

        // the picture being read (chunks between IHDR and IEND)
        Png? picture = null;
        // Top-level PLTE and tRNS, which each later picture inherits unless it has its own.
        byte[]? plte = null, trns = null;
        bool sawFram = false, sawImage = false;

        // Keeps a group if it holds pictures, or if it is an empty mode-4 group after some picture
        // and some FRAM. That empty group later renders as a blank frame.
        void EndGroup()
        {
            if (group.Images.Count > 0 ||
                (sawImage && sawFram && group.Mode == 4))
            {
                if (groups.Count >= MaxGroups) throw new MngException("too many frames");
                groups.Add(group);
            }
        }

        // Enforces the frame count and the pixel total across frames, and floors each delay at 50
        // ms. The shared blank buffer is cloned so that no frame holds it itself.
        void AddFrame(long ms)
        {
            if (frames.Count >= MaxFrames || (frames.Count + 1L) * W * H > MaxPixels)
                throw new MngException("too many frames to open");
            frames.Add(new MngFrame(canvas == blank ? (byte[])blank.Clone() : canvas, Math.Max(50, ms)));
        }

        bool done = false;
        long at = 8;
        // Each chunk needs at least a 4-byte length, a 4-byte type and 4 trailing bytes; a tail
        // shorter than 12 bytes ends the loop.
        while (at + 12 <= s.Length)
        {
            int offset = (int)at;
            long length = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(offset));
            string kind = Encoding.Latin1.GetString(s, offset + 4, 4);
            int first = offset + 8;
            // The length is unsigned 32-bit held in a long, so a huge value makes last run past
            // the file and is rejected on the next line rather than wrapping.
            long last = first + length;
            if (last + 4 > s.Length) throw new MngException("the file is cut short");

            // Between IHDR and IEND, every chunk belongs to the open picture. Top-level chunks
            // such as FRAM or MEND are therefore critical unknowns there and are rejected.
            if (picture != null)
            {
                if (kind == "IDAT") picture.Idat.Add((first, (int)length));
                else if (kind == "PLTE") picture.Plte = Slice(s, first, last);
                else if (kind == "tRNS") picture.Trns = Slice(s, first, last);
                else if (kind == "IEND")
                {
                    // IEND closes the picture into whichever group is open at that moment.
                    group.Images.Add(picture);
                    picture = null;
                    sawImage = true;
                }
                else if (!Ancillary(s, offset + 4))
                    throw new MngException($"unsupported {kind} chunk inside a frame");
            }
            else if (kind == "IHDR")
            {
                // An IHDR before MHDR is rejected, since width is still 0.
                if (width == 0) throw new MngException("bad frame header");
                picture = Header(s, first, length, "frame");
                // Inherits the top-level palette and transparency; the picture's own PLTE or tRNS
                // chunks replace them.
                picture.Plte = plte; picture.Trns = trns;
                if (++images > MaxFrames) throw new MngException("too many frames");
            }
            else if (kind == "FRAM")
            {
                // A FRAM closes the open group before its fields are read, so they apply only to
                // groups that follow.
                EndGroup();
                // A delay set for one group only expires here, going back to the default.
                if (delayForOneGroup) { frameDelay = defaultDelay; delayForOneGroup = false; }
                // mode, name, frame-delay change: fields of a zero-length FRAM keep what they were
                if (length > 0)
                {
                    int wanted = s[first];
                    if (wanted > 4) throw new MngException($"unsupported framing mode {wanted}");
                    // Mode 0 keeps the current mode, and modes above 4 are rejected.
                    if (wanted != 0) mode = wanted;
                    // Skips the NUL-terminated name; the byte after the NUL is the delay-change
                    // flag.
                    long nameEnd = first + 1;
                    while (nameEnd < last && s[nameEnd] != 0) nameEnd++;
                    long changeAt = nameEnd + 1;
                    if (changeAt < last)
                    {
                        int change = s[changeAt];
                        if (change != 0)
                        {
                            if (change > 2 || changeAt + 8 > last) throw new MngException("unsupported frame delay");
                            // The delay is read four bytes past the flag. For a FRAM written by
                            // Encode, the flag sits at body byte 2 and the delay at bytes 6–9.
                            frameDelay = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan((int)changeAt + 4));
                            // Flag 1 sets the delay for the next group only, and flag 2 also makes
                            // it the new default.
                            delayForOneGroup = change == 1;
                            if (change == 2) defaultDelay = frameDelay;
                        }
                    }
                }
                group = new Group { Mode = mode, Delay = frameDelay };
                sawFram = true;
            }
            else if (kind == "MEND")
            {
                EndGroup();
                done = true;
                break;
            }
            else if (kind == "MHDR")
            {
                // Only one MHDR is allowed, and only its first three fields (width, height, ticks
                // per second) are used.
                if ((length != 12 && length != 28) || width != 0)
                    throw new MngException("bad MNG header");
                width = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(first));
                height = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(first + 4));
                ticksPerSecond = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(first + 8));
                if (width == 0 || height == 0 || ticksPerSecond == 0)
                    throw new MngException("bad MNG header");
                if (width > MaxSide || height > MaxSide) throw new MngException("too big to open");
            }
            else if (kind == "PLTE") plte = Slice(s, first, last);
            else if (kind == "tRNS") trns = Slice(s, first, last);
            else if (kind == "JHDR") throw new MngException("JNG frames aren't supported");
            else if (!IsControl(kind) && !Ancillary(s, offset + 4))
                throw new MngException($"unsupported MNG chunk {kind}");
            // Advances past the body and the four bytes that follow it.
            at = last + 4;
        }

        bool anyImages = false;
        foreach (var finished in groups) anyImages |= finished.Images.Count > 0;
        // The file must have had an MHDR, reached MEND, closed every picture and kept at least one
        // group with a picture.
        if (width == 0 || !done || picture != null || !anyImages)
            throw new MngException("incomplete MNG");
        // A coarse bound: one canvas per picture plus one must fit in MaxPixels.
        if (width * height * (images + 1) > MaxPixels)
            throw new MngException("too big to open");
        long inflated = 0;
        foreach (var finished in groups)
            foreach (var img in finished.Images)
            {
                // Inflated sizes are known from headers alone, so every picture is checked before
                // any decompression. A 100 × 100 8-bit RGBA picture needs 401 × 100 = 40,100
                // bytes.
                long bytes = Stride(img) * img.Height;
                inflated += bytes;
                if ((long)img.Width * img.Height > MaxPixels || bytes > MaxImageBytes)
                    throw new MngException("too big to open");
            }
        if (inflated > MaxTotalBytes) throw new MngException("too big to open");

        W = (int)width; H = (int)height;
        // When every group has zero delay, each frame gets 100 ms instead of being dropped.
        bool instant = true;
        foreach (var finished in groups) instant &= finished.Delay <= 0;
        blank = new byte[(long)W * H * 4];
        canvas = blank;

        foreach (var finished in groups)
        {
            // Ticks become milliseconds: a delay of 3 at 30 ticks per second gives 100 ms, and
            // adding 0.5 rounds 33.3 down to 33.
            double delay = instant ? 100 : finished.Delay * 1000.0 / ticksPerSecond;
            if (finished.Mode == 4) canvas = blank;                   // replace with nothing
            // An empty group only survives EndGroup in mode 4, so this emits a blank frame.
            if (finished.Images.Count == 0 && delay > 0) AddFrame((long)(delay + 0.5));
            foreach (var img in finished.Images)
            {
                var uncompressed = Pixels(img, H);
                // Each picture replaces the canvas outright with a fresh buffer, rather than being
                // drawn over the previous one.
                canvas = ToRgba(img, uncompressed, W, H);
                // Groups with zero delay still update the canvas but emit no frame, so their
                // picture shows up in the next frame that is emitted.
                if (finished.Mode is 1 or 3)                          // the picture is a new frame
                    if (delay > 0) AddFrame((long)(delay + 0.5));
            }
            if (finished.Images.Count > 0 && (finished.Mode == 2 || finished.Mode == 4))
                if (delay > 0) AddFrame((long)(delay + 0.5));         // leave what it drew
        }
        // If every frame was skipped, the last canvas is returned as one 100 ms frame, so the
        // result is never empty.
        if (frames.Count == 0)
            frames.Add(new MngFrame(canvas == blank ? (byte[])blank.Clone() : canvas, 100));
        return new MngImage(W, H, frames);
    }

    // ---------------------------------------------------------- standalone PNGs

    public static MngImage DecodePng(byte[] s)
    {
        // Reads one PNG with the same chunk framing as Decode, stopping at IEND.
        if (s.Length < 8 || !s.AsSpan(0, 8).SequenceEqual(PngSignature))
            throw new MngException("not a PNG file");
        Png? picture = null;
        bool done = false;
        long at = 8;
        while (at + 12 <= s.Length)
        {
            int offset = (int)at;
            long length = BinaryPrimitives.ReadUInt32BigEndian(s.AsSpan(offset));
            string kind = Encoding.Latin1.GetString(s, offset + 4, 4);
            int first = offset + 8;
            long last = first + length;
            if (last + 4 > s.Length) throw new MngException("the file is cut short");
            if (kind == "IHDR")
            {
                // A second IHDR, or a PLTE, tRNS or IDAT before the first one, is rejected.
                if (picture != null) throw new MngException("bad PNG header");
                picture = Header(s, first, length, "PNG");
            }
            else if (kind == "PLTE" || kind == "tRNS")
            {
                if (picture == null) throw new MngException("bad PNG header");
                if (kind == "PLTE") picture.Plte = Slice(s, first, last);
                else picture.Trns = Slice(s, first, last);
            }
            else if (kind == "IDAT")
            {
                if (picture == null) throw new MngException("bad PNG header");
                picture.Idat.Add((first, (int)length));
            }
            else if (kind == "IEND") { done = true; break; }
            else if (!Ancillary(s, offset + 4))
                throw new MngException($"unsupported PNG chunk {kind}");
            at = last + 4;
        }
        if (picture == null || !done || picture.Idat.Count == 0)
            throw new MngException("incomplete PNG");
        // Limits are checked before inflating, as in Decode.
        if ((long)picture.Width * picture.Height > MaxPixels ||
            Stride(picture) * picture.Height > MaxImageBytes)
            throw new MngException("too big to open");
        var raw = Pixels(picture, picture.Height);
        var rgba = ToRgba(picture, raw, picture.Width, picture.Height);
        // A single frame with delay 0, which skips the 50 ms floor applied in AddFrame.
        return new MngImage(picture.Width, picture.Height, new List<MngFrame> { new(rgba, 0) });
    }

    // ---------------------------------------------------------------- writing

    private static void Chunk(Stream o, string kind, ReadOnlySpan<byte> data)
    {
        // Writes length, type, body and a PNG-style CRC over type then body, starting from all
        // ones and inverted at the end.
        Span<byte> word = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(word, (uint)data.Length);
        o.Write(word);
        var name = Encoding.Latin1.GetBytes(kind);
        o.Write(name);
        o.Write(data);
        uint crc = Crc32.Update(Crc32.Update(uint.MaxValue, name), data) ^ uint.MaxValue;
        BinaryPrimitives.WriteUInt32BigEndian(word, crc);
        o.Write(word);
    }

    private static byte[] Zlib(byte[] raw)
    {
        var squeezed = new MemoryStream();
        // The compressor must be disposed before ToArray so its final block is flushed. leaveOpen
        // keeps squeezed usable after that.
        using (var z = new ZLibStream(squeezed, CompressionLevel.SmallestSize, true))
            z.Write(raw);
        return squeezed.ToArray();
    }

    /// <summary>
    /// Each value is truncated to 32 bits and written big-endian, four bytes apiece.
    /// </summary>
    private static byte[] U32(params long[] v)
    {
        var b = new byte[4 * v.Length];
        for (int i = 0; i < v.Length; i++)
            BinaryPrimitives.WriteUInt32BigEndian(b.AsSpan(4 * i), (uint)v[i]);
        return b;
    }

    /// <summary>A 13-byte IHDR body: size, bit depth and colour type; no
    /// compression, filter or interlace options.</summary>
    private static byte[] Ihdr(int W, int H, int depth, int ct)
    {
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, (uint)W);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), (uint)H);
        header[8] = (byte)depth;
        header[9] = (byte)ct;
        return header;
    }

    /// <summary>An indexed (palettised) IHDR+PLTE+tRNS+IDAT for a frame with
    /// few colours — far fewer bytes to write and to inflate back. Returns
    /// false when the frame has more than 256 colours (or a semi-transparent
    /// one) and has to be full RGBA.</summary>
    private static bool Indexed(Stream o, byte[] rgba, int W, int H)
    {
        var index = new Dictionary<uint, int>();
        var pixels = new byte[(long)W * H];
        for (int i = 0; i < pixels.Length; i++)
        {
            // Read little-endian, the RGBA bytes put red in the low byte and alpha in the top
            // byte. Every fully transparent pixel therefore collapses to the single key 0.
            uint c = BinaryPrimitives.ReadUInt32LittleEndian(rgba.AsSpan(i * 4));
            int a = (int)(c >> 24);
            if (a == 0) c = 0;                                       // one transparent entry
            else if (a != 255) return false;
            if (!index.TryGetValue(c, out int slot))
            {
                if (index.Count == 256) return false;
                // Slots are handed out in first-seen order; remap later moves them to sorted
                // order.
                slot = index[c] = index.Count;
            }
            pixels[i] = (byte)slot;
        }
        // the one transparent colour comes first in the table, so tRNS can
        // drop the opaque entries after it
        var colors = new List<uint>(index.Keys);
        // Alpha can only be 0 or 255 here, so key 0 (transparent) sorts first and opaque colours
        // follow by value.
        colors.Sort((x, y) => (x >> 24) == (y >> 24) ? x.CompareTo(y)
                                                     : (x >> 24).CompareTo(y >> 24));
        var used = new HashSet<uint>();
        foreach (uint color in colors) if (color != 0) used.Add(color & 0xFFFFFF);
        // Gives the transparent entry the smallest RGB no opaque colour uses, so every palette
        // entry is distinct.
        uint unused = 0;
        while (used.Contains(unused)) unused++;
        var remap = new byte[256];
        var palette = new byte[colors.Count * 3];
        var alpha = new List<byte>();
        for (int i = 0; i < colors.Count; i++)
        {
            uint color = colors[i];
            remap[index[color]] = (byte)i;
            uint rgb = color == 0 ? unused : color;
            // The RGB bytes are written from low to high, matching the little-endian read, so red
            // comes first.
            palette[i * 3] = (byte)rgb;
            palette[i * 3 + 1] = (byte)(rgb >> 8);
            palette[i * 3 + 2] = (byte)(rgb >> 16);
            alpha.Add((byte)(color >> 24));
        }
        while (alpha.Count > 1 && alpha[^1] == 255) alpha.RemoveAt(alpha.Count - 1);

        int count = colors.Count;
        // The smallest depth that fits the palette: 3 colours take 2 bits, 17 take 8.
        int depth = count <= 2 ? 1 : count <= 4 ? 2 : count <= 16 ? 4 : 8;
        int stride = (W * depth + 7) / 8;
        // A zeroed buffer leaves each row's filter byte at 0 and lets packed indices be ORed in.
        // With W=5 at depth 2, a row is (10 + 7) / 8 = 2 bytes.
        var filtered = new byte[(long)(stride + 1) * H];            // every row: filter 0
        for (int y = 0; y < H; y++)
        {
            int at = y * (stride + 1) + 1;
            for (int x = 0; x < W; x++)
            {
                int value = remap[pixels[y * W + x]];
                if (depth == 8) filtered[at + x] = (byte)value;
                else
                {
                    int bit = x * depth;
                    filtered[at + bit / 8] |= (byte)(value << (8 - depth - bit % 8));
                }
            }
        }

        Chunk(o, "IHDR", Ihdr(W, H, depth, 3));
        Chunk(o, "PLTE", palette);
        Chunk(o, "tRNS", alpha.ToArray());          // alpha per palette entry, trailing opaques dropped
        Chunk(o, "IDAT", Zlib(filtered));
        return true;
    }

    /// <summary>A 32-bit RGBA IHDR+IDAT. Picks, per row, whichever of the five
    /// PNG filters leaves the least to squeeze — a flat colour turns into
    /// almost nothing.</summary>
    private static void Rgba(Stream o, byte[] rgba, int W, int H)
    {
        int stride = W * 4;
        // Works on a copy, so the caller's frame keeps its hidden colours.
        var pixels = (byte[])rgba.Clone();
        for (int i = 0; i < pixels.Length; i += 4)              // clear what no one can see,
            if (pixels[i + 3] == 0) pixels[i] = pixels[i + 1] = pixels[i + 2] = 0;  // so flat areas squeeze to nothing
        var raw = new byte[(long)(stride + 1) * H];
        var best = new byte[(long)(stride + 1) * H];
        var candidates = new byte[5][];
        for (int f = 0; f < 5; f++) candidates[f] = new byte[stride];
        for (int y = 0; y < H; y++)
        {
            // For row 0, up is negative, but it is only read when y > 0.
            int at = y * stride, up = at - stride;
            raw[y * (stride + 1)] = 0;
            Buffer.BlockCopy(pixels, at, raw, y * (stride + 1) + 1, stride);

            // the sum of the residuals, the measure PNG encoders use
            var cost = new long[5];
            for (int x = 0; x < stride; x++)
            {
                int here = pixels[at + x];
                int left = x < 4 ? 0 : pixels[at + x - 4];
                int above = y > 0 ? pixels[up + x] : 0;
                candidates[0][x] = (byte)here;
                candidates[1][x] = (byte)(here - left);
                candidates[2][x] = (byte)(here - above);
                candidates[3][x] = (byte)(here - ((left + above) >> 1));
                // Filters 0–3 are scored in one pass; the bytes to the left are four back, one
                // pixel.
                for (int f = 0; f < 4; f++) cost[f] += Score(candidates[f][x]);
            }
            int chosen = 0;
            for (int f = 1; f < 4; f++) if (cost[f] < cost[chosen]) chosen = f;
            // Paeth costs more to compute, so it is tried only when no cheaper filter already
            // gives a zero cost. Ties keep the lower filter number.
            if (cost[chosen] != 0)
            {
                for (int x = 0; x < stride; x++)
                {
                    int left = x < 4 ? 0 : pixels[at + x - 4];
                    int above = y > 0 ? pixels[up + x] : 0;
                    int topLeft = x >= 4 && y > 0 ? pixels[up + x - 4] : 0;
                    candidates[4][x] = (byte)(pixels[at + x] - Paeth(left, above, topLeft));
                    cost[4] += Score(candidates[4][x]);
                }
                if (cost[4] < cost[chosen]) chosen = 4;
            }
            best[y * (stride + 1)] = (byte)chosen;
            Buffer.BlockCopy(candidates[chosen], 0, best, y * (stride + 1) + 1, stride);
        }
        // the per-row choice can still lose to no filtering at all, so keep
        // whichever squeezes smaller
        var squeezedBest = Zlib(best);
        var squeezedPlain = Zlib(raw);

        Chunk(o, "IHDR", Ihdr(W, H, 8, 6));
        Chunk(o, "IDAT", squeezedBest.Length < squeezedPlain.Length ? squeezedBest : squeezedPlain);
    }

    /// <summary>Small residuals (near 0 and near 256) score least.</summary>
    private static int Score(byte v) => v >= 128 ? 256 - v : v;

    /// <summary>Throws when a film this size can't be written as an MNG that
    /// will open again.</summary>
    public static void SaveLimits(int W, int H, int count)
    {
        if (count == 0) throw new MngException("there are no layers to save");
        if (count > MaxFrames)
            throw new MngException(
                $"too many frames for an MNG ({count}, {MaxFrames} at most)");
        if (W < 1 || H < 1 || W > MaxSide || H > MaxSide ||
            (long)W * H * 2 * count > MaxPixels ||
            (W * 4L + 1) * H > MaxImageBytes)
            throw new MngException($"too big to save as an MNG that opens again ({W} x {H}, {count} frames)");
    }

    public static byte[] Encode(int W, int H, IReadOnlyList<MngFrame> frames, Action<int>? done = null)
    {
        if (frames == null) throw new MngException("there are no layers to save");
        SaveLimits(W, H, frames.Count);
        // Null frames are rejected before anything is written.
        foreach (var f in frames) if (f?.Rgba == null) throw new MngException("a frame is missing");
        long total = 0; foreach (var f in frames) total += Clamp(f.Ms);
        // The total duration goes into MHDR as an unsigned 32-bit field, so it is capped.
        total = Math.Min(total, uint.MaxValue);

        var o = new MemoryStream();
        o.Write(Signature);
        // Decode reads only width, height and the tick rate from these fields.
        Chunk(o, "MHDR", U32(W, H, 1000,               // 1000 ticks per second, i.e. whole milliseconds
            frames.Count + 1, frames.Count, total, 11));
        Chunk(o, "TERM", new byte[] { 3, 0, 0, 0, 0, 0, 0x7F, 0xFF, 0xFF, 0xFF });

        int n = 0;
        foreach (var f in frames)
        {
            if (f?.Rgba == null) throw new MngException("a frame is missing");
            // The body is mode, an empty name's NUL, the delay-change flag, three zero flags, then
            // the delay. This is the layout Decode reads back.
            var fram = new byte[10];
            fram[0] = 3;            // framing mode 3
            fram[2] = 2;            // frame-delay change: the delay becomes the new default
            BinaryPrimitives.WriteUInt32BigEndian(fram.AsSpan(6), (uint)Clamp(f.Ms));
            Chunk(o, "FRAM", fram);
            // A wrong-sized frame throws partway, and the partial stream is discarded with it.
            if (f.Rgba.Length != (long)W * H * 4) throw new MngException("a frame is the wrong size");
            if (!Indexed(o, f.Rgba, W, H)) Rgba(o, f.Rgba, W, H);
            Chunk(o, "IEND", ReadOnlySpan<byte>.Empty);
            // Reports how many frames have been written so far, from 1 to the frame count.
            done?.Invoke(++n);
        }
        Chunk(o, "MEND", ReadOnlySpan<byte>.Empty);
        return o.ToArray();
    }

    /// <summary>
    /// A delay of at least 1 ms means no frame reads back as zero delay, which Decode would skip
    /// unless every delay were zero.
    /// </summary>
    private static long Clamp(long ms) => Math.Clamp(ms, 1, int.MaxValue);

    /// <summary>Draws one RGBA buffer over another of the same size with
    /// plain source-over alpha compositing.</summary>
    public static byte[] Over(byte[] dst, byte[] src)
    {
        if (dst.Length != src.Length || src.Length % 4 != 0) throw new MngException("frames of different sizes");
        var result = (byte[])dst.Clone();
        // Each pixel is composited with 0–255 alpha. Transparent source pixels are skipped, and
        // opaque ones, or any source over a transparent pixel, are copied as they are.
        for (int i = 0; i < src.Length; i += 4)
        {
            int alpha = src[i + 3];
            if (alpha == 0) continue;
            if (alpha == 255 || result[i + 3] == 0) { Buffer.BlockCopy(src, i, result, i, 4); continue; }
            // Ar is the output alpha times 255. For source alpha 128 over opaque, Ar = 128·255 +
            // 255·127 = 255², which gives output alpha 255.
            int Af = result[i + 3], Ar = alpha * 255 + Af * (255 - alpha);
            for (int channel = 0; channel < 3; channel++)
                result[i + channel] = (byte)((src[i + channel] * alpha * 255
                                             + result[i + channel] * Af * (255 - alpha) + Ar / 2) / Ar);
            result[i + 3] = (byte)((Ar + 127) / 255);
        }
        return result;
    }
}
