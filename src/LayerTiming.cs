/*
 * Parses a frame's delay and its combine-or-replace flag from the text after `//` in a layer name,
 * falling back to caller-supplied defaults, and builds the names given to loaded frames in a form
 * that parses back to the same delay.
 */
using System;
using System.Text.RegularExpressions;

namespace DalraTec.Mng;

// The per-layer frame delay, embedded in the layer name after `//` as `<n> ms`.
public static class LayerTiming
{
    public const int DefaultMs = 100;

    /// <summary>
    /// The lookbehind rejects a match that starts inside a longer number or decimal, so `1.5 ms`
    /// matches nothing and the default delay stands.
    /// </summary>
    private static readonly Regex Ms = new(
        @"(?<![0-9.])([0-9]{1,10})\s*ms\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Combine = new(
        @"\bcombine\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex Replace = new(
        @"\breplace\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    // The delay and combine flag a layer's name stamps. A `<n> ms` there wins
    // over `delay` (unless ForceDelay), and `combine` / `replace` likewise win
    // over `combine` (unless ForceCombine); otherwise the defaults here.
    public static (long Ms, bool Combine) Read(string name, long delay = DefaultMs,
        bool combine = false, bool forceDelay = false, bool forceCombine = false)
    {
        name ??= "";
        int at = name.IndexOf("//", StringComparison.Ordinal);
        string tail = at < 0 ? "" : name[(at + 2)..];

        long ms = delay;
        if (!forceDelay)
        {
            Match t = Ms.Match(tail);
            if (t.Success)
            {
                ms = long.Parse(t.Groups[1].Value, System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        if (!forceCombine)
        {
            // When the tail holds both words, `combine` is checked first and wins.
            if (Combine.IsMatch(tail))
            {
                combine = true;
            }
            else if (Replace.IsMatch(tail))
            {
                combine = false;
            }
        }

        // Ten digits can exceed int and `0 ms` would give zero, so the delay is clamped to 1
        // through int.MaxValue; for example `0 ms` yields 1.
        return (Math.Clamp(ms, 1, int.MaxValue), combine);
    }

    public static string Name(int number, long ms) => $"Frame {number} // {ms} ms";
}
