namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Density: NEGATIVE log10 of the linear light transmitted through the negative, per channel.
/// Three channels are kept — the orange mask makes them asymmetric, and a single "density"
/// would collapse them.
/// </summary>
public readonly record struct Density(double R, double G, double B)
{
    private const double Epsilon = 1e-6;

    /// <summary>
    /// NEGATIVE <c>log10</c> of a linear-light value per channel, each clamped to [1e-6, 1] first so
    /// the result is finite and non-negative.
    /// </summary>
    public static Density FromLinear(LinearRgb linear)
    {
        // The clamp bounds each channel to [0, 6]: linear 1 gives 0, and 1e-6 or anything darker
        // gives 6. Values above 1 also come out as 0.
        var r = -Math.Log10(Math.Clamp(linear.R, Epsilon, 1.0));
        var g = -Math.Log10(Math.Clamp(linear.G, Epsilon, 1.0));
        var b = -Math.Log10(Math.Clamp(linear.B, Epsilon, 1.0));
        return new Density(r, g, b);
    }

    /// <summary>
    /// Inverse of FromLinear.
    /// </summary>
    public LinearRgb ToLinear()
    {
        // This only undoes FromLinear inside the clamp. Linear input darker than 1e-6 comes back
        // as 1e-6, and input above 1 comes back as 1.
        return new LinearRgb(Math.Pow(10.0, -R), Math.Pow(10.0, -G), Math.Pow(10.0, -B));
    }

    /// <summary>
    /// Luminance for windowing ONLY — the Rec. 709 weights applied to the three densities.
    /// </summary>
    public double Luma => (LumaWeights.R * R) + (LumaWeights.G * G) + (LumaWeights.B * B);
}
