namespace Brasatro.Core.ColorTransform;

/// <summary>
/// A density on the frame's own tone axis, per channel: 0 at the bounds' floor, 1 at their ceiling.
/// Tones outside 0..1 are kept.
/// </summary>
public readonly record struct NormalizedTone(double R, double G, double B)
{
    /// <summary>
    /// The tone of <paramref name="density"/> under <paramref name="bounds"/>, through the same scale
    /// and offset <see cref="PrintLut.Stretch"/> hands the GPU, so every renderer sees one tone.
    /// </summary>
    public static NormalizedTone FromDensity(Density density, DensityBounds bounds)
    {
        var (r, g, b) = PrintLut.Stretch(bounds);
        return new NormalizedTone(
            (density.R * r.Item1) + r.Item2,
            (density.G * g.Item1) + g.Item2,
            (density.B * b.Item1) + b.Item2);
    }
}
