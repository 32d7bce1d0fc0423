/*
 * A decoded animation: the canvas size and its frames in playing order.
 */
using System.Collections.Generic;

namespace DalraTec.Mng;

// Every frame covers the whole Width x Height canvas.
public sealed class MngImage(int width, int height, IReadOnlyList<MngFrame> frames)
{
    public int Width { get; } = width;

    public int Height { get; } = height;

    public IReadOnlyList<MngFrame> Frames { get; } = frames;
}
