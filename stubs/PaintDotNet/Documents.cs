/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet.FileTypes): documents of BGRA32
 * bitmap layers, their pixel locks, and the composite of their visible layers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PaintDotNet.Imaging;
using PaintDotNet.Rendering;

namespace PaintDotNet.FileTypes;

public interface IReadOnlyFileTypeDocument
{
    SizeInt32 Size { get; }

    IReadOnlyFileTypeLayerList Layers { get; }

    FileTypeDocumentFactory Factory { get; }

    IColorContext? GetColorContext();
}

public interface IFileTypeDocument : IReadOnlyFileTypeDocument, IDisposable
{
    new IFileTypeLayerList Layers { get; }

    // A transparent layer of the canvas size, not yet in the document.
    IFileTypeBitmapLayer CreateBitmapLayer();

    void SetColorContext(IColorContext colorContext);

    // The visible layers drawn bottom-up over transparency.
    IFileTypeBitmapSource GetCompositeBitmapBgra32();
}

public interface IFileTypeDocument<TPixel> : IFileTypeDocument where TPixel : unmanaged
{
    new IFileTypeBitmapLayer<TPixel> CreateBitmapLayer();
}

public interface IReadOnlyFileTypeLayerList
{
    int Count { get; }

    IReadOnlyFileTypeLayer this[int index] { get; }
}

public interface IFileTypeLayerList : IReadOnlyFileTypeLayerList
{
    void Add(IFileTypeBitmapLayer layer);
}

public interface IReadOnlyFileTypeLayer
{
    string Name { get; }

    bool Visible { get; }

    // 255 is opaque.
    byte Opacity { get; }

    LayerBlendMode BlendMode { get; }

    SizeInt32 Size { get; }

    PixelFormat PixelFormat { get; }

    IFileTypeBitmapSource GetBitmap();
}

public interface IFileTypeBitmapLayer : IReadOnlyFileTypeLayer, IDisposable
{
    new string Name { get; set; }

    new bool Visible { get; set; }

    new byte Opacity { get; set; }

    new LayerBlendMode BlendMode { get; set; }

    new IFileTypeBitmapSink GetBitmap();
}

public interface IFileTypeBitmapLayer<TPixel> : IFileTypeBitmapLayer where TPixel : unmanaged;

public interface IFileTypeBitmapSource : IDisposable
{
    // Copies the pixels, or those of rect, into a buffer whose rows lie bufferStride bytes apart.
    void CopyPixels(nint buffer, int bufferStride, uint bufferSize, ref RectInt32? rect);

    IFileTypeBitmapLock Lock();
}

public interface IFileTypeBitmapSink : IDisposable
{
    IFileTypeBitmapLock Lock(RectInt32 rect, BitmapLockOptions options);
}

// The address of the locked pixels, the bytes between rows, and the bytes in all.
public interface IFileTypeBitmapLock : IDisposable
{
    nint Buffer { get; }

    int BufferStride { get; }

    long BufferSize { get; }
}

public sealed class FileTypeDocumentFactory
{
    public IFileTypeDocument<ColorBgra32> CreateDocumentBgra32(int width, int height) =>
        new Document(new SizeInt32(width, height));

    public IFileTypeDocument CreateDocument(SizeInt32 size, ref PixelFormat format) => new Document(size);
}

internal sealed class Document(SizeInt32 size) : IFileTypeDocument<ColorBgra32>, IFileTypeLayerList
{
    private readonly List<Layer> layers = [];
    private IColorContext? colorContext;

    public SizeInt32 Size => size;

    public IFileTypeLayerList Layers => this;

    IReadOnlyFileTypeLayerList IReadOnlyFileTypeDocument.Layers => this;

    public FileTypeDocumentFactory Factory { get; } = new();

    public int Count => layers.Count;

    public IReadOnlyFileTypeLayer this[int index] => layers[index];

    public void Add(IFileTypeBitmapLayer layer) => layers.Add((Layer)layer);

    public IFileTypeBitmapLayer<ColorBgra32> CreateBitmapLayer() => new Layer(size);

    IFileTypeBitmapLayer IFileTypeDocument.CreateBitmapLayer() => CreateBitmapLayer();

    public IColorContext? GetColorContext() => colorContext;

    public void SetColorContext(IColorContext colorContext) => this.colorContext = colorContext;

    // Normal blending with each layer's opacity, in straight alpha.
    public IFileTypeBitmapSource GetCompositeBitmapBgra32()
    {
        var composite = new Bitmap(size);
        // Only Visible filters the layers here, and each layer's BlendMode is never read, so every
        // layer blends normally; Paint.NET's own composite applies the modes it offers, such as
        // Multiply or Screen, to the layers set to them.
        foreach (Layer layer in layers.FindAll(l => l.Visible))
        {
            for (int i = 0; i < composite.Pixels.Length; i++)
            {
                ColorBgra32 s = layer.Bitmap.Pixels[i], d = composite.Pixels[i];
                double alpha = s.A * layer.Opacity / 65025.0, below = d.A / 255.0 * (1 - alpha), all = alpha + below;
                if (all > 0)
                {
                    byte Mix(byte above, byte under) => (byte)Math.Round((above * alpha + under * below) / all);
                    composite.Pixels[i] = new ColorBgra32(Mix(s.B, d.B), Mix(s.G, d.G), Mix(s.R, d.R),
                        (byte)Math.Round(all * 255));
                }
            }
        }

        return composite;
    }

    public void Dispose()
    {
    }
}

internal sealed class Layer(SizeInt32 size) : IFileTypeBitmapLayer<ColorBgra32>
{
    public Bitmap Bitmap { get; } = new(size);

    public string Name { get; set; } = string.Empty;

    public bool Visible { get; set; } = true;

    public byte Opacity { get; set; } = 255;

    public LayerBlendMode BlendMode { get; set; }

    public SizeInt32 Size => size;

    public PixelFormat PixelFormat => PixelFormat.Bgra32;

    public IFileTypeBitmapSink GetBitmap() => Bitmap;

    IFileTypeBitmapSource IReadOnlyFileTypeLayer.GetBitmap() => Bitmap;

    public void Dispose()
    {
    }
}

// Pixels pinned for their whole life, so a lock hands out a stable address; the stand-in locks
// and copies whole bitmaps only.
internal sealed class Bitmap(SizeInt32 size) : IFileTypeBitmapSource, IFileTypeBitmapSink
{
    public ColorBgra32[] Pixels { get; } = GC.AllocateArray<ColorBgra32>(size.Width * size.Height, pinned: true);

    public IFileTypeBitmapLock Lock() =>
        new BitmapLock(Marshal.UnsafeAddrOfPinnedArrayElement(Pixels, 0), size.Width * 4, Pixels.Length * 4L);

    public IFileTypeBitmapLock Lock(RectInt32 rect, BitmapLockOptions options) =>
        rect == new RectInt32(0, 0, size.Width, size.Height) ? Lock()
            : throw new NotSupportedException("the stand-in locks whole bitmaps only");

    public unsafe void CopyPixels(nint buffer, int bufferStride, uint bufferSize, ref RectInt32? rect)
    {
        using IFileTypeBitmapLock from = Lock(rect ?? new RectInt32(0, 0, size.Width, size.Height), BitmapLockOptions.Write);
        int row = size.Width * 4;
        if (size.Height > 0 && (long)(size.Height - 1) * bufferStride + row > bufferSize)
        {
            throw new ArgumentException("the buffer is too small", nameof(bufferSize));
        }

        for (int y = 0; y < size.Height; y++)
        {
            Buffer.MemoryCopy((void*)(from.Buffer + y * from.BufferStride), (void*)(buffer + (nint)y * bufferStride), row, row);
        }
    }

    public void Dispose()
    {
    }

    private sealed record BitmapLock(nint Buffer, int BufferStride, long BufferSize) : IFileTypeBitmapLock
    {
        public void Dispose()
        {
        }
    }
}
