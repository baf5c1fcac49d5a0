/*
 * Writes a 16-bit RGB PixelBuffer as a TIFF through MagickNet. Depth, compression and deflate
 * level come from EncodeOptions. Unsupported values are coerced, where ImageIOEncoding refuses
 * them.
 */
using ImageMagick;

using Brasatro.Core.Abstractions;

namespace Brasatro.Imaging.Saving;

public sealed class TiffImageSaver : IImageSaver
{
    public const uint DeflateQuality = 60;

    internal TiffImageSaver()
    {
    }

    public async Task SaveAsync(IImageBuffer buffer, string path, EncodeOptions options)
    {
        if (buffer is not PixelBuffer pixels) throw new NotSupportedException($"{nameof(TiffImageSaver)} only supports buffers produced by this project's loaders.");

        using MagickImage image = new(MagickColors.Black, (uint)buffer.Width, (uint)buffer.Height);
        image.Alpha(AlphaAction.Remove);
        image.ImportPixels(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.Pixels), new PixelImportSettings((uint)buffer.Width, (uint)buffer.Height, StorageType.Short, PixelMapping.RGB));

        // Any depth other than 8 is written as 16, so a requested 12 gives a 16-bit file.
        image.Depth = (uint)(options.TiffDepth == 8 ? 8 : 16);
        // Deflate and any unlisted value both map to Zip.
        image.Settings.Compression = options.TiffCompression switch
        {
            TiffCompression.Lzw  => CompressionMethod.LZW,
            TiffCompression.None => CompressionMethod.NoCompression,
            _                    => CompressionMethod.Zip
        };

        // TiffQuality maps level 6 to 60, and clamps level 12 to 9 before giving 90. Other
        // compressions keep MagickNet's default quality.
        if (options.TiffCompression is TiffCompression.Deflate) image.Quality = options.TiffQuality;

        // The horizontal predictor stores differences between neighbouring samples, which usually
        // helps both Zip and LZW compress smooth images.
        image.Settings.SetDefine("tiff:predictor", "horizontal");

        await image.WriteAsync(path, MagickFormat.Tiff);
    }
}
