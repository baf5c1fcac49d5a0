namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Measurements over a frame's block densities: where its tones sit under a set of bounds, and the
/// film base they imply when no rebate was measured.
/// </summary>
public static class NormalizationAnalyzer
{
    /// <summary>The share of blocks, darkest first, the inferred base is averaged from.</summary>
    private const double BaseFraction = 0.02;

    /// <summary>The textural zone's edges, as percentiles of the blocks' tone luma.</summary>
    private const double TexturalLow = 5, TexturalHigh = 95;

    /// <summary>The median block's tone luma under <paramref name="bounds"/>: the frame's midtone.</summary>
    public static double MeasureMedianLuma(Density[,] grid, DensityBounds bounds) =>
        Percentile(ToneLuma(grid, bounds), 50);

    /// <summary>
    /// The spread of tone luma across the textural zone (5th to 95th percentile of the blocks), so a
    /// few specular or black blocks do not set it.
    /// </summary>
    public static double MeasureTexturalRange(Density[,] grid, DensityBounds bounds)
    {
        var luma = ToneLuma(grid, bounds);
        return Percentile(luma, TexturalHigh) - Percentile(luma, TexturalLow);
    }

    /// <summary>
    /// The film base inferred from the least dense blocks: the mean of the darkest
    /// <see cref="BaseFraction"/> of them by luma (at least one), each channel kept so the mask's colour
    /// stays. A roll passes every frame's blocks as one grid.
    /// </summary>
    public static FilmBase InferFilmBase(Density[,] grid)
    {
        var blocks = grid.Cast<Density>().OrderBy(density => density.Luma).ToArray();
        var take = Math.Max(1, (int)(blocks.Length * BaseFraction));
        var lowest = blocks.Take(take).ToArray();
        return new FilmBase(new Density(lowest.Average(d => d.R), lowest.Average(d => d.G), lowest.Average(d => d.B)),
            FilmBaseProvenance.Inferred);
    }

    private static double[] ToneLuma(Density[,] grid, DensityBounds bounds)
    {
        var luma = new double[grid.Length];
        var i = 0;
        foreach (var density in grid)
        {
            var tone = NormalizedTone.FromDensity(density, bounds);
            luma[i++] = (LumaWeights.R * tone.R) + (LumaWeights.G * tone.G) + (LumaWeights.B * tone.B);
        }
        return luma;
    }

    /// <summary>Linear between the nearest ranks; the values must not be empty.</summary>
    private static double Percentile(double[] values, double percentile)
    {
        Array.Sort(values);
        double position = percentile / 100 * (values.Length - 1);
        int below = (int)Math.Floor(position), above = (int)Math.Ceiling(position);
        return values[below] + ((values[above] - values[below]) * (position - below));
    }
}
