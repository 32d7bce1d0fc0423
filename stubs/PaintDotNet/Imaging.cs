/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet.Imaging): the pixel type, the
 * pixel format, colour contexts and lock options.
 */
namespace PaintDotNet.Imaging;

// One pixel as it lies in memory: blue, green, red, then straight alpha.
public struct ColorBgra32(byte b, byte g, byte r, byte a)
{
    public byte B = b, G = g, R = r, A = a;
}

// Every layer of the stand-in holds 32-bit BGRA pixels.
public enum PixelFormat
{
    Bgra32,
}

// A document's colour profile; the stand-in only keeps it and hands it back.
public interface IColorContext;

public enum BitmapLockOptions
{
    Write,
}
