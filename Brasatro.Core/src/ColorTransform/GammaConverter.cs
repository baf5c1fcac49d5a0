namespace Brasatro.Core.ColorTransform;

/// <summary>The sRGB transfer curve (IEC 61966-2-1), both ways, on values in 0..1.</summary>
public static class GammaConverter
{
    /// <summary>Linear light to sRGB-encoded: the linear toe below 0.0031308, the 1/2.4 power above.</summary>
    public static double LinearToSrgb(double linear) =>
        linear <= 0.0031308 ? 12.92 * linear : (1.055 * Math.Pow(linear, 1 / 2.4)) - 0.055;

    /// <summary>sRGB-encoded to linear light; the inverse of <see cref="LinearToSrgb"/>.</summary>
    public static double SrgbToLinear(double encoded) =>
        encoded <= 0.04045 ? encoded / 12.92 : Math.Pow((encoded + 0.055) / 1.055, 2.4);
}
