using System;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Density-to-positive conversion baked into one table, on the frame's own
/// tone axis. <see cref="Print"/> is the whole rendering pass one pixel pays,
/// so it is a lerp and a clamp, nothing else.
/// </summary>
public sealed class PrintLut
{
    /// <summary>
    /// Samples at the reference width; <see cref="SizeFor"/> sets the real size.
    /// </summary>
    public const int DefaultSize = 4096;

    /// <summary>Caps the table and the cost of building one.</summary>
    public const int MaxSize = 16384;

    /// <summary>Tone width at which a table gets exactly its default size.</summary>
    private const double DefaultWidth = 2.4;

    public static int SizeFor(double toneLow, double toneHigh) =>
        Sized(toneLow, toneHigh, DefaultSize, MaxSize);

    /// <summary>Samples of a save table at the reference width.</summary>
    public const int DefaultSaveSize = 16384;

    /// <summary>
    /// Reached at a tone width of 38.4.
    /// </summary>
    public const int MaxSaveSize = 262144;

    public static int SaveSizeFor(double toneLow, double toneHigh) =>
        Sized(toneLow, toneHigh, DefaultSaveSize, MaxSaveSize);

    /// <summary>One tone per grid step as <see cref="DefaultSize"/> has at <see cref="DefaultWidth"/>.</summary>
    private static int Sized(double toneLow, double toneHigh, int size, int max) =>
        (int)Math.Clamp(
            Math.Ceiling(size * (toneHigh - toneLow) / DefaultWidth), size, max);

    /// <summary>Tone of the table's first sample.</summary>
    public double ToneLow { get; }

    /// <summary>Tone of its last; spacing is <c>(High - Low) / (Length - 1)</c>.</summary>
    public double ToneHigh { get; }

    /// <summary>Sampled output of the print curve, one value per table step.</summary>
    public float[] Values { get; }

    private PrintLut(double toneLow, double toneHigh, float[] values) =>
        (ToneLow, ToneHigh, Values) = (toneLow, toneHigh, values);

    /// <summary>
    /// Tabulates the curve <see cref="PrintCurve.Apply"/> evaluates inline, over
    /// a range of tone the caller asserts contains every pixel the table serves.
    /// </summary>
    public static PrintLut For(
        RenderParameters parameters,
        double toneLow, double toneHigh,
        int? size = null)
    {
        // Written as a negated comparison so a NaN bound is rejected too, not only an empty or
        // reversed range.
        if (!(toneHigh > toneLow)) { throw new ArgumentException("empty tone range"); }

        // An explicit size skips the width-based sizing.
        var sampleCount = size ?? SizeFor(toneLow, toneHigh);
        // Fewer than two samples would divide by zero in the spacing here and in Print.
        if (sampleCount < 2) { throw new ArgumentOutOfRangeException(nameof(size)); }

        var slope = PrintCurve.GradeToSlope(parameters.GradeR);
        var anchor = Math.Clamp(parameters.Anchor, 0, 1);
        var values = new float[sampleCount];
        for (var i = 0; i < sampleCount; ++i)
        {
            // Sample 0 lands exactly on toneLow and the last on toneHigh.
            var t = toneLow + (toneHigh - toneLow) * i / (sampleCount - 1);
            values[i] = (float)GammaConverter.LinearToSrgb(
                PrintCurve.Apply(t, slope, anchor, parameters.SplitGrade));
        }
        return new PrintLut(toneLow, toneHigh, values);
    }

    /// <summary>
    /// The table for one frame's own span, so its interval lands where the
    /// pixels do; see <see cref="ToneRange(Density, Density, DensityBounds)"/>.
    /// </summary>
    public static PrintLut For(RenderParameters parameters, float[] density)
    {
        var (lo, hi) = FrameRange(parameters, density);
        return For(parameters, lo, hi);
    }

    /// <summary>
    /// The save-table counterparts of <see cref="For(RenderParameters, double, double, int?)"/>,
    /// sized by <see cref="SaveSizeFor"/>.
    /// </summary>
    public static PrintLut ForSave(
        RenderParameters parameters, double toneLow, double toneHigh) =>
        For(parameters, toneLow, toneHigh, SaveSizeFor(toneLow, toneHigh));

    public static PrintLut ForSave(RenderParameters parameters, float[] density)
    {
        var (lo, hi) = FrameRange(parameters, density);
        return ForSave(parameters, lo, hi);
    }

    private static (double, double) FrameRange(RenderParameters parameters, float[] density)
    {
        var (min, max) = DensityExtremes.Of(density);
        return ToneRange(min, max, parameters.Bounds);
    }

    /// <summary>Sample at fractional <paramref name="tone"/>, linear between, clamped.</summary>
    public double Print(double tone)
    {
        // Tones outside the table hold the end samples, and the result always stays in 0..1.
        var at = (tone - ToneLow) / (ToneHigh - ToneLow) * (Values.Length - 1);
        return Math.Clamp(
            at <= 0 ? Values[0]
            : at >= Values.Length - 1 ? Values[^1]
            : Values[(int)at] + (Values[(int)at + 1] - Values[(int)at]) * (at - (int)at),
            0, 1);
    }

    /// <summary>
    /// Scale and offset that put <paramref name="bounds"/>' floors at tone 0 and
    /// its ceilings at 1, per channel.
    /// </summary>
    public static ((double, double), (double, double), (double, double)) Stretch(
        DensityBounds bounds) =>
        (StretchOf(bounds.Floor.R, bounds.Ceiling.R),
         StretchOf(bounds.Floor.G, bounds.Ceiling.G),
         StretchOf(bounds.Floor.B, bounds.Ceiling.B));

    private static (double Scale, double Offset) StretchOf(double floor, double ceiling)
    {
        var range = ceiling - floor;
        // A channel whose floor equals its ceiling gets scale and offset 0, mapping every density
        // to tone 0 instead of dividing by zero.
        return Math.Abs(range) < 1e-9 ? (0, 0) : (1 / range, -floor / range);
    }

    /// <summary>
    /// Where a frame's own tones lie, from its density extremes across all
    /// channels. A non-finite result falls back to 0..1, and a span narrower
    /// than 0.001 is widened to 0.001 around its middle.
    /// </summary>
    public static (double ToneMin, double ToneMax) ToneRange(
        Density min, Density max, DensityBounds bounds)
    {
        var a = NormalizedTone.FromDensity(min, bounds);
        var b = NormalizedTone.FromDensity(max, bounds);
        // Takes the extremes over all six converted values, so it holds whichever of min or max
        // density maps to the lower tone.
        var lo = Math.Min(Math.Min(Math.Min(a.R, a.G), Math.Min(a.B, b.R)),
                          Math.Min(b.G, b.B));
        var hi = Math.Max(Math.Max(Math.Max(a.R, a.G), Math.Max(a.B, b.R)),
                          Math.Max(b.G, b.B));
        // Widening keeps For from throwing on a flat frame; lo = hi = 0.5 becomes 0.4995..0.5005.
        return !double.IsFinite(lo) || !double.IsFinite(hi) ? (0, 1)
            : hi - lo < 0.001 ? ((lo + hi) / 2 - 0.0005, (lo + hi) / 2 + 0.0005)
            : (lo, hi);
    }
}
