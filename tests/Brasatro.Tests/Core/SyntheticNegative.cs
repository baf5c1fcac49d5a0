using Brasatro.Core.Abstractions;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Tests.Core;

/// <summary>
/// A scanned colour negative made in memory: an opaque holder around the edges, then a strip of bare
/// orange-masked film base, then the picture, denser than the base by <c>picture(x, y)</c>.
/// </summary>
internal sealed class SyntheticNegative : IImageBuffer
{
    public static readonly Density Mask = new(0.3, 0.6, 0.9);

    private readonly (ushort, ushort, ushort)[,] _pixels;

    public SyntheticNegative(int width, int height, int holder, int rebate, Func<int, int, double> picture)
    {
        (Width, Height) = (width, height);
        _pixels = new (ushort, ushort, ushort)[width, height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var edge = Math.Min(Math.Min(x, width - 1 - x), Math.Min(y, height - 1 - y));
                var extra = edge < holder ? 2.2 : edge < holder + rebate ? 0 : picture(x, y);
                var d = new Density(Mask.R + extra, Mask.G + extra, Mask.B + extra);
                _pixels[x, y] = d.ToLinear().ToSrgb16();
            }
    }

    public int Width { get; }
    public int Height { get; }

    public (ushort R, ushort G, ushort B) GetPixel(int x, int y) => _pixels[x, y];

    public void SetPixel(int x, int y, ushort r, ushort g, ushort b) => _pixels[x, y] = (r, g, b);

    /// <summary>300 x 200 with a 12-pixel holder and a 9-pixel rebate; the picture ramps 0.3 to 1.5 over base.</summary>
    public static SyntheticNegative Framed(double density = 0.3, double range = 1.2) =>
        new(300, 200, 12, 9, (x, y) => density + (range * ((x + y) % 97) / 96.0));
}
