/*
 * Writes a 16-bit RGB PixelBuffer as a PNG through MagickNet. It ignores EncodeOptions entirely,
 * so the depth and deflate settings are always the same.
 */
using ImageMagick;

using Brasatro.Core.Abstractions;

namespace Brasatro.Imaging.Saving;

public sealed class PngImageSaver : IImageSaver
{
    public const uint DeflateQuality = 60;

    internal PngImageSaver()
    {
    }

    public async Task SaveAsync(IImageBuffer buffer, string path, EncodeOptions options)
    {
        if (buffer is not PixelBuffer pixels) throw new NotSupportedException($"unsupported buffer type: {buffer.GetType().Name}");

        using MagickImage image = new(MagickColors.Black, (uint)buffer.Width, (uint)buffer.Height);
        image.Alpha(AlphaAction.Remove);
        image.ImportPixels(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.Pixels), new PixelImportSettings((uint)buffer.Width, (uint)buffer.Height, StorageType.Short, PixelMapping.RGB));

        // A depth of 16 keeps the full ushort precision of the imported samples instead of
        // reducing them to 8 bits.
        image.Depth = 16;
        image.Settings.Compression = CompressionMethod.Zip;
        // Under ImageMagick's PNG writing, 60 means zlib level 6 with filter type 0.
        image.Quality = DeflateQuality;

        // Png48 is 16 bits per channel RGB with no alpha, which matches the removed alpha channel.
        await image.WriteAsync(path, MagickFormat.Png48);
    }
}
