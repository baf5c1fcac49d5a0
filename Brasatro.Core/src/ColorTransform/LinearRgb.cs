namespace Brasatro.Core.ColorTransform;

/// <summary>
/// Linear-light RGB, each channel nominally 0..1. Values outside it are kept (flat-field correction
/// can leave them); only <see cref="ToSrgb16"/> clamps.
/// </summary>
public readonly record struct LinearRgb(double R, double G, double B)
{
    /// <summary>Every 16-bit sRGB code decoded once: the decode runs for every pixel of every frame.</summary>
    private static readonly double[] Decoded = BuildDecoded();

    private static double[] BuildDecoded()
    {
        var table = new double[65536];
        for (var i = 0; i < table.Length; i++)
            table[i] = GammaConverter.SrgbToLinear(i / 65535.0);
        return table;
    }

    /// <summary>An sRGB-encoded 16-bit pixel in linear light.</summary>
    public static LinearRgb FromSrgb16(ushort r, ushort g, ushort b) => new(Decoded[r], Decoded[g], Decoded[b]);

    /// <summary>sRGB-encoded 16-bit, each channel clamped to 0..1 first.</summary>
    public (ushort R, ushort G, ushort B) ToSrgb16() => (Encode(R), Encode(G), Encode(B));

    private static ushort Encode(double linear) =>
        (ushort)Math.Round(GammaConverter.LinearToSrgb(Math.Clamp(linear, 0.0, 1.0)) * 65535.0);
}
