/*
 * Encodes a 16-bit RGB PixelBuffer as a JPEG through MagickNet, taking only the quality from
 * EncodeOptions. No density is set, unlike the contact-sheet writer.
 */
using ImageMagick;

using Brasatro.Core.Abstractions;

namespace Brasatro.Imaging.Saving;

public sealed class JpegImageSaver : IImageSaver
{
    internal JpegImageSaver()
    {
    }

    public async Task SaveAsync(IImageBuffer buffer, string path, EncodeOptions options)
    {
        if (buffer is not PixelBuffer pixels) throw new NotSupportedException($"{nameof(JpegImageSaver)} only supports buffers produced by this project's loaders.");

        using MagickImage image = new(MagickColors.Black, (uint)buffer.Width, (uint)buffer.Height);
        image.Alpha(AlphaAction.Remove);
        image.ImportPixels(System.Runtime.InteropServices.MemoryMarshal.AsBytes(pixels.Pixels), new PixelImportSettings((uint)buffer.Width, (uint)buffer.Height, StorageType.Short, PixelMapping.RGB));

        // Out-of-range quality is clamped rather than refused as the ImageIO path does: 0 becomes
        // 1 and 150 becomes 100.
        image.Quality = (uint)Math.Clamp(options.JpegQuality, 1, 100);
        image.Settings.SetDefine("jpeg:optimize-coding", "true");

        await image.WriteAsync(path, MagickFormat.Jpeg);
    }
}
