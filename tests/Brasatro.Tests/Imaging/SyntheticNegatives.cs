using System.Buffers.Binary;
using Brasatro.Imaging;

namespace Brasatro.Tests.Imaging;

/// <summary>
/// Small colour negatives made by the tests: a dark holder margin, an orange-masked rebate band, and a
/// picture denser than the base, scanned under a lamp that falls off to the left. Written as 16-bit
/// TIFF (the roll) and as a minimal uncompressed DNG (a raw).
/// </summary>
public static class SyntheticNegatives
{
    public const int Width = 240, Height = 160;

    /// <summary>Holder margin and rebate band widths in pixels, on every edge.</summary>
    public const int Margin = 8, Band = 6;

    /// <summary>The film base's density per channel: the orange mask.</summary>
    public static readonly double[] Base = [0.25, 0.55, 0.85];

    /// <summary>The lamp's light at column x: 0.85 at the left edge to 1 at the right.</summary>
    public static double Lamp(int x) => 0.85 + 0.15 * x / (Width - 1);

    /// <summary>
    /// Frame <paramref name="frame"/>'s negative as scanned: 16-bit sRGB-encoded RGB; not
    /// <paramref name="lit"/>, under an even lamp, as a flat-field correction leaves it.
    /// </summary>
    public static PixelBuffer Negative(int frame = 0, bool lit = true)
    {
        var pixels = new ushort[Width * Height * 3];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                int edge = Math.Min(Math.Min(x, y), Math.Min(Width - 1 - x, Height - 1 - y));
                // Above the base: the holder is near opaque, the band is bare base, the picture a
                // textured gradient whose exposure moves from frame to frame.
                double over = edge < Margin ? 2.4
                    : edge < Margin + Band ? 0
                    : 0.4 + 0.8 * x / Width + 0.3 * ((x / 10 + y / 10) % 2) + 0.05 * frame;
                for (int c = 0; c < 3; c++)
                {
                    pixels[(y * Width + x) * 3 + c] = Srgb16(Math.Pow(10, -(Base[c] + over)) * (lit ? Lamp(x) : 1));
                }
            }
        }

        return new PixelBuffer(Width, Height, pixels);
    }

    /// <summary>
    /// A roll folder: frame_01.tif .. frame_NN.tif and, when <paramref name="calibration"/>, the lamp's
    /// flat_field.tif with an all-black dark_frame.tif. Returns the frames' paths.
    /// </summary>
    public static IReadOnlyList<string> WriteRoll(string folder, int frames, bool calibration = true)
    {
        Directory.CreateDirectory(folder);
        var paths = Enumerable.Range(0, frames).Select(i => Path.Combine(folder, $"frame_{i + 1:00}.tif")).ToArray();
        for (int i = 0; i < frames; i++)
        {
            WriteTiff(paths[i], Negative(i));
        }

        if (calibration)
        {
            var flat = new ushort[Width * Height * 3];
            for (int i = 0; i < flat.Length; i++)
            {
                flat[i] = Srgb16(0.95 * Lamp(i / 3 % Width));
            }

            WriteTiff(Path.Combine(folder, "flat_field.tif"), new PixelBuffer(Width, Height, flat));
            WriteTiff(Path.Combine(folder, "dark_frame.tif"), new PixelBuffer(Width, Height, new ushort[Width * Height * 3]));
        }

        return paths;
    }

    /// <summary>An uncompressed 16-bit RGB TIFF.</summary>
    public static void WriteTiff(string path, PixelBuffer image) =>
        File.WriteAllBytes(path, Tiff(image.Width, image.Height, image.Pixels.ToArray(), 3,
            [(262, 3, [2]), (284, 3, [1])]));

    /// <summary>
    /// A minimal uncompressed DNG of <see cref="Negative"/>'s first frame: one RGGB Bayer plane,
    /// 16 bits, camera "Brasatro" "Synthetic".
    /// </summary>
    public static void WriteDng(string path)
    {
        var rgb = Negative().Pixels;
        var cfa = new ushort[Width * Height];
        for (int y = 0; y < Height; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                // RGGB: red at even/even, blue at odd/odd, green elsewhere.
                int channel = (y % 2) + (x % 2);
                cfa[y * Width + x] = rgb[(y * Width + x) * 3 + channel];
            }
        }

        File.WriteAllBytes(path, Tiff(Width, Height, cfa, 1,
        [
            (254, 4, [0]), (262, 3, [32803]), (271, 2, Ascii("Brasatro")), (272, 2, Ascii("Synthetic")),
            (274, 3, [1]), (284, 3, [1]), (33421, 3, [2, 2]), (33422, 1, [0, 1, 1, 2]), (50706, 1, [1, 4, 0, 0]),
            (50708, 2, Ascii("Brasatro Synthetic")), (50717, 4, [65535]),
            (50721, 10, [1, 1, 0, 1, 0, 1, 0, 1, 1, 1, 0, 1, 0, 1, 0, 1, 1, 1]), (50778, 3, [21]),
        ]));
    }

    private static ushort Srgb16(double linear)
    {
        linear = Math.Clamp(linear, 0, 1);
        double encoded = linear <= 0.0031308 ? 12.92 * linear : 1.055 * Math.Pow(linear, 1 / 2.4) - 0.055;
        return (ushort)Math.Round(encoded * 65535);
    }

    private static long[] Ascii(string text) => [.. (text + "\0").Select(c => (long)c)];

    /// <summary>
    /// A little-endian TIFF with one strip of 16-bit samples after its single IFD. Each extra tag is
    /// (tag, TIFF type, values); the image tags are added here.
    /// </summary>
    private static byte[] Tiff(int width, int height, ushort[] samples, int samplesPerPixel,
        (int Tag, int Type, long[] Values)[] extra)
    {
        (int, int, long[])[] tags =
        [
            (256, 4, [width]), (257, 4, [height]), (258, 3, [.. Enumerable.Repeat(16L, samplesPerPixel)]), (259, 3, [1]),
            (273, 4, [0]), (277, 3, [samplesPerPixel]), (278, 4, [height]), (279, 4, [samples.Length * 2L]), .. extra,
        ];
        tags = [.. tags.OrderBy(tag => tag.Item1)];
        int Size(int type) => type switch { 1 or 2 => 1, 3 => 2, 4 => 4, _ => 8 };
        int Count((int, int Type, long[] Values) tag) => tag.Type is 5 or 10 ? tag.Values.Length / 2 : tag.Values.Length;
        int Bytes((int, int Type, long[]) tag) => Count(tag) * Size(tag.Type);

        // Header, IFD, then the values too big for their entry, then the strip.
        int ifdSize = 2 + tags.Length * 12 + 4;
        int overflow = 8 + ifdSize;
        int stripOffset = overflow + tags.Sum(tag => Bytes(tag) > 4 ? Bytes(tag) + Bytes(tag) % 2 : 0);
        var file = new byte[stripOffset + samples.Length * 2];
        var span = file.AsSpan();
        "II*\0"u8.CopyTo(span);
        BinaryPrimitives.WriteUInt32LittleEndian(span[4..], 8);
        BinaryPrimitives.WriteUInt16LittleEndian(span[8..], (ushort)tags.Length);
        for (int i = 0; i < tags.Length; i++)
        {
            var (tag, type, values) = tags[i];
            if (tag == 273)
            {
                values = [stripOffset];
            }

            var entry = span[(10 + i * 12)..];
            int count = Count(tags[i]), bytes = Bytes(tags[i]);
            BinaryPrimitives.WriteUInt16LittleEndian(entry, (ushort)tag);
            BinaryPrimitives.WriteUInt16LittleEndian(entry[2..], (ushort)type);
            BinaryPrimitives.WriteUInt32LittleEndian(entry[4..], (uint)count);
            var target = entry[8..];
            if (bytes > 4)
            {
                BinaryPrimitives.WriteUInt32LittleEndian(target, (uint)overflow);
                target = span[overflow..];
                overflow += bytes + bytes % 2;
            }

            int unit = type is 5 or 10 ? 4 : Size(type);
            for (int v = 0; v < values.Length; v++)
            {
                var slot = target[(v * unit)..];
                if (unit == 1) slot[0] = (byte)values[v];
                else if (unit == 2) BinaryPrimitives.WriteUInt16LittleEndian(slot, (ushort)values[v]);
                else BinaryPrimitives.WriteInt32LittleEndian(slot, (int)values[v]);
            }
        }

        for (int i = 0; i < samples.Length; i++)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(span[(stripOffset + i * 2)..], samples[i]);
        }

        return file;
    }
}

/// <summary>A temporary folder for one test, deleted with everything in it on dispose.</summary>
public sealed class ScratchFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("brasatro-test-").FullName;

    public void Dispose() => Directory.Delete(Path, recursive: true);
}

/// <summary>
/// Progress reported in line, on the reporting thread (Progress&lt;T&gt; posts to the pool), so what
/// was reported is all there when the call returns.
/// </summary>
public sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
