/*
 * A stand-in for Paint.NET's plug-in API (namespace PaintDotNet.Rendering): sizes and rectangles.
 */
namespace PaintDotNet.Rendering;

public readonly record struct SizeInt32(int Width, int Height);

public readonly record struct RectInt32(int X, int Y, int Width, int Height);
