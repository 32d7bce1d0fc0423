/*
 * One frame of an animation: the full canvas as straight RGBA and how long it shows.
 */
namespace DalraTec.Mng;

// Rgba is Width x Height x 4 bytes, rows top-down; Ms is the delay in milliseconds.
public sealed class MngFrame(byte[] rgba, long ms)
{
    public byte[] Rgba { get; } = rgba;

    public long Ms { get; } = ms;
}
