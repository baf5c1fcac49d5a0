using Brasatro.Core.Abstractions;

namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Per-pixel flat-light correction built from captured <c>flat_field</c> and <c>dark_frame</c> calibration frames.
/// </summary>
/// <remarks>
/// Subtracts the dark frame then multiplies by per-pixel, per-channel gains that even the illumination
/// (linear-light). Each gain is the whole-frame channel mean of [flat − dark] divided by the pixel's own
/// [flat − dark] signal; pixels whose signal falls below a fraction of the mean keep a gain of 1.
/// </remarks>
public sealed class FlatFieldCorrection
{
    private const double Epsilon = 1e-6;
    /// <summary>
    /// A pixel whose flat-minus-dark signal is under a quarter of its channel mean keeps gain 1, so
    /// dim or dead pixels are not amplified without bound.
    /// </summary>
    private const double MinIlluminatedFraction = 0.25;

    private readonly int _width;
    private readonly int _height;
    private readonly double[] _darkLinear; // layout: i*3 + channel (0=R,1=G,2=B)
    private readonly double[] _factor; // per RGB linear-light multiplier

    private FlatFieldCorrection(int width, int height, double[] darkLinear, double[] factor)
    {
        _width = width;
        _height = height;
        _darkLinear = darkLinear;
        _factor = factor;
    }

    /// <summary>Builds and validates the correction from the captured <c>flat_field</c> and <c>dark_frame</c>.</summary>
    public static FlatFieldCorrection Compute(IImageBuffer flat, IImageBuffer dark)
    {
        if (flat.Width != dark.Width || flat.Height != dark.Height)
        {
            throw new InvalidOperationException(
                $"flat_field ({flat.Width}x{flat.Height}) and dark_frame ({dark.Width}x{dark.Height}) must have matching dimensions.");
        }

        var w = flat.Width;
        var h = flat.Height;
        var pixelCount = w * h;
        var darkLinear = new double[pixelCount * 3];
        var sig = new double[pixelCount * 3];

        double sumR = 0, sumG = 0, sumB = 0;
        var idx = 0;
        for (var y = 0; y < h; y++)
        {
            for (var x = 0; x < w; x++)
            {
                var (fr, fg, fb) = flat.GetPixel(x, y);
                var (dr, dg, db) = dark.GetPixel(x, y);
                // Subtraction and gains are worked in linear light, matching Apply, which
                // subtracts the same linear dark values.
                var flatL = LinearRgb.FromSrgb16(fr, fg, fb);
                var darkL = LinearRgb.FromSrgb16(dr, dg, db);

                darkLinear[idx] = darkL.R;
                darkLinear[idx + 1] = darkL.G;
                darkLinear[idx + 2] = darkL.B;

                // Signal is zero or negative where the dark frame meets or exceeds the flat. The
                // threshold keeps such pixels at gain 1.
                var sr = flatL.R - darkL.R;
                var sg = flatL.G - darkL.G;
                var sb = flatL.B - darkL.B;
                sig[idx] = sr;
                sig[idx + 1] = sg;
                sig[idx + 2] = sb;

                sumR += sr;
                sumG += sg;
                sumB += sb;
                idx += 3;
            }
        }

        var meanR = sumR / pixelCount;
        var meanG = sumG / pixelCount;
        var meanB = sumB / pixelCount;

        // The Epsilon floor keeps the threshold positive even when a channel mean is zero or
        // negative, so Gain never divides by a non-positive value. For example, mean 0.4 gives
        // threshold 0.1, signal 0.2 gets gain 2.0, and signal 0.05 keeps 1.0.
        var illuminatedR = Math.Max(meanR * MinIlluminatedFraction, Epsilon);
        var illuminatedG = Math.Max(meanG * MinIlluminatedFraction, Epsilon);
        var illuminatedB = Math.Max(meanB * MinIlluminatedFraction, Epsilon);

        // Gains overwrite the signals in place and become the factor array, keeping the i*3 +
        // channel layout.
        for (var i = 0; i < sig.Length; i += 3)
        {
            sig[i] = Gain(meanR, sig[i], illuminatedR);
            sig[i + 1] = Gain(meanG, sig[i + 1], illuminatedG);
            sig[i + 2] = Gain(meanB, sig[i + 2], illuminatedB);
        }

        return new FlatFieldCorrection(w, h, darkLinear, sig);
    }

    private static double Gain(double mean, double denom, double illuminated) =>
        denom >= illuminated ? mean / denom : 1.0;

    /// <summary>Applies the correction in place: linearize, subtract dark, multiply by gain, re-encode sRGB.</summary>
    public void Apply(IImageBuffer target)
    {
        if (target.Width != _width || target.Height != _height)
        {
            throw new InvalidOperationException(
                $"frame ({target.Width}x{target.Height}) does not match flat_field/dark_frame calibration dimensions ({_width}x{_height}).");
        }

        var w = _width;
        var dark = _darkLinear;
        var factor = _factor;

        Parallel.For(0, target.Height, y =>
        {
            // Each row derives its start index from y, so parallel rows never share index state.
            var baseIdx = y * w * 3;
            for (var x = 0; x < w; x++)
            {
                var (sr, sg, sb) = target.GetPixel(x, y);
                var lin = LinearRgb.FromSrgb16(sr, sg, sb);
                var corrected = new LinearRgb(
                    (lin.R - dark[baseIdx]) * factor[baseIdx],
                    (lin.G - dark[baseIdx + 1]) * factor[baseIdx + 1],
                    (lin.B - dark[baseIdx + 2]) * factor[baseIdx + 2]);
                var (outR, outG, outB) = corrected.ToSrgb16();
                target.SetPixel(x, y, outR, outG, outB);
                baseIdx += 3;
            }
        });
    }
}
