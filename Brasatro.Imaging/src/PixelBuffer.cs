using Brasatro.Core.Abstractions;
using Brasatro.Core.ColorTransform;

namespace Brasatro.Imaging;

/// <summary>
/// A 48-bit RGB frame carried as interleaved triples.
/// </summary>
public sealed class PixelBuffer : IImageBuffer
{
    /// <summary>
    /// Row-major R,G,B triples. The length must be Width*Height*3, which the constructor does not
    /// check.
    /// </summary>
    private ushort[] _pixels;

    /// <summary>Takes ownership of <paramref name="pixels"/>: no copy.</summary>
    public PixelBuffer(int width, int height, ushort[] pixels)
    {
        _pixels = pixels;
        Width = width;
        Height = height;
    }

    public int Width { get; }
    public int Height { get; }
    /// <summary>
    /// The span views the owned array, so SetPixel writes show through it.
    /// </summary>
    public ReadOnlySpan<ushort> Pixels => _pixels;

    /// <summary>
    /// An 8-bit level widened across the 16-bit range by replication
    /// (0xAB -> 0xABAB, so 255 is full scale).
    /// </summary>
    public static ushort Widened(byte level) => (ushort)(level * 0x101);

    public (ushort R, ushort G, ushort B) GetPixel(int x, int y)
    {
        // In a 4000-wide frame, (10, 2) starts at (2*4000 + 10)*3 = 24030. No bounds check is made
        // beyond the array's own.
        var index = (y * Width + x) * 3;
        return (_pixels[index], _pixels[index + 1], _pixels[index + 2]);
    }

    public void SetPixel(int x, int y, ushort r, ushort g, ushort b)
    {
        var index = (y * Width + x) * 3;
        _pixels[index] = r;
        _pixels[index + 1] = g;
        _pixels[index + 2] = b;
    }

    /// <summary>A new buffer holding <paramref name="rect"/>'s pixels.</summary>
    public PixelBuffer Crop(PixelRect rect)
    {
        if (rect.X < 0 || rect.Y < 0 || rect.Width <= 0 || rect.Height <= 0 ||
            rect.Right > Width || rect.Bottom > Height)
        {
            throw new ArgumentOutOfRangeException(nameof(rect), rect, $"crop must lie inside the {Width}x{Height} frame.");
        }

        var pixels = new ushort[rect.Width * rect.Height * 3];
        for (var y = 0; y < rect.Height; y++)
        {
            // Rows are copied one at a time because source rows are Width apart and crop rows are
            // rect.Width apart. A crop at (100, 50) in a 4000-wide frame starts at (50*4000 +
            // 100)*3 = 600300.
            _pixels.AsSpan(((rect.Y + y) * Width + rect.X) * 3, rect.Width * 3)
                .CopyTo(pixels.AsSpan(y * rect.Width * 3));
        }

        return new PixelBuffer(rect.Width, rect.Height, pixels);
    }

    /// <summary>Deep copy for convert-in-place stages, which otherwise mutate their caller's frame.</summary>
    public PixelBuffer Clone() => new(Width, Height, (ushort[])_pixels.Clone());
}
