/*
 * Writes one contact-sheet page as a JPEG with fixed quality and resolution rather than per-export
 * options. The writer is MagickNet or ImageIO, as chosen by ImageLibraries.OnThisPlatform. The
 * ImageIO path runs on the thread pool; the Magick path is awaited directly.
 */
using ImageMagick;

using Brasatro.Imaging.Loading;

namespace Brasatro.Imaging.Saving;

internal static class ContactSheetJpeg
{
    public const int PixelsPerInch = 300;

    public const int Quality = 92;

    public static Task WriteAsync(PixelBuffer page, string path, ImageLibrary? library)
    {
        // A null library resolves to ImageIO on iOS and MagickNet elsewhere; any value other than
        // ImageIO takes the Magick path.
        if (ImageLibraries.OnThisPlatform(library) != ImageLibrary.ImageIO) return WriteMagickAsync(page, path);

        // ImageIO's writer holds the calling thread while it encodes, so it runs on the thread pool instead.
        return Task.Run(() => WriteImageIO(page, path));
    }


    private static async Task WriteMagickAsync(PixelBuffer page, string path)
    {
        using MagickImage image = new(MagickColors.Black, (uint)page.Width, (uint)page.Height);
        image.Alpha(AlphaAction.Remove);
        // The ushort pixels are reinterpreted as bytes and read as three 16-bit channels per
        // pixel.
        image.ImportPixels(System.Runtime.InteropServices.MemoryMarshal.AsBytes(page.Pixels), new PixelImportSettings((uint)page.Width, (uint)page.Height, StorageType.Short, PixelMapping.RGB));

        image.Quality = Quality;
        // This tags the file at 300 ppi, the same figure the ImageIO path passes.
        image.Density = new Density(PixelsPerInch, PixelsPerInch, DensityUnit.PixelsPerInch);
        image.Settings.SetDefine("jpeg:optimize-coding", "true");

        await image.WriteAsync(path, MagickFormat.Jpeg);
    }


    private static unsafe void WriteImageIO(PixelBuffer page, string path)
    {
        // The check runs before the buffer is pinned, so a missing library fails without touching
        // native code.
        if (!ImageIONative.IsAvailable) throw new InvalidOperationException("ImageIO's library isn't loadable on this machine");

        fixed (ushort* p = &page.Pixels.GetPinnableReference())
        {
            // Quality 92 becomes 0.92 here, and depth 8 with compression 0 matches what
            // ImageIOEncoding.Jpeg passes.
            int err = ImageIONative.ur_io_write(path, "jpeg", page.Width, page.Height, p, depth: 8, compression: 0, quality: Quality / 100.0, ppi: PixelsPerInch);

            if (err != 0) throw new IOException($"ImageIO could not write '{path}' ({err})");
        }
    }
}
